/*
 * Interprets one IL instruction at a time over boxed values. Evaluate wraps every incoming value
 * through Wrap into its evaluation-stack form. It then reads the checked, unsigned and load
 * markers and the type suffix from the opcode name, and dispatches to a conversion, a pointer,
 * field or array access, or an arithmetic, bitwise, shift or comparison helper. The arithmetic
 * helpers shown pick a shared type code with ResolveCommonTypeCode and return a new operand, which
 * Evaluate turns back into a plain value through Push, so each pushed result passes through Wrap a
 * second time. Stores go through Store, which narrows the value to the destination type and
 * returns null.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

/**
 * 解释：
 * 此文件用于运算和解释代码
 */
public partial class ArithmeticEvaluator
{
    /// <summary>
    /// Runs one IL instruction on the values it takes from the evaluation stack, given in the
    /// order they were pushed, and returns what it pushes. Any other instruction throws
    /// InvalidOperationException.
    /// </summary>
    public object Evaluate(OpCode opCode, params object[] values)
    {
        // Every value is wrapped, tokens included, so a token in values[0] also fills stack[0] and
        // the stack operands of ldobj, stobj and the element instructions start at index 1. Cases
        // read fixed indexes, so too few values throws IndexOutOfRangeException.
        StackValue[] stack = Array.ConvertAll(values, Wrap);
        string name = opCode.Name;
        // The flags come from the name text alone: conv.ovf.i4.un sets both isChecked and
        // isUnsigned, while shr.un sets only isUnsigned.
        bool isChecked = name.Contains(".ovf");
        bool isUnsigned = name.EndsWith(".un");
        // isLoad only tells apart the ld and st halves of a shared case; every other case ignores
        // it.
        bool isLoad = name.StartsWith("ld");
        // The type an instruction's suffix names, as i1 in conv.ovf.i1.un and ldelem.i1. Such
        // instructions, and ldelem.ref and stelem.ref, go by their family, as "ldelem.".
        string suffix = name.Substring(name.IndexOf('.') + 1).Replace("ovf.", "").Replace(".un", "");
        // Trace: conv.ovf.u.un gives ovf.u.un after the first dot, then u.un, then u, which maps
        // to UIntPtr. A name with no dot, such as ldfld, has IndexOf -1, so the whole name is the
        // suffix and misses the table; sub.ovf.un reduces to un, which also misses, leaving type
        // null.
        SuffixTypes.TryGetValue(suffix, out Type type);
        // A hit, or ref, cuts the name to its prefix with the dot, so ldelem.u1 and ldelem.ref
        // both become ldelem. while conv.r.un reduces to r, misses the table and keeps its full
        // name to reach its own case. ldind.ref and stind.ref become ldind. and stind. with a null
        // type, fail the when guards and fall through to the throw.
        string family = type != null || suffix == "ref" ? name.Remove(name.IndexOf('.') + 1) : name;
        switch (family)
        {
            case "conv.":
                // Checked conversions go through the operand's ChangeType with the unsigned flag;
                // unchecked ones go through ToType. Push then rewraps the result in its stack
                // form.
                return Push(isChecked ? stack[0].ChangeType(type, isUnsigned) : ToType(stack[0], type));
            case "ldind." when type != null:
            case "stind." when type != null:
                {
                    // The address is the first stack value and the type comes from the suffix, so
                    // ldind.i2 reads through the accessor via ToInt16 and rewraps the result,
                    // while stind.i2 narrows stack[1] to short in Store.
                    PointerAccessor memory = new PointerAccessor(stack[0].ToIntPtr(), type);
                    return isLoad ? Push(ToType(memory, type)) : Store(memory, stack[1], type);
                }
            // A field, method or type token comes first in values, before the stack values.
            case "ldobj":
            case "stobj":
                {
                    // values[0] is the raw Type token and its wrapped copy in stack[0] is skipped,
                    // so the address is stack[1] and a stored value stack[2]. Store narrows only
                    // when the struct type is one of the suffix types, otherwise it writes the
                    // value unchanged.
                    Type structType = (Type)values[0];
                    PointerAccessor memory = new PointerAccessor(stack[1].ToIntPtr(), structType);
                    return isLoad ? Push(memory.GetValue()) : Store(memory, stack[2], structType);
                }
            case "ldfld":
            case "ldsfld":
            case "stfld":
            case "stsfld":
                {
                    // The object is taken raw from values[1], not from its stack form. For stsfld
                    // the value is values[1] and for stfld values[2]; stack[^1] reads the last
                    // entry, which covers both.
                    object target = name.Contains("sfld") ? null : values[1];
                    FieldAccess field = new FieldAccess((FieldInfo)values[0], target);
                    return isLoad ? Push(field.GetValue()) : Store(field, stack[^1]);
                }
            case "ldelem.":
            case "stelem.":
                {
                    // Here values[0] is the array itself and stack[1] the index. The suffix type
                    // is not used, so ldelem returns the element as stored and a store narrows to
                    // the element's own type through Store's default.
                    Operand element = new ArrayElementAccessor((Array)values[0], stack[1].ToInt32());
                    return isLoad ? Push(element.GetValue()) : Store(element, stack[2]);
                }
            case "ldftn":
                // The method token's MethodAccessor supplies the address, which is pushed as an
                // IntPtr.
                return Push(new MethodAccessor((MethodBase)values[0]).ToIntPtr());
            case "conv.r.un":
                // The operand is first put into its unsigned form and only then converted to
                // double.
                return Push(stack[0].ToUnsigned().ToDouble());
            case "sub":
            case "sub.ovf":
            case "sub.ovf.un":
                // Subtract resolves a common type and, in its pointer cases, returns a new
                // pointer; GetValue and Push turn the operand into the pushed value.
                return Push(Subtract(stack[0], stack[1], isChecked, isUnsigned).GetValue());
            case "mul":
            case "mul.ovf":
            case "mul.ovf.un":
                return Push(Multiply(stack[0], stack[1], isChecked, isUnsigned).GetValue());
            case "div":
            case "div.un":
                // div and rem take no overflow flag; Divide and Modulo get only the unsigned one.
                return Push(Divide(stack[0], stack[1], isUnsigned).GetValue());
            case "rem":
            case "rem.un":
                return Push(Modulo(stack[0], stack[1], isUnsigned).GetValue());
            case "and":
                return Push(BitwiseAnd(stack[0], stack[1]).GetValue());
            case "or":
                return Push(BitwiseOr(stack[0], stack[1]).GetValue());
            case "xor":
                return Push(BitwiseXor(stack[0], stack[1]).GetValue());
            case "shl":
                return Push(ShiftLeft(stack[0], stack[1]).GetValue());
            case "shr":
            case "shr.un":
                return Push(ShiftRight(stack[0], stack[1], isUnsigned).GetValue());
            case "neg":
                return Push(Negate(stack[0]).GetValue());
            case "not":
                return Push(BitwiseNot(stack[0]).GetValue());
            // Two distinct objects are unordered: only cgt.un and clt.un hold for them, as
            // compilers use cgt.un for "x != null".
            case "ceq":
                // Comparisons return an int 1 or 0 directly, not through Push. The fourth argument
                // differs per instruction: taken as Compare's result it makes ceq, cgt and clt
                // give 0 and cgt.un and clt.un give 1.
                return Compare(stack[0], stack[1], false, 1) == 0 ? 1 : 0;
            case "cgt":
            case "cgt.un":
                return Compare(stack[0], stack[1], isUnsigned, isUnsigned ? 1 : -1) > 0 ? 1 : 0;
            case "clt":
            case "clt.un":
                return Compare(stack[0], stack[1], isUnsigned, isUnsigned ? -1 : 1) < 0 ? 1 : 0;
        }
        // Any name that matches no case, including a known family whose when guard fails, ends
        // here.
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Maps each IL type suffix to its CLR type. Evaluate uses it to split a name into family and
    /// type, and Store checks its values to decide whether a written value is narrowed; bool, char
    /// and struct types are absent, so they are written unconverted.
    /// </summary>
    private static readonly Dictionary<string, Type> SuffixTypes = new Dictionary<string, Type>
    {
        { "i1", typeof(sbyte) }, { "u1", typeof(byte) }, { "i2", typeof(short) },
        { "u2", typeof(ushort) }, { "i4", typeof(int) }, { "u4", typeof(uint) },
        { "i8", typeof(long) }, { "u8", typeof(ulong) }, { "r4", typeof(float) },
        { "r8", typeof(double) }, { "i", typeof(IntPtr) }, { "u", typeof(UIntPtr) },
    };

    /// <summary>
    /// The operand converted unchecked to a type of SuffixTypes, through its To... member.
    /// </summary>
    private static object ToType(Operand operand, Type type)
    {
        // IntPtr and UIntPtr are tested before the switch because Type.GetTypeCode returns
        // TypeCode.Object for them, which would fall through to the throw.
        if (type == typeof(IntPtr))
        {
            return operand.ToIntPtr();
        }
        if (type == typeof(UIntPtr))
        {
            return operand.ToUIntPtr();
        }
        switch (Type.GetTypeCode(type))
        {
            case TypeCode.SByte:
                return operand.ToSByte();
            case TypeCode.Byte:
                return operand.ToByte();
            case TypeCode.Int16:
                return operand.ToInt16();
            case TypeCode.UInt16:
                return operand.ToUInt16();
            case TypeCode.Int32:
                return operand.ToInt32();
            case TypeCode.UInt32:
                return operand.ToUInt32();
            case TypeCode.Int64:
                return operand.ToInt64();
            case TypeCode.UInt64:
                return operand.ToUInt64();
            case TypeCode.Single:
                return operand.ToSingle();
            case TypeCode.Double:
                return operand.ToDouble();
        }
        // A type outside the suffix table, such as bool or a struct, throws here; Store avoids
        // this by checking the table first.
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Writes a stack value to a location, narrowed unchecked to the type given, else to the
    /// location's own, when the suffix table has that type, as IL stores narrow a stack int. A
    /// store pushes nothing.
    /// </summary>
    private static object Store(Operand location, Operand value, Type type = null)
    {
        // Without an explicit type, the destination's own type decides; the element and field
        // stores in Evaluate rely on this.
        type ??= location.GetUnderlyingType();
        // Example: stind.i1 with a stack int narrows through ToSByte before writing, while a
        // location of a struct type skips ToType and receives value.GetValue() as it is.
        location.SetValue(SuffixTypes.ContainsValue(type) ? ToType(value, type) : value.GetValue());
        // Evaluate returns this null directly, so every store instruction yields null.
        return null;
    }

    /// <summary>
    /// The one factory of operands: wraps a value by its runtime type and gives it as the
    /// evaluation stack holds it, so a narrow integer, bool or char becomes an int.
    /// </summary>
    private static unsafe StackValue Wrap(object value)
    {
        // Arms are tried top to bottom, so order matters: IntPtr, UIntPtr and Enum are value types
        // and must come before the ValueType arm, and Array before the catch-all. A null value
        // matches no typed arm and becomes an ObjectValue. The method is unsafe because it names
        // typeof(void*).
        Operand operand = value switch
        {
            bool boolean => new BoolValue(boolean),
            char character => new CharHolder(character),
            sbyte int8 => new SByteHolder(int8),
            byte uint8 => new ByteHolder(uint8),
            short int16 => new Int16Holder(int16),
            ushort uint16 => new UInt16Holder(uint16),
            int int32 => new Int32Value(int32),
            uint uint32 => new UInt32Holder(uint32),
            long int64 => new Int64Value(int64),
            ulong uint64 => new UInt64Value(uint64),
            float single => new SingleValue(single),
            double number => new DoubleValue(number),
            string text => new StringValue(text),
            // A boxed pointer does not tell its own pointer type.
            Pointer => new PointerValue(value, typeof(void*)),
            IntPtr pointer => new IntPtrAccessor(pointer),
            UIntPtr pointer => new UIntPtrAccessor(pointer),
            Enum enumValue => new EnumAccessor(enumValue),
            Array array => new ArrayHolder(array),
            ValueType => new StructValue(value),
            _ => new ObjectValue(value),
        };
        // Each caller receives the form ToStackValue gives, never the raw operand.
        return operand.ToStackValue();
    }

    /// <summary>
    /// A result as the evaluation stack holds it, given back as a plain value.
    /// </summary>
    private static object Push(object result)
    {
        // Rewrapping a result puts it into stack form before it is returned, so each pushed value
        // has the type the stack would hold.
        return Wrap(result).GetValue();
    }

    /// <summary>
    /// The type code two stack values are computed in: Double, Single, a pointer's code, Int64
    /// or Int32, the first that either side has. A side that reports Empty takes the other
    /// side's code; any other pair gives the left code, which the operations reject.
    /// </summary>
    private static TypeCode ResolveCommonTypeCode(Operand left, Operand right)
    {
        TypeCode leftCode = left.GetTypeCode();
        TypeCode rightCode = right.GetTypeCode();
        // Empty on one side borrows the other side's code, so Empty with Int32 resolves to Int32.
        // When both are Empty, no entry in order matches and Empty is returned, which the
        // switch-based operations reject.
        if (leftCode == TypeCode.Empty)
        {
            leftCode = rightCode;
        }
        if (rightCode == TypeCode.Empty)
        {
            rightCode = leftCode;
        }
        // PointerValue reports the unsigned code of the process's pointer width.
        TypeCode pointerCode = IntPtr.Size == 4 ? TypeCode.UInt32 : TypeCode.UInt64;
        // Floating and wider codes win: Int32 with Int64 gives Int64 and Int32 with Double gives
        // Double. Because the pointer code ranks above Int64, a pointer with an Int64 resolves to
        // the pointer code.
        TypeCode[] order = { TypeCode.Double, TypeCode.Single, pointerCode, TypeCode.Int64, TypeCode.Int32 };
        foreach (TypeCode code in order)
        {
            if (leftCode == code || rightCode == code)
            {
                return code;
            }
        }
        // No match, as with two Object codes, returns the left code unchanged.
        return leftCode;
    }

    /// <summary>
    /// Implements sub, sub.ovf and sub.ovf.un on the resolved type code. Integer paths read both
    /// operands at that width, signed or unsigned by isUnsigned, and throw OverflowException only
    /// with isChecked. Floating paths ignore isChecked, and the pointer codes yield a new pointer.
    /// </summary>
    private unsafe Operand Subtract(Operand leftOperand, Operand rightOperand, bool isChecked, bool isUnsigned)
    {
        TypeCode typeCode = ResolveCommonTypeCode(leftOperand, rightOperand);
        switch (typeCode)
        {
            case TypeCode.Int32:
                {
                    int difference;
                    if (isUnsigned)
                    {
                        uint left = leftOperand.ToUInt32();
                        uint right = rightOperand.ToUInt32();
                        // With isUnsigned, the operands are read as unsigned and the wrapped result
                        // is cast back to int. For example, 1u - 2u gives 0xFFFFFFFF, which is
                        // stored as -1. With isChecked, checked arithmetic throws OverflowException
                        // instead, so 1u - 2u fails even though the signed reading would be fine.
                        difference = (int)(isChecked ? checked(left - right) : left - right);
                    }
                    else
                    {
                        int left = leftOperand.ToInt32();
                        int right = rightOperand.ToInt32();
                        // Signed path: with isChecked, int.MinValue - 1 throws; otherwise it wraps
                        // to int.MaxValue.
                        difference = isChecked ? checked(left - right) : left - right;
                    }
                    return new Int32Value(difference);
                }
            case TypeCode.UInt32:
                {
                    // The pointer case computes a plain integer difference of the raw values, not
                    // scaled by any element size, and turns it into a new address: a pointer at
                    // 0x1000 minus 8 gives a pointer at 0xFF8.
                    int offset;
                    if (isUnsigned)
                    {
                        uint left = leftOperand.ToUInt32();
                        uint right = rightOperand.ToUInt32();
                        offset = (int)(isChecked ? checked(left - right) : left - right);
                    }
                    else
                    {
                        int left = leftOperand.ToInt32();
                        int right = rightOperand.ToInt32();
                        offset = isChecked ? checked(left - right) : left - right;
                    }
                    // The result keeps the stored pointer type of the operand that reports the
                    // pointer code, the left one when both do. That operand is cast to
                    // PointerValue, so any other operand type throws InvalidCastException.
                    PointerValue pointer = leftOperand.GetTypeCode() != typeCode ? (PointerValue)rightOperand : (PointerValue)leftOperand;
                    IntPtr address = new IntPtr(offset);
                    Type pointerType = pointer.GetStoredType();
                    // Pointer.Box needs an unmanaged pointer, hence ToPointer and the unsafe
                    // method.
                    return new PointerValue(Pointer.Box(address.ToPointer(), pointerType), pointerType);
                }
            case TypeCode.Int64:
                {
                    long difference;
                    if (isUnsigned)
                    {
                        ulong left = leftOperand.ToUInt64();
                        ulong right = rightOperand.ToUInt64();
                        // Same unsigned-then-cast rule at 64 bits. With isChecked, a right operand
                        // larger than the left throws.
                        difference = (long)(isChecked ? checked(left - right) : left - right);
                    }
                    else
                    {
                        long left = leftOperand.ToInt64();
                        long right = rightOperand.ToInt64();
                        difference = isChecked ? checked(left - right) : left - right;
                    }
                    return new Int64Value(difference);
                }
            case TypeCode.UInt64:
                {
                    // Same pointer rule at 64 bits, reached when UInt64 is the resolved code, as
                    // it is for the pointer code of a 64-bit process.
                    long offset;
                    if (isUnsigned)
                    {
                        ulong left = leftOperand.ToUInt64();
                        ulong right = rightOperand.ToUInt64();
                        offset = (long)(isChecked ? checked(left - right) : left - right);
                    }
                    else
                    {
                        long left = leftOperand.ToInt64();
                        long right = rightOperand.ToInt64();
                        offset = isChecked ? checked(left - right) : left - right;
                    }
                    PointerValue pointer = leftOperand.GetTypeCode() != typeCode ? (PointerValue)rightOperand : (PointerValue)leftOperand;
                    // new IntPtr(long) throws OverflowException in a 32-bit process when the
                    // offset does not fit.
                    IntPtr address = new IntPtr(offset);
                    Type pointerType = pointer.GetStoredType();
                    return new PointerValue(Pointer.Box(address.ToPointer(), pointerType), pointerType);
                }
            case TypeCode.Single:
                {
                    // With isUnsigned, each operand is first converted to its unsigned form, so a
                    // negative integer operand becomes a large positive float.
                    float left = (isUnsigned ? leftOperand.ToUnsigned() : leftOperand).ToSingle();
                    float right = (isUnsigned ? rightOperand.ToUnsigned() : rightOperand).ToSingle();
                    return new SingleValue(left - right);
                }
            case TypeCode.Double:
                {
                    // isChecked has no effect on floating subtraction; an overflow gives infinity
                    // instead of an exception.
                    double left = (isUnsigned ? leftOperand.ToUnsigned() : leftOperand).ToDouble();
                    double right = (isUnsigned ? rightOperand.ToUnsigned() : rightOperand).ToDouble();
                    return new DoubleValue(left - right);
                }
        }
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Covers the same integer and floating widths as Subtract but has no pointer case, so a
    /// pointer operand resolves to a code that reaches the throw.
    /// </summary>
    private Operand Multiply(Operand leftOperand, Operand rightOperand, bool isChecked, bool isUnsigned)
    {
        TypeCode typeCode = ResolveCommonTypeCode(leftOperand, rightOperand);
        switch (typeCode)
        {
            case TypeCode.Int32:
                {
                    int product;
                    if (isUnsigned)
                    {
                        uint left = leftOperand.ToUInt32();
                        uint right = rightOperand.ToUInt32();
                        // Unsigned multiply with isUnsigned. For example, 0x10000u * 0x10000u wraps
                        // to 0, or throws with isChecked.
                        product = (int)(isChecked ? checked(left * right) : left * right);
                    }
                    else
                    {
                        int left = leftOperand.ToInt32();
                        int right = rightOperand.ToInt32();
                        product = isChecked ? checked(left * right) : left * right;
                    }
                    return new Int32Value(product);
                }
            case TypeCode.Int64:
                {
                    long product;
                    if (isUnsigned)
                    {
                        ulong left = leftOperand.ToUInt64();
                        ulong right = rightOperand.ToUInt64();
                        // Example: 0x100000000 times 0x100000000 as ulong wraps to 0, or throws
                        // OverflowException with isChecked.
                        product = (long)(isChecked ? checked(left * right) : left * right);
                    }
                    else
                    {
                        long left = leftOperand.ToInt64();
                        long right = rightOperand.ToInt64();
                        // Signed example: long.MaxValue * 2 wraps to -2, or throws with isChecked.
                        product = isChecked ? checked(left * right) : left * right;
                    }
                    return new Int64Value(product);
                }
            case TypeCode.Single:
                {
                    float left = (isUnsigned ? leftOperand.ToUnsigned() : leftOperand).ToSingle();
                    float right = (isUnsigned ? rightOperand.ToUnsigned() : rightOperand).ToSingle();
                    return new SingleValue(left * right);
                }
            case TypeCode.Double:
                {
                    double left = (isUnsigned ? leftOperand.ToUnsigned() : leftOperand).ToDouble();
                    double right = (isUnsigned ? rightOperand.ToUnsigned() : rightOperand).ToDouble();
                    return new DoubleValue(left * right);
                }
        }
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Integer zero divisors throw DivideByZeroException from the C# operator, while float and
    /// double division by zero gives an infinity or NaN.
    /// </summary>
    private Operand Divide(Operand leftOperand, Operand rightOperand, bool isUnsigned)
    {
        TypeCode typeCode = ResolveCommonTypeCode(leftOperand, rightOperand);
        switch (typeCode)
        {
            case TypeCode.Int32:
                {
                    int quotient;
                    if (isUnsigned)
                    {
                        uint left = leftOperand.ToUInt32();
                        uint right = rightOperand.ToUInt32();
                        // Unsigned division with isUnsigned. For example, -2 read as 0xFFFFFFFE
                        // divided by 2 gives 0x7FFFFFFF, not -1.
                        quotient = (int)(left / right);
                    }
                    else
                    {
                        int left = leftOperand.ToInt32();
                        int right = rightOperand.ToInt32();
                        // Signed division truncates toward zero: -7 / 2 gives -3.
                        quotient = left / right;
                    }
                    return new Int32Value(quotient);
                }
            case TypeCode.Int64:
                {
                    long quotient;
                    if (isUnsigned)
                    {
                        ulong left = leftOperand.ToUInt64();
                        ulong right = rightOperand.ToUInt64();
                        // Example: -1L read as ulong.MaxValue divided by 2 gives
                        // 0x7FFFFFFFFFFFFFFF.
                        quotient = (long)(left / right);
                    }
                    else
                    {
                        long left = leftOperand.ToInt64();
                        long right = rightOperand.ToInt64();
                        quotient = left / right;
                    }
                    return new Int64Value(quotient);
                }
            case TypeCode.Single:
                {
                    float left = (isUnsigned ? leftOperand.ToUnsigned() : leftOperand).ToSingle();
                    float right = (isUnsigned ? rightOperand.ToUnsigned() : rightOperand).ToSingle();
                    return new SingleValue(left / right);
                }
            case TypeCode.Double:
                {
                    double left = (isUnsigned ? leftOperand.ToUnsigned() : leftOperand).ToDouble();
                    double right = (isUnsigned ? rightOperand.ToUnsigned() : rightOperand).ToDouble();
                    return new DoubleValue(left / right);
                }
        }
        throw new InvalidOperationException();
    }

    private Operand Modulo(Operand leftOperand, Operand rightOperand, bool isUnsigned)
    {
        // Unlike the other operations, only the left operand's code is used, so an Int32 left with
        // an Int64 right reduces the right through ToInt32, and a floating or Empty left code
        // throws.
        TypeCode typeCode = leftOperand.GetTypeCode();
        switch (typeCode)
        {
            case TypeCode.Int32:
                {
                    if (isUnsigned)
                    {
                        uint left = leftOperand.ToUInt32();
                        uint right = rightOperand.ToUInt32();
                        // Example: -1 read unsigned is 0xFFFFFFFF, which is 3 × 1431655765, so -1
                        // rem.un 3 gives 0; the signed path below gives -1.
                        return new Int32Value((int)(left % right));
                    }
                    int signedLeft = leftOperand.ToInt32();
                    int signedRight = rightOperand.ToInt32();
                    // The signed remainder takes the sign of the dividend: -7 % 3 gives -1, and a
                    // zero divisor throws DivideByZeroException.
                    return new Int32Value(signedLeft % signedRight);
                }
            case TypeCode.Int64:
                {
                    if (isUnsigned)
                    {
                        ulong left = leftOperand.ToUInt64();
                        ulong right = rightOperand.ToUInt64();
                        return new Int64Value((long)(left % right));
                    }
                    long signedLeft = leftOperand.ToInt64();
                    long signedRight = rightOperand.ToInt64();
                    return new Int64Value(signedLeft % signedRight);
                }
        }
        throw new InvalidOperationException();
    }

    private Operand BitwiseXor(Operand leftOperand, Operand rightOperand)
    {
        // The integer paths XOR at the resolved width with no unsigned variant, since the bits
        // come out the same either way; a pointer code has no case and throws.
        TypeCode typeCode = ResolveCommonTypeCode(leftOperand, rightOperand);
        switch (typeCode)
        {
            case TypeCode.Int32:
                {
                    int left = leftOperand.ToInt32();
                    int right = rightOperand.ToInt32();
                    return new Int32Value(left ^ right);
                }
            case TypeCode.Int64:
                {
                    long left = leftOperand.ToInt64();
                    long right = rightOperand.ToInt64();
                    return new Int64Value(left ^ right);
                }
            case TypeCode.Single:
                {
                    // Float operands give a constant that ignores both values: NaN in a 32-bit
                    // process and 0 in a 64-bit one.
                    return new SingleValue(IntPtr.Size == 4 ? float.NaN : 0f);
                }
            case TypeCode.Double:
                {
                    return new DoubleValue(IntPtr.Size == 4 ? double.NaN : 0d);
                }
        }
        throw new InvalidOperationException();
    }
}
