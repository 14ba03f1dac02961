/*
 * Holds interpreter values as typed boxes and converts between them. StackValue keeps the raw
 * object behind GetValue and, by default, reads each primitive width through Convert. Subclasses
 * either store one primitive directly or forward to an inner value. WrapForType turns any value
 * into the box for a target type. Field reads and writes on structs treat a held primitive as the
 * address of the struct. IndexedEntryStack keeps one sorted entry per key and rank pair and adds
 * records to it.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

public partial class ILEmitter
{
	private sealed partial class IndexedEntryStack : ILEmitter.EntryListBase
	{
		/// <summary>
		/// Finds the entry whose key and rank both match, creating and placing one if there is
		/// none, then adds the record to it. Calling twice with the same key and rank puts two
		/// records on one entry rather than making two entries.
		/// </summary>
		public void Upsert(int key, int rank, byte kind, int first, int second)
		{
			ILEmitter.IndexedEntry entry = null;
			// Linear scan, so each call costs time in proportion to the number of entries.
			for (int i = 0; i < this.entries.Count; i++)
			{
				ILEmitter.IndexedEntry candidate = this.entries[i];
				if (candidate.GetKey() == key && candidate.GetRank() == rank)
				{
					entry = candidate;
					break;
				}
			}
			if (entry == null)
			{
				bool append = true;
				entry = new ILEmitter.IndexedEntry(key, rank);
				int index = 0;
				// Inserts before the first entry that sorts after the new one, so entries that
				// compare equal keep their arrival order. If nothing sorts after it, append
				// stays set and the entry is appended.
				while (index < this.entries.Count)
				{
					ILEmitter.IndexedEntry existing = this.entries[index];
					if (entry.CompareTo(existing) < 0)
					{
						this.entries.Insert(index, entry);
						append = false;
						break;
					}
					index++;
				}
				if (append)
				{
					this.entries.Add(entry);
				}
			}
			// Runs for both found and new entries, so every call adds exactly one record.
			entry.AddRecord(kind, first, second);
		}
	}

	private sealed partial class EnumValueWrapper : ILEmitter.Accessor
	{
		/// <summary>
		/// Four-byte pointers read 32 unsigned bits; otherwise the full 64 bits are used.
		/// </summary>
		public override UIntPtr ToUIntPtr()
		{
			ulong num;
			if (IntPtr.Size != 4)
			{
				num = this.AsUInt64();
			}
			else
			{
				num = this.GetUInt32();
			}
			return new UIntPtr(num);
		}

		public override uint GetUInt32()
		{
			return this.innerValue.GetUInt32();
		}

		public override short AsInt16()
		{
			return this.innerValue.AsInt16();
		}

		public override float AsSingle()
		{
			return this.innerValue.AsSingle();
		}

		public override IntPtr ToIntPtr()
		{
			// On a four-byte pointer size AsInt32 is sign-extended to long before IntPtr narrows
			// it back.
			long num = (IntPtr.Size != 4) ? this.AsInt64() : this.AsInt32();
			return new IntPtr(num);
		}

		/// <summary>
		/// Rebuilding innerValue on every set keeps the numeric reads in step with the stored enum.
		/// A non-Enum argument fails at the cast.
		/// </summary>
		public override void SetValue(object value)
		{
			if (value == null)
			{
				throw new ArgumentException();
			}
			this.enumValue = (Enum)value;
			this.innerValue = ILEmitter.EnumValueWrapper.WrapUnderlying(this.enumValue);
		}

		/// <summary>
		/// Underlying types up to 32 bits go into Int32Value and 64-bit ones into Int64Value,
		/// keeping the bit pattern. In an unchecked context, a uint 4000000000 is stored as int
		/// -294967296.
		/// </summary>
		private static ILEmitter.StackValue WrapUnderlying(Enum value)
		{
			switch (value.GetTypeCode())
			{
			case TypeCode.SByte:
			case TypeCode.Int16:
			case TypeCode.Int32:
				return new ILEmitter.Int32Value(Convert.ToInt32(value));
			case TypeCode.Byte:
			case TypeCode.UInt16:
			case TypeCode.UInt32:
				return new ILEmitter.Int32Value((int)Convert.ToUInt32(value));
			case TypeCode.Int64:
				return new ILEmitter.Int64Value(Convert.ToInt64(value));
			case TypeCode.UInt64:
				return new ILEmitter.Int64Value((long)Convert.ToUInt64(value));
			// Any other type code throws, such as an enum whose underlying type is char or bool.
			default:
				throw new InvalidOperationException();
			}
		}

		/// <summary>
		/// Builds from the stored enum, so the clone gets its own innerValue.
		/// </summary>
		public override ILEmitter.StackValue Clone()
		{
			return new ILEmitter.EnumValueWrapper(this.enumValue);
		}

		public override sbyte AsSByte()
		{
			return this.innerValue.AsSByte();
		}

		public override double AsDouble()
		{
			return this.innerValue.AsDouble();
		}

		public override ushort GetUInt16()
		{
			return this.innerValue.GetUInt16();
		}

		public override ulong AsUInt64()
		{
			return this.innerValue.AsUInt64();
		}

		public override Type GetValueType()
		{
			return this.enumValue.GetType();
		}

		public override object GetValue()
		{
			return this.enumValue;
		}

		public override byte AsByte()
		{
			return this.innerValue.AsByte();
		}

		public override long AsInt64()
		{
			return this.innerValue.AsInt64();
		}

		public override int AsInt32()
		{
			return this.innerValue.AsInt32();
		}

		private ILEmitter.StackValue innerValue;

		private Enum enumValue;
	}

	/// <summary>
	/// Forwards every operation to the wrapped value.
	/// </summary>
	private sealed class FieldValueWrapper : ILEmitter.Composite
	{
		public override void SetFieldValue(FieldInfo field, object value)
		{
			this.inner.SetFieldValue(field, value);
		}

		public override object GetFieldValue(FieldInfo field)
		{
			return this.inner.GetFieldValue(field);
		}

		/// <summary>
		/// The clone reuses the same inner instance, so a SetValue through either wrapper is seen
		/// by both.
		/// </summary>
		public override ILEmitter.StackValue Clone()
		{
			return new ILEmitter.FieldValueWrapper(this.inner);
		}

		public override Type GetValueType()
		{
			return this.inner.GetValueType();
		}

		public override void SetValue(object value)
		{
			this.inner.SetValue(value);
		}

		public override object GetValue()
		{
			return this.inner.GetValue();
		}

		public FieldValueWrapper(ILEmitter.StackValue value)
		{
			this.inner = value;
		}

		private ILEmitter.StackValue inner;
	}

	private sealed class SByteValue : ILEmitter.StackValue
	{
		public override object GetValue()
		{
			return this.value;
		}

		public override short AsInt16()
		{
			return this.value;
		}

		public override ILEmitter.StackValue Clone()
		{
			return new ILEmitter.SByteValue(this.value);
		}

		public override ushort GetUInt16()
		{
			// The cast keeps the sign bits, so -1 reads as 65535. AsByte likewise gives 255.
			return (ushort)this.value;
		}

		public override uint GetUInt32()
		{
			return (uint)this.value;
		}

		/// <summary>
		/// Widens to a 32-bit box holding the sign-extended value.
		/// </summary>
		public override ILEmitter.Accessor ToSigned()
		{
			return new ILEmitter.Int32Value(this.AsInt32());
		}

		public static ILEmitter.StackValue CoerceToSByte(ILEmitter.StackValue source)
		{
			ulong num = source.AsUInt64();
			// Flag 8 is passed to StoreFlags whenever the unsigned reading exceeds 127. For example,
			// 200 becomes sbyte -56 with the flag set, and 100 stays 100 with flags 0.
			int flags = (num > (ulong)sbyte.MaxValue) ? 8 : 0;
			// The result is an Int32Value, not an SByteValue, and holds the sign-extended low byte
			// of the source.
			source = new ILEmitter.Int32Value((sbyte)num);
			source.StoreFlags(flags);
			return source;
		}

		public override int AsInt32()
		{
			return this.value;
		}

		public override byte AsByte()
		{
			return (byte)this.value;
		}

		public override void SetValue(object value)
		{
			// Convert.ToSByte throws OverflowException for out-of-range input such as 200.
			this.value = Convert.ToSByte(value);
		}

		public override sbyte AsSByte()
		{
			return this.value;
		}

		public override Type GetValueType()
		{
			return typeof(sbyte);
		}

		public SByteValue(sbyte value)
		{
			this.value = value;
		}

		private sbyte value;
	}

	private abstract partial class StackValue
	{
		public virtual int GetFlags()
		{
			return this.flags;
		}

		public virtual sbyte AsSByte()
		{
			return Convert.ToSByte(this.GetValue());
		}

		/// <summary>
		/// When the field belongs to a struct but the held value is a primitive, that value is
		/// taken as an address and the struct is read from it. If the value is null, null is passed
		/// on to FieldInfo.GetValue.
		/// </summary>
		public virtual object GetFieldValue(FieldInfo field)
		{
			object obj = this.GetValue();
			if (obj != null)
			{
				if (field.DeclaringType.IsValueType)
				{
					if (obj.GetType().IsPrimitive)
					{
						obj = Marshal.PtrToStructure(this.ToIntPtr(), field.DeclaringType);
					}
				}
			}
			return field.GetValue(obj);
		}

		public virtual bool IsReference()
		{
			return false;
		}

		protected StackValue()
		{
		}

		public virtual double AsDouble()
		{
			return Convert.ToDouble(this.GetValue());
		}

		/// <summary>
		/// Yields Int32Value 4 when the value is null or assignable to targetType, and 0 otherwise.
		/// A string gives 4 for typeof(object) and 0 for typeof(int).
		/// </summary>
		public static ILEmitter.StackValue ConvertTo(ILEmitter.StackValue source, Type targetType)
		{
			object obj = source.GetValue();
			int result;
			if (obj == null)
			{
				result = 4;
			}
			else
			{
				Type type = obj.GetType();
				result = (type == targetType || targetType.IsAssignableFrom(type)) ? 4 : 0;
			}
			return new ILEmitter.Int32Value(result);
		}

		public virtual char AsChar()
		{
			return Convert.ToChar(this.GetValue());
		}

		public virtual ulong AsUInt64()
		{
			return Convert.ToUInt64(this.GetValue());
		}

		public unsafe ILEmitter.StackValue WrapForType(Type targetType)
		{
			// Checked before the type-code switch, because Type.GetTypeCode of an enum type
			// returns its underlying code and would otherwise produce a plain integer box.
			if (targetType.IsEnum)
			{
				object obj = this.GetValue();
				if (obj != null)
				{
					if (!(obj is Enum))
					{
						// Enum.ToObject turns a raw number into the enum. A null value stays null
						// and is wrapped as such.
						obj = Enum.ToObject(targetType, obj);
					}
				}
				return new ILEmitter.EnumValueWrapper((Enum)obj);
			}
			switch (Type.GetTypeCode(targetType))
			{
			case TypeCode.Boolean:
				return new ILEmitter.BoolValue(this.AsBoolean());
			case TypeCode.Char:
				return new ILEmitter.CharValue(this.AsChar());
			case TypeCode.SByte:
				return new ILEmitter.SByteValue(this.AsSByte());
			case TypeCode.Byte:
				return new ILEmitter.ByteValue(this.AsByte());
			case TypeCode.Int16:
				return new ILEmitter.Int16Value(this.AsInt16());
			case TypeCode.UInt16:
				return new ILEmitter.UInt16Value(this.GetUInt16());
			case TypeCode.Int32:
				return new ILEmitter.Int32Value(this.AsInt32());
			case TypeCode.UInt32:
				return new ILEmitter.UInt32Value(this.GetUInt32());
			case TypeCode.Int64:
				return new ILEmitter.Int64Value(this.AsInt64());
			case TypeCode.UInt64:
				return new ILEmitter.UInt64Value(this.AsUInt64());
			case TypeCode.Single:
				return new ILEmitter.SingleValue(this.AsSingle());
			case TypeCode.Double:
				return new ILEmitter.DoubleValue(this.AsDouble());
			default:
				if (targetType == typeof(IntPtr))
				{
					return new ILEmitter.NativeIntValue(this.ToIntPtr());
				}
				if (targetType == typeof(UIntPtr))
				{
					return new ILEmitter.NativeUIntValue(this.ToUIntPtr());
				}
				// Other structs are boxed as they are, without conversion.
				if (targetType.IsValueType)
				{
					return new ILEmitter.ReflectiveValueBox(this.GetValue());
				}
				if (targetType.IsPointer)
				{
					// The value is read as an address and boxed as a pointer of the target type.
					return new ILEmitter.PointerValue(Pointer.Box(this.ToIntPtr().ToPointer(), targetType), targetType);
				}
				// Reference types and strings are wrapped without conversion.
				return new ILEmitter.ObjectValue(this.GetValue());
			}
		}

		public virtual short AsInt16()
		{
			return Convert.ToInt16(this.GetValue());
		}

		/// <summary>
		/// No type is known at this level, so any subclass that reports its type must override
		/// this.
		/// </summary>
		public virtual Type GetValueType()
		{
			throw new InvalidOperationException();
		}

		public virtual void SetFieldValue(FieldInfo field, object value)
		{
			// Uses the same address rule as GetFieldValue. The address is kept so the changed
			// struct can be written back to it.
			object obj = this.GetValue();
			IntPtr ptr = IntPtr.Zero;
			if (obj != null)
			{
				if (field.DeclaringType.IsValueType)
				{
					if (obj.GetType().IsPrimitive)
					{
						ptr = this.ToIntPtr();
						obj = Marshal.PtrToStructure(ptr, field.DeclaringType);
					}
				}
			}
			// The write lands on the boxed copy. A struct read from an address is written back to
			// that memory; otherwise storing the box back through SetValue keeps the held struct
			// in step with the change.
			field.SetValue(obj, value);
			ValueType valueType = obj as ValueType;
			if (ptr != IntPtr.Zero)
			{
				Marshal.StructureToPtr(obj, ptr, fDeleteOld: false);
			}
			else if (valueType != null)
			{
				this.SetValue(obj);
			}
		}

		public virtual byte AsByte()
		{
			return Convert.ToByte(this.GetValue());
		}

		/// <summary>
		/// Default reads rely on Convert, so a held double 3.7 gives 4 and an out-of-range value
		/// throws OverflowException.
		/// </summary>
		public virtual int AsInt32()
		{
			return Convert.ToInt32(this.GetValue());
		}

		/// <summary>
		/// Only subclasses that override this can widen to a signed box; the base throws.
		/// </summary>
		public virtual ILEmitter.Accessor ToSigned()
		{
			throw new InvalidOperationException();
		}

		public virtual float AsSingle()
		{
			return Convert.ToSingle(this.GetValue());
		}

		public virtual long AsInt64()
		{
			return Convert.ToInt64(this.GetValue());
		}

		public virtual bool AsBoolean()
		{
			return Convert.ToBoolean(this.GetValue());
		}

		public abstract object GetValue();

		public abstract void SetValue(object value);

		public abstract ILEmitter.StackValue Clone();

		private int flags;
	}
}
