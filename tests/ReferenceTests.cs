/*
 * Checks the evaluator's memory, field, array and function-pointer instructions against real
 * storage: a 16-byte unmanaged block, a Sample instance and its static field, and managed arrays.
 * Token operands such as a Type, FieldInfo or MethodInfo come first, followed by the stack values
 * in push order, and stores return null because they push nothing.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using Xunit;
using static ArithmeticTests;

public class ReferenceTests
{
    private struct Pair
    {
        public int First;
        public int Second;
    }

    private class Sample
    {
        public int Number;
        public short Small;
        public static string Name;
    }

    [Fact]
    public void StoresAndLoadsThroughRawMemory()
    {
        // 16 bytes holds the widest value stored here, the 8-byte double or the two-int Pair; the
        // finally frees the block even when an assertion fails.
        IntPtr p = Marshal.AllocHGlobal(16);
        try
        {
            Assert.Null(Run(OpCodes.Stind_I4, p, 123456));
            Assert.Equal(123456, Run(OpCodes.Ldind_I4, p));
            // A store narrows the stack value to the width of the instruction.
            Run(OpCodes.Stind_I2, p, 70000);
            // 4464 is below 32768, so its top bit is clear and the signed and unsigned loads
            // agree.
            Assert.Equal(4464, Run(OpCodes.Ldind_U2, p));
            Assert.Equal(4464, Run(OpCodes.Ldind_I2, p));
            Run(OpCodes.Stind_I1, p, 255);
            // The stored byte 0xFF is sign-extended by ldind.i1 to -1.
            Assert.Equal(-1, Run(OpCodes.Ldind_I1, p));
            Run(OpCodes.Stind_R8, p, 2.5);
            Assert.Equal(2.5, Run(OpCodes.Ldind_R8, p));
            Run(OpCodes.Stobj, typeof(Pair), p, new Pair { First = 1, Second = 2 });
            Assert.Equal(new Pair { First = 1, Second = 2 }, Run(OpCodes.Ldobj, typeof(Pair), p));
            Assert.Throws<InvalidOperationException>(() => Run(OpCodes.Ldobj, typeof(string), p));
        }
        finally
        {
            Marshal.FreeHGlobal(p);
        }
    }

    [Fact]
    public void StoresAndLoadsFields()
    {
        Sample sample = new Sample();
        FieldInfo number = typeof(Sample).GetField("Number");
        Run(OpCodes.Stfld, number, sample, 41);
        Assert.Equal(41, Run(OpCodes.Ldfld, number, sample));
        // The stored value is narrowed to the field's type.
        Run(OpCodes.Stfld, typeof(Sample).GetField("Small"), sample, 70000);
        // Only the low 16 bits are kept: 70000 - 65536 = 4464.
        Assert.Equal((short)4464, sample.Small);
        FieldInfo name = typeof(Sample).GetField("Name");
        string text = "shared";
        Run(OpCodes.Stsfld, name, text);
        Assert.Same(text, Run(OpCodes.Ldsfld, name));
    }

    [Fact]
    public void StoresAndLoadsArrayElements()
    {
        int[] numbers = new int[3];
        Run(OpCodes.Stelem_I4, numbers, 1, 9);
        Assert.Equal(9, Run(OpCodes.Ldelem_I4, numbers, 1));
        // Index 5 is past the end of the three-element array.
        Assert.Throws<IndexOutOfRangeException>(() => Run(OpCodes.Ldelem_I4, numbers, 5));
        object[] objects = new object[2];
        object item = new object();
        Run(OpCodes.Stelem_Ref, objects, 1, item);
        Assert.Same(item, Run(OpCodes.Ldelem_Ref, objects, 1));
    }

    [Fact]
    public void LoadsAMethodsEntryPoint()
    {
        MethodInfo method = typeof(Math).GetMethod("Abs", new[] { typeof(int) });
        Assert.Equal(method.MethodHandle.GetFunctionPointer(), Run(OpCodes.Ldftn, method));
    }
}
