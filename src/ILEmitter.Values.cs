/*
 * Holds the value classes of an evaluation stack: most subclasses keep one CLR value and expose it
 * through GetValue, SetValue and Clone, where Clone builds a new holder of the same value.
 * StackValue's conversion helpers read through GetValue and Convert, so any subclass that
 * overrides GetValue gets them without more code. The static methods on Int32Value and Int64Value
 * read both operands through AsInt32 or AsInt64 and return a new value, leaving the operands as
 * they were. IndexedEntry is a separate record holder that IndexedEntryStack orders through its
 * CompareTo.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

public partial class ILEmitter
{
	private abstract partial class StackValue
	{
		/// <summary>
		/// Stores the flags that GetFlags returns: a conversion stores flag 8 on its result when
		/// the source was out of range, and a caller sets bit 0 on an operand to ask for the
		/// unsigned reading.
		/// </summary>
		public void StoreFlags(int flags)
		{
			// This overwrites rather than combines, so storing 1 on an operand also clears a flag
			// 8 stored on it earlier.
			this.flags = flags;
		}

		/// <summary>
		/// Convert checks the range, so a negative or too-large value throws OverflowException
		/// instead of wrapping, and a double is rounded to nearest even: 2.5 gives 2 and 3.5 gives
		/// 4.
		/// </summary>
		public virtual uint GetUInt32()
		{
			return Convert.ToUInt32(this.GetValue());
		}

		/// <summary>
		/// The same range check as GetUInt32 holds: 70000 or -1 throws OverflowException.
		/// </summary>
		public virtual ushort GetUInt16()
		{
			return Convert.ToUInt16(this.GetValue());
		}

		/// <summary>
		/// PointerValue overrides this to unbox its pointer instead of reading a number.
		/// </summary>
		public virtual IntPtr ToIntPtr()
		{
			// In a 32-bit process only the 32-bit reading is used, because IntPtr rejects values
			// wider than the pointer.
			long num = (IntPtr.Size != 4) ? this.AsInt64() : this.AsInt32();
			return new IntPtr(num);
		}

		public virtual UIntPtr ToUIntPtr()
		{
			// The 4-byte branch reads through GetUInt32 and so inherits its Convert range check: a
			// negative value throws there instead of wrapping.
			ulong num = (IntPtr.Size != 4) ? this.AsUInt64() : this.GetUInt32();
			return new UIntPtr(num);
		}
	}

	/// <summary>
	/// Declares no members, so DoubleValue, NativeIntValue, EnumValueWrapper, Int32Value and
	/// Int64Value get only what StackValue gives them.
	/// </summary>
	private abstract class Accessor : ILEmitter.StackValue
	{
	}

	/// <summary>
	/// Declares no members either; MemoryValue derives from it.
	/// </summary>
	private abstract class Composite : ILEmitter.StackValue
	{
	}

	private sealed partial class DoubleValue : ILEmitter.Accessor
	{
		private double value;

		public DoubleValue(double value)
		{
			this.value = value;
		}

		public override object GetValue()
		{
			return this.value;
		}

		/// <summary>
		/// The new holder keeps its own copy, so changing one later leaves the other as it was.
		/// </summary>
		public override ILEmitter.StackValue Clone()
		{
			return new ILEmitter.DoubleValue(this.value);
		}
	}

	private sealed partial class MemoryValue : ILEmitter.Composite
	{
		/// <summary>
		/// The address of the memory that holds one value of valueType.
		/// </summary>
		private IntPtr pointer;

		private Type valueType;

		public MemoryValue(IntPtr pointer, Type valueType)
		{
			this.pointer = pointer;
			this.valueType = valueType;
		}

		/// <summary>
		/// Only the address is copied, not the memory, so the clone and the original read and write
		/// the same bytes.
		/// </summary>
		public override ILEmitter.StackValue Clone()
		{
			return new ILEmitter.MemoryValue(this.pointer, this.valueType);
		}
	}

	private sealed partial class UInt32Value : ILEmitter.StackValue
	{
		public UInt32Value(uint value)
		{
			this.value = value;
		}
	}

	private sealed partial class NativeIntValue : ILEmitter.Accessor
	{
		public NativeIntValue(IntPtr handle)
		{
			this.SetValue(handle);
		}
	}

	private sealed partial class UInt64Value : ILEmitter.StackValue
	{
		public UInt64Value(ulong value)
		{
			this.value = value;
		}
	}

	private sealed partial class EnumValueWrapper : ILEmitter.Accessor
	{
		public EnumValueWrapper(Enum value)
		{
			this.SetValue(value);
		}
	}

	/// <summary>
	/// The native-int handlers that NativeIntValue calls on 4-byte processes. Each does what its
	/// own name says, with plain int arithmetic: it wraps on overflow, and a zero divisor throws
	/// DivideByZeroException.
	/// </summary>
	private sealed class Int32Value : ILEmitter.Accessor
	{
		private int value;

		public Int32Value(int value)
		{
			this.value = value;
		}

		public override object GetValue()
		{
			return this.value;
		}

		public override void SetValue(object source)
		{
			this.value = Convert.ToInt32(source);
		}

		public override ILEmitter.StackValue Clone()
		{
			return new ILEmitter.Int32Value(this.value);
		}

		/// <summary>
		/// For 100 and 6: 100 &amp; 6 is 4, and ~4 is -5.
		/// </summary>
		public static ILEmitter.StackValue Nand(ILEmitter.StackValue left, ILEmitter.StackValue right)
		{
			return new ILEmitter.Int32Value(~(left.AsInt32() & right.AsInt32()));
		}

		/// <summary>
		/// The comparison is signed, so -100 against 6 gives 6.
		/// </summary>
		public static ILEmitter.StackValue Maximum(ILEmitter.StackValue left, ILEmitter.StackValue right)
		{
			return new ILEmitter.Int32Value(Math.Max(left.AsInt32(), right.AsInt32()));
		}

		public static ILEmitter.StackValue ShiftRight(ILEmitter.StackValue left, ILEmitter.StackValue right)
		{
			// The count is masked to its low 5 bits, so a count of 33 shifts by 1; the shift is
			// arithmetic, so -8 >> 1 gives -4.
			return new ILEmitter.Int32Value(left.AsInt32() >> (right.AsInt32() & 31));
		}

		public static ILEmitter.StackValue Nor(ILEmitter.StackValue left, ILEmitter.StackValue right)
		{
			// For 100 and 6: 100 | 6 is 102, and ~102 is -103.
			return new ILEmitter.Int32Value(~(left.AsInt32() | right.AsInt32()));
		}

		public static ILEmitter.StackValue Add(ILEmitter.StackValue left, ILEmitter.StackValue right)
		{
			return new ILEmitter.Int32Value(left.AsInt32() + right.AsInt32());
		}

		public static ILEmitter.StackValue NarrowToInt(ILEmitter.StackValue operand)
		{
			// This delegates to UInt32Value.NarrowToInt, which stores the flags on the result.
			return ILEmitter.UInt32Value.NarrowToInt(operand);
		}

		public static ILEmitter.StackValue Remainder(ILEmitter.StackValue left, ILEmitter.StackValue right)
		{
			// The sign follows the dividend: 100 % 6 is 4 and -7 % 3 is -1.
			return new ILEmitter.Int32Value(left.AsInt32() % right.AsInt32());
		}

		public static ILEmitter.StackValue Multiply(ILEmitter.StackValue left, ILEmitter.StackValue right)
		{
			// For example 65536 * 65536 wraps to 0.
			return new ILEmitter.Int32Value(left.AsInt32() * right.AsInt32());
		}

		public static ILEmitter.StackValue Divide(ILEmitter.StackValue left, ILEmitter.StackValue right)
		{
			// Division truncates toward zero: 100 / 6 is 16 and -7 / 2 is -3.
			return new ILEmitter.Int32Value(left.AsInt32() / right.AsInt32());
		}

		public static ILEmitter.StackValue ShiftLeft(ILEmitter.StackValue left, ILEmitter.StackValue right)
		{
			// For 100 and 6 the result is 6400; because the count is masked, a count of 32 leaves
			// the value unchanged.
			return new ILEmitter.Int32Value(left.AsInt32() << (right.AsInt32() & 31));
		}
	}

	/// <summary>
	/// The native-int handlers that NativeIntValue calls on 8-byte processes, with plain long
	/// arithmetic as in Int32Value.
	/// </summary>
	private sealed partial class Int64Value : ILEmitter.Accessor
	{
		public Int64Value(long value)
		{
			this.value = value;
		}

		public override object GetValue()
		{
			return this.value;
		}

		public override void SetValue(object source)
		{
			this.value = Convert.ToInt64(source);
		}

		public override ILEmitter.StackValue Clone()
		{
			return new ILEmitter.Int64Value(this.value);
		}

		public static ILEmitter.StackValue Nand(ILEmitter.StackValue left, ILEmitter.StackValue right)
		{
			// For 100 and 6 this is -5, as with Int32Value.Nand.
			return new ILEmitter.Int64Value(~(left.AsInt64() & right.AsInt64()));
		}

		/// <summary>
		/// Returns Int32Value flags: 4 when the operands are equal, 32 when first &lt; second, and
		/// 0 otherwise, as SingleValue.Compare does.
		/// </summary>
		public static ILEmitter.StackValue Compare(ILEmitter.StackValue left, ILEmitter.StackValue right)
		{
			long first = left.AsInt64();
			long second = right.AsInt64();
			// Starting at 0 means the first > second case falls through unchanged: 100 against 6
			// gives 0.
			int result = 0;
			if (first == second)
			{
				result = 4;
			}
			else if (first < second)
			{
				result = 32;
			}

			return new ILEmitter.Int32Value(result);
		}

		public static ILEmitter.StackValue ShiftRight(ILEmitter.StackValue left, ILEmitter.StackValue right)
		{
			// The count is read as an int and masked to 6 bits, so a count of 64 shifts by 0.
			return new ILEmitter.Int64Value(left.AsInt64() >> (right.AsInt32() & 63));
		}

		public static ILEmitter.StackValue Nor(ILEmitter.StackValue left, ILEmitter.StackValue right)
		{
			return new ILEmitter.Int64Value(~(left.AsInt64() | right.AsInt64()));
		}

		public static ILEmitter.StackValue Add(ILEmitter.StackValue left, ILEmitter.StackValue right)
		{
			return new ILEmitter.Int64Value(left.AsInt64() + right.AsInt64());
		}

		public static ILEmitter.StackValue NarrowToLong(ILEmitter.StackValue operand)
		{
			// This delegates to UInt64Value.NarrowToLong, which stores the flags on the result.
			return ILEmitter.UInt64Value.NarrowToLong(operand);
		}

		public static ILEmitter.StackValue Remainder(ILEmitter.StackValue left, ILEmitter.StackValue right)
		{
			// The sign follows the dividend, as with Int32Value.Remainder.
			return new ILEmitter.Int64Value(left.AsInt64() % right.AsInt64());
		}

		public static ILEmitter.StackValue Multiply(ILEmitter.StackValue left, ILEmitter.StackValue right)
		{
			return new ILEmitter.Int64Value(left.AsInt64() * right.AsInt64());
		}

		public static ILEmitter.StackValue Divide(ILEmitter.StackValue left, ILEmitter.StackValue right)
		{
			return new ILEmitter.Int64Value(left.AsInt64() / right.AsInt64());
		}
	}

	private sealed class BoolValue : ILEmitter.StackValue
	{
		private bool value;

		public BoolValue(bool value)
		{
			this.value = value;
		}

		public override object GetValue()
		{
			return this.value;
		}

		/// <summary>
		/// Convert turns any nonzero number into true and parses "True" or "False"; any other
		/// string throws FormatException.
		/// </summary>
		public override void SetValue(object source)
		{
			this.value = Convert.ToBoolean(source);
		}

		public override ILEmitter.StackValue Clone()
		{
			return new ILEmitter.BoolValue(this.value);
		}
	}

	private sealed class CharValue : ILEmitter.StackValue
	{
		private char value;

		public CharValue(char value)
		{
			this.value = value;
		}

		public override object GetValue()
		{
			return this.value;
		}

		/// <summary>
		/// Convert maps 65 to 'A'; a negative value or one above 65535 throws OverflowException,
		/// and a double throws InvalidCastException.
		/// </summary>
		public override void SetValue(object source)
		{
			this.value = Convert.ToChar(source);
		}

		public override ILEmitter.StackValue Clone()
		{
			return new ILEmitter.CharValue(this.value);
		}
	}

	private sealed class ByteValue : ILEmitter.StackValue
	{
		private byte value;

		public ByteValue(byte value)
		{
			this.value = value;
		}

		public override object GetValue()
		{
			return this.value;
		}

		public override void SetValue(object source)
		{
			// 256 throws OverflowException, and 2.5 is rounded to 2.
			this.value = Convert.ToByte(source);
		}

		public override ILEmitter.StackValue Clone()
		{
			return new ILEmitter.ByteValue(this.value);
		}
	}

	private sealed class Int16Value : ILEmitter.StackValue
	{
		private short value;

		public Int16Value(short value)
		{
			this.value = value;
		}

		public override object GetValue()
		{
			return this.value;
		}

		public override void SetValue(object source)
		{
			// The value must lie from -32768 to 32767, or Convert throws OverflowException.
			this.value = Convert.ToInt16(source);
		}

		public override ILEmitter.StackValue Clone()
		{
			return new ILEmitter.Int16Value(this.value);
		}
	}

	private sealed class UInt16Value : ILEmitter.StackValue
	{
		private ushort value;

		public UInt16Value(ushort value)
		{
			this.value = value;
		}

		public override object GetValue()
		{
			return this.value;
		}

		public override void SetValue(object source)
		{
			// -1 or 65536 throws OverflowException.
			this.value = Convert.ToUInt16(source);
		}

		public override ILEmitter.StackValue Clone()
		{
			return new ILEmitter.UInt16Value(this.value);
		}
	}

	private sealed class NativeUIntValue : ILEmitter.StackValue
	{
		private UIntPtr value;

		public NativeUIntValue(UIntPtr value)
		{
			this.value = value;
		}

		public override object GetValue()
		{
			return this.value;
		}

		public override void SetValue(object source)
		{
			// An unboxing cast, as in NativeIntValue: source must be a boxed UIntPtr.
			this.value = (UIntPtr)source;
		}

		public override ILEmitter.StackValue Clone()
		{
			return new ILEmitter.NativeUIntValue(this.value);
		}
	}

	/// <summary>
	/// Holds a boxed pointer (System.Reflection.Pointer) of the given pointer type.
	/// </summary>
	private sealed class PointerValue : ILEmitter.StackValue
	{
		private object value;

		private Type pointerType;

		public PointerValue(object value, Type pointerType)
		{
			this.value = value;
			this.pointerType = pointerType;
		}

		public override object GetValue()
		{
			return this.value;
		}

		public override void SetValue(object source)
		{
			// Any object is stored without a check, so a value that is no Pointer fails only
			// later, when ToIntPtr unboxes it.
			this.value = source;
		}

		public override ILEmitter.StackValue Clone()
		{
			// Both holders refer to the same boxed pointer, and so to the same address.
			return new ILEmitter.PointerValue(this.value, this.pointerType);
		}

		public unsafe override IntPtr ToIntPtr()
		{
			// Pointer.Unbox throws ArgumentException if the stored value is no Pointer.
			return new IntPtr(Pointer.Unbox(this.value));
		}
	}

	/// <summary>
	/// Holds any other object, a reference or null, as it is.
	/// </summary>
	private sealed class ObjectValue : ILEmitter.StackValue
	{
		private object value;

		public ObjectValue(object value)
		{
			this.value = value;
		}

		public override object GetValue()
		{
			return this.value;
		}

		/// <summary>
		/// Nothing is converted, so SetValue can change the runtime type that GetValue returns.
		/// </summary>
		public override void SetValue(object source)
		{
			this.value = source;
		}

		public override ILEmitter.StackValue Clone()
		{
			// Only the reference is copied, so for a reference type both holders see the same
			// object.
			return new ILEmitter.ObjectValue(this.value);
		}
	}

	/// <summary>
	/// One (key, rank) entry of IndexedEntryStack, holding its records in the order added.
	/// </summary>
	private sealed class IndexedEntry
	{
		private int key;

		private int rank;

		/// <summary>
		/// Records are appended by AddRecord, and duplicates are kept.
		/// </summary>
		private List<(byte kind, int first, int second)> records = new List<(byte kind, int first, int second)>();

		public IndexedEntry(int key, int rank)
		{
			this.key = key;
			this.rank = rank;
		}

		public int GetKey()
		{
			return this.key;
		}

		public int GetRank()
		{
			return this.rank;
		}

		/// <summary>
		/// Orders by key ascending and, for equal keys, puts the larger rank first, so that Store
		/// pushes the entry with the smallest rank last and Pop returns it first.
		/// </summary>
		public int CompareTo(ILEmitter.IndexedEntry other)
		{
			// Keys decide first; rank is looked at only when the keys are equal.
			if (this.key != other.key)
			{
				return this.key.CompareTo(other.key);
			}

			// The arguments are swapped to give a descending order: for key 2, rank 3 sorts before
			// rank 1, so entries (2,1), (1,0) and (2,3) end up as (1,0), (2,3), (2,1).
			return other.rank.CompareTo(this.rank);
		}

		public void AddRecord(byte kind, int first, int second)
		{
			this.records.Add((kind, first, second));
		}
	}
}
