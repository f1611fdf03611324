/*
 * Implements the stack values an interpreter uses for unmanaged pointers, boxed structs, arrays,
 * and wrapped or paired values, all derived from ConvertibleValue. PointerValue keeps two views of
 * one pointer in step. The first is the boxed pointer with its type, used for identity and
 * reboxing. The second is an Int32Value or Int64Value of the address, and the numeric conversions
 * delegate to it. Its static arithmetic picks a 32- or 64-bit path from the process pointer size,
 * works in signed or unsigned form with optional overflow checks, and reboxes the result with the
 * pointer operand's type.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class DynamicCodeEmitter
{
    private sealed partial class PointerValue : ConvertibleValue
    {
        public override StackValue Clone()
        {
            // Passes the same box and type, so the clone holds the same address.
            return new PointerValue(boxedObject, boxedType);
        }

        public override IntPtr ToIntPtr()
        {
            return innerValue.ToIntPtr();
        }

        public override float ToSingle()
        {
            return innerValue.ToSingle();
        }

        /// <summary>
        /// Reads the address from the box rather than from innerValue; Pointer.Unbox throws if
        /// boxedObject is not a Pointer box.
        /// </summary>
        public override unsafe void* ToPointer()
        {
            return Pointer.Unbox(boxedObject);
        }

        public override void SetValue(object o)
        {
            // Both fields are replaced together because the numeric conversions read innerValue;
            // setting only the box would leave them reporting the old address.
            boxedObject = o;
            innerValue = WrapPointer(o);
        }

        public static unsafe StackValue AddOffset(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
        {
            // Either operand may be the pointer, as in pointer plus offset or offset plus pointer;
            // if neither is a PointerValue, the cast throws InvalidCastException.
            PointerValue pointer = left is PointerValue ? (PointerValue)left : (PointerValue)right;
            IntPtr intPtr;
            // The width follows the process pointer size reported by GetTypeCode, not the
            // pointed-to type.
            if (pointer.GetTypeCode() == TypeCode.UInt32)
            {
                int sum;
                if (isUnsigned)
                {
                    uint leftValue = left.ToUInt32();
                    uint rightValue = right.ToUInt32();
                    // With a 32-bit unsigned add, 0xFFFFFFF0 + 0x20 throws OverflowException when
                    // checked and wraps to 0x10 otherwise; the cast to int then keeps the bits in
                    // an unchecked context.
                    sum = (int)(checkOverflow ? checked(leftValue + rightValue) : leftValue + rightValue);
                }
                else
                {
                    int leftValue = left.ToInt32();
                    int rightValue = right.ToInt32();
                    sum = checkOverflow ? checked(leftValue + rightValue) : leftValue + rightValue;
                }
                intPtr = new IntPtr(sum);
            }
            else
            {
                long sum;
                if (isUnsigned)
                {
                    ulong leftValue = left.ToUInt64();
                    ulong rightValue = right.ToUInt64();
                    // Same rule at 64 bits: a checked sum above ulong.MaxValue throws, and an
                    // unchecked one wraps before being reinterpreted as long.
                    sum = (long)(checkOverflow ? checked(leftValue + rightValue) : leftValue + rightValue);
                }
                else
                {
                    long leftValue = left.ToInt64();
                    long rightValue = right.ToInt64();
                    sum = checkOverflow ? checked(leftValue + rightValue) : leftValue + rightValue;
                }
                intPtr = new IntPtr(sum);
            }
            // The result is reboxed with the pointer operand's native type, so it keeps that
            // pointer type whichever side the pointer came from.
            object boxed = Pointer.Box(intPtr.ToPointer(), pointer.GetNativeType());
            return new PointerValue(boxed, pointer.GetNativeType());
        }

        public override bool ToBoolean()
        {
            // Tests the box, not the address, so a box holding address zero still gives true.
            return boxedObject != null;
        }

        public override ushort ToUInt16()
        {
            return innerValue.ToUInt16();
        }

        public override sbyte ToSByte()
        {
            return innerValue.ToSByte();
        }

        public override UIntPtr ToUIntPtr()
        {
            return innerValue.ToUIntPtr();
        }

        private static unsafe StackValue WrapPointer(object o)
        {
            // A null box maps to address zero; the wrapper is an Int64Value in 8-byte processes
            // and an Int32Value otherwise.
            IntPtr intPtr = o != null ? new IntPtr(Pointer.Unbox(o)) : IntPtr.Zero;
            if (IntPtr.Size != 4)
            {
                return new Int64Value(intPtr.ToInt64());
            }
            return new Int32Value(intPtr.ToInt32());
        }

        public override uint ToUInt32()
        {
            return innerValue.ToUInt32();
        }

        public static StackValue Compare(StackValue left, StackValue right, bool isUnsigned)
        {
            // Uses the same operand rule as AddOffset, and only to choose the width.
            PointerValue pointer = left is PointerValue ? (PointerValue)left : (PointerValue)right;
            int result;
            if (pointer.GetTypeCode() == TypeCode.UInt32)
            {
                if (isUnsigned)
                {
                    uint leftValue = left.ToUInt32();
                    uint rightValue = right.ToUInt32();
                    // Gives 64 when the operands are equal, 2 when left is lower and 8 when left is
                    // higher, so left 0x1000 against right 0x2000 gives 2.
                    result = leftValue == rightValue ? 64 : (leftValue <= rightValue ? 2 : 8);
                }
                else
                {
                    int leftValue = left.ToInt32();
                    int rightValue = right.ToInt32();
                    // Signedness changes the order: 0xFFFFFFFF against 1 gives 8 when unsigned,
                    // but as -1 against 1 it gives 2 when signed.
                    result = leftValue == rightValue ? 64 : (leftValue <= rightValue ? 2 : 8);
                }
            }
            else
            {
                if (isUnsigned)
                {
                    ulong leftValue = left.ToUInt64();
                    ulong rightValue = right.ToUInt64();
                    result = leftValue == rightValue ? 64 : (leftValue <= rightValue ? 2 : 8);
                }
                else
                {
                    long leftValue = left.ToInt64();
                    long rightValue = right.ToInt64();
                    result = leftValue == rightValue ? 64 : (leftValue <= rightValue ? 2 : 8);
                }
            }
            return new Int32Value(result);
        }

        public override short ToInt16()
        {
            return innerValue.ToInt16();
        }

        public override byte ToByte()
        {
            return innerValue.ToByte();
        }

        public static unsafe StackValue SubtractOffset(StackValue left, StackValue right, bool checkOverflow, bool isUnsigned)
        {
            PointerValue pointer = left is PointerValue ? (PointerValue)left : (PointerValue)right;
            IntPtr intPtr;
            if (pointer.GetTypeCode() == TypeCode.UInt32)
            {
                int difference;
                if (isUnsigned)
                {
                    uint leftValue = left.ToUInt32();
                    uint rightValue = right.ToUInt32();
                    // With a 32-bit unsigned subtract, 0x10 - 0x20 throws OverflowException when
                    // checked and gives 0xFFFFFFF0 otherwise.
                    difference = (int)(checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue);
                }
                else
                {
                    int leftValue = left.ToInt32();
                    int rightValue = right.ToInt32();
                    difference = checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue;
                }
                intPtr = new IntPtr(difference);
            }
            else
            {
                long difference;
                if (isUnsigned)
                {
                    ulong leftValue = left.ToUInt64();
                    ulong rightValue = right.ToUInt64();
                    difference = (long)(checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue);
                }
                else
                {
                    long leftValue = left.ToInt64();
                    long rightValue = right.ToInt64();
                    difference = checkOverflow ? checked(leftValue - rightValue) : leftValue - rightValue;
                }
                intPtr = new IntPtr(difference);
            }
            object boxed = Pointer.Box(intPtr.ToPointer(), pointer.GetNativeType());
            return new PointerValue(boxed, pointer.GetNativeType());
        }

        public override TypeCode GetTypeCode()
        {
            // Reports the process word size; AddOffset, SubtractOffset and Compare all branch on
            // this value.
            if (IntPtr.Size != 4)
            {
                return TypeCode.UInt64;
            }
            return TypeCode.UInt32;
        }

        public override int ToInt32()
        {
            return innerValue.ToInt32();
        }

        public override ulong ToUInt64()
        {
            return innerValue.ToUInt64();
        }

        public override long ToInt64()
        {
            return innerValue.ToInt64();
        }

        /// <summary>
        /// Converts the integer address wrapper, so the result comes from the address number rather
        /// than from the pointer box.
        /// </summary>
        public override object ChangeType(Type targetType, bool fromUnsigned)
        {
            return innerValue.ChangeType(targetType, fromUnsigned);
        }

        public override Type GetNativeType()
        {
            return boxedType;
        }

        public override object GetValue()
        {
            return boxedObject;
        }

        /// <summary>
        /// The struct is copied out from the address, the field is set on that copy, and the copy
        /// is written back to the same address.
        /// </summary>
        public override void SetFieldValue(FieldInfo field, object value)
        {
            IntPtr address = ToIntPtr();
            object obj = Marshal.PtrToStructure(address, field.DeclaringType);
            field.SetValue(obj, value);
            Marshal.StructureToPtr(obj, address, false);
        }

        public PointerValue(object box, Type type)
        {
            boxedType = type;
            SetValue(box);
        }
    }

    private sealed partial class ObjectValue : ConvertibleValue
    {
        /// <summary>
        /// Holds either null or a boxed value type; SetValue enforces this.
        /// </summary>
        private object copiedObject;

        public override StackValue Clone()
        {
            object obj;
            if (copiedObject == null)
            {
                obj = null;
            }
            else
            {
                // Clones by reading every instance field, public and non-public, of the runtime
                // type.
                Type type = copiedObject.GetType();
                FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // CreateInstance succeeds for any value type, since each has a parameterless
                // constructor. The field values are then written into the new box, so
                // reference-typed fields end up shared between original and copy.
                obj = Activator.CreateInstance(type);
                for (int i = 0; i < fields.Length; i++)
                {
                    FieldInfo fieldInfo = fields[i];
                    fieldInfo.SetValue(obj, fieldInfo.GetValue(copiedObject));
                }
            }
            return new ObjectValue(obj);
        }

        public override object GetValue()
        {
            return copiedObject;
        }

        public override void SetValue(object o)
        {
            // Reference types are rejected with ArgumentException, while null is accepted.
            if (o != null && !(o is ValueType))
            {
                throw new ArgumentException();
            }
            copiedObject = o;
        }

        public override Type GetNativeType()
        {
            // Returns the same type whatever struct is held.
            return typeof(ValueType);
        }

        public ObjectValue(object o)
        {
            SetValue(o);
        }
    }

    private sealed class ArrayValue : ConvertibleValue
    {
        private Array elements;

        public override bool ToBoolean()
        {
            return elements != null;
        }

        public override Type GetNativeType()
        {
            return typeof(Array);
        }

        public override object GetValue()
        {
            return elements;
        }

        public override void SetValue(object o)
        {
            // Throws InvalidCastException for a non-array; null is stored as is.
            elements = (Array)o;
        }

        public override StackValue Clone()
        {
            // The new wrapper refers to the same array, so element writes made through either
            // wrapper are seen by both.
            return new ArrayValue(elements);
        }

        public ArrayValue(Array array)
        {
            elements = array;
        }
    }

    private abstract class MemberValue : ConvertibleValue
    {
        public override bool IsNullValue()
        {
            return true;
        }
    }

    private sealed partial class ValueWrapper : MemberValue
    {
        /// <summary>
        /// Every member except ToBoolean forwards to this value.
        /// </summary>
        private StackValue wrapped;

        public override object GetValue()
        {
            return wrapped.GetValue();
        }

        public override Type GetNativeType()
        {
            return wrapped.GetNativeType();
        }

        public override StackValue Clone()
        {
            return new ValueWrapper(wrapped);
        }

        public override void SetFieldValue(FieldInfo field, object value)
        {
            wrapped.SetFieldValue(field, value);
        }

        public override void SetValue(object o)
        {
            wrapped.SetValue(o);
        }

        public override bool ToBoolean()
        {
            // Checks the wrapped reference, not the wrapped content.
            return wrapped != null;
        }

        public ValueWrapper(StackValue value)
        {
            wrapped = value;
        }
    }

    private sealed partial class PairValue : MemberValue
    {
        /// <summary>
        /// Receives a copy of second's value on each SetValue.
        /// </summary>
        private StackValue first;

        /// <summary>
        /// Reads and writes go through this value first.
        /// </summary>
        private StackValue second;

        public override StackValue Clone()
        {
            return new PairValue(second, first);
        }

        public override object GetValue()
        {
            return second.GetValue();
        }

        public override void SetValue(object o)
        {
            second.SetValue(o);
            // Runs after second is written so that first receives whatever second actually stored,
            // which leaves both holding the same value.
            first.SetValue(second.GetValue());
        }

        public PairValue(StackValue second, StackValue first)
        {
            this.second = second;
            this.first = first;
        }
    }
}
