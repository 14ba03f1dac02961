/*
 * Drives ILEmitter's private value classes through the Emitter helpers. The tests check
 * conversions to each target type, the overflow flags that narrowing stores, native-int and float
 * arithmetic, the order of the entry table, reads and writes of pinned memory, and struct field
 * updates through values. Flags reads GetFlags, and Unsigned stores flag 1 so that a conversion
 * reads its operand as unsigned.
 */
using System;
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using Xunit;
using static AcDirectX.Tests.Emitter;

namespace AcDirectX.Tests
{
    public class ILEmitterTests
    {
        /// <summary>
        /// An int and a double field, so round trips check a struct with more than one field.
        /// </summary>
        private struct Pair
        {
            public int A;
            public double B;
        }

        /// <summary>
        /// uint.MaxValue as a uint-based enum, so reading it as Int32 gives -1.
        /// </summary>
        private enum Wide : uint
        {
            Max = uint.MaxValue
        }

        private static int Flags(object value)
        {
            return (int)Call(value, "GetFlags");
        }

        /// <summary>
        /// The operand is returned so that this can be nested inside a conversion call.
        /// </summary>
        private static object Unsigned(object operand)
        {
            Call(operand, "StoreFlags", 1);
            return operand;
        }

        [Fact]
        public void WrapForTypeConvertsToEachTarget()
        {
            // 65 fits every target type and maps to 'A' as a char.
            object number = New("Int32Value", 65);
            Assert.Equal('A', Wrap(number, typeof(char)));
            Assert.Equal((byte)65, Wrap(number, typeof(byte)));
            Assert.Equal((short)65, Wrap(number, typeof(short)));
            Assert.Equal((ushort)65, Wrap(number, typeof(ushort)));
            Assert.Equal(65u, Wrap(number, typeof(uint)));
            Assert.Equal(65ul, Wrap(number, typeof(ulong)));
            Assert.Equal(65f, Wrap(number, typeof(float)));
            Assert.Equal(65d, Wrap(number, typeof(double)));
            // DayOfWeek has no member 65, but the enum still holds that value.
            Assert.Equal((DayOfWeek)65, Wrap(number, typeof(DayOfWeek)));
            Assert.Equal(new IntPtr(65), Wrap(number, typeof(IntPtr)));
            Assert.Equal(new UIntPtr(65), Wrap(number, typeof(UIntPtr)));
            // Wrapping to byte* gives a pointer value, and reading that back as IntPtr yields
            // address 65.
            object pointer = Call(number, "WrapForType", typeof(byte).MakePointerType());
            Assert.Equal(new IntPtr(65), Wrap(pointer, typeof(IntPtr)));
            var pair = new Pair { A = 1, B = 2.5 };
            Assert.Equal(pair, Wrap(New("ObjectValue", pair), typeof(Pair)));
            Assert.Equal("text", Wrap(New("ObjectValue", "text"), typeof(string)));
        }

        [Fact]
        public void NarrowingConversionsStoreTheOverflowFlag()
        {
            // -12.75 truncates to -12, which is in range, so no flag is stored.
            object signed = Static("DoubleValue", "NarrowToLong", New("DoubleValue", -12.75));
            Assert.Equal(-12L, Value(signed));
            Assert.Equal(0, Flags(signed));
            // 1.5e19 is above long.MaxValue but fits a ulong, so with flag 1 it converts without a
            // flag, and the long's bits read back as 15000000000000000000.
            object upper = Static("DoubleValue", "NarrowToLong", Unsigned(New("DoubleValue", 1.5e19)));
            Assert.Equal(15000000000000000000ul, unchecked((ulong)(long)Value(upper)));
            Assert.Equal(0, Flags(upper));
            // NaN has no integer value, so flag 8 is stored even for the unsigned reading.
            Assert.Equal(8, Flags(Static("DoubleValue", "NarrowToLong", Unsigned(New("DoubleValue", double.NaN)))));

            // 4294967296 is one past uint.MaxValue; its low 32 bits are 0, and the result is
            // flagged.
            object wrapped = Static("UInt32Value", "NarrowToInt", Unsigned(New("UInt64Value", 4294967296ul)));
            Assert.Equal(0, Value(wrapped));
            Assert.Equal(8, Flags(wrapped));
            // 2^63 is one past long.MaxValue, so it wraps to long.MinValue and is flagged; with
            // flag 1 set on the source, the test expects no flag.
            object narrowed = Static("UInt64Value", "NarrowToLong", New("UInt64Value", 9223372036854775808ul));
            Assert.Equal(long.MinValue, Value(narrowed));
            Assert.Equal(8, Flags(narrowed));
            Assert.Equal(0, Flags(Static("UInt64Value", "NarrowToLong", Unsigned(New("UInt64Value", 9223372036854775808ul)))));
            // 200 is above 127; its low byte 0xC8 read as signed is 200 - 256 = -56, and the
            // result is flagged.
            object coerced = Static("SByteValue", "CoerceToSByte", New("UInt64Value", 200ul));
            Assert.Equal(-56, Value(coerced));
            Assert.Equal(8, Flags(coerced));

            // 2^63 fits a native int on neither pointer size, so the result is flagged.
            Assert.Equal(8, Flags(Static("NativeIntValue", "NarrowToNativeInt", New("UInt64Value", 9223372036854775808ul))));
            object small = Static("NativeIntValue", "NarrowToNativeInt", New("UInt64Value", 5ul));
            Assert.Equal(5L, Convert.ToInt64(Value(small)));
            Assert.Equal(0, Flags(small));
        }

        [Fact]
        public void NativeIntOperatorsGiveTheirHandlersResults()
        {
            object left = New("NativeIntValue", new IntPtr(100));
            object right = New("NativeIntValue", new IntPtr(6));
            var expected = new (string name, long result)[]
            {
                ("Nand", -5),
                ("ShiftRight", 1),
                ("Nor", -103),
                ("Add", 106),
                ("Remainder", 4),
                ("Multiply", 600),
                ("Divide", 16),
                ("ShiftLeft", 6400),
            };
            // Each handler is checked on both NativeIntValue and Int32Value with the operands 100
            // and 6; for example Nor is ~(100 | 6) = -103 and ShiftLeft is 100 << 6 = 6400.
            foreach (var row in expected)
            {
                Assert.Equal(row.result, Convert.ToInt64(Value(Static("NativeIntValue", row.name, left, right))));
                Assert.Equal((int)row.result, Value(Static("Int32Value", row.name, New("Int32Value", 100), New("Int32Value", 6))));
            }

            // The results are 0 for greater, 4 for equal and 32 for less.
            Assert.Equal(0, Value(Static("Int64Value", "Compare", New("Int64Value", 100L), New("Int64Value", 6L))));
            Assert.Equal(4, Value(Static("Int64Value", "Compare", New("Int64Value", 6L), New("Int64Value", 6L))));
            Assert.Equal(32, Value(Static("Int64Value", "Compare", New("Int64Value", -100L), New("Int64Value", 6L))));
            Assert.Equal(6, Value(Static("Int32Value", "Maximum", New("Int32Value", -100), New("Int32Value", 6))));
            Assert.Equal(IntPtr.Size == 4 ? 100 : 0, Value(Static("NativeIntValue", "Subtract", left, right)));
            // Emitter unwraps the reflection exception, so DivideByZeroException reaches
            // Assert.Throws as it is.
            Assert.Throws<DivideByZeroException>(() => Static("NativeIntValue", "Divide", left, New("NativeIntValue", IntPtr.Zero)));
        }

        [Fact]
        public void FloatArithmeticAndCompare()
        {
            Assert.Equal(3.75f, Value(Static("SingleValue", "Add", New("SingleValue", 1.5f), New("SingleValue", 2.25f))));
            // Float division by zero gives infinity instead of throwing.
            Assert.Equal(float.PositiveInfinity, Value(Static("SingleValue", "Divide", New("SingleValue", 1f), New("SingleValue", 0f))));
            // The sign follows the dividend: -7 = -2 * 3 + -1.
            Assert.Equal(-1f, Value(Static("SingleValue", "Remainder", New("SingleValue", -7f), New("SingleValue", 3f))));
            Assert.Equal(4, Value(Static("SingleValue", "Compare", New("SingleValue", 2f), New("SingleValue", 2f))));
            Assert.Equal(32, Value(Static("SingleValue", "Compare", New("SingleValue", 1f), New("SingleValue", 2f))));
            // NaN is neither equal nor less, so the result stays 0.
            Assert.Equal(0, Value(Static("SingleValue", "Compare", New("SingleValue", float.NaN), New("SingleValue", 2f))));
            // Without flag 1, ulong.MaxValue is read as signed -1; with flag 1 it becomes about
            // 1.8446744e19.
            Assert.Equal(-1f, Value(Static("SingleValue", "FromUInt64", New("UInt64Value", ulong.MaxValue))));
            Assert.Equal(1.8446744e19f, Value(Static("SingleValue", "FromUInt64", Unsigned(New("UInt64Value", ulong.MaxValue)))));
        }

        [Fact]
        public void EntryTableOrdersEntriesAndPopsTheInnermostFirst()
        {
            object table = New("IndexedEntryStack");
            Call(table, "Upsert", 2, 1, (byte)0, 10, 11);
            Call(table, "Upsert", 1, 0, (byte)0, 12, 13);
            Call(table, "Upsert", 2, 3, (byte)0, 14, 15);
            // The same key and rank as the first call, so the table still holds three entries
            // afterwards.
            Call(table, "Upsert", 2, 1, (byte)1, 16, 17);
            var entries = ((IEnumerable)Field(table, "entries")).Cast<object>();
            Assert.Equal(new[] { (1, 0), (2, 3), (2, 1) }, entries.Select(e => ((int)Call(e, "GetKey"), (int)Call(e, "GetRank"))));

            // No entry has key 9, so the count stays 0; Store 2 then pushes both key-2 entries,
            // and rank 1 comes off first.
            Call(table, "Store", 9);
            Assert.Equal(0, Call(table, "GetCount"));
            Call(table, "Store", 2);
            Assert.Equal(1, Call(Call(table, "Peek"), "GetRank"));
            Assert.Equal(1, Call(Call(table, "Pop"), "GetRank"));
            Assert.Equal(3, Call(Call(table, "Pop"), "GetRank"));
            Assert.Equal(0, Call(table, "GetCount"));
        }

        [Fact]
        public void MemoryValueReadsAndWritesPinnedMemory()
        {
            // The tracker pins the array so that its address stays valid while MemoryValue writes
            // through it.
            var tracker = (IDisposable)New("PinnedHandleTracker");
            var pair = new Pair[1];
            var address = (IntPtr)Call(tracker, "Pin", pair);
            object number = New("MemoryValue", address, typeof(int));
            Call(number, "SetValue", 123);
            Assert.Equal(123, Value(number));
            // A float stored in an int slot writes its bit pattern, so AsInt32 returns those bits
            // and AsSingle reads back 1.5.
            Call(number, "SetValue", 1.5f);
            Assert.Equal(BitConverter.ToInt32(BitConverter.GetBytes(1.5f), 0), Call(number, "AsInt32"));
            Assert.Equal(1.5f, Call(number, "AsSingle"));
            object structure = New("MemoryValue", address, typeof(Pair));
            Call(structure, "SetValue", new Pair { A = 7, B = 0.25 });
            Assert.Equal(new Pair { A = 7, B = 0.25 }, Value(structure));
            // The write goes into the pinned array itself, so pair[0].A changes.
            Call(structure, "SetFieldValue", typeof(Pair).GetField("A"), 8);
            Assert.Equal(8, pair[0].A);
            // A NativeIntValue holding the address writes fields through it too, and its own held
            // address stays the same.
            object held = New("NativeIntValue", address);
            Call(held, "SetFieldValue", typeof(Pair).GetField("B"), 0.5);
            Assert.Equal(new Pair { A = 8, B = 0.5 }, pair[0]);
            Assert.Equal(address, Value(held));
            tracker.Dispose();
            tracker.Dispose();
            // A second Dispose is allowed, and the handle list is left empty.
            Assert.Empty((IList)Field(tracker, "pinnedHandles"));
        }

        [Fact]
        public void StructFieldsAndEnumsThroughValues()
        {
            var field = typeof(Pair).GetField("A");
            object box = New("ReflectiveValueBox", new Pair { A = 1 });
            // Clone copies the boxed struct, so setting A on box leaves the copy at 1.
            object copy = Call(box, "Clone");
            Call(box, "SetFieldValue", field, 5);
            Assert.Equal(5, ((Pair)Value(box)).A);
            Assert.Equal(1, ((Pair)Value(copy)).A);
            // A string is not a value type, and the box rejects it with ArgumentException.
            Assert.Throws<ArgumentException>(() => New("ReflectiveValueBox", "text"));

            object wrapper = New("FieldValueWrapper", box);
            // A field set through the wrapper's clone shows up through the wrapper, so the two
            // share one box.
            Call(Call(wrapper, "Clone"), "SetFieldValue", field, 9);
            Assert.Equal(9, Call(wrapper, "GetFieldValue", field));

            object wide = Call(New("UInt32Value", uint.MaxValue), "WrapForType", typeof(Wide));
            Assert.Equal(Wide.Max, Value(wide));
            Assert.Equal(-1, Call(wide, "AsInt32"));
            // A null value cannot become Wide, so WrapForType throws ArgumentException.
            Assert.Throws<ArgumentException>(() => Call(New("ObjectValue", new object[] { null }), "WrapForType", typeof(Wide)));
        }
    }
}
