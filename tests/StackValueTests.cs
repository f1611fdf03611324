/*
 * xUnit facts that pin the behaviour of the stack values: arithmetic and checked conversion, the
 * fromUnsigned flag, the coercion each class applies in SetValue, pointer arithmetic and
 * comparison, field and array-element stores, cloning, and wrappers. Address boxes a chosen number
 * as an int*, so pointer arithmetic and comparison run on known addresses. The Point pointer and
 * PointerOperand tests instead take the address of a real local. Comparison results are read as
 * integers: the tests expect 64 for equal, 2 for less and 8 for greater.
 */
using System;
using System.Reflection;
using Xunit;

public partial class DynamicCodeEmitter
{
  public class StackValueTests
  {
    /// <summary>
    /// A negative value, an in-range value and a value beyond byte, for the checked conversions.
    /// </summary>
    public enum Small { Minus = -1, Two = 2, Big = 300 }

    /// <summary>
    /// Backed by uint with all bits set, so a signed read gives -1.
    /// </summary>
    public enum Wide : uint { All = 0xFFFFFFFF }

    /// <summary>
    /// A struct, so a field write shows only through a held box, an array element or a pointer.
    /// </summary>
    public struct Point
    {
      public int X;
    }

    /// <summary>
    /// A class, so a field store through any reference changes the shared instance.
    /// </summary>
    public class Holder
    {
      public int X;
    }

    private static readonly FieldInfo PointX = typeof(Point).GetField("X");

    /// <summary>
    /// The number is cast to nint before void*, so a negative number such as -16 becomes an address
    /// just below the top of the address space.
    /// </summary>
    private static unsafe PointerValue Address(long address)
    {
      return new PointerValue(Pointer.Box((void*)(nint)address, typeof(int*)), typeof(int*));
    }

    [Fact]
    public void DoubleArithmeticFollowsIeeeAndUnwrapsEnums()
    {
      Assert.Equal(-2.5, DoubleValue.Subtract(new DoubleValue(5.0), new DoubleValue(7.5), false, false).ToDouble());
      // Small.Two reads as 2, so 1.5 + 2 gives 3.5.
      Assert.Equal(3.5, DoubleValue.Add(new DoubleValue(1.5), new EnumValue(Small.Two), false, true).ToDouble());
      // double.MaxValue * 2 gives +Infinity instead of throwing, even with the first flag set.
      Assert.Equal(double.PositiveInfinity, DoubleValue.Multiply(new DoubleValue(double.MaxValue), new Int32Value(2), true, false).ToDouble());
      Assert.Equal(-4.0, DoubleValue.Negate(new Int16Value(4)).ToDouble());
    }

    [Fact]
    public void DoubleChangeTypeIsChecked()
    {
      Assert.Throws<OverflowException>(() => new DoubleValue(300.0).ChangeType(typeof(byte), false));
      Assert.Throws<OverflowException>(() => new DoubleValue(double.NaN).ChangeType(typeof(int), false));
      // 2.7 is expected to truncate toward zero, giving 2.
      Assert.Equal(2, new DoubleValue(2.7).ChangeType(typeof(int), false));
      Assert.Equal((sbyte)-1, new DoubleValue(-1.0).ChangeType(typeof(sbyte), false));
      // The same -1.0 that fits sbyte above is expected to overflow once fromUnsigned is set.
      Assert.Throws<OverflowException>(() => new DoubleValue(-1.0).ChangeType(typeof(sbyte), true));
      Assert.Throws<ArgumentException>(() => new DoubleValue(1.0).ChangeType(typeof(float), false));
    }

    [Fact]
    public void IntegerChangeTypeReadsTheFlagAsUnsigned()
    {
      // Read as unsigned, Minus becomes 4294967295. Without the flag, -1 cannot become a uint and
      // throws.
      Assert.Equal(4294967295u, new EnumValue(Small.Minus).ChangeType(typeof(uint), true));
      Assert.Throws<OverflowException>(() => new EnumValue(Small.Minus).ChangeType(typeof(uint), false));
      Assert.Throws<OverflowException>(() => new EnumValue(Small.Big).ChangeType(typeof(byte), true));
      // The expected result is 4294967295, the 32-bit unsigned reading of -1, not 65535.
      Assert.Equal(4294967295u, new Int16Value(-1).ChangeType(typeof(uint), true));
      // nuint.MaxValue fits ulong only when the flag reads it as unsigned.
      Assert.Equal(ulong.MaxValue, new UIntPtrValue(nuint.MaxValue).ChangeType(typeof(ulong), true));
      Assert.Throws<OverflowException>(() => new UIntPtrValue(nuint.MaxValue).ChangeType(typeof(ulong), false));
      Assert.Throws<OverflowException>(() => new IntPtrValue(300).ChangeType(typeof(byte), false));
      Assert.Equal((ushort)0x1000, Address(0x1000).ChangeType(typeof(ushort), false));
      Assert.Throws<ArgumentException>(() => new IntPtrValue(1).ChangeType(typeof(string), false));
    }

    [Fact]
    public void SmallValuesReadAsOtherPrimitivesThroughTheirStackForm()
    {
      // -1 keeps its low 8 bits, giving 255.
      Assert.Equal(255, new Int16Value(-1).ToByte());
      Assert.Equal(-5L, new Int16Value(-5).ToInt64());
      Assert.Equal(65535, new UInt16Value(65535).ToNumeric().ToInt32());
      Assert.True(new BooleanValue(true).ToBoolean());
      Assert.False(new BooleanValue(false).ToBoolean());
      Assert.Equal(65.0, new CharValue('A').ToDouble());
      // 200 wraps to -56, since 200 - 256 = -56.
      Assert.Equal(-56, new ByteValue(200).ToSByte());
      Assert.Equal(4294967295u, new SByteValue(-1).ToUInt32());
      Assert.Equal(-1, new UInt32Value(uint.MaxValue).ToNumeric().ToInt32());
      // The widening turns ulong.MaxValue into the Int64Value -1.
      ConvertibleValue widened = new UInt64Value(ulong.MaxValue).ToNumeric();
      Assert.IsType<Int64Value>(widened);
      Assert.Equal(-1L, widened.ToInt64());
      Assert.Equal(12, new StringValue("12").ToInt32());
      Assert.False(new StringValue(null).ToBoolean());
      // 3.9 is expected to truncate to 3, where Convert.ToByte would round it to 4.
      Assert.Equal(3, new DoubleValue(3.9).ToByte());
      // The stack form of a byte is Int32, so that is the TypeCode reported.
      Assert.Equal(TypeCode.Int32, new ByteValue(1).GetTypeCode());
    }

    [Fact]
    public void SetValueKeepsEachClassRule()
    {
      // 40000 exceeds short.MaxValue, which is 32767.
      Assert.Throws<OverflowException>(() => new Int16Value(0).SetValue(40000));
      StringValue text = new StringValue("x");
      text.SetValue(null);
      Assert.Null(text.GetValue());
      // ObjectValue is expected to refuse a string at construction.
      Assert.Throws<ArgumentException>(() => new ObjectValue("x"));
      // EnumValue is expected to reject both null and a plain int.
      Assert.Throws<ArgumentException>(() => new EnumValue(Small.Two).SetValue(null));
      Assert.Throws<InvalidCastException>(() => new EnumValue(Small.Two).SetValue(3));
      Assert.Throws<InvalidCastException>(() => new MethodValue(null).SetValue("x"));
      Assert.Throws<InvalidCastException>(() => new ArrayValue(null).SetValue(5));
      DoubleValue number = new DoubleValue(0);
      // The string "1.5e1" is expected to be parsed as 15.
      number.SetValue("1.5e1");
      Assert.Equal(15.0, number.ToDouble());
    }

    [Fact]
    public void PointerArithmeticReboxesWithThePointerType()
    {
      // 0x1000 + 0x10 gives 0x1010, and the result is expected to stay a boxed int* pointer.
      StackValue sum = PointerValue.AddOffset(new Int32Value(0x10), Address(0x1000), true, false);
      Assert.Equal(typeof(int*), sum.GetNativeType());
      Assert.IsType<Pointer>(sum.GetValue());
      Assert.Equal(0x1010L, sum.ToInt64());
      Assert.Equal(0xFF0L, PointerValue.SubtractOffset(Address(0x1000), new Int32Value(0x10), true, false).ToInt64());
      // Address(-16) plus 0x20 wraps past zero to 0x10. The test expects overflow with the first
      // flag set and 0x10 without it.
      Assert.Throws<OverflowException>(() => PointerValue.AddOffset(Address(-16), new Int32Value(0x20), true, true));
      Assert.Equal(0x10L, PointerValue.AddOffset(Address(-16), new Int32Value(0x20), false, true).ToInt64());
      // 0x10 - 0x20 would go below zero.
      Assert.Throws<OverflowException>(() => PointerValue.SubtractOffset(Address(0x10), new Int32Value(0x20), true, true));
      // With no pointer operand, InvalidCastException is expected.
      Assert.Throws<InvalidCastException>(() => PointerValue.AddOffset(new Int32Value(1), new Int32Value(2), false, false));
      Assert.True(Address(0).ToBoolean());
    }

    [Fact]
    public void ComparisonsGiveTheirFlags()
    {
      Assert.Equal(64, PointerValue.Compare(Address(0x1000), Address(0x1000), false).ToInt32());
      Assert.Equal(2, PointerValue.Compare(Address(0x1000), Address(0x2000), true).ToInt32());
      Assert.Equal(8, PointerValue.Compare(Address(0x2000), Address(0x1000), false).ToInt32());
      // Address(-1) is expected to be greater than 1 with the flag set and less than 1 without it,
      // so the flag selects an unsigned comparison.
      Assert.Equal(8, PointerValue.Compare(Address(-1), new Int32Value(1), true).ToInt32());
      Assert.Equal(2, PointerValue.Compare(Address(-1), new Int32Value(1), false).ToInt32());
      object shared = new object();
      // ExceptionValue compares by reference, with null ordered below any object.
      Assert.Equal(64, ExceptionValue.CompareValues(new ExceptionValue(shared), new ExceptionValue(shared)).ToInt32());
      Assert.Equal(64, ExceptionValue.CompareValues(new ExceptionValue(null), new ExceptionValue(null)).ToInt32());
      Assert.Equal(2, ExceptionValue.CompareValues(new ExceptionValue(null), new ExceptionValue(shared)).ToInt32());
      Assert.Equal(8, ExceptionValue.CompareValues(new ExceptionValue(shared), new ExceptionValue(null)).ToInt32());
      Assert.Equal(2, ExceptionValue.CompareValues(new Int32Value(1), new Int32Value(1)).ToInt32());
    }

    [Fact]
    public unsafe void FieldStoreReadsAndWritesThroughEachOwner()
    {
      Holder holder = new Holder();
      // The field of the Holder reached through an ExceptionValue is written, and reads come back
      // through the same store.
      FieldStore instanceField = new FieldStore(typeof(Holder).GetField("X"), new ExceptionValue(holder));
      instanceField.SetValue(5);
      Assert.Equal(5, holder.X);
      Assert.Equal(5, instanceField.ToInt32());

      ObjectValue boxed = new ObjectValue(new Point());
      new FieldStore(PointX, boxed).SetValue(6);
      Assert.Equal(6, ((Point)boxed.GetValue()).X);

      // The store must reach points[1] itself, not a copy of the struct.
      Point[] points = new Point[2];
      FieldStore elementField = new FieldStore(PointX, new ArrayElementRef(points, 1));
      elementField.SetValue(7);
      Assert.Equal(7, points[1].X);
      Assert.Equal(7, elementField.GetValue());

      Point point = new Point { X = 1 };
      // Writing through the Point* changes the local point.
      PointerValue pointer = new PointerValue(Pointer.Box(&point, typeof(Point*)), typeof(Point*));
      FieldStore pointedField = new FieldStore(PointX, pointer);
      pointedField.SetValue(8);
      Assert.Equal(8, point.X);
      Assert.Equal(8, pointedField.GetValue());
    }

    [Fact]
    public void ArrayElementIsCoercedToTheElementType()
    {
      char[] letters = new char[1];
      ArrayElementRef letter = new ArrayElementRef(letters, 0);
      // 65 stored into a char[] becomes 'A'.
      letter.SetValue(65);
      Assert.Equal('A', letters[0]);
      Assert.Equal(typeof(char), letter.GetNativeType());
      // 300 does not fit a byte element.
      Assert.Throws<OverflowException>(() => new ArrayElementRef(new byte[1], 0).SetValue(300));
      long[] longs = new long[1];
      new ArrayElementRef(longs, 0).SetValue(-3);
      Assert.Equal(-3L, longs[0]);
      bool[] flags = new bool[1];
      new ArrayElementRef(flags, 0).SetValue(1);
      Assert.True(flags[0]);
      object[] objects = new object[1];
      ArrayElementRef any = new ArrayElementRef(objects, 0);
      // An object[] keeps the boxed short without coercing it, and reports object as its native
      // type.
      any.SetValue((short)4);
      Assert.IsType<short>(objects[0]);
      Assert.Equal(typeof(object), any.GetNativeType());
    }

    [Fact]
    public void CloneCopiesStructsAndSharesReferences()
    {
      ObjectValue original = new ObjectValue(new Point { X = 1 });
      // The clone owns a separate Point box, so the field write on the copy leaves the original's
      // X at 1.
      StackValue copy = original.Clone();
      new FieldStore(PointX, copy).SetValue(2);
      Assert.Equal(1, ((Point)original.GetValue()).X);
      Assert.Equal(2, ((Point)copy.GetValue()).X);

      int[] numbers = new int[1];
      Assert.Same(numbers, new ArrayValue(numbers).Clone().GetValue());
      Holder holder = new Holder();
      Assert.Same(holder, new ExceptionValue(holder).Clone().GetValue());
      // A cloned FieldStore still targets the same Holder instance.
      new FieldStore(typeof(Holder).GetField("X"), new ExceptionValue(holder)).Clone().SetValue(3);
      Assert.Equal(3, holder.X);

      StackValue pointer = Address(0x1234).Clone();
      Assert.Equal(0x1234L, pointer.ToInt64());
      Assert.Equal(typeof(int*), pointer.GetNativeType());

      ExceptionValue first = new ExceptionValue(null);
      // The cloned pair still writes into the original first.
      StackValue pair = new PairValue(new Int16Value(0), first).Clone();
      Assert.Equal(typeof(short), pair.GetNativeType());
      pair.SetValue(9);
      Assert.Equal((short)9, first.GetValue());
    }

    [Fact]
    public void NativeIntegersEnumsAndMethodsConvertThroughTheirInnerValue()
    {
      IntPtrValue native = new IntPtrValue(unchecked((nint)0x1_0000_0000L));
      // Only the low 32 bits survive in a 32-bit process, so 0x1_0000_0000 reads as 0 there.
      Assert.Equal(IntPtr.Size == 4 ? 0L : 0x1_0000_0000L, native.ToInt64());
      Assert.Equal(IntPtr.Size == 4 ? TypeCode.Int32 : TypeCode.Int64, native.GetTypeCode());
      UIntPtrValue unsigned = new UIntPtrValue(nuint.MaxValue);
      Assert.Equal(-1L, unsigned.ToInt64());
      Assert.Equal(nuint.MaxValue, unsigned.ToUIntPtr());
      EnumValue wide = new EnumValue(Wide.All);
      // The stack form of Wide.All is an Int32Value, read as -1, while the native type stays Wide.
      Assert.Equal(-1, wide.ToInt32());
      Assert.Equal(typeof(Wide), wide.GetNativeType());
      Assert.Equal(Wide.All, wide.Clone().GetValue());
      Assert.IsType<Int32Value>(wide.AsValue());
      MethodBase method = typeof(StackValueTests).GetMethod(nameof(Address), BindingFlags.NonPublic | BindingFlags.Static);
      MethodValue methodValue = new MethodValue(method);
      // The expected pointer is the method's function pointer.
      Assert.Equal(method.MethodHandle.GetFunctionPointer(), methodValue.ToIntPtr());
      Assert.True(methodValue.ToBoolean());
    }

    [Fact]
    public void PairAndWrapperHandOnToTheirValues()
    {
      Int16Value second = new Int16Value(0);
      ExceptionValue first = new ExceptionValue(null);
      // SetValue is expected to reach both members as a short, so 40000 overflows.
      new PairValue(second, first).SetValue(5);
      Assert.Equal((short)5, second.GetValue());
      Assert.Equal((short)5, first.GetValue());
      Assert.Throws<OverflowException>(() => new PairValue(second, first).SetValue(40000));

      Int32Value inner = new Int32Value(3);
      ValueWrapper wrapper = new ValueWrapper(inner);
      // A long 9 passes through to the inner Int32Value.
      wrapper.SetValue(9L);
      Assert.Equal(9, inner.ToInt32());
      Assert.Equal(9, wrapper.ToInt32());
      Assert.Equal(typeof(int), wrapper.GetNativeType());
      Assert.True(wrapper.IsNullValue());
    }

    [Fact]
    public unsafe void PointerOperandReadsAndWritesAtItsAddress()
    {
      int cell = 5;
      PointerOperand operand = new PointerOperand(typeof(int), (nint)(&cell));
      Assert.Equal(5, operand.GetValue());
      // The clone still points at cell, so writing 9 changes it.
      operand.Clone().SetValue(9);
      Assert.Equal(9, cell);
    }
  }
}
