/*
 * Wraps evaluation-stack values so the interpreter can read, write and convert them through one
 * StackValue interface. Field and array-element wrappers keep a reference to their container and
 * send writes back through it, and ArrayElementRef coerces incoming values to the array's element
 * type before storing. The native-size integer and enum wrappers keep the raw value plus an inner
 * Int32Value or Int64Value rebuilt on every SetValue, and pass most numeric conversions to that
 * inner value. Clone builds a new wrapper from the stored state.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class DynamicCodeEmitter
{
	private sealed partial class PairValue : MemberValue
	{
		public override Type GetNativeType()
		{
			return second.GetNativeType();
		}

		/// <summary>
		/// Truthiness depends only on whether second is set, not on what it holds.
		/// </summary>
		public override bool ToBoolean()
		{
			return second != null;
		}
	}

	private sealed class FieldStore : MemberValue
	{
		private StackValue owner;
		private FieldInfo fieldInfo;
		/// <summary>
		/// If the owner is a pointer to a struct, the struct is copied out of unmanaged memory with
		/// Marshal.PtrToStructure and the field is read from that copy; otherwise the field is read
		/// from the owner's current value.
		/// </summary>
		public override object GetValue()
		{
			if (owner.GetNativeType().IsPointer && fieldInfo.DeclaringType.IsValueType)
			{
				return fieldInfo.GetValue(Marshal.PtrToStructure(owner.ToIntPtr(), fieldInfo.DeclaringType));
			}
			return fieldInfo.GetValue(owner.GetValue());
		}

		public override Type GetNativeType()
		{
			return fieldInfo.FieldType;
		}

		/// <summary>
		/// The clone shares the same owner object, so writes through either copy reach the same
		/// container.
		/// </summary>
		public override StackValue Clone()
		{
			return new FieldStore(fieldInfo, owner);
		}

		/// <summary>
		/// The owner decides how to store the change; an owner holding a struct, such as
		/// ArrayElementRef, writes the modified copy back.
		/// </summary>
		public override void SetValue(object value)
		{
			owner.SetFieldValue(fieldInfo, value);
		}

		public FieldStore(FieldInfo field, StackValue parent)
		{
			fieldInfo = field;
			owner = parent;
		}
	}

	private sealed class ArrayElementRef : MemberValue
	{
		private int index;
		private Array array;
		/// <summary>
		/// Stack values usually arrive as Int32 or Int64, so they are converted to the element's
		/// exact primitive type first. For example, a boxed int 65 stored into a char[] becomes
		/// 'A', a non-zero int stored into a bool[] becomes true, while 300 stored into a byte[] makes
		/// Convert throw OverflowException. Other element types, such as float or reference types,
		/// pass through unchanged.
		/// </summary>
		public override void SetValue(object value)
		{
			switch (Type.GetTypeCode(array.GetType().GetElementType()))
			{
			case TypeCode.Boolean:
				value = Convert.ToBoolean(value);
				break;
			case TypeCode.Char:
				value = Convert.ToChar(value);
				break;
			case TypeCode.SByte:
				value = Convert.ToSByte(value);
				break;
			case TypeCode.Byte:
				value = Convert.ToByte(value);
				break;
			case TypeCode.Int16:
				value = Convert.ToInt16(value);
				break;
			case TypeCode.UInt16:
				value = Convert.ToUInt16(value);
				break;
			case TypeCode.Int32:
				value = Convert.ToInt32(value);
				break;
			case TypeCode.UInt32:
				value = Convert.ToUInt32(value);
				break;
			case TypeCode.Int64:
				value = Convert.ToInt64(value);
				break;
			case TypeCode.UInt64:
				value = Convert.ToUInt64(value);
				break;
			}
			array.SetValue(value, index);
		}

		/// <summary>
		/// Taken from the array's runtime type, so an object[] reports object even when its
		/// elements are ints.
		/// </summary>
		public override Type GetNativeType()
		{
			return array.GetType().GetElementType();
		}

		public override StackValue Clone()
		{
			return new ArrayElementRef(array, index);
		}

		/// <summary>
		/// GetValue returns a boxed copy when the element is a struct, so the field is set on that
		/// box and the box is written back. A reference-type element is changed in place and needs
		/// no write-back.
		/// </summary>
		public override void SetFieldValue(FieldInfo field, object value)
		{
			object obj = GetValue();
			field.SetValue(obj, value);
			if (obj is ValueType)
			{
				SetValue(obj);
			}
		}

		public override object GetValue()
		{
			return array.GetValue(index);
		}

		public ArrayElementRef(Array array, int index)
		{
			this.array = array;
			this.index = index;
		}
	}

	private sealed class MethodValue : ConvertibleValue
	{
		private MethodBase method;
		public override bool ToBoolean()
		{
			return method != null;
		}

		/// <summary>
		/// Returns the entry point obtained from the method's runtime handle; ToBoolean checks only
		/// that a method is set.
		/// </summary>
		public override nint ToIntPtr()
		{
			return method.MethodHandle.GetFunctionPointer();
		}

		public override StackValue Clone()
		{
			return new MethodValue(method);
		}

		public override object GetValue()
		{
			return method;
		}

		/// <summary>
		/// Anything other than a MethodBase or null throws InvalidCastException.
		/// </summary>
		public override void SetValue(object value)
		{
			method = (MethodBase)value;
		}

		public MethodValue(MethodBase value)
		{
			method = value;
		}
	}

	/// <summary>
	/// pointer holds the raw value, and inner is an Int32Value or Int64Value matching the process
	/// pointer size; every numeric conversion goes through inner.
	/// </summary>
	private sealed class IntPtrValue : ConvertibleValue
	{
		private StackValue inner;
		private nint pointer;
		public override TypeCode GetTypeCode()
		{
			return inner.GetTypeCode();
		}

		public override ulong ToUInt64()
		{
			return inner.ToUInt64();
		}

		public override double ToDouble()
		{
			return inner.ToDouble();
		}

		public override uint ToUInt32()
		{
			return inner.ToUInt32();
		}

		public override object ChangeType(Type targetType, bool fromUnsigned)
		{
			return inner.ChangeType(targetType, fromUnsigned);
		}

		public override StackValue Clone()
		{
			return new IntPtrValue(pointer);
		}

		public override float ToSingle()
		{
			return inner.ToSingle();
		}

		/// <summary>
		/// The argument must be a boxed nint, or the unboxing cast throws. inner is rebuilt here so
		/// the conversions match the new pointer.
		/// </summary>
		public override void SetValue(object value)
		{
			pointer = (nint)value;
			inner = WrapIntPtr(pointer);
		}

		public override int ToInt32()
		{
			return inner.ToInt32();
		}

		public override sbyte ToSByte()
		{
			return inner.ToSByte();
		}

		public override Type GetNativeType()
		{
			return typeof(nint);
		}

		public override short ToInt16()
		{
			return inner.ToInt16();
		}

		/// <summary>
		/// ToIntPtr, ToPointer and GetValue return the raw pointer directly and skip inner.
		/// </summary>
		public override nint ToIntPtr()
		{
			return pointer;
		}

		public override long ToInt64()
		{
			return inner.ToInt64();
		}

		public override nuint ToUIntPtr()
		{
			return inner.ToUIntPtr();
		}

		public override ushort ToUInt16()
		{
			return inner.ToUInt16();
		}

		public override byte ToByte()
		{
			return inner.ToByte();
		}

		public override object GetValue()
		{
			return pointer;
		}

		public override unsafe void* ToPointer()
		{
			return (void*)pointer;
		}

		/// <summary>
		/// In a 64-bit process, 0x1_0000_0000 becomes Int64Value 4294967296; in a 32-bit process
		/// the value always fits an int.
		/// </summary>
		private static StackValue WrapIntPtr(nint value)
		{
			if (IntPtr.Size == 4)
			{
				return new Int32Value((int)value);
			}
			return new Int64Value(value);
		}

		public IntPtrValue(nint value)
		{
			SetValue(value);
		}
	}

	/// <summary>
	/// Mirrors IntPtrValue for unsigned native integers: raw pointer plus an inner signed wrapper
	/// used for conversions.
	/// </summary>
	private sealed class UIntPtrValue : ConvertibleValue
	{
		private StackValue inner;
		private nuint pointer;
		public override StackValue Clone()
		{
			return new UIntPtrValue(pointer);
		}

		public override unsafe void* ToPointer()
		{
			return (void*)pointer;
		}

		public override uint ToUInt32()
		{
			return inner.ToUInt32();
		}

		public override float ToSingle()
		{
			return inner.ToSingle();
		}

		public override void SetValue(object value)
		{
			pointer = (nuint)value;
			inner = WrapUIntPtr(pointer);
		}

		public override short ToInt16()
		{
			return inner.ToInt16();
		}

		public override sbyte ToSByte()
		{
			return inner.ToSByte();
		}

		/// <summary>
		/// Unlike ToUIntPtr, this converts through inner rather than returning the raw value.
		/// </summary>
		public override nint ToIntPtr()
		{
			return inner.ToIntPtr();
		}

		public override ulong ToUInt64()
		{
			return inner.ToUInt64();
		}

		public override nuint ToUIntPtr()
		{
			return pointer;
		}

		public override TypeCode GetTypeCode()
		{
			return inner.GetTypeCode();
		}

		public override int ToInt32()
		{
			return inner.ToInt32();
		}

		public override ushort ToUInt16()
		{
			return inner.ToUInt16();
		}

		public override byte ToByte()
		{
			return inner.ToByte();
		}

		public override object GetValue()
		{
			return pointer;
		}

		public override object ChangeType(Type targetType, bool fromUnsigned)
		{
			return inner.ChangeType(targetType, fromUnsigned);
		}

		public override double ToDouble()
		{
			return inner.ToDouble();
		}

		/// <summary>
		/// The bits are reinterpreted as signed: in a 32-bit process 0xFFFFFFFF becomes Int32Value
		/// -1, and in a 64-bit process ulong.MaxValue becomes Int64Value -1.
		/// </summary>
		private static StackValue WrapUIntPtr(nuint value)
		{
			if (IntPtr.Size == 4)
			{
				return new Int32Value((int)value);
			}
			return new Int64Value((long)value);
		}

		public override long ToInt64()
		{
			return inner.ToInt64();
		}

		public override Type GetNativeType()
		{
			return typeof(nuint);
		}

		public UIntPtrValue(nuint value)
		{
			SetValue(value);
		}
	}

	/// <summary>
	/// enumValue keeps the typed enum for GetValue and GetNativeType, and inner holds its integer
	/// form for numeric conversions.
	/// </summary>
	private sealed class EnumValue : ConvertibleValue
	{
		private StackValue inner;
		private Enum enumValue;
		public override ushort ToUInt16()
		{
			return inner.ToUInt16();
		}

		public override object GetValue()
		{
			return enumValue;
		}

		/// <summary>
		/// The width is chosen by the process pointer size, so a 32-bit process reads only the low
		/// 32 bits through ToUInt32.
		/// </summary>
		public override nuint ToUIntPtr()
		{
			if (IntPtr.Size == 4)
			{
				return new UIntPtr(ToUInt32());
			}
			return new UIntPtr(ToUInt64());
		}

		/// <summary>
		/// Delegates to the inner integer wrapper, so the result is built from the integer rather
		/// than this enum wrapper.
		/// </summary>
		public override StackValue AsValue()
		{
			return inner.AsValue();
		}

		public override uint ToUInt32()
		{
			return inner.ToUInt32();
		}

		public override Type GetNativeType()
		{
			return enumValue.GetType();
		}

		public override TypeCode GetTypeCode()
		{
			return inner.GetTypeCode();
		}

		public override byte ToByte()
		{
			return inner.ToByte();
		}

		public override float ToSingle()
		{
			return inner.ToSingle();
		}

		public override object ChangeType(Type targetType, bool fromUnsigned)
		{
			return inner.ChangeType(targetType, fromUnsigned);
		}

		public override ulong ToUInt64()
		{
			return inner.ToUInt64();
		}

		public override StackValue Clone()
		{
			return new EnumValue(enumValue);
		}

		/// <summary>
		/// In a 32-bit process the int result is sign-extended, so an enum value of -1 gives an
		/// IntPtr of -1.
		/// </summary>
		public override nint ToIntPtr()
		{
			if (IntPtr.Size != 4)
			{
				return new IntPtr(ToInt64());
			}
			return new IntPtr(ToInt32());
		}

		/// <summary>
		/// null is rejected with ArgumentException, and a non-Enum value throws
		/// InvalidCastException on the cast.
		/// </summary>
		public override void SetValue(object value)
		{
			if (value == null)
			{
				throw new ArgumentException();
			}
			enumValue = (Enum)value;
			inner = WrapEnum(enumValue);
		}

		public override sbyte ToSByte()
		{
			return inner.ToSByte();
		}

		public override int ToInt32()
		{
			return inner.ToInt32();
		}

		/// <summary>
		/// Switches on the enum's underlying type code. Signed types up to 32 bits widen into an
		/// int, and unsigned ones keep their bits, so a uint-based value 0xFFFFFFFF becomes
		/// Int32Value -1. 64-bit types go to Int64Value, and any other code throws.
		/// </summary>
		private static StackValue WrapEnum(Enum value)
		{
			switch (value.GetTypeCode())
			{
			case TypeCode.SByte:
			case TypeCode.Int16:
			case TypeCode.Int32:
				return new Int32Value(Convert.ToInt32(value));
			case TypeCode.Byte:
			case TypeCode.UInt16:
			case TypeCode.UInt32:
				return new Int32Value((int)Convert.ToUInt32(value));
			case TypeCode.Int64:
				return new Int64Value(Convert.ToInt64(value));
			case TypeCode.UInt64:
				return new Int64Value((long)Convert.ToUInt64(value));
			}
			throw new InvalidOperationException();
		}

		public override double ToDouble()
		{
			return inner.ToDouble();
		}

		public override short ToInt16()
		{
			return inner.ToInt16();
		}

		public override long ToInt64()
		{
			return inner.ToInt64();
		}

		public EnumValue(Enum value)
		{
			SetValue(value);
		}
	}

	private sealed partial class PointerOperand : MemberValue
	{
		private Type type;
		private nint address;

		public PointerOperand(Type type, nint address)
		{
			this.type = type;
			this.address = address;
		}

		public override object GetValue()
		{
			return Marshal.PtrToStructure(address, type);
		}

		public override void SetValue(object value)
		{
			Marshal.StructureToPtr(value, address, false);
		}

		public override StackValue Clone()
		{
			return new PointerOperand(type, address);
		}
	}
}
