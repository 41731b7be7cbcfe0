/*
 * Models the values an arithmetic evaluator works with: each kind wraps one CLR value behind
 * Operand's get, set, clone and conversion members. StackValue kinds (int, long, float, double,
 * string, object, pointer, struct, array and the assignable wrappers) are already in
 * evaluation-stack form. The other holders (short, ushort, byte, sbyte, char, bool, uint, ulong)
 * widen through ToStackValue to an Int32Value or Int64Value. Most kinds override the To... members
 * with unchecked casts that truncate or reinterpret bits, while ChangeType, where a kind has it,
 * converts with checked casts that throw OverflowException. Int32Value and Int64Value override
 * ToUnsigned to hand back their unsigned holder before an unsigned instruction reads the value.
 */
using System;

public partial class ArithmeticEvaluator
{
	/// <summary>
	/// The base of every operand. The To... members convert the held value, checked unless a kind
	/// overrides them, and ToStackValue gives the value as the evaluation stack holds it.
	/// </summary>
	private abstract class Operand
	{
		/// <summary>
		/// The CLR type of the held value, from which the default GetTypeCode is derived.
		/// </summary>
		public abstract Type GetUnderlyingType();

		/// <summary>
		/// A DoubleValue reports Double this way; StringValue and PointerValue override it to
		/// report Object and a pointer-width unsigned code instead.
		/// </summary>
		public virtual TypeCode GetTypeCode()
		{
			return Type.GetTypeCode(GetUnderlyingType());
		}

		public abstract Operand Clone();

		public abstract object GetValue();

		public abstract void SetValue(object value);

		/// <summary>
		/// True by default; the reference-holding kinds override it so that a null reference
		/// reports no value.
		/// </summary>
		public virtual bool HasValue()
		{
			return true;
		}

		/// <summary>
		/// False here; the kinds derived from AssignableBase report true.
		/// </summary>
		public virtual bool IsConvertible()
		{
			return false;
		}

		public virtual Operand Unwrap()
		{
			return this;
		}

		/// <summary>
		/// The operand read as unsigned, for the .un instructions; only signed integers change.
		/// </summary>
		public virtual Operand ToUnsigned()
		{
			return this;
		}

		/// <summary>
		/// Kinds that are not stack values build a new, widened StackValue here; for example, a
		/// short holder gives an Int32Value.
		/// </summary>
		public abstract StackValue ToStackValue();

		/// <summary>
		/// Convert.ToSByte throws OverflowException for a value out of range, such as 200, and
		/// InvalidCastException for an object that is not IConvertible; a null value converts to 0.
		/// </summary>
		public virtual sbyte ToSByte()
		{
			return Convert.ToSByte(GetValue());
		}

		public virtual byte ToByte()
		{
			return Convert.ToByte(GetValue());
		}

		public virtual short ToInt16()
		{
			return Convert.ToInt16(GetValue());
		}

		public virtual ushort ToUInt16()
		{
			return Convert.ToUInt16(GetValue());
		}

		public virtual char ToChar()
		{
			return Convert.ToChar(GetValue());
		}

		public virtual int ToInt32()
		{
			return Convert.ToInt32(GetValue());
		}

		public virtual uint ToUInt32()
		{
			return Convert.ToUInt32(GetValue());
		}

		public virtual long ToInt64()
		{
			return Convert.ToInt64(GetValue());
		}

		public virtual ulong ToUInt64()
		{
			return Convert.ToUInt64(GetValue());
		}

		public virtual float ToSingle()
		{
			return Convert.ToSingle(GetValue());
		}

		public virtual double ToDouble()
		{
			return Convert.ToDouble(GetValue());
		}

		public virtual IntPtr ToIntPtr()
		{
			// Built from the integer of the process's pointer width, so a 32-bit process never
			// passes a 64-bit value to the IntPtr constructor.
			if (IntPtr.Size != 4)
			{
				return new IntPtr(ToInt64());
			}
			return new IntPtr(ToInt32());
		}

		/// <summary>
		/// Mirrors ToIntPtr with the unsigned widths: ToUInt32 on a 32-bit process, ToUInt64
		/// otherwise.
		/// </summary>
		public virtual UIntPtr ToUIntPtr()
		{
			if (IntPtr.Size != 4)
			{
				return new UIntPtr(ToUInt64());
			}
			return new UIntPtr(ToUInt32());
		}

		/// <summary>
		/// The base has no checked conversion of its own, so a kind without an override throws
		/// InvalidOperationException here.
		/// </summary>
		public virtual object ChangeType(Type type, bool isUnsigned)
		{
			throw new InvalidOperationException();
		}
	}

	/// <summary>
	/// A value already in the form the evaluation stack holds it.
	/// </summary>
	private abstract class StackValue : Operand
	{
		/// <summary>
		/// Returns the same instance, not a copy, so a later SetValue through the result changes
		/// this operand.
		/// </summary>
		public override StackValue ToStackValue()
		{
			return this;
		}
	}

	private sealed partial class DoubleValue : StackValue
	{
		/// <summary>
		/// SingleValue reuses this class's ChangeType by wrapping its float here.
		/// </summary>
		private double doubleValue;

		public DoubleValue(double value)
		{
			doubleValue = value;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(double);
		}

		public override Operand Clone()
		{
			return new DoubleValue(doubleValue);
		}

		public override object GetValue()
		{
			return doubleValue;
		}

		public override void SetValue(object value)
		{
			doubleValue = Convert.ToDouble(value);
		}

		/// <summary>
		/// The unchecked casts truncate toward zero, so 2.9 gives 2 and -2.9 gives -2; unlike
		/// ChangeType, they do not throw for NaN or for values out of range.
		/// </summary>
		public override sbyte ToSByte()
		{
			return (sbyte)doubleValue;
		}

		public override byte ToByte()
		{
			return (byte)doubleValue;
		}

		public override short ToInt16()
		{
			return (short)doubleValue;
		}

		public override ushort ToUInt16()
		{
			return (ushort)doubleValue;
		}

		public override int ToInt32()
		{
			return (int)doubleValue;
		}

		public override uint ToUInt32()
		{
			return (uint)doubleValue;
		}

		public override long ToInt64()
		{
			return (long)doubleValue;
		}

		public override ulong ToUInt64()
		{
			return (ulong)doubleValue;
		}

		/// <summary>
		/// Narrowing to float rounds to the nearest float and can drop digits.
		/// </summary>
		public override float ToSingle()
		{
			return (float)doubleValue;
		}

		public override double ToDouble()
		{
			return doubleValue;
		}

		/// <summary>
		/// Truncates toward zero like the casts above, but throws OverflowException for NaN,
		/// infinities and results outside the target: Int32 of 2.9 gives 2, while Byte of 256.0
		/// throws.
		/// </summary>
		public override object ChangeType(Type type, bool isUnsigned)
		{
			// Pointer targets are first checked against the 64-bit ranges. On a 32-bit process,
			// the IntPtr and UIntPtr constructors then throw OverflowException for values wider
			// than 32 bits.
			if (type == typeof(IntPtr))
			{
				return new IntPtr(checked((long)doubleValue));
			}
			if (type == typeof(UIntPtr))
			{
				return new UIntPtr(checked((ulong)doubleValue));
			}
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.SByte:
					// With isUnsigned, the double is cast to uint first, so negatives overflow
					// even where sbyte could hold them: -1.0 throws, 100.7 gives 100, and 200.0
					// passes uint but throws at the sbyte step.
					if (isUnsigned)
					{
						return checked((sbyte)(uint)doubleValue);
					}
					return checked((sbyte)doubleValue);
				// Byte and the wider targets ignore isUnsigned and check the double directly
				// against their own range.
				case TypeCode.Byte:
					return checked((byte)doubleValue);
				case TypeCode.Int16:
					// The same two-step check as SByte: 40000.0 passes uint but fails short.
					if (isUnsigned)
					{
						return checked((short)(uint)doubleValue);
					}
					return checked((short)doubleValue);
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
				// Double passes through unchanged; Single, Boolean, Char and the other codes reach
				// the ArgumentException below.
				case TypeCode.Double:
					return doubleValue;
				default:
					throw new ArgumentException();
			}
		}
	}

	private sealed class Int32Value : StackValue
	{
		/// <summary>
		/// The int32 form that the narrower holders and UInt32Holder widen to in ToStackValue.
		/// </summary>
		private int int32Value;

		public Int32Value(int value)
		{
			int32Value = value;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(int);
		}

		public override Operand Clone()
		{
			return new Int32Value(int32Value);
		}

		public override object GetValue()
		{
			return int32Value;
		}

		public override void SetValue(object value)
		{
			int32Value = Convert.ToInt32(value);
		}

		/// <summary>
		/// Read as unsigned for the .un instructions, so -1 becomes 4294967295.
		/// </summary>
		public override Operand ToUnsigned()
		{
			return new UInt32Holder((uint)int32Value);
		}

		/// <summary>
		/// The narrowing casts keep the low bits: 300 gives 44 as both sbyte and byte.
		/// </summary>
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
			// Sign-extends before reinterpreting, so -1 becomes 18446744073709551615 rather than
			// 4294967295.
			return (ulong)int32Value;
		}

		public override float ToSingle()
		{
			// Ints beyond float's 24-bit mantissa may round: 16777217 becomes 16777216.
			return int32Value;
		}

		public override double ToDouble()
		{
			return int32Value;
		}

		/// <summary>
		/// Checked as Int64Value's, which holds every int and uint. With isUnsigned the value is
		/// read as uint first, so conv.ovf.i4.un of -1 overflows and conv.ovf.u4.un of -1 does not.
		/// </summary>
		public override object ChangeType(Type type, bool isUnsigned)
		{
			// The result follows Int64Value's cases, so a Double or Single target throws
			// ArgumentException.
			return new Int64Value(isUnsigned ? (long)ToUInt32() : int32Value).ChangeType(type, false);
		}
	}

	private sealed class Int64Value : StackValue
	{
		/// <summary>
		/// The int64 form that UInt64Value and 64-bit pointer addresses reach the stack as.
		/// </summary>
		private long int64Value;

		public Int64Value(long value)
		{
			int64Value = value;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(long);
		}

		public override Operand Clone()
		{
			return new Int64Value(int64Value);
		}

		public override object GetValue()
		{
			return int64Value;
		}

		public override void SetValue(object value)
		{
			int64Value = Convert.ToInt64(value);
		}

		/// <summary>
		/// Read as unsigned for the .un instructions, so -1 becomes 18446744073709551615.
		/// </summary>
		public override Operand ToUnsigned()
		{
			return new UInt64Value((ulong)int64Value);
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
			// Keeps the low 32 bits: 4294967296 gives 0 and 4294967297 gives 1.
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

		public override float ToSingle()
		{
			// Large longs may round, because float keeps only 24 bits of mantissa.
			return int64Value;
		}

		public override double ToDouble()
		{
			return int64Value;
		}

		/// <summary>
		/// Every target uses a checked cast, so a value out of its range throws OverflowException.
		/// With isUnsigned the value is read as ulong first, so -1 fits ulong but not long. Types
		/// with no case throw ArgumentException.
		/// </summary>
		public override object ChangeType(Type type, bool isUnsigned)
		{
			// Int128 holds every long and ulong, so one set of checked casts serves both readings.
			Int128 value = isUnsigned ? ToUInt64() : int64Value;
			// A checked long first, then the IntPtr constructor, which throws OverflowException on
			// a 32-bit process for values beyond int.
			if (type == typeof(IntPtr))
			{
				return new IntPtr(checked((long)value));
			}
			if (type == typeof(UIntPtr))
			{
				return new UIntPtr(checked((ulong)value));
			}
			switch (Type.GetTypeCode(type))
			{
				// For -1 with isUnsigned, value is 18446744073709551615, so UInt64 returns it
				// while Int64, Int32 and SByte throw. Without isUnsigned, -1 fits every signed
				// target and fails every unsigned one.
				case TypeCode.SByte:
					return checked((sbyte)value);
				case TypeCode.Byte:
					return checked((byte)value);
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
				default:
					throw new ArgumentException();
			}
		}
	}

	private sealed class SingleValue : StackValue
	{
		private float singleValue;

		public SingleValue(float value)
		{
			singleValue = value;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(float);
		}

		public override Operand Clone()
		{
			return new SingleValue(singleValue);
		}

		public override object GetValue()
		{
			return singleValue;
		}

		public override void SetValue(object value)
		{
			singleValue = Convert.ToSingle(value);
		}

		/// <summary>
		/// Truncates toward zero with no range check, as DoubleValue's casts do.
		/// </summary>
		public override sbyte ToSByte()
		{
			return (sbyte)singleValue;
		}

		public override byte ToByte()
		{
			return (byte)singleValue;
		}

		public override short ToInt16()
		{
			return (short)singleValue;
		}

		public override ushort ToUInt16()
		{
			return (ushort)singleValue;
		}

		public override int ToInt32()
		{
			return (int)singleValue;
		}

		public override uint ToUInt32()
		{
			return (uint)singleValue;
		}

		public override long ToInt64()
		{
			return (long)singleValue;
		}

		public override ulong ToUInt64()
		{
			return (ulong)singleValue;
		}

		public override float ToSingle()
		{
			return singleValue;
		}

		public override double ToDouble()
		{
			// Widening to double is exact, which is why ChangeType can delegate to DoubleValue
			// without changing any result.
			return singleValue;
		}

		/// <summary>
		/// A float converts as the same value held as a double, by DoubleValue's checked rules.
		/// </summary>
		public override object ChangeType(Type type, bool isUnsigned)
		{
			return new DoubleValue(singleValue).ChangeType(type, isUnsigned);
		}
	}

	private sealed partial class StringValue : StackValue
	{
		private string stringValue;

		public StringValue(string value)
		{
			stringValue = value;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(string);
		}

		public override TypeCode GetTypeCode()
		{
			// Reports Object rather than the String code, so a switch on the type code groups a
			// string with the other reference kinds.
			return TypeCode.Object;
		}

		public override Operand Clone()
		{
			return new StringValue(stringValue);
		}

		public override object GetValue()
		{
			return stringValue;
		}

		public override void SetValue(object value)
		{
			// Null stays null so that HasValue can report it; any other value is stored as its
			// Convert.ToString text, so 5 becomes "5".
			stringValue = ((value == null) ? null : Convert.ToString(value));
		}

		public override bool HasValue()
		{
			return stringValue != null;
		}

		public override string ToString()
		{
			// Returns the held text itself, which is null whenever HasValue is false.
			return stringValue;
		}
	}

	private sealed partial class Int16Holder : Operand
	{
		/// <summary>
		/// Not a stack value: ToStackValue sign-extends it into an Int32Value, so -1 stays -1.
		/// </summary>
		private short int16Value;

		public Int16Holder(short value)
		{
			int16Value = value;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(short);
		}

		public override Operand Clone()
		{
			return new Int16Holder(int16Value);
		}

		public override object GetValue()
		{
			return int16Value;
		}

		public override void SetValue(object value)
		{
			int16Value = Convert.ToInt16(value);
		}

		public override StackValue ToStackValue()
		{
			return new Int32Value(ToInt32());
		}

		public override sbyte ToSByte()
		{
			return (sbyte)int16Value;
		}

		public override byte ToByte()
		{
			return (byte)int16Value;
		}

		public override short ToInt16()
		{
			return int16Value;
		}

		public override ushort ToUInt16()
		{
			// Reinterprets the bits, so -1 gives 65535.
			return (ushort)int16Value;
		}

		public override int ToInt32()
		{
			return int16Value;
		}

		public override uint ToUInt32()
		{
			// Sign-extends first, so -1 gives 4294967295.
			return (uint)int16Value;
		}
	}

	private sealed class UInt16Holder : Operand
	{
		/// <summary>
		/// Widened to Int32Value by zero extension, so 65535 stays 65535 on the stack.
		/// </summary>
		private ushort uint16Value;

		public UInt16Holder(ushort value)
		{
			uint16Value = value;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(ushort);
		}

		public override Operand Clone()
		{
			return new UInt16Holder(uint16Value);
		}

		public override object GetValue()
		{
			return uint16Value;
		}

		public override void SetValue(object value)
		{
			uint16Value = Convert.ToUInt16(value);
		}

		public override StackValue ToStackValue()
		{
			return new Int32Value(ToInt32());
		}

		public override sbyte ToSByte()
		{
			return (sbyte)uint16Value;
		}

		public override byte ToByte()
		{
			return (byte)uint16Value;
		}

		public override short ToInt16()
		{
			// Values above 32767 wrap around: 65535 gives -1.
			return (short)uint16Value;
		}

		public override ushort ToUInt16()
		{
			return uint16Value;
		}

		public override int ToInt32()
		{
			return uint16Value;
		}

		public override uint ToUInt32()
		{
			return uint16Value;
		}
	}

	private sealed class BoolValue : Operand
	{
		/// <summary>
		/// Reaches the stack as an Int32Value of 1 or 0.
		/// </summary>
		private bool booleanValue;

		public BoolValue(bool value)
		{
			booleanValue = value;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(bool);
		}

		public override Operand Clone()
		{
			return new BoolValue(booleanValue);
		}

		public override object GetValue()
		{
			return booleanValue;
		}

		public override void SetValue(object value)
		{
			booleanValue = Convert.ToBoolean(value);
		}

		public override StackValue ToStackValue()
		{
			return new Int32Value(ToInt32());
		}

		/// <summary>
		/// Only ToInt32 is overridden here. The other widths go through the base Convert calls,
		/// which also give 1 or 0, except ToChar, which throws InvalidCastException.
		/// </summary>
		public override int ToInt32()
		{
			return booleanValue ? 1 : 0;
		}
	}

	private sealed partial class CharHolder : Operand
	{
		/// <summary>
		/// Zero-extends into an Int32Value, so the highest char reaches the stack as 65535.
		/// </summary>
		private char charValue;

		public CharHolder(char value)
		{
			charValue = value;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(char);
		}

		public override Operand Clone()
		{
			return new CharHolder(charValue);
		}

		public override object GetValue()
		{
			return charValue;
		}

		public override void SetValue(object value)
		{
			charValue = Convert.ToChar(value);
		}

		public override StackValue ToStackValue()
		{
			return new Int32Value(ToInt32());
		}

		public override sbyte ToSByte()
		{
			// Keeps the low bits: char 200 gives -56 as sbyte.
			return (sbyte)charValue;
		}

		public override byte ToByte()
		{
			return (byte)charValue;
		}

		public override short ToInt16()
		{
			return (short)charValue;
		}

		public override ushort ToUInt16()
		{
			return charValue;
		}

		public override int ToInt32()
		{
			return charValue;
		}

		public override uint ToUInt32()
		{
			return charValue;
		}
	}

	private sealed class ByteHolder : Operand
	{
		/// <summary>
		/// Zero-extends, so 255 reaches the stack as 255.
		/// </summary>
		private byte byteValue;

		public ByteHolder(byte value)
		{
			byteValue = value;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(byte);
		}

		public override Operand Clone()
		{
			return new ByteHolder(byteValue);
		}

		public override object GetValue()
		{
			return byteValue;
		}

		public override void SetValue(object value)
		{
			byteValue = Convert.ToByte(value);
		}

		public override StackValue ToStackValue()
		{
			return new Int32Value(ToInt32());
		}

		public override sbyte ToSByte()
		{
			// Reinterprets the bits, so 255 gives -1.
			return (sbyte)byteValue;
		}

		public override byte ToByte()
		{
			return byteValue;
		}

		public override short ToInt16()
		{
			return byteValue;
		}

		public override ushort ToUInt16()
		{
			return byteValue;
		}

		public override int ToInt32()
		{
			return byteValue;
		}

		public override uint ToUInt32()
		{
			return byteValue;
		}
	}

	private sealed partial class SByteHolder : Operand
	{
		/// <summary>
		/// Sign-extends, so -1 stays -1 as an Int32Value.
		/// </summary>
		private sbyte sbyteValue;

		public SByteHolder(sbyte value)
		{
			sbyteValue = value;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(sbyte);
		}

		public override Operand Clone()
		{
			return new SByteHolder(sbyteValue);
		}

		public override object GetValue()
		{
			return sbyteValue;
		}

		public override void SetValue(object value)
		{
			sbyteValue = Convert.ToSByte(value);
		}

		public override StackValue ToStackValue()
		{
			return new Int32Value(ToInt32());
		}

		public override sbyte ToSByte()
		{
			return sbyteValue;
		}

		public override byte ToByte()
		{
			// Reinterprets a negative value: -1 gives 255 here, 65535 as ushort and 4294967295 as
			// uint.
			return (byte)sbyteValue;
		}

		public override short ToInt16()
		{
			return sbyteValue;
		}

		public override ushort ToUInt16()
		{
			return (ushort)sbyteValue;
		}

		public override int ToInt32()
		{
			return sbyteValue;
		}

		public override uint ToUInt32()
		{
			return (uint)sbyteValue;
		}
	}

	private sealed partial class UInt32Holder : Operand
	{
		/// <summary>
		/// Int32Value.ToUnsigned returns this kind, so an unsigned instruction sees the int's bits
		/// as an unsigned value.
		/// </summary>
		private uint uint32Value;

		public UInt32Holder(uint value)
		{
			uint32Value = value;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(uint);
		}

		public override Operand Clone()
		{
			return new UInt32Holder(uint32Value);
		}

		public override object GetValue()
		{
			return uint32Value;
		}

		public override void SetValue(object value)
		{
			uint32Value = Convert.ToUInt32(value);
		}

		public override StackValue ToStackValue()
		{
			// Goes back to the stack by reinterpreting the bits: 4294967295 becomes Int32Value -1,
			// which undoes Int32Value.ToUnsigned.
			return new Int32Value(ToInt32());
		}

		public override sbyte ToSByte()
		{
			return (sbyte)uint32Value;
		}

		public override byte ToByte()
		{
			return (byte)uint32Value;
		}

		public override short ToInt16()
		{
			return (short)uint32Value;
		}

		public override ushort ToUInt16()
		{
			return (ushort)uint32Value;
		}

		public override int ToInt32()
		{
			return (int)uint32Value;
		}

		public override uint ToUInt32()
		{
			return uint32Value;
		}
	}

	private sealed class UInt64Value : Operand
	{
		/// <summary>
		/// Returned by Int64Value.ToUnsigned; although named a value, it derives from Operand and
		/// reaches the stack only through ToStackValue.
		/// </summary>
		private ulong uint64Value;

		public UInt64Value(ulong value)
		{
			uint64Value = value;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(ulong);
		}

		public override Operand Clone()
		{
			return new UInt64Value(uint64Value);
		}

		public override object GetValue()
		{
			return uint64Value;
		}

		public override void SetValue(object value)
		{
			uint64Value = Convert.ToUInt64(value);
		}

		public override StackValue ToStackValue()
		{
			// Reinterprets the bits, so 18446744073709551615 becomes Int64Value -1, and every
			// value above long.MaxValue turns negative.
			return new Int64Value(ToInt64());
		}

		public override sbyte ToSByte()
		{
			return (sbyte)uint64Value;
		}

		public override byte ToByte()
		{
			return (byte)uint64Value;
		}

		public override short ToInt16()
		{
			return (short)uint64Value;
		}

		public override ushort ToUInt16()
		{
			return (ushort)uint64Value;
		}

		public override int ToInt32()
		{
			// Keeps the low 32 bits, with no range check.
			return (int)uint64Value;
		}

		public override uint ToUInt32()
		{
			return (uint)uint64Value;
		}

		public override long ToInt64()
		{
			return (long)uint64Value;
		}

		public override ulong ToUInt64()
		{
			return uint64Value;
		}
	}

	private sealed class ObjectValue : StackValue
	{
		private object objectValue;

		public ObjectValue(object value)
		{
			objectValue = value;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(object);
		}

		public override TypeCode GetTypeCode()
		{
			return TypeCode.Object;
		}

		public override Operand Clone()
		{
			// Copies the reference, so the original and the clone point at the same object.
			return new ObjectValue(objectValue);
		}

		public override object GetValue()
		{
			return objectValue;
		}

		public override void SetValue(object value)
		{
			objectValue = value;
		}

		public override bool HasValue()
		{
			// Only a null reference counts as no value.
			return objectValue != null;
		}
	}

	private sealed partial class PointerValue : StackValue
	{
		/// <summary>
		/// The boxed pointer exactly as given; GetValue returns it and Clone rebuilds from it.
		/// </summary>
		private object wrappedValue;

		/// <summary>
		/// Set once by the constructor and exposed through GetStoredType.
		/// </summary>
		private Type storedType;

		/// <summary>
		/// An Int32Value on a 32-bit process and an Int64Value otherwise, as built by FromObject.
		/// </summary>
		private Operand innerValue;

		public PointerValue(object value, Type type)
		{
			storedType = type;
			SetValue(value);
		}

		/// <summary>
		/// Pointer.Unbox reads the address out of a System.Reflection.Pointer box and throws
		/// ArgumentException for any other object; null maps to address zero. On a 64-bit process,
		/// an address above long.MaxValue is stored as a negative Int64Value.
		/// </summary>
		private static unsafe Operand FromObject(object value)
		{
			IntPtr pointer;
			if (value != null)
			{
				pointer = new IntPtr(System.Reflection.Pointer.Unbox(value));
			}
			else
			{
				pointer = IntPtr.Zero;
			}
			if (IntPtr.Size == 4)
			{
				return new Int32Value(pointer.ToInt32());
			}
			return new Int64Value(pointer.ToInt64());
		}

		public override Type GetUnderlyingType()
		{
			return typeof(object);
		}

		public Type GetStoredType()
		{
			return storedType;
		}

		public override TypeCode GetTypeCode()
		{
			// Reports the unsigned code for the pointer width, even though GetUnderlyingType gives
			// object.
			if (IntPtr.Size != 4)
			{
				return TypeCode.UInt64;
			}
			return TypeCode.UInt32;
		}

		public override Operand Clone()
		{
			// Builds through the constructor, so the clone computes its own integer view from the
			// same boxed pointer.
			return new PointerValue(wrappedValue, storedType);
		}

		public override object GetValue()
		{
			return wrappedValue;
		}

		/// <summary>
		/// The raw boxed pointer and its integer view are both updated here, so the two always
		/// describe the same address. All ToXxx and ChangeType calls below read innerValue, which is
		/// only set by this method.
		/// </summary>
		public override void SetValue(object value)
		{
			wrappedValue = value;
			innerValue = FromObject(value);
		}

		public override bool HasValue()
		{
			// Only a null box means no pointer; a box holding address zero still counts as a
			// value.
			return wrappedValue != null;
		}

		public override sbyte ToSByte()
		{
			return innerValue.ToSByte();
		}

		public override short ToInt16()
		{
			return innerValue.ToInt16();
		}

		public override int ToInt32()
		{
			return innerValue.ToInt32();
		}

		public override long ToInt64()
		{
			return innerValue.ToInt64();
		}

		public override byte ToByte()
		{
			return innerValue.ToByte();
		}

		public override ushort ToUInt16()
		{
			return innerValue.ToUInt16();
		}

		public override uint ToUInt32()
		{
			return innerValue.ToUInt32();
		}

		public override ulong ToUInt64()
		{
			return innerValue.ToUInt64();
		}

		public override float ToSingle()
		{
			return innerValue.ToSingle();
		}

		public override double ToDouble()
		{
			return innerValue.ToDouble();
		}

		public override IntPtr ToIntPtr()
		{
			return innerValue.ToIntPtr();
		}

		public override UIntPtr ToUIntPtr()
		{
			return innerValue.ToUIntPtr();
		}

		public override object ChangeType(Type type, bool isUnsigned)
		{
			// Runs the checked conversion on the integer view. On a 64-bit process, isUnsigned
			// therefore makes Int64Value.ChangeType read the address as ulong, and address 4096 to
			// Int32 gives 4096.
			return innerValue.ChangeType(type, isUnsigned);
		}
	}

	private sealed partial class StructValue : StackValue
	{
		/// <summary>
		/// Holds null or a boxed value type once SetValue has run.
		/// </summary>
		private object wrappedObject;

		public StructValue(object value)
		{
			wrappedObject = value;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(ValueType);
		}

		public override Operand Clone()
		{
			// Shares the same boxed object rather than copying the struct.
			return new StructValue(wrappedObject);
		}

		public override object GetValue()
		{
			return wrappedObject;
		}

		public override void SetValue(object value)
		{
			// A reference type such as a string is rejected with ArgumentException; null is
			// accepted.
			if (value != null && !(value is ValueType))
			{
				throw new ArgumentException();
			}
			wrappedObject = value;
		}
	}

	private sealed class ArrayHolder : StackValue
	{
		private Array arrayValue;

		public ArrayHolder(Array value)
		{
			arrayValue = value;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(Array);
		}

		public override Operand Clone()
		{
			// Shares the array, so an element written through either holder shows in both.
			return new ArrayHolder(arrayValue);
		}

		public override object GetValue()
		{
			return arrayValue;
		}

		public override void SetValue(object value)
		{
			// A value that is not an array throws InvalidCastException here; null is stored and
			// makes HasValue false.
			arrayValue = (Array)value;
		}

		public override bool HasValue()
		{
			return arrayValue != null;
		}
	}

	private abstract class AssignableBase : StackValue
	{
		/// <summary>
		/// Marks every kind derived from here as convertible, where the base Operand says false.
		/// </summary>
		public override bool IsConvertible()
		{
			return true;
		}
	}

	private sealed partial class BoxedWrapper : AssignableBase
	{
		/// <summary>
		/// The wrapped operand, through which every get and set passes.
		/// </summary>
		private Operand innerValue;

		public BoxedWrapper(Operand operand)
		{
			innerValue = operand;
		}

		public override Type GetUnderlyingType()
		{
			// Reports the inner operand's type rather than a type of its own.
			return innerValue.GetUnderlyingType();
		}

		public override Operand Clone()
		{
			// The clone shares the same inner operand, so SetValue on either changes the value
			// both report.
			return new BoxedWrapper(innerValue);
		}

		public override object GetValue()
		{
			return innerValue.GetValue();
		}

		public override void SetValue(object value)
		{
			innerValue.SetValue(value);
		}

		public override bool HasValue()
		{
			// Checks only that an inner operand exists, so an inner operand whose own HasValue is
			// false still gives true here.
			return innerValue != null;
		}
	}

	private sealed partial class ChainAccessor : AssignableBase
	{
		private Operand first;

		private Operand second;

		public ChainAccessor(Operand firstAccessor, Operand secondAccessor)
		{
			first = firstAccessor;
			second = secondAccessor;
		}

		public override Type GetUnderlyingType()
		{
			// The reported type is that of the first accessor.
			return first.GetUnderlyingType();
		}

		public override Operand Clone()
		{
			// Copies the two references, so the clone and the original share both accessors.
			return new ChainAccessor(first, second);
		}
	}
}
