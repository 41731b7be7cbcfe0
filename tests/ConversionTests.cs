/*
 * Checks the evaluator's conv instructions. Checked forms must throw OverflowException when out of
 * range and truncate when in range, unchecked forms wrap to the target width, and results come
 * back widened to a stack type such as int, long, double or IntPtr.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using Xunit;
using static ArithmeticTests;

public class ConversionTests
{
    [Fact]
    public unsafe void CheckedConversionsKeepValuesInRange()
    {
        // 3.9 truncates toward zero to 3, which fits an sbyte.
        Assert.Equal(3, Run(OpCodes.Conv_Ovf_I1, 3.9));
        Assert.Equal(255, Run(OpCodes.Conv_Ovf_U1, 255));
        Assert.Equal(2L, Run(OpCodes.Conv_Ovf_I8, 2.5f));
        // -1 read unsigned is 4294967295, which fits a uint, and the result is pushed back as the
        // int -1.
        Assert.Equal(-1, Run(OpCodes.Conv_Ovf_U4_Un, -1));
        Assert.Equal(7, Run(OpCodes.Conv_Ovf_I4, (DayOfWeek)7));
        Assert.Equal(42, Run(OpCodes.Conv_Ovf_I4, (IntPtr)42));
        byte* p = (byte*)0x2000;
        Assert.Equal((IntPtr)p, Run(OpCodes.Conv_Ovf_I, Pointer.Box(p, typeof(byte*))));
    }

    [Fact]
    public void CheckedConversionsThrowOutOfRange()
    {
        Assert.Throws<OverflowException>(() => Run(OpCodes.Conv_Ovf_I1, 300.0));
        Assert.Throws<OverflowException>(() => Run(OpCodes.Conv_Ovf_U4, -1));
        // The .un forms read the source as unsigned first.
        Assert.Throws<OverflowException>(() => Run(OpCodes.Conv_Ovf_I4_Un, -1));
        Assert.Throws<OverflowException>(() => Run(OpCodes.Conv_Ovf_I1_Un, -1.0));
        Assert.Throws<OverflowException>(() => Run(OpCodes.Conv_Ovf_I2_Un, 40000.0));
        Assert.Throws<InvalidOperationException>(() => Run(OpCodes.Conv_Ovf_I4, "7"));
    }

    [Fact]
    public void UncheckedConversionsWrap()
    {
        // 300 keeps only its low byte: 300 - 256 = 44.
        Assert.Equal(44, Run(OpCodes.Conv_I1, 300));
        Assert.Equal(255, Run(OpCodes.Conv_U1, -1));
        // 70000 keeps only its low 16 bits: 70000 - 65536 = 4464.
        Assert.Equal(4464, Run(OpCodes.Conv_I2, 70000));
        // The stack holds a ulong as a long.
        Assert.Equal(-1L, Run(OpCodes.Conv_U8, -1));
        Assert.Equal(1f, Run(OpCodes.Conv_R4, 1));
        Assert.Equal(7.0, Run(OpCodes.Conv_R8, 7L));
        // -1 is read unsigned as 4294967295 before being converted to double.
        Assert.Equal(4294967295.0, Run(OpCodes.Conv_R_Un, -1));
        Assert.Equal((IntPtr)5, Run(OpCodes.Conv_I, 5));
        Assert.Equal((IntPtr)3, Run(OpCodes.Conv_I, (DayOfWeek)3));
    }
}
