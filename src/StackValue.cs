using System;
using System.Reflection;

public partial class DynamicCodeEmitter
{
  //Базовый класс всех значений на стеке вычислений.
  private abstract class StackValue
  {
    /// <summary>
    /// Int32Value and Int64Value return a new holder with a copy of their number, so SetValue on
    /// the clone leaves the original unchanged.
    /// </summary>
    public abstract StackValue Clone();

    public abstract object GetValue();

    /// <summary>
    /// Each subclass picks its own coercion. Int32Value and Int64Value use Convert, which rounds
    /// fractional numbers to the nearest even integer and throws OverflowException when the result
    /// does not fit.
    /// </summary>
    public abstract void SetValue(object value);

    /// <summary>
    /// The value in its stack form: the small values widen to Int32Value, UInt64Value to
    /// Int64Value. Every conversion below goes through it.
    /// </summary>
    public abstract ConvertibleValue ToNumeric();

    /// <summary>
    /// Each default is a single ToNumeric call, so a subclass that only supplies ToNumeric gets
    /// every read. ConvertibleValue has to override all of them: its ToNumeric returns this, so an
    /// inherited default would call itself until the stack overflows.
    /// </summary>
    public virtual bool ToBoolean()
    {
      return ToNumeric().ToBoolean();
    }

    public virtual char ToChar()
    {
      return ToNumeric().ToChar();
    }

    public virtual sbyte ToSByte()
    {
      return ToNumeric().ToSByte();
    }

    public virtual byte ToByte()
    {
      return ToNumeric().ToByte();
    }

    public virtual short ToInt16()
    {
      return ToNumeric().ToInt16();
    }

    public virtual ushort ToUInt16()
    {
      return ToNumeric().ToUInt16();
    }

    public virtual int ToInt32()
    {
      return ToNumeric().ToInt32();
    }

    public virtual uint ToUInt32()
    {
      return ToNumeric().ToUInt32();
    }

    public virtual long ToInt64()
    {
      return ToNumeric().ToInt64();
    }

    public virtual ulong ToUInt64()
    {
      return ToNumeric().ToUInt64();
    }

    public virtual float ToSingle()
    {
      return ToNumeric().ToSingle();
    }

    public virtual double ToDouble()
    {
      return ToNumeric().ToDouble();
    }

    public virtual IntPtr ToIntPtr()
    {
      return ToNumeric().ToIntPtr();
    }

    public virtual UIntPtr ToUIntPtr()
    {
      return ToNumeric().ToUIntPtr();
    }

    public virtual TypeCode GetTypeCode()
    {
      return ToNumeric().GetTypeCode();
    }

    public virtual object ChangeType(Type targetType, bool fromUnsigned)
    {
      return ToNumeric().ChangeType(targetType, fromUnsigned);
    }

    public virtual unsafe void* ToPointer()
    {
      return ToIntPtr().ToPointer();
    }

    /// <summary>
    /// Never null: FieldStore reads IsPointer from it.
    /// </summary>
    public virtual Type GetNativeType()
    {
      object value = GetValue();
      // For a held string this gives typeof(string). Classes with a fixed type, such as Int32Value
      // and Int64Value, override it.
      return value == null ? typeof(object) : value.GetType();
    }

    /// <summary>
    /// Sets the field on GetValue(), so a class instance, or a struct box that is held, changes in
    /// place.
    /// </summary>
    public virtual void SetFieldValue(FieldInfo field, object value)
    {
      // For a struct, FieldInfo.SetValue writes into the box passed to it. The change therefore
      // survives only if GetValue hands out a box that is kept, rather than a fresh one.
      field.SetValue(GetValue(), value);
    }

    /// <summary>
    /// Returning this means the value stands for itself. Subclasses can override it to hand back
    /// another value.
    /// </summary>
    public virtual StackValue AsValue()
    {
      return this;
    }

    public virtual bool IsNullValue()
    {
      return false;
    }
  }

  /// <summary>
  /// The values already in stack form. The defaults read GetValue() with System.Convert and never
  /// go back through ToNumeric, which returns this.
  /// </summary>
  private abstract class ConvertibleValue : StackValue
  {
    public override ConvertibleValue ToNumeric()
    {
      return this;
    }

    /// <summary>
    /// Convert reads the boxed value with range checks, unlike the wrapping casts in Int32Value and
    /// Int64Value. For example, a held 300 passed to ToByte throws OverflowException.
    /// </summary>
    public override bool ToBoolean()
    {
      return Convert.ToBoolean(GetValue());
    }

    public override char ToChar()
    {
      return Convert.ToChar(GetValue());
    }

    public override sbyte ToSByte()
    {
      return Convert.ToSByte(GetValue());
    }

    public override byte ToByte()
    {
      return Convert.ToByte(GetValue());
    }

    public override short ToInt16()
    {
      return Convert.ToInt16(GetValue());
    }

    public override ushort ToUInt16()
    {
      return Convert.ToUInt16(GetValue());
    }

    public override int ToInt32()
    {
      return Convert.ToInt32(GetValue());
    }

    public override uint ToUInt32()
    {
      return Convert.ToUInt32(GetValue());
    }

    public override long ToInt64()
    {
      return Convert.ToInt64(GetValue());
    }

    public override ulong ToUInt64()
    {
      return Convert.ToUInt64(GetValue());
    }

    public override float ToSingle()
    {
      return Convert.ToSingle(GetValue());
    }

    public override double ToDouble()
    {
      return Convert.ToDouble(GetValue());
    }

    public override IntPtr ToIntPtr()
    {
      // Built from the 64-bit read. In a 32-bit process, new IntPtr(long) throws OverflowException
      // when the value does not fit.
      return new IntPtr(ToInt64());
    }

    public override UIntPtr ToUIntPtr()
    {
      return new UIntPtr(ToUInt64());
    }

    public override TypeCode GetTypeCode()
    {
      return Convert.GetTypeCode(GetValue());
    }

    public override object ChangeType(Type targetType, bool fromUnsigned)
    {
      // The fromUnsigned flag has no effect here. Convert.ChangeType throws InvalidCastException
      // when GetValue() cannot be converted to the target.
      return Convert.ChangeType(GetValue(), targetType);
    }
  }

  //Этот класс является классом int.
  private sealed class Int32Value : ConvertibleValue
  {
    private int int32Value;

    public Int32Value(int value)
    {
      int32Value = value;
    }

    public override object GetValue()
    {
      return int32Value;
    }

    public override void SetValue(object value)
    {
      // Unlike the constructor, a double such as 2.5 becomes 2 here, and a value past int's range
      // throws OverflowException.
      int32Value = Convert.ToInt32(value);
    }

    public override StackValue Clone()
    {
      return new Int32Value(int32Value);
    }

    public override Type GetNativeType()
    {
      return typeof(int);
    }

    public override TypeCode GetTypeCode()
    {
      return TypeCode.Int32;
    }

    public override bool ToBoolean()
    {
      return int32Value != 0;
    }

    public override char ToChar()
    {
      // Unchecked cast that keeps the low 16 bits: 65601 gives 'A'.
      return (char)int32Value;
    }

    public override sbyte ToSByte()
    {
      return (sbyte)int32Value;
    }

    public override byte ToByte()
    {
      return (byte)int32Value;
    }

    public override short ToInt16()
    {
      return (short)int32Value;
    }

    public override ushort ToUInt16()
    {
      return (ushort)int32Value;
    }

    public override int ToInt32()
    {
      return int32Value;
    }

    public override uint ToUInt32()
    {
      return (uint)int32Value;
    }

    public override long ToInt64()
    {
      return int32Value;
    }

    public override ulong ToUInt64()
    {
      // The int is sign-extended first, so -1 gives ulong.MaxValue.
      return (ulong)int32Value;
    }

    public override float ToSingle()
    {
      return int32Value;
    }

    public override double ToDouble()
    {
      return int32Value;
    }

    public override UIntPtr ToUIntPtr()
    {
      // Going through uint keeps -1 at 0xFFFFFFFF instead of sign-extending it in a 64-bit
      // process.
      return new UIntPtr((uint)int32Value);
    }

    /// <summary>
    /// Checked, like DoubleValue.ChangeType, by Int64Value's rules. With fromUnsigned the value is
    /// first read as uint, so -1 to UInt32 gives 4294967295 with the flag and throws
    /// OverflowException without it.
    /// </summary>
    public override object ChangeType(Type targetType, bool fromUnsigned)
    {
      // The uint read zero-extends, so the Int64Value receives 4294967295 rather than -1. Passing
      // false afterwards keeps it from being reinterpreted a second time.
      return new Int64Value(fromUnsigned ? (uint)int32Value : int32Value).ChangeType(targetType, false);
    }
  }

  //Этот класс является классом long.
  private sealed class Int64Value : ConvertibleValue
  {
    private long int64Value;

    public Int64Value(long value)
    {
      int64Value = value;
    }

    public override object GetValue()
    {
      return int64Value;
    }

    public override void SetValue(object value)
    {
      int64Value = Convert.ToInt64(value);
    }

    public override StackValue Clone()
    {
      return new Int64Value(int64Value);
    }

    public override Type GetNativeType()
    {
      return typeof(long);
    }

    public override TypeCode GetTypeCode()
    {
      return TypeCode.Int64;
    }

    public override bool ToBoolean()
    {
      return int64Value != 0;
    }

    public override char ToChar()
    {
      return (char)int64Value;
    }

    public override sbyte ToSByte()
    {
      return (sbyte)int64Value;
    }

    public override byte ToByte()
    {
      return (byte)int64Value;
    }

    public override short ToInt16()
    {
      return (short)int64Value;
    }

    public override ushort ToUInt16()
    {
      return (ushort)int64Value;
    }

    public override int ToInt32()
    {
      return (int)int64Value;
    }

    public override uint ToUInt32()
    {
      return (uint)int64Value;
    }

    public override long ToInt64()
    {
      return int64Value;
    }

    public override ulong ToUInt64()
    {
      return (ulong)int64Value;
    }

    /// <summary>
    /// Converts implicitly, so values beyond 2^24 for float, or 2^53 for double, are rounded.
    /// </summary>
    public override float ToSingle()
    {
      return int64Value;
    }

    public override double ToDouble()
    {
      return int64Value;
    }

    /// <summary>
    /// Checked, like DoubleValue.ChangeType; with fromUnsigned the value is first read as ulong.
    /// </summary>
    public override object ChangeType(Type targetType, bool fromUnsigned)
    {
      // Int128 holds every long and every ulong, so each checked cast below sees the true number.
      // The unsigned read of -1 is 18446744073709551615: converting that to ulong fits, while
      // converting it to long throws.
      Int128 value = fromUnsigned ? (ulong)int64Value : int64Value;
      // IntPtr and UIntPtr have TypeCode.Object, so they must be matched before the switch.
      if (targetType == typeof(IntPtr))
        return checked((nint)value);
      else if (targetType == typeof(UIntPtr))
        return checked((nuint)value);
      switch (Type.GetTypeCode(targetType))
      {
        case TypeCode.Byte:
          return checked((byte)value);
        case TypeCode.SByte:
          return checked((sbyte)value);
        case TypeCode.Int16:
          return checked((short)value);
        case TypeCode.UInt16:
          return checked((ushort)value);
        case TypeCode.Int32:
          return checked((int)value);
        case TypeCode.UInt32:
          return checked((uint)value);
        case TypeCode.Int64:
          return checked((long)value);
        case TypeCode.UInt64:
          return checked((ulong)value);
        // Unchecked because every Int128 lies within double's range; large values are rounded.
        case TypeCode.Double:
          return (double)value;
        // Any other target, including Single, Char, Boolean and Object, throws ArgumentException.
        default:
          throw new ArgumentException();
      }
    }
  }
}
