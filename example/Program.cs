using System;
using System.Globalization;

public partial class DynamicCodeEmitter
{
  // Puts the numbers given as arguments into stack values and prints a few results, for example
  // dotnet run --project example -- 2.5 300 65
  public static void Main(string[] args)
  {
    StackValue sum = new DoubleValue(0);
    foreach (string arg in args)
    {
      DoubleValue number = new DoubleValue(double.Parse(arg, CultureInfo.InvariantCulture));
      sum = DoubleValue.Add(sum, number, false, true);
      try
      {
        Console.WriteLine("{0} as Byte (checked): {1}", arg, number.ChangeType(typeof(byte), false));
      }
      catch (OverflowException)
      {
        Console.WriteLine("{0} as Byte (checked): overflow", arg);
      }
      char[] letter = new char[1];
      new ArrayElementRef(letter, 0).SetValue(number.ToInt32());
      Console.WriteLine("{0} stored into a char[]: U+{1:X4}", arg, (int)letter[0]);
    }
    Console.WriteLine("Sum: {0}", sum.ToDouble().ToString(CultureInfo.InvariantCulture));
  }
}
