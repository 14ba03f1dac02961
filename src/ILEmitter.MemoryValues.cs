/*
 * Models values that an IL emitter manipulates: a memory-backed value that reads and writes
 * primitives or structs through an unmanaged pointer using Marshal, a tracker that pins objects
 * and releases every handle on Dispose, a box that holds only value-type instances and clones them
 * field by field through reflection, an unsigned 64-bit stack value with narrowing conversions,
 * and a stack of indices into a list of keyed entries.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Reflection;
public partial class ILEmitter
{
	private sealed partial class MemoryValue : Composite
	{
		public override object GetValue()
		{
			if (valueType.IsValueType)
			{
				// Struct contents are marshalled as a whole at the pointer, using the layout of
				// valueType.
				return Marshal.PtrToStructure(pointer, valueType);
			}
			switch (Type.GetTypeCode(valueType))
			{
			case TypeCode.Char:
				return (char)Marshal.ReadInt16(pointer);
			case TypeCode.SByte:
				return (sbyte)Marshal.ReadByte(pointer);
			case TypeCode.Byte:
				return Marshal.ReadByte(pointer);
			case TypeCode.Int16:
				return Marshal.ReadInt16(pointer);
			case TypeCode.UInt16:
				// The signed read keeps the bit pattern, so a stored 0xFFFF read as -1 becomes
				// 65535.
				return (ushort)Marshal.ReadInt16(pointer);
			case TypeCode.Int32:
				return Marshal.ReadInt32(pointer);
			case TypeCode.UInt32:
				return (uint)Marshal.ReadInt32(pointer);
			case TypeCode.Int64:
				return Marshal.ReadInt64(pointer);
			case TypeCode.UInt64:
				return (ulong)Marshal.ReadInt64(pointer);
			case TypeCode.Single:
				// The 32 bits are reinterpreted, not converted numerically, so 0x3F800000 yields
				// 1.0f.
				return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(pointer)), 0);
			case TypeCode.Double:
				return BitConverter.ToDouble(BitConverter.GetBytes(Marshal.ReadInt64(pointer)), 0);
			default:
				throw new ArgumentException();
			}
		}
		public override void SetValue(object value)
		{
			if (value == null)
			{
				throw new ArgumentException();
			}
			if (valueType.IsValueType)
			{
				// fDeleteOld false means nothing previously marshalled at the pointer is released
				// before overwriting.
				Marshal.StructureToPtr(value, pointer, fDeleteOld: false);
				return;
			}
			// The cases below follow the runtime type of the incoming value rather than valueType.
			Type type = value.GetType();
			switch (Type.GetTypeCode(type))
			{
			case TypeCode.Char:
				Marshal.WriteInt16(pointer, Convert.ToChar(value));
				break;
			case TypeCode.SByte:
				// Casting through byte keeps the bits, so -1 is written as 0xFF.
				Marshal.WriteByte(pointer, (byte)Convert.ToSByte(value));
				break;
			case TypeCode.Byte:
				Marshal.WriteByte(pointer, Convert.ToByte(value));
				break;
			case TypeCode.Int16:
				Marshal.WriteInt16(pointer, Convert.ToInt16(value));
				break;
			case TypeCode.UInt16:
				Marshal.WriteInt16(pointer, (short)Convert.ToUInt16(value));
				break;
			case TypeCode.Int32:
				Marshal.WriteInt32(pointer, Convert.ToInt32(value));
				break;
			case TypeCode.UInt32:
				Marshal.WriteInt32(pointer, (int)Convert.ToUInt32(value));
				break;
			case TypeCode.Int64:
				Marshal.WriteInt64(pointer, Convert.ToInt64(value));
				break;
			case TypeCode.UInt64:
				Marshal.WriteInt64(pointer, (long)Convert.ToUInt64(value));
				break;
			case TypeCode.Single:
				Marshal.WriteInt32(pointer, BitConverter.ToInt32(BitConverter.GetBytes(Convert.ToSingle(value)), 0));
				break;
			case TypeCode.Double:
				Marshal.WriteInt64(pointer, BitConverter.ToInt64(BitConverter.GetBytes(Convert.ToDouble(value)), 0));
				break;
			default:
				throw new ArgumentException();
			}
		}
		public override Type GetValueType()
		{
			// Reports the pointer type whatever valueType holds.
			return typeof(Pointer);
		}
		public override sbyte AsSByte()
		{
			return (sbyte)Marshal.ReadByte(pointer);
		}
		public override byte AsByte()
		{
			return Marshal.ReadByte(pointer);
		}
		public override short AsInt16()
		{
			return Marshal.ReadInt16(pointer);
		}
		public override char AsChar()
		{
			return (char)Marshal.ReadInt16(pointer);
		}
		public override ushort GetUInt16()
		{
			return (ushort)Marshal.ReadInt16(pointer);
		}
		public override int AsInt32()
		{
			return Marshal.ReadInt32(pointer);
		}
		public override uint GetUInt32()
		{
			return (uint)Marshal.ReadInt32(pointer);
		}
		public override long AsInt64()
		{
			return Marshal.ReadInt64(pointer);
		}
		public override ulong AsUInt64()
		{
			return (ulong)Marshal.ReadInt64(pointer);
		}
		public override float AsSingle()
		{
			return BitConverter.ToSingle(BitConverter.GetBytes(Marshal.ReadInt32(pointer)), 0);
		}
		public override double AsDouble()
		{
			return BitConverter.ToDouble(BitConverter.GetBytes(Marshal.ReadInt64(pointer)), 0);
		}
		public override nint ToIntPtr()
		{
			// Reads a pointer-sized integer, 4 or 8 bytes, according to the current process.
			return (IntPtr.Size != 4) ? new IntPtr(Marshal.ReadInt64(pointer)) : new IntPtr(Marshal.ReadInt32(pointer));
		}
		public override nuint ToUIntPtr()
		{
			// The 32-bit read is cast to uint so it zero-extends: 0xFFFFFFFF stays 4294967295
			// rather than becoming a huge 64-bit value.
			return new UIntPtr((IntPtr.Size != 4) ? ((ulong)Marshal.ReadInt64(pointer)) : ((uint)Marshal.ReadInt32(pointer)));
		}
	}
	/// <summary>
	/// Each Pin keeps its object fixed in memory until Dispose, so an address it returns is usable
	/// only until then.
	/// </summary>
	private sealed class PinnedHandleTracker : IDisposable
	{
		private List<GCHandle> pinnedHandles;
		public PinnedHandleTracker()
		{
			pinnedHandles = new List<GCHandle>();
		}
		public void Dispose()
		{
			foreach (GCHandle handle in pinnedHandles)
			{
				handle.Free();
			}
			// Clearing the list lets a second Dispose run without freeing the same handles again.
			pinnedHandles.Clear();
		}
		public nint Pin(object value)
		{
			// Pinning throws for objects whose contents cannot be pinned, and in that case nothing
			// is added to the list.
			GCHandle handle = GCHandle.Alloc(value, GCHandleType.Pinned);
			pinnedHandles.Add(handle);
			return handle.AddrOfPinnedObject();
		}
	}
	/// <summary>
	/// Holds either null or a boxed value type, because both the constructor and SetValue reject
	/// reference objects.
	/// </summary>
	private sealed class ReflectiveValueBox : Accessor
	{
		private object wrappedValue;
		public override object GetValue()
		{
			return wrappedValue;
		}
		public override void SetValue(object value)
		{
			if (value != null && !(value is ValueType))
			{
				throw new ArgumentException();
			}
			wrappedValue = value;
		}
		public override StackValue Clone()
		{
			object copy = null;
			if (wrappedValue != null)
			{
				Type type = wrappedValue.GetType();
				// Public and private instance fields are copied one by one into a new default
				// instance, so reference-typed fields end up shared between the original and the
				// copy.
				FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				copy = Activator.CreateInstance(type);
				for (int i = 0; i < fields.Length; i++)
				{
					// The copy is a boxed struct, so each SetValue writes into that same box and
					// the changes persist.
					fields[i].SetValue(copy, fields[i].GetValue(wrappedValue));
				}
			}
			return new ReflectiveValueBox(copy);
		}
		public ReflectiveValueBox(object value)
		{
			if (value != null && !(value is ValueType))
			{
				throw new ArgumentException();
			}
			this.wrappedValue = value;
		}
	}
	private sealed partial class UInt64Value : StackValue
	{
		private ulong value;
		public override object GetValue()
		{
			return value;
		}
		public override void SetValue(object value)
		{
			// Convert throws OverflowException for negative or too-large inputs, while null gives
			// 0.
			this.value = Convert.ToUInt64(value);
		}
		public override ulong AsUInt64()
		{
			return this.value;
		}
		public override uint GetUInt32()
		{
			// The narrowing casts keep only the low bits: 0x1_0000_0005 gives 5.
			return (uint)this.value;
		}
		public override ushort GetUInt16()
		{
			return (ushort)this.value;
		}
		public override int AsInt32()
		{
			return (int)this.value;
		}
		public override long AsInt64()
		{
			// The bits are kept, so ulong.MaxValue becomes -1.
			return (long)this.value;
		}
		public override short AsInt16()
		{
			return (short)this.value;
		}
		public override byte AsByte()
		{
			return (byte)this.value;
		}
		public override sbyte AsSByte()
		{
			return (sbyte)this.value;
		}
		public override StackValue Clone()
		{
			return new UInt64Value(this.value);
		}
		public static StackValue NarrowToLong(StackValue source)
		{
			ulong num = source.AsUInt64();
			int flags = 0;
			// Flag 8 is stored only when bit 0 of the flags is clear and the value does not fit in
			// a long. The cast keeps the bit pattern, so 2^63 becomes long.MinValue.
			if ((source.GetFlags() & 1) == 0 && num > long.MaxValue)
			{
				flags = 8;
			}
			// The source is left unchanged, and the result is a new signed value that carries the
			// computed flags.
			source = new Int64Value((long)num);
			source.StoreFlags(flags);
			return source;
		}
		public override Type GetValueType()
		{
			return typeof(ulong);
		}
		public override Accessor ToSigned()
		{
			// Reinterprets the same 64 bits as signed instead of checking the range.
			return new Int64Value(AsInt64());
		}
	}
	private sealed partial class IndexedEntryStack : EntryListBase
	{
		/// <summary>
		/// Holds positions in entries rather than the entries themselves, so Pop and Peek resolve
		/// them on each call.
		/// </summary>
		private Stack<int> indexStack;
		private List<IndexedEntry> entries;
		public int GetCount()
		{
			return indexStack.Count;
		}
		public IndexedEntry Pop()
		{
			// Throws InvalidOperationException when no index has been pushed.
			return entries[indexStack.Pop()];
		}
		public override int Load()
		{
			// Always returns 0, whatever has been stored.
			return 0;
		}
		public IndexedEntryStack()
		{
			entries = new List<IndexedEntry>();
			indexStack = new Stack<int>();
		}
		public IndexedEntry Peek()
		{
			return entries[indexStack.Peek()];
		}
		/// <summary>
		/// Pushes the index of every entry whose key matches, in list order. Duplicate keys
		/// therefore push several indices, with the last match popped first, and an unknown key
		/// pushes nothing.
		/// </summary>
		public override void Store(int key)
		{
			for (int i = 0; i < entries.Count; i++)
			{
				if (entries[i].GetKey() == key)
				{
					indexStack.Push(i);
				}
			}
		}
	}
}
