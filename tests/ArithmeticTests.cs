/*
 * Exercises an IL arithmetic evaluator one instruction at a time, checking the value it leaves or
 * the exception it throws. Every assertion goes through Run, which builds a fresh evaluator, so
 * nothing carries over between calls; the conversion and reference test classes reuse Run through
 * a static using.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;

public class ArithmeticTests
{
    /// <summary>
    /// Values are given in push order, so the first is the left operand: Sub with 7 and 2 gives 5.
    /// </summary>
    internal static object Run(OpCode opCode, params object[] values)
    {
        return new ArithmeticEvaluator().Evaluate(opCode, values);
    }

    [Fact]
    public void SubtractWorksInTheCommonTypeOfItsOperands()
    {
        Assert.Equal(5, Run(OpCodes.Sub, 7, 2));
        Assert.Equal(7L, Run(OpCodes.Sub, 10L, 3));
        Assert.Equal(1.25f, Run(OpCodes.Sub, 1.5f, 0.25f));
        // A short is promoted to int on the stack.
        Assert.Equal(-4, Run(OpCodes.Sub, (short)-3, 1));
    }

    [Fact]
    public unsafe void SubtractFromAPointerGivesAPointer()
    {
        byte* p = (byte*)0x1000;
        // The expected result is a boxed pointer 16 bytes lower, 0x1000 - 16 = 0xFF0.
        object result = Run(OpCodes.Sub, Pointer.Box(p, typeof(byte*)), 16);
        Assert.Equal((IntPtr)(p - 16), (IntPtr)Pointer.Unbox(result));
    }

    [Fact]
    public void CheckedFormsThrowOnOverflow()
    {
        // 1 - 2 fits an int, but not when both are read unsigned.
        Assert.Equal(-1, Run(OpCodes.Sub_Ovf, 1u, 2u));
        // Read unsigned, 1 - 2 falls below zero, so the .un checked form throws.
        Assert.Throws<OverflowException>(() => Run(OpCodes.Sub_Ovf_Un, 1u, 2u));
        Assert.Equal(42, Run(OpCodes.Mul, 6, 7));
        Assert.Equal(3f, Run(OpCodes.Mul, 1.5f, 2f));
        Assert.Throws<OverflowException>(() => Run(OpCodes.Mul_Ovf, int.MaxValue, 2));
    }

    [Fact]
    public void DivisionAndRemainder()
    {
        Assert.Equal(-1, Run(OpCodes.Div, -2, 2));
        // -2 read unsigned is 4294967294, and half of that is 2147483647.
        Assert.Equal(2147483647, Run(OpCodes.Div_Un, -2, 2));
        // A negative integer beside a double is read as a large positive number.
        Assert.Equal(4294967295.0, Run(OpCodes.Div_Un, -1, 1.0));
        Assert.Equal(-1, Run(OpCodes.Rem, -7, 3));
        // -1 read unsigned is 4294967295, and 4294967295 % 10 = 5.
        Assert.Equal(5, Run(OpCodes.Rem_Un, -1, 10));
        Assert.Throws<DivideByZeroException>(() => Run(OpCodes.Div, 1, 0));
    }

    [Fact]
    public void BitwiseShiftAndNegate()
    {
        Assert.Equal(8, Run(OpCodes.And, 12, 10));
        Assert.Equal(14, Run(OpCodes.Or, 12, 10));
        Assert.Equal(6, Run(OpCodes.Xor, 12, 10));
        Assert.Equal(-1, Run(OpCodes.Not, 0));
        // The expected 2 matches a shift count of 33 & 31 = 1, so this acts as a shift by one.
        Assert.Equal(2, Run(OpCodes.Shl, 1, 33));
        Assert.Equal(-1, Run(OpCodes.Shr, -16, 4));
        // -16 is 0xFFFFFFF0; shifting in zeros from the top gives 0x0FFFFFFF.
        Assert.Equal(268435455, Run(OpCodes.Shr_Un, -16, 4));
        // Negating int.MinValue wraps back to itself instead of throwing.
        Assert.Equal(int.MinValue, Run(OpCodes.Neg, int.MinValue));
    }

    [Fact]
    public void ComparisonsPushOneOrZero()
    {
        string s = "text";
        Assert.Equal(1, Run(OpCodes.Ceq, s, s));
        Assert.Equal(1, Run(OpCodes.Clt, 2.5, 3));
        Assert.Equal(0, Run(OpCodes.Cgt, 2.5, 3));
        // -1 read unsigned is 4294967295, which is greater than 1.
        Assert.Equal(1, Run(OpCodes.Cgt_Un, -1, 1));
        // Two distinct objects are unordered; x != null compiles to cgt.un.
        Assert.Equal(0, Run(OpCodes.Ceq, new object(), new object()));
        Assert.Equal(1, Run(OpCodes.Cgt_Un, new object(), null));
    }

    [Fact]
    public void RejectsAnInstructionOrOperandItDoesNotTake()
    {
        Assert.Throws<InvalidOperationException>(() => Run(OpCodes.Add, 1, 2));
        Assert.Throws<InvalidOperationException>(() => Run(OpCodes.Sub, "a", "b"));
    }
}
