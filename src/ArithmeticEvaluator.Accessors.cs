/*
 * Wraps fields, array elements, methods, native pointers, enums and raw memory as operands that
 * share one get, set, clone and numeric-conversion interface, plus small position records for
 * instructions and blocks. Fields and array elements are read and written through reflection, and
 * memory through Marshal. The IntPtr, UIntPtr and enum wrappers keep the original value next to an
 * Int32Value or Int64Value, and hand the numeric conversions to it. Their SetValue rebuilds that
 * inner operand, so the two cannot drift apart. Block.CompareTo supplies a sort order in which
 * enclosing blocks come before the blocks nested in them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class ArithmeticEvaluator
{
	/// <summary>
	/// Holds a kind code with an offset and a length; this class only exposes them through getters.
	/// </summary>
	private sealed class Instruction
	{
		private byte kind;

		private int offset;

		private int length;

		public byte GetKind()
		{
			return kind;
		}

		public int GetOffset()
		{
			return offset;
		}

		public int GetLength()
		{
			return length;
		}
	}

	private sealed partial class Block
	{
		private int start;

		private int end;

		private List<Instruction> instructions;

		public int GetStart()
		{
			return start;
		}

		public int GetEnd()
		{
			return end;
		}

		/// <summary>
		/// Orders by start ascending, then by end descending, so a wider block comes before a
		/// narrower one with the same start. For this=[2,10] and other=[2,5], 5.CompareTo(10) is
		/// -1, so the outer block sorts first. A null other returns 1, which places null before
		/// every block.
		/// </summary>
		public int CompareTo(Block other)
		{
			if (other == null)
			{
				return 1;
			}
			int result = start.CompareTo(other.GetStart());
			if (result == 0)
			{
				result = other.GetEnd().CompareTo(end);
			}
			return result;
		}
	}

	private sealed partial class ChainAccessor : AssignableBase
	{
		public override object GetValue()
		{
			return first.GetValue();
		}

		/// <summary>
		/// Writes to first, then reads first back and copies that into second, so second receives
		/// the value as first stored it, after any conversion, and not the raw argument.
		/// </summary>
		public override void SetValue(object value)
		{
			first.SetValue(value);
			second.SetValue(first.GetValue());
		}

		/// <summary>
		/// Checks only that first is set, not whether it holds a value.
		/// </summary>
		public override bool HasValue()
		{
			return first != null;
		}
	}

	private sealed partial class FieldAccess : AssignableBase
	{
		private FieldInfo field;

		/// <summary>
		/// The object whose field is accessed; for a static field, FieldInfo ignores it, so it may
		/// be null.
		/// </summary>
		private object target;

		public FieldAccess(FieldInfo fieldInfo, object targetObject)
		{
			field = fieldInfo;
			target = targetObject;
		}

		public override Type GetUnderlyingType()
		{
			return field.FieldType;
		}

		/// <summary>
		/// Shares the same FieldInfo and target, so the clone and the original read and write the
		/// same storage.
		/// </summary>
		public override Operand Clone()
		{
			return new FieldAccess(field, target);
		}

		public override object GetValue()
		{
			return field.GetValue(target);
		}

		public override void SetValue(object value)
		{
			field.SetValue(target, value);
		}
	}

	private sealed partial class ArrayElementAccessor : AssignableBase
	{
		private Array array;

		private int index;

		public ArrayElementAccessor(Array arrayValue, int elementIndex)
		{
			array = arrayValue;
			index = elementIndex;
		}

		public override Type GetUnderlyingType()
		{
			return array.GetType().GetElementType();
		}

		/// <summary>
		/// The clone refers to the same array instance, so writes through either one show up in
		/// both.
		/// </summary>
		public override Operand Clone()
		{
			return new ArrayElementAccessor(array, index);
		}

		/// <summary>
		/// An index outside the array's bounds makes Array.GetValue or SetValue throw, not this
		/// class.
		/// </summary>
		public override object GetValue()
		{
			return array.GetValue(index);
		}

		public override void SetValue(object value)
		{
			array.SetValue(value, index);
		}
	}

	/// <summary>
	/// Lets a reflected method act as an operand, mainly so its native entry address can be taken.
	/// </summary>
	private sealed class MethodAccessor : StackValue
	{
		private MethodBase method;

		public MethodAccessor(MethodBase value)
		{
			method = value;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(MethodBase);
		}

		public override Operand Clone()
		{
			return new MethodAccessor(method);
		}

		public override object GetValue()
		{
			return method;
		}

		/// <summary>
		/// A value that is not a MethodBase makes the cast throw InvalidCastException.
		/// </summary>
		public override void SetValue(object value)
		{
			method = (MethodBase)value;
		}

		public override bool HasValue()
		{
			return method != null;
		}

		/// <summary>
		/// Resolves the method's handle to its native entry point; the method must be non-null.
		/// </summary>
		public override IntPtr ToIntPtr()
		{
			return method.MethodHandle.GetFunctionPointer();
		}
	}

	private sealed class IntPtrAccessor : StackValue
	{
		private IntPtr pointer;

		/// <summary>
		/// Pointer-sized integer copy of pointer; every numeric conversion goes through it.
		/// </summary>
		private Operand inner;

		/// <summary>
		/// Picks the wrapper by process bitness: 4-byte pointers become Int32Value, 8-byte pointers
		/// Int64Value.
		/// </summary>
		private static Operand WrapIntPtr(IntPtr value)
		{
			if (IntPtr.Size == 4)
			{
				return new Int32Value(value.ToInt32());
			}
			return new Int64Value(value.ToInt64());
		}

		public IntPtrAccessor(IntPtr value)
		{
			pointer = value;
			inner = WrapIntPtr(pointer);
		}

		public override Type GetUnderlyingType()
		{
			return typeof(IntPtr);
		}

		public override TypeCode GetTypeCode()
		{
			return inner.GetTypeCode();
		}

		public override Operand Clone()
		{
			return new IntPtrAccessor(pointer);
		}

		public override object GetValue()
		{
			return pointer;
		}

		/// <summary>
		/// Refreshes inner together with pointer, otherwise the conversions would report the old
		/// address.
		/// </summary>
		public override void SetValue(object value)
		{
			pointer = (IntPtr)value;
			inner = WrapIntPtr(pointer);
		}

		public override bool HasValue()
		{
			return pointer != IntPtr.Zero;
		}

		public override sbyte ToSByte()
		{
			return inner.ToSByte();
		}

		public override short ToInt16()
		{
			return inner.ToInt16();
		}

		public override int ToInt32()
		{
			return inner.ToInt32();
		}

		public override long ToInt64()
		{
			return inner.ToInt64();
		}

		public override byte ToByte()
		{
			return inner.ToByte();
		}

		public override ushort ToUInt16()
		{
			return inner.ToUInt16();
		}

		public override uint ToUInt32()
		{
			return inner.ToUInt32();
		}

		public override ulong ToUInt64()
		{
			return inner.ToUInt64();
		}

		public override float ToSingle()
		{
			return inner.ToSingle();
		}

		public override double ToDouble()
		{
			return inner.ToDouble();
		}

		/// <summary>
		/// Returns the stored pointer directly instead of rebuilding it from inner.
		/// </summary>
		public override IntPtr ToIntPtr()
		{
			return pointer;
		}

		public override UIntPtr ToUIntPtr()
		{
			return inner.ToUIntPtr();
		}

		public override object ChangeType(Type type, bool isUnsigned)
		{
			return inner.ChangeType(type, isUnsigned);
		}
	}

	private sealed partial class UIntPtrAccessor : StackValue
	{
		private UIntPtr pointer;

		private Operand inner;

		/// <summary>
		/// Goes through SetValue so that inner is set from the start.
		/// </summary>
		public UIntPtrAccessor(UIntPtr value)
		{
			SetValue(value);
		}

		/// <summary>
		/// The casts keep the bit pattern, so on a 32-bit process 0xFFFFFFFF is stored as
		/// Int32Value -1, under the default unchecked arithmetic.
		/// </summary>
		private static Operand WrapUIntPtr(UIntPtr value)
		{
			if (IntPtr.Size == 4)
			{
				return new Int32Value((int)value.ToUInt32());
			}
			return new Int64Value((long)value.ToUInt64());
		}

		public override Type GetUnderlyingType()
		{
			return typeof(UIntPtr);
		}

		public override TypeCode GetTypeCode()
		{
			return inner.GetTypeCode();
		}

		public override Operand Clone()
		{
			return new UIntPtrAccessor(pointer);
		}

		public override object GetValue()
		{
			return pointer;
		}

		public override void SetValue(object value)
		{
			pointer = (UIntPtr)value;
			inner = WrapUIntPtr(pointer);
		}

		public override bool HasValue()
		{
			return pointer != UIntPtr.Zero;
		}

		public override sbyte ToSByte()
		{
			return inner.ToSByte();
		}

		public override short ToInt16()
		{
			return inner.ToInt16();
		}

		public override int ToInt32()
		{
			return inner.ToInt32();
		}

		public override long ToInt64()
		{
			return inner.ToInt64();
		}

		public override byte ToByte()
		{
			return inner.ToByte();
		}

		public override ushort ToUInt16()
		{
			return inner.ToUInt16();
		}

		public override uint ToUInt32()
		{
			return inner.ToUInt32();
		}

		public override ulong ToUInt64()
		{
			return inner.ToUInt64();
		}

		public override float ToSingle()
		{
			return inner.ToSingle();
		}

		public override double ToDouble()
		{
			return inner.ToDouble();
		}

		public override IntPtr ToIntPtr()
		{
			return inner.ToIntPtr();
		}

		public override UIntPtr ToUIntPtr()
		{
			return pointer;
		}

		public override object ChangeType(Type type, bool isUnsigned)
		{
			return inner.ChangeType(type, isUnsigned);
		}
	}

	private sealed partial class EnumAccessor : StackValue
	{
		private Enum enumValue;

		private Operand inner;

		public EnumAccessor(Enum value)
		{
			SetValue(value);
		}

		/// <summary>
		/// Widens by the enum's underlying type: 8-, 16- and 32-bit types go into Int32Value and
		/// 64-bit types into Int64Value. A uint enum of 0x80000000 becomes a negative int. Any
		/// other underlying type code throws InvalidOperationException.
		/// </summary>
		private static Operand WrapEnum(Enum value)
		{
			switch (value.GetTypeCode())
			{
			case TypeCode.Byte:
			case TypeCode.UInt16:
			case TypeCode.UInt32:
				return new Int32Value((int)Convert.ToUInt32(value));
			case TypeCode.SByte:
			case TypeCode.Int16:
			case TypeCode.Int32:
				return new Int32Value(Convert.ToInt32(value));
			case TypeCode.UInt64:
				return new Int64Value((long)Convert.ToUInt64(value));
			case TypeCode.Int64:
				return new Int64Value(Convert.ToInt64(value));
			}
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Returns the unwrapped inner integer, so the result no longer carries the enum type.
		/// </summary>
		public override Operand Unwrap()
		{
			return inner.Unwrap();
		}

		/// <summary>
		/// Reports the enum's own type, while GetTypeCode reports the type code of the widened
		/// inner value.
		/// </summary>
		public override Type GetUnderlyingType()
		{
			return enumValue.GetType();
		}

		public override TypeCode GetTypeCode()
		{
			return inner.GetTypeCode();
		}

		public override Operand Clone()
		{
			return new EnumAccessor(enumValue);
		}

		public override object GetValue()
		{
			return enumValue;
		}

		/// <summary>
		/// Rejects null with ArgumentException; a non-null value that is not an Enum makes the cast
		/// throw InvalidCastException.
		/// </summary>
		public override void SetValue(object value)
		{
			if (value == null)
			{
				throw new ArgumentException();
			}
			enumValue = (Enum)value;
			inner = WrapEnum(enumValue);
		}

		public override byte ToByte()
		{
			return inner.ToByte();
		}

		public override sbyte ToSByte()
		{
			return inner.ToSByte();
		}

		public override short ToInt16()
		{
			return inner.ToInt16();
		}

		public override ushort ToUInt16()
		{
			return inner.ToUInt16();
		}

		public override int ToInt32()
		{
			return inner.ToInt32();
		}

		public override uint ToUInt32()
		{
			return inner.ToUInt32();
		}

		public override long ToInt64()
		{
			return inner.ToInt64();
		}

		public override ulong ToUInt64()
		{
			return inner.ToUInt64();
		}

		public override float ToSingle()
		{
			return inner.ToSingle();
		}

		public override double ToDouble()
		{
			return inner.ToDouble();
		}

		/// <summary>
		/// Picks the width from the pointer size, then goes through this class's own ToInt64 or
		/// ToInt32 and so through inner.
		/// </summary>
		public override IntPtr ToIntPtr()
		{
			long value;
			if (IntPtr.Size != 4)
			{
				value = ToInt64();
			}
			else
			{
				value = ToInt32();
			}
			return new IntPtr(value);
		}

		/// <summary>
		/// On a 32-bit process ToUInt32 yields the low 32 bits, so the value fits a 4-byte UIntPtr.
		/// </summary>
		public override UIntPtr ToUIntPtr()
		{
			ulong value;
			if (IntPtr.Size != 4)
			{
				value = ToUInt64();
			}
			else
			{
				value = ToUInt32();
			}
			return new UIntPtr(value);
		}

		public override object ChangeType(Type type, bool isUnsigned)
		{
			return inner.ChangeType(type, isUnsigned);
		}
	}

	private sealed partial class PointerAccessor : AssignableBase
	{
		private IntPtr address;

		private Type pointeeType;

		public PointerAccessor(IntPtr value, Type type)
		{
			address = value;
			pointeeType = type;
		}

		public override Type GetUnderlyingType()
		{
			return typeof(Pointer);
		}

		/// <summary>
		/// Returns Empty because the memory holds no managed value with its own type code.
		/// </summary>
		public override TypeCode GetTypeCode()
		{
			return TypeCode.Empty;
		}

		public override Operand Clone()
		{
			return new PointerAccessor(address, pointeeType);
		}

		/// <summary>
		/// Only value-type pointees can be marshaled into a boxed struct; any other pointee throws.
		/// </summary>
		public override object GetValue()
		{
			if (pointeeType.IsValueType)
			{
				return Marshal.PtrToStructure(address, pointeeType);
			}
			throw new InvalidOperationException();
		}

		/// <summary>
		/// Value-type pointees are copied in whole with StructureToPtr, without freeing anything at
		/// the address first. For other pointees, the runtime type of the value picks the write
		/// width. A char is written as 16 bits, and unsigned values are written as their signed bit
		/// pattern. Any other type throws ArgumentException.
		/// </summary>
		public override void SetValue(object value)
		{
			if (value == null)
			{
				throw new ArgumentException();
			}
			if (pointeeType.IsValueType)
			{
				Marshal.StructureToPtr(value, address, false);
				return;
			}
			switch (Type.GetTypeCode(value.GetType()))
			{
			case TypeCode.Char:
				Marshal.WriteInt16(address, Convert.ToChar(value));
				return;
			case TypeCode.SByte:
				Marshal.WriteByte(address, (byte)Convert.ToSByte(value));
				return;
			case TypeCode.Byte:
				Marshal.WriteByte(address, Convert.ToByte(value));
				return;
			case TypeCode.Int16:
				Marshal.WriteInt16(address, Convert.ToInt16(value));
				return;
			case TypeCode.UInt16:
				Marshal.WriteInt16(address, (short)Convert.ToUInt16(value));
				return;
			case TypeCode.Int32:
				Marshal.WriteInt32(address, Convert.ToInt32(value));
				return;
			case TypeCode.UInt32:
				Marshal.WriteInt32(address, (int)Convert.ToUInt32(value));
				return;
			case TypeCode.Int64:
				Marshal.WriteInt64(address, Convert.ToInt64(value));
				return;
			case TypeCode.UInt64:
				Marshal.WriteInt64(address, (long)Convert.ToUInt64(value));
				return;
			case TypeCode.Single:
				// Reuses the float's IEEE bits as an int, so 1.0f writes 0x3F800000, not 1.
				Marshal.WriteInt32(address, BitConverter.ToInt32(BitConverter.GetBytes(Convert.ToSingle(value)), 0));
				return;
			case TypeCode.Double:
				Marshal.WriteInt64(address, BitConverter.ToInt64(BitConverter.GetBytes(Convert.ToDouble(value)), 0));
				return;
			}
			throw new ArgumentException();
		}

		public override sbyte ToSByte()
		{
			return (sbyte)Marshal.ReadByte(address);
		}

		public override short ToInt16()
		{
			return Marshal.ReadInt16(address);
		}

		public override int ToInt32()
		{
			return Marshal.ReadInt32(address);
		}

		public override long ToInt64()
		{
			return Marshal.ReadInt64(address);
		}

		public override char ToChar()
		{
			return (char)Marshal.ReadInt16(address);
		}

		public override byte ToByte()
		{
			return Marshal.ReadByte(address);
		}

		public override ushort ToUInt16()
		{
			return (ushort)Marshal.ReadInt16(address);
		}

		public override uint ToUInt32()
		{
			return (uint)Marshal.ReadInt32(address);
		}

		public override ulong ToUInt64()
		{
			return (ulong)Marshal.ReadInt64(address);
		}

		/// <summary>
		/// Reads 32 bits and reinterprets them as a float, which matches how SetValue wrote them.
		/// </summary>
		public override float ToSingle()
		{
			return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(address)), 0);
		}

		public override double ToDouble()
		{
			return BitConverter.ToDouble(BitConverter.GetBytes(Marshal.ReadInt64(address)), 0);
		}

		/// <summary>
		/// Reads a full pointer-sized word, 4 or 8 bytes depending on the process.
		/// </summary>
		public override IntPtr ToIntPtr()
		{
			if (IntPtr.Size != 4)
			{
				return new IntPtr(Marshal.ReadInt64(address));
			}
			return new IntPtr(Marshal.ReadInt32(address));
		}

		public override UIntPtr ToUIntPtr()
		{
			long value;
			if (IntPtr.Size != 4)
			{
				value = Marshal.ReadInt64(address);
			}
			else
			{
				// The uint cast zero-extends, so a stored -1 becomes 0xFFFFFFFF rather than a
				// 64-bit all-ones value.
				value = (uint)Marshal.ReadInt32(address);
			}
			return new UIntPtr((ulong)value);
		}
	}
}
