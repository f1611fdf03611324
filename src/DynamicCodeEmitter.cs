using System;
using System.Data;
using System.Drawing;

public partial class DynamicCodeEmitter
{
  private sealed partial class DoubleValue : ConvertibleValue
  {
    private double doubleValue;

    public override TypeCode GetTypeCode()
    {
      return TypeCode.Double;
    }

    /// <summary>
    /// This is an unchecked cast, so the fraction is dropped toward zero (3.9 gives 3). Values
    /// outside 0 to 255, and NaN, give an unspecified result rather than an exception.
    /// </summary>
    public override byte ToByte()
    {
      return (byte)doubleValue;
    }

    public override short ToInt16()
    {
      return (short)doubleValue;
    }

    public override char ToChar()
    {
      // The value goes through ushort because char is a 16-bit code unit, so 65.0 becomes 'A'.
      return (char)(ushort)doubleValue;
    }

    public override ushort ToUInt16()
    {
      return (ushort)doubleValue;
    }

    /// <summary>
    /// The unwrap flag decides whether each operand is first replaced by its AsValue() result
    /// before it is read as a double, and both operands are treated the same way. The sum follows
    /// IEEE double rules, so overflow gives infinity instead of an exception.
    /// </summary>
    public static StackValue Add(StackValue left, StackValue right, bool checkOverflow, bool unwrap)
    {
        return new DoubleValue(
          (unwrap ? left.AsValue() : left).ToDouble()
        + (unwrap ? right.AsValue() : right).ToDouble()
        );
    }

    public override IntPtr ToIntPtr()
    {
      // On a 32-bit process the double is cut to int before it is widened, because a 4-byte IntPtr
      // cannot hold more. On 64-bit it converts straight to long.
      return new IntPtr(IntPtr.Size == 4 ? (long)(int)doubleValue : (long)doubleValue);
    }
    public static StackValue Negate(StackValue value)
    {
      //Это унарный минус, как в «1 + -1»
      return new DoubleValue(-value.ToDouble());
    }

    public override float ToSingle()
    {
      return (float)doubleValue;
    }

    public override long ToInt64()
    {
      return (long)doubleValue;
    }
    public override object GetValue()
    {
      return doubleValue;
    }

    public override sbyte ToSByte()
    {
      return (sbyte)doubleValue;
    }

    /// <summary>
    /// Computes left minus right, reading the operands as in Add, so 5.0 and 7.5 give -2.5.
    /// </summary>
    public static StackValue Subtract(StackValue left, StackValue right, bool checkOverflow, bool unwrap)
    {
        return new DoubleValue(
          (unwrap ? left.AsValue() : left).ToDouble()
        - (unwrap ? right.AsValue() : right).ToDouble()
        );
    }
    /// <summary>
    /// Unlike the To* methods, each integer conversion here is checked, so 300.0 to Byte throws
    /// OverflowException instead of wrapping, and so does NaN. Fractions are still truncated, so
    /// 2.7 to Int32 gives 2.
    /// </summary>
    public override object ChangeType(Type targetType, bool fromUnsigned)
    {
      //Теперь пройдемся по всем типам на C# и сделаем приведение
      if (targetType == typeof(IntPtr))
        return new IntPtr(checked((long)doubleValue));
      else if (targetType == typeof(UIntPtr))
        return new UIntPtr(checked((ulong)doubleValue));
      switch (Type.GetTypeCode(targetType))
      {
        case TypeCode.Byte:
          return checked((byte)doubleValue);
        case TypeCode.SByte:
          // With fromUnsigned set, the double is first converted to uint inside the checked
          // context, so a negative value throws even when it would fit. For example, -1.0 throws
          // with the flag set and returns -1 without it.
          return fromUnsigned ? checked((sbyte)(uint)doubleValue) : checked((sbyte)doubleValue);
        case TypeCode.Int16:
          // Follows the same two-step rule as SByte: 40000.0 throws either way, and -5.0 throws
          // only when fromUnsigned is set.
          return fromUnsigned ? checked((short)(uint)doubleValue) : checked((short)doubleValue);
        case TypeCode.UInt16:
          return checked((ushort)doubleValue);
        case TypeCode.Int32:
          return checked((int)doubleValue);
        case TypeCode.UInt32:
          return checked((uint)doubleValue);
        case TypeCode.Int64:
          return checked((long)doubleValue);
        case TypeCode.UInt64:
          return checked((ulong)doubleValue);
        case TypeCode.Double:
          return doubleValue;
        // Single, Decimal, Boolean, Char, String and any other code not listed above are rejected
        // with ArgumentException.
        default:
          throw new ArgumentException();
      }
    }

    public override int ToInt32()
    {
      return (int)doubleValue;
    }

    public override uint ToUInt32()
    {
      return (uint)doubleValue;
    }

    public static StackValue Multiply(StackValue left, StackValue right, bool checkOverflow, bool unwrap)
    {
        return new DoubleValue(
          (unwrap ? left.AsValue() : left).ToDouble()
        * (unwrap ? right.AsValue() : right).ToDouble()
        );
    }

    public override Type GetNativeType()
    {
      return typeof(double);
    }

    public override double ToDouble()
    {
      return doubleValue;
    }
    public DoubleValue(double value)
    {
      doubleValue = value;
    }

    public override StackValue Clone()
    {
      return new DoubleValue(doubleValue);
    }

    public override void SetValue(object value)
    {
      doubleValue = Convert.ToDouble(value);
    }
  }
  private sealed partial class StringValue : ConvertibleValue
  {
    /// <summary>
    /// Can be null, because SetValue stores null for a null argument instead of converting it.
    /// </summary>
    private string stringValue;

    public override bool ToBoolean()
    {
      // Truth depends only on whether the reference is null, so any non-null string, whatever its
      // content, is true.
      return stringValue != null;
    }

    public override StackValue Clone()
    {
      return new StringValue(stringValue);
    }

    public override void SetValue(object value)
    {
      // Non-null values go through Convert.ToString, which formats numbers with the current
      // culture, so 1.5 may be stored with a comma as the decimal separator.
      stringValue = value == null ? null : Convert.ToString(value);
    }
    public override string ToString()
    {
      return stringValue;
    }

    public override object GetValue()
    {
      return stringValue;
    }

    public override TypeCode GetTypeCode()
    {
      return TypeCode.Object;
    }

    public StringValue(string value)
    {
      stringValue = value;
    }
  }

  //Этот класс является классом short.
  private sealed class Int16Value : StackValue
  {
    private short int16Value;

    /// <summary>
    /// Widening keeps the sign, so -5 becomes Int32 -5.
    /// </summary>
    public  override ConvertibleValue ToNumeric()
    {
      return new Int32Value(
          ToInt32()
      );
    }

    public override short ToInt16()
    {
      return int16Value;
    }

    public override void SetValue(object value)
    {
      // Convert.ToInt16 throws OverflowException for values outside -32768 to 32767, such as
      // 40000, and a null argument gives 0.
      int16Value = Convert.ToInt16(value);
    }

    public override byte ToByte()
    {
      // Keeps the low 8 bits, so -1 becomes 255 and 300 becomes 44.
      return (byte)int16Value;
    }

    public override int ToInt32()
    {
      return int16Value;
    }

    public override object GetValue()
    {
      return int16Value;
    }

    public override ushort ToUInt16()
    {
      return (ushort)int16Value;
    }

    public override sbyte ToSByte()
    {
      return (sbyte)int16Value;
    }

    public override StackValue Clone()
    {
      return new Int16Value(int16Value);
    }

    public Int16Value(short value)
    {
      int16Value = value;
    }

    public override Type GetNativeType()
    {
      return typeof(short);
    }

    public override uint ToUInt32()
    {
      // Sign-extends before reinterpreting, so -1 becomes 4294967295.
      return (uint)int16Value;
    }
  }
  private sealed class UInt16Value : StackValue
  {
    private ushort uint16Value;

    public override byte ToByte()
    {
      return (byte)uint16Value;
    }

    public override StackValue Clone()
    {
      return new UInt16Value(uint16Value);
    }

    public override object GetValue()
    {
      return uint16Value;
    }

    /// <summary>
    /// Zero-extends, so 65535 stays 65535 as an Int32, whereas in Int16Value the same bits mean -1.
    /// </summary>
    public override ConvertibleValue ToNumeric()
    {
      return new Int32Value(
          ToInt32()
      );
    }

    public override Type GetNativeType()
    {
      return typeof(ushort);
    }

    public override int ToInt32()
    {
      return uint16Value;
    }

    public override short ToInt16()
    {
      // Reinterprets the 16 bits, so 65535 becomes -1 and 32768 becomes -32768.
      return (short)uint16Value;
    }

    public override sbyte ToSByte()
    {
      return (sbyte)uint16Value;
    }

    public override void SetValue(object value)
    {
      // Throws OverflowException for negative input or values above 65535.
      uint16Value = Convert.ToUInt16(value);
    }

    public override uint ToUInt32()
    {
      return uint16Value;
    }

    public override ushort ToUInt16()
    {
      return uint16Value;
    }

    public UInt16Value(ushort value)
    {
      uint16Value = value;
    }
  }
  //Этот класс является классом bool.
  private sealed class BooleanValue : StackValue
  {
    private bool boolValue;

    public override object GetValue()
    {
      return boolValue;
    }

    public override StackValue Clone()
    {
      return new BooleanValue(boolValue);
    }
    /// <summary>
    /// The result is an Int32Value holding 1 for true and 0 for false, taken from ToInt32.
    /// </summary>
    public override ConvertibleValue ToNumeric()
    {
      return new Int32Value(
          ToInt32()
      );
    }

    public override int ToInt32()
    {
      if (boolValue)
        return 1;
      else
        return 0;
    }

    public override void SetValue(object value)
    {
      // Convert.ToBoolean treats any non-zero number as true and reads the strings "True" and
      // "False" in any letter case. Other strings throw FormatException.
      boolValue = Convert.ToBoolean(value);
    }
    public BooleanValue(bool value)
    {
      boolValue = value;
    }
  }
  //Этот класс позволяет сконвертировать char в байт и из байта
  private sealed partial class CharValue : StackValue
  {
    private char charValue;

    public override sbyte ToSByte()
    {
      // Takes the low 8 bits as a signed value, so a char with code 255 gives -1.
      return (sbyte)charValue;
    }

    public override short ToInt16()
    {
      return (short)charValue;
    }

    public override ConvertibleValue ToNumeric()
    {
      return new Int32Value(
          ToInt32()
      );
    }

    public override object GetValue()
    {
      return charValue;
    }

    public override byte ToByte()
    {
      return (byte)charValue;
    }

    public override ushort ToUInt16()
    {
      // char and ushort are both 16-bit unsigned types, so this conversion and the wider ones
      // below lose nothing.
      return charValue;
    }

    public override StackValue Clone()
    {
      return new CharValue(charValue);
    }

    public override uint ToUInt32()
    {
      return charValue;
    }

    public override void SetValue(object value)
    {
      // Convert.ToChar accepts a one-character string or an integer from 0 to 65535. Longer
      // strings and out-of-range numbers throw.
      charValue = Convert.ToChar(value);
    }

    public override int ToInt32()
    {
      return charValue;
    }

    public CharValue(char value)
    {
      charValue = value;
    }
  }
  //Этот класс позволяет сконвертировать byte в байт и из байта
  private sealed class ByteValue : StackValue
  {
    private byte byteValue;

    public override ConvertibleValue ToNumeric()
    {
      return new Int32Value(
          ToInt32()
      );
    }

    public override Type GetNativeType()
    {
      return typeof(byte);
    }

    public override sbyte ToSByte()
    {
      // This is the only narrowing conversion in this class: values from 128 to 255 wrap negative,
      // so 200 gives -56.
      return (sbyte)byteValue;
    }

    public override object GetValue()
    {
      return byteValue;
    }

    public override void SetValue(object value)
    {
      // Throws OverflowException for input outside 0 to 255.
      byteValue = Convert.ToByte(value);
    }

    public override ushort ToUInt16()
    {
      return byteValue;
    }

    public override int ToInt32()
    {
      return byteValue;
    }

    public override short ToInt16()
    {
      return byteValue;
    }

    public override StackValue Clone()
    {
      return new ByteValue(byteValue);
    }

    public override uint ToUInt32()
    {
      return byteValue;
    }
    public override byte ToByte()
    {
      return byteValue;
    }
    public ByteValue(byte value)
    {
      byteValue = value;
    }
  }
  //Этот класс позволяет сконвертировать sbyte в байт и из байта
  private sealed partial class SByteValue : StackValue
  {
    private sbyte sbyteValue;

    public override object GetValue()
    {
      return sbyteValue;
    }

    public override byte ToByte()
    {
      // Reinterprets the bits, so -1 gives 255.
      return (byte)sbyteValue;
    }

    public override void SetValue(object value)
    {
      sbyteValue = Convert.ToSByte(value);
    }

    public override int ToInt32()
    {
      return sbyteValue;
    }

    public override short ToInt16()
    {
      return sbyteValue;
    }

    public override uint ToUInt32()
    {
      // Sign-extends first, so -1 gives 4294967295 and -128 gives 4294967168.
      return (uint)sbyteValue;
    }

    public override ushort ToUInt16()
    {
      return (ushort)sbyteValue;
    }

    public override sbyte ToSByte()
    {
      return sbyteValue;
    }

    public override StackValue Clone()
    {
      return new SByteValue(sbyteValue);
    }

    public override ConvertibleValue ToNumeric()
    {
      return new Int32Value(
          ToInt32()
      );
    }

    public override Type GetNativeType()
    {
      return typeof(sbyte);
    }

    public SByteValue(sbyte value)
    {
      sbyteValue = value;
    }
  }
  //Этот класс позволяет сконвертировать uint в байт и из байта
  private sealed partial class UInt32Value : StackValue
  {
    private uint uint32Value;

    public override short ToInt16()
    {
      // Keeps the low 16 bits, so 65537 gives 1.
      return (short)uint32Value;
    }

    public override sbyte ToSByte()
    {
      return (sbyte)uint32Value;
    }

    public override byte ToByte()
    {
      return (byte)uint32Value;
    }

    public override void SetValue(object value)
    {
      // Negative input throws OverflowException.
      uint32Value = Convert.ToUInt32(value);
    }

    public override StackValue Clone()
    {
      return new UInt32Value(uint32Value);
    }

    /// <summary>
    /// Values above 2147483647 wrap negative through ToInt32, so 4294967295 becomes Int32 -1.
    /// Unlike UInt64Value, no wider type is used here.
    /// </summary>
    public override ConvertibleValue ToNumeric()
    {
      return new Int32Value(
          ToInt32()
      );
    }

    public override int ToInt32()
    {
      return (int)uint32Value;
    }

    public override object GetValue()
    {
      return uint32Value;
    }

    public override ushort ToUInt16()
    {
      return (ushort)uint32Value;
    }

    public override Type GetNativeType()
    {
      return typeof(uint);
    }

    public override uint ToUInt32()
    {
      return uint32Value;
    }

    public UInt32Value(uint value)
    {
      uint32Value = value;
    }
  }
  //Этот класс позволяет сконвертировать ulong в байт и из байта
  private sealed partial class UInt64Value : StackValue
  {
    private ulong uint64Value;

    public override long ToInt64()
    {
      return (long)uint64Value;
    }

    public override StackValue Clone()
    {
      return new UInt64Value(uint64Value);
    }

    public override short ToInt16()
    {
      return (short)uint64Value;
    }

    public override Type GetNativeType()
    {
      return typeof(ulong);
    }

    public override byte ToByte()
    {
      return (byte)uint64Value;
    }

    public override ushort ToUInt16()
    {
      return (ushort)uint64Value;
    }

    public override ulong ToUInt64()
    {
      return uint64Value;
    }

    public override int ToInt32()
    {
      // Keeps the low 32 bits, so 4294967297 gives 1.
      return (int)uint64Value;
    }

    public override void SetValue(object value)
    {
      uint64Value = Convert.ToUInt64(value);
    }

    public override uint ToUInt32()
    {
      return (uint)uint64Value;
    }

    public override object GetValue()
    {
      return uint64Value;
    }

    /// <summary>
    /// Widens into Int64Value through an unchecked cast, so values above long.MaxValue turn
    /// negative, and ulong.MaxValue becomes -1.
    /// </summary>
    public override ConvertibleValue ToNumeric()
    {
      return new Int64Value(
          ToInt64()
      );
    }

    public override sbyte ToSByte()
    {
      return (sbyte)uint64Value;
    }

    public UInt64Value(ulong value)
    {
      uint64Value = value;
    }
  }
  private sealed partial class ExceptionValue : ConvertibleValue
  {
    /// <summary>
    /// Holds any object reference or null, stored without conversion.
    /// </summary>
    private object objectValue;

    /// <summary>
    /// Compares the two boxed results with object ==, which checks reference identity, so two
    /// values boxed separately count as different even when they are equal. The same reference,
    /// including both null, gives 64. Otherwise a non-null right operand gives 2 and a null right
    /// operand gives 8; for example, a non-null left with a null right yields 8.
    /// </summary>
    public static StackValue CompareValues(StackValue left, StackValue right)
    {
      object leftObject = left.GetValue();
      object rightObject = right.GetValue();
      return new Int32Value(
        leftObject == rightObject
      ?
        64
      :
      (
        rightObject != null ?
        2 :
        8
      )
      );
    }

    public override void SetValue(object value)
    {
      objectValue = value;
    }

    public override object GetValue()
    {
      return objectValue;
    }

    public override bool ToBoolean()
    {
      // Returns true for any non-null reference.
      return objectValue != null;
    }

    public override TypeCode GetTypeCode()
    {
      return TypeCode.Object;
    }

    public override StackValue Clone()
    {
      // Copies only the reference, so both wrappers share one object and changes made inside that
      // object show through both.
      return new ExceptionValue(objectValue);
    }

    public ExceptionValue(object value)
    {
      objectValue = value;
    }
  }
  private sealed partial class PointerValue : ConvertibleValue
  {
    public override double ToDouble()
    {
      // Forwards to innerValue, which must be set before this call or a NullReferenceException
      // follows.
      return innerValue.ToDouble();
    }

    private Type boxedType;
    private StackValue innerValue;
    private object boxedObject;
  }

}
