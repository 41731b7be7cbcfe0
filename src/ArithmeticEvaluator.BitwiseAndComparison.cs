/*
 * Implements the bitwise, shift, negation and three-way comparison steps of the evaluator on
 * Operand values, dispatching on their TypeCode and wrapping each result in a new Int32Value,
 * Int64Value, SingleValue or DoubleValue. Binary bitwise operations take the type that
 * ResolveCommonTypeCode picks for both operands, while shifts take it from the left operand alone.
 * Any type not handled by an operation throws InvalidOperationException.
 */
using System;

public partial class ArithmeticEvaluator
{
	private Operand BitwiseOr(Operand left, Operand right)
	{
		// Both operands are read at the resolved width, so an Int32 paired with an Int64 is
		// combined through ToInt64.
		switch (ResolveCommonTypeCode(left, right))
		{
		case TypeCode.Int32:
			return new Int32Value(left.ToInt32() | right.ToInt32());
		case TypeCode.Int64:
			return new Int64Value(left.ToInt64() | right.ToInt64());
		case TypeCode.Single:
			return new SingleValue((IntPtr.Size == 4) ? float.NaN : 0f);
		case TypeCode.Double:
			return new DoubleValue((IntPtr.Size == 4) ? double.NaN : 0.0);
		default:
			throw new InvalidOperationException();
		}
	}

	private Operand BitwiseAnd(Operand left, Operand right)
	{
		switch (ResolveCommonTypeCode(left, right))
		{
		case TypeCode.Int32:
			return new Int32Value(left.ToInt32() & right.ToInt32());
		case TypeCode.Int64:
			return new Int64Value(left.ToInt64() & right.ToInt64());
		case TypeCode.Single:
			return new SingleValue((IntPtr.Size == 4) ? float.NaN : 0f);
		case TypeCode.Double:
			return new DoubleValue((IntPtr.Size == 4) ? double.NaN : 0.0);
		default:
			throw new InvalidOperationException();
		}
	}

	/// <summary>
	/// Returns only -1, 0 or 1; the widest type present decides the conversion, checked in the
	/// order Double, Single, Int64, Int32.
	/// </summary>
	private int Compare(Operand left, Operand right, bool isUnsigned, int defaultResult)
	{
		int result = defaultResult;
		TypeCode leftType = left.GetTypeCode();
		TypeCode rightType = right.GetTypeCode();
		// Object operands are ordered only by reference equality and null, and null sorts lowest;
		// two distinct non-null objects leave defaultResult.
		if (leftType == TypeCode.Object || rightType == TypeCode.Object)
		{
			object leftValue = left.GetValue();
			object rightValue = right.GetValue();
			if (leftValue == rightValue)
			{
				return 0;
			}
			if (rightValue == null)
			{
				return 1;
			}
			if (leftValue == null)
			{
				return -1;
			}
		}
		else if (leftType == TypeCode.Double || rightType == TypeCode.Double)
		{
			result = left.ToDouble().CompareTo(right.ToDouble());
		}
		else if (leftType == TypeCode.Single || rightType == TypeCode.Single)
		{
			result = left.ToSingle().CompareTo(right.ToSingle());
		}
		else if (leftType == TypeCode.Int64 || rightType == TypeCode.Int64)
		{
			// With isUnsigned set, both sides are compared through ToUInt64 instead of ToInt64.
			result = isUnsigned
				? left.ToUInt64().CompareTo(right.ToUInt64())
				: left.ToInt64().CompareTo(right.ToInt64());
		}
		else if (leftType == TypeCode.Int32 || rightType == TypeCode.Int32)
		{
			result = isUnsigned
				? left.ToUInt32().CompareTo(right.ToUInt32())
				: left.ToInt32().CompareTo(right.ToInt32());
		}
		// Normalizes any sign, including defaultResult: a defaultResult of 7 becomes 1.
		if (result < 0)
		{
			return -1;
		}
		if (result > 0)
		{
			return 1;
		}
		return 0;
	}

	/// <summary>
	/// Defined only for integers; other types throw.
	/// </summary>
	private Operand BitwiseNot(Operand operand)
	{
		switch (operand.GetTypeCode())
		{
		case TypeCode.Int32:
			return new Int32Value(~operand.ToInt32());
		case TypeCode.Int64:
			return new Int64Value(~operand.ToInt64());
		default:
			throw new InvalidOperationException();
		}
	}

	private Operand Negate(Operand operand)
	{
		switch (operand.GetTypeCode())
		{
		case TypeCode.Int32:
			return new Int32Value(-operand.ToInt32());
		case TypeCode.Int64:
			return new Int64Value(-operand.ToInt64());
		case TypeCode.Single:
			return new SingleValue(-operand.ToSingle());
		case TypeCode.Double:
			return new DoubleValue(-operand.ToDouble());
		default:
			throw new InvalidOperationException();
		}
	}

	private Operand ShiftRight(Operand left, Operand right, bool isUnsigned)
	{
		// The count is masked to the operand width, as C# itself does: an Int32 shifted right by
		// 33 moves by 33 & 31 = 1.
		switch (left.GetTypeCode())
		{
		case TypeCode.Int32:
			if (isUnsigned)
			{
				// Shifting the unsigned form fills with zeros instead of copying the sign bit,
				// then casts back to the signed type.
				return new Int32Value((int)(left.ToUInt32() >> (right.ToInt32() & 31)));
			}
			return new Int32Value(left.ToInt32() >> (right.ToInt32() & 31));
		case TypeCode.Int64:
			if (isUnsigned)
			{
				return new Int64Value((long)(left.ToUInt64() >> (right.ToInt32() & 63)));
			}
			return new Int64Value(left.ToInt64() >> (right.ToInt32() & 63));
		default:
			throw new InvalidOperationException();
		}
	}

	private Operand ShiftLeft(Operand left, Operand right)
	{
		switch (left.GetTypeCode())
		{
		case TypeCode.Int32:
			return new Int32Value(left.ToInt32() << (right.ToInt32() & 31));
		case TypeCode.Int64:
			// Int64 counts use mask 63, so a count of 64 shifts by zero.
			return new Int64Value(left.ToInt64() << (right.ToInt32() & 63));
		default:
			throw new InvalidOperationException();
		}
	}
}
