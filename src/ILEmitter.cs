/*
 * Models evaluation-stack values as typed wrappers around a double, float, uint, native int or
 * long, each converting its value to other primitive types with C# casts or Convert calls. Static
 * operators read their operands only through shared conversion methods such as AsSingle or
 * AsInt64, so operands of any wrapper type can be combined. The DoubleValue and SingleValue
 * operators build a new wrapper rather than changing an operand. The narrowing operators read the
 * low bit of the operand's GetFlags() to pick unsigned or signed range checks, and attach flag 8
 * to the result through StoreFlags when the value does not fit.
 */
using System;

public partial class ILEmitter
{
    /// <summary>
    /// Abstract pair of an indexed store and a parameterless load; the protected constructor means
    /// only derived classes create instances.
    /// </summary>
    private abstract class EntryListBase
    {
        protected EntryListBase()
        {
        }

        public abstract void Store(int index);

        public abstract int Load();
    }

    private sealed partial class DoubleValue : ILEmitter.Accessor
    {
        /// <summary>
        /// Converts a double operand to an Int64Value and records any range violation in the flags
        /// it stores. When the low bit of GetFlags() is set, the value is checked against the ulong
        /// range, and otherwise against the long range.
        /// </summary>
        public static ILEmitter.StackValue NarrowToLong(ILEmitter.StackValue operand)
        {
            double number = operand.AsDouble();
            // Casting to long first truncates toward zero, so 3.9 gives 3 and -2.7 gives -2; the
            // ulong cast keeps those same 64 bits. Values outside the long range are handled by
            // the branches below.
            ulong bits = (ulong)(long)number;
            int flags = 0;
            if ((operand.GetFlags() & 1) != 0)
            {
                // The unsigned range is open at both ends: -0.5 passes because it truncates to 0,
                // while -1 or 2^64 sets flag 8. NaN fails every comparison, so it also sets flag 8
                // here.
                if (!(number > -1d && number < 1.8446744073709552e+19))
                {
                    flags |= 8;
                }

                // Values at or above 2^63 do not fit a long, so 2^63 is subtracted before the cast
                // and added back as an unsigned number. For 1e19 the cast sees about 7.77e17, and
                // adding 9223372036854775808 restores about 1e19.
                if (!(number < 9.223372036854776e+18))
                {
                    bits = (ulong)(long)(number - 9.223372036854776e+18) + 9223372036854775808ul;
                }
            }
            else if (!(number > -9.223372036854778e+18 && number < 9.223372036854776e+18))
            {
                flags |= 8;
            }

            // The result keeps the truncated bits even when flag 8 is set. The flags go on the new
            // value, so the caller reads the overflow mark from the result, not from the operand.
            ILEmitter.StackValue result = new ILEmitter.Int64Value((long)bits);
            result.StoreFlags(flags);
            return result;
        }

        public override float AsSingle()
        {
            return (float)this.value;
        }

        public static ILEmitter.StackValue Divide(ILEmitter.StackValue left, ILEmitter.StackValue right)
        {
            return new ILEmitter.DoubleValue(left.AsDouble() / right.AsDouble());
        }

        /// <summary>
        /// Pointer size picks the cast width. On a 4-byte process the value is truncated to uint
        /// before widening, so 4294967296.0 does not survive as 2^32.
        /// </summary>
        public override nuint ToUIntPtr()
        {
            ulong result;
            if (System.IntPtr.Size != 4)
            {
                result = (ulong)this.value;
            }
            else
            {
                result = (uint)this.value;
            }

            return new System.UIntPtr(result);
        }

        public static ILEmitter.StackValue Negate(ILEmitter.StackValue operand)
        {
            return new ILEmitter.DoubleValue(-operand.AsDouble());
        }

        public override nint ToIntPtr()
        {
            long result;
            if (System.IntPtr.Size != 4)
            {
                result = (long)this.value;
            }
            else
            {
                result = (int)this.value;
            }

            return new System.IntPtr(result);
        }

        /// <summary>
        /// Convert.ToBoolean tests for non-zero, so any non-zero value, including NaN, gives true.
        /// </summary>
        public override bool AsBoolean()
        {
            return System.Convert.ToBoolean(this.value);
        }

        public override uint GetUInt32()
        {
            return (uint)this.value;
        }

        public override char AsChar()
        {
            return (char)this.value;
        }

        public override byte AsByte()
        {
            return (byte)this.value;
        }

        public override double AsDouble()
        {
            return this.value;
        }

        public override short AsInt16()
        {
            return (short)this.value;
        }

        public override void SetValue(object source)
        {
            // This is an unboxing cast, so the source must be a boxed double. A boxed float or int
            // throws InvalidCastException, unlike the Convert-based SetValue of the other
            // wrappers.
            this.value = (double)source;
        }

        public override ulong AsUInt64()
        {
            return (ulong)this.value;
        }
    }

    private sealed partial class SingleValue : ILEmitter.Accessor
    {
        private float value;

        public SingleValue(float value)
        {
            this.value = value;
        }

        /// <summary>
        /// Returns the float boxed, so callers get a float object rather than a double.
        /// </summary>
        public override object GetValue()
        {
            return this.value;
        }

        public override ulong AsUInt64()
        {
            return (ulong)this.value;
        }

        public override bool AsBoolean()
        {
            return System.Convert.ToBoolean(this.value);
        }

        public override ushort GetUInt16()
        {
            return (ushort)this.value;
        }

        /// <summary>
        /// The operand is read through AsSingle, so a DoubleValue operand is rounded to float
        /// precision here.
        /// </summary>
        public static ILEmitter.StackValue FromFloatValue(ILEmitter.StackValue operand)
        {
            return new ILEmitter.SingleValue(operand.AsSingle());
        }

        /// <summary>
        /// A separate instance is returned, so a later SetValue on the copy leaves this value
        /// unchanged.
        /// </summary>
        public override ILEmitter.StackValue Clone()
        {
            return new ILEmitter.SingleValue(this.value);
        }

        public override void SetValue(object source)
        {
            // Convert.ToSingle accepts any IConvertible source, such as a boxed int or double, and
            // narrows it to float.
            this.value = System.Convert.ToSingle(source);
        }

        public override int AsInt32()
        {
            return (int)this.value;
        }

        public override byte AsByte()
        {
            return (byte)this.value;
        }

        public static ILEmitter.StackValue Divide(ILEmitter.StackValue left, ILEmitter.StackValue right)
        {
            return new ILEmitter.SingleValue(left.AsSingle() / right.AsSingle());
        }

        /// <summary>
        /// C# float remainder takes the sign of the dividend: -5.5 % 2 gives -1.5, and a zero
        /// divisor gives NaN rather than throwing.
        /// </summary>
        public static ILEmitter.StackValue Remainder(ILEmitter.StackValue left, ILEmitter.StackValue right)
        {
            float dividend = left.AsSingle();
            float divisor = right.AsSingle();
            return new ILEmitter.SingleValue(dividend % divisor);
        }

        public override uint GetUInt32()
        {
            return (uint)this.value;
        }

        public override nint ToIntPtr()
        {
            long result;
            if (System.IntPtr.Size == 4)
            {
                result = (int)this.value;
            }
            else
            {
                result = (long)this.value;
            }

            return new System.IntPtr(result);
        }

        public static ILEmitter.StackValue Quotient(ILEmitter.StackValue left, ILEmitter.StackValue right)
        {
            return new ILEmitter.SingleValue(left.AsSingle() / right.AsSingle());
        }

        public static ILEmitter.StackValue Negate(ILEmitter.StackValue operand)
        {
            return new ILEmitter.SingleValue(-operand.AsSingle());
        }

        public override double AsDouble()
        {
            return this.value;
        }

        /// <summary>
        /// Encodes the ordering as 4 for equal, 32 for less than and 0 otherwise; for example, 1
        /// compared with 2 gives 32. A NaN on either side fails both tests and also gives 0, the
        /// same code as greater than.
        /// </summary>
        public static ILEmitter.StackValue Compare(ILEmitter.StackValue left, ILEmitter.StackValue right)
        {
            float first = left.AsSingle();
            float second = right.AsSingle();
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

        public override long AsInt64()
        {
            return (long)this.value;
        }

        public override nuint ToUIntPtr()
        {
            ulong result;
            if (System.IntPtr.Size != 4)
            {
                result = (ulong)this.value;
            }
            else
            {
                result = (uint)this.value;
            }

            return new System.UIntPtr(result);
        }

        public override char AsChar()
        {
            return (char)this.value;
        }

        public override short AsInt16()
        {
            return (short)this.value;
        }

        public override sbyte AsSByte()
        {
            return (sbyte)this.value;
        }

        public override float AsSingle()
        {
            return this.value;
        }

        /// <summary>
        /// The low bit of GetFlags() decides how the 64 raw bits are read. For raw =
        /// 18446744073709551615, the set-bit path gives about 1.8446744e19, while the other path
        /// reads the bits as long -1 and gives -1.
        /// </summary>
        public static ILEmitter.StackValue FromUInt64(ILEmitter.StackValue operand)
        {
            ulong raw = operand.AsUInt64();
            float result;
            if ((operand.GetFlags() & 1) != 0)
            {
                result = (float)(double)raw;
            }
            else
            {
                // The long value converts implicitly to float, so the 64 bits are read as signed
                // before rounding.
                result = (long)raw;
            }

            return new ILEmitter.SingleValue(result);
        }

        public static ILEmitter.StackValue Add(ILEmitter.StackValue left, ILEmitter.StackValue right)
        {
            float first = left.AsSingle();
            float second = right.AsSingle();
            return new ILEmitter.SingleValue(first + second);
        }
    }

    private sealed partial class UInt32Value : ILEmitter.StackValue
    {
        /// <summary>
        /// Raw 32-bit unsigned value; the narrowing getters below cut it with plain casts.
        /// </summary>
        private uint value;

        public override sbyte AsSByte()
        {
            return (sbyte)this.value;
        }

        public override uint GetUInt32()
        {
            return this.value;
        }

        public override int AsInt32()
        {
            // In an unchecked context the bits are reinterpreted, so 4294967295 becomes -1.
            return (int)this.value;
        }

        public override ushort GetUInt16()
        {
            return (ushort)this.value;
        }

        /// <summary>
        /// Re-wraps the same 32 bits as a signed Int32Value through AsInt32, so 2147483648 becomes
        /// int.MinValue.
        /// </summary>
        public override ILEmitter.Accessor ToSigned()
        {
            return new ILEmitter.Int32Value(this.AsInt32());
        }

        public override System.Type GetValueType()
        {
            return typeof(uint);
        }

        public override ILEmitter.StackValue Clone()
        {
            return new ILEmitter.UInt32Value(this.value);
        }

        public override short AsInt16()
        {
            return (short)this.value;
        }

        public override object GetValue()
        {
            return this.value;
        }

        public override void SetValue(object source)
        {
            // Convert.ToUInt32 rounds a fractional double to the nearest whole number and throws
            // OverflowException when the source falls outside 0 to 4294967295.
            this.value = System.Convert.ToUInt32(source);
        }

        /// <summary>
        /// Narrows to 32 bits and stores flag 8 when the source exceeds the range chosen by the low
        /// bit of GetFlags(). The result keeps only the low 32 bits, so 4294967296 becomes 0.
        /// </summary>
        public static ILEmitter.StackValue NarrowToInt(ILEmitter.StackValue operand)
        {
            ulong raw = operand.AsUInt64();
            int flags = 0;
            if ((operand.GetFlags() & 1) != 0)
            {
                if (raw > uint.MaxValue)
                {
                    flags |= 8;
                }
            }
            else if (raw > int.MaxValue)
            {
                flags |= 8;
            }

            ILEmitter.StackValue result = new ILEmitter.Int32Value((int)raw);
            result.StoreFlags(flags);
            return result;
        }

        public override byte AsByte()
        {
            return (byte)this.value;
        }
    }

    private sealed partial class NativeIntValue : ILEmitter.Accessor
    {
        /// <summary>
        /// A 32- or 64-bit copy of the handle built by FromHandle; most conversion methods delegate
        /// to it.
        /// </summary>
        private ILEmitter.StackValue inner;

        /// <summary>
        /// Pointer-sized raw value returned as is by GetValue and ToIntPtr and tested directly by
        /// AsBoolean.
        /// </summary>
        private nint handle;

        /// <summary>
        /// Each static operator here dispatches on IntPtr.Size, calling the Int32Value handler of
        /// the same name on 4-byte processes and the Int64Value one otherwise. Subtract is the
        /// exception: it gives Int32Value.Maximum on 4-byte processes and Int64Value.Compare on
        /// others.
        /// </summary>
        public static ILEmitter.StackValue Nand(ILEmitter.StackValue left, ILEmitter.StackValue right)
        {
            if (System.IntPtr.Size == 4)
            {
                return ILEmitter.Int32Value.Nand(left, right);
            }

            return ILEmitter.Int64Value.Nand(left, right);
        }

        public static ILEmitter.StackValue Subtract(ILEmitter.StackValue left, ILEmitter.StackValue right)
        {
            if (System.IntPtr.Size != 4)
            {
                return ILEmitter.Int64Value.Compare(left, right);
            }

            return ILEmitter.Int32Value.Maximum(left, right);
        }

        public override short AsInt16()
        {
            return this.inner.AsInt16();
        }

        public override nint ToIntPtr()
        {
            return this.handle;
        }

        public override ILEmitter.StackValue Clone()
        {
            return new ILEmitter.NativeIntValue(this.handle);
        }

        public static ILEmitter.StackValue ShiftRight(ILEmitter.StackValue left, ILEmitter.StackValue right)
        {
            if (System.IntPtr.Size != 4)
            {
                return ILEmitter.Int64Value.ShiftRight(left, right);
            }

            return ILEmitter.Int32Value.ShiftRight(left, right);
        }

        public static ILEmitter.StackValue Nor(ILEmitter.StackValue left, ILEmitter.StackValue right)
        {
            if (System.IntPtr.Size != 4)
            {
                return ILEmitter.Int64Value.Nor(left, right);
            }

            return ILEmitter.Int32Value.Nor(left, right);
        }

        public override ulong AsUInt64()
        {
            return this.inner.AsUInt64();
        }

        /// <summary>
        /// Builds the companion value whose width matches the process pointer size, so on a 4-byte
        /// process it holds only the 32-bit value.
        /// </summary>
        private static ILEmitter.StackValue FromHandle(System.IntPtr pointer)
        {
            if (System.IntPtr.Size == 4)
            {
                return new ILEmitter.Int32Value(pointer.ToInt32());
            }

            return new ILEmitter.Int64Value(pointer.ToInt64());
        }

        public override sbyte AsSByte()
        {
            return this.inner.AsSByte();
        }

        public static ILEmitter.StackValue Add(ILEmitter.StackValue left, ILEmitter.StackValue right)
        {
            if (System.IntPtr.Size != 4)
            {
                return ILEmitter.Int64Value.Add(left, right);
            }

            return ILEmitter.Int32Value.Add(left, right);
        }

        /// <summary>
        /// Range checking and flag handling come from whichever width-specific narrowing routine is
        /// picked by pointer size.
        /// </summary>
        public static ILEmitter.StackValue NarrowToNativeInt(ILEmitter.StackValue operand)
        {
            if (System.IntPtr.Size != 4)
            {
                return ILEmitter.Int64Value.NarrowToLong(operand);
            }

            return ILEmitter.Int32Value.NarrowToInt(operand);
        }

        public override double AsDouble()
        {
            return this.inner.AsDouble();
        }

        public static ILEmitter.StackValue Remainder(ILEmitter.StackValue left, ILEmitter.StackValue right)
        {
            if (System.IntPtr.Size != 4)
            {
                return ILEmitter.Int64Value.Remainder(left, right);
            }

            return ILEmitter.Int32Value.Remainder(left, right);
        }

        public static ILEmitter.StackValue Multiply(ILEmitter.StackValue left, ILEmitter.StackValue right)
        {
            if (System.IntPtr.Size != 4)
            {
                return ILEmitter.Int64Value.Multiply(left, right);
            }

            return ILEmitter.Int32Value.Multiply(left, right);
        }

        public static ILEmitter.StackValue Divide(ILEmitter.StackValue left, ILEmitter.StackValue right)
        {
            if (System.IntPtr.Size != 4)
            {
                return ILEmitter.Int64Value.Divide(left, right);
            }

            return ILEmitter.Int32Value.Divide(left, right);
        }

        public override ushort GetUInt16()
        {
            return this.inner.GetUInt16();
        }

        /// <summary>
        /// Tests the handle itself rather than the companion, so any non-zero pointer gives true.
        /// </summary>
        public override bool AsBoolean()
        {
            return this.handle != System.IntPtr.Zero;
        }

        public override int AsInt32()
        {
            return this.inner.AsInt32();
        }

        public static ILEmitter.StackValue ShiftLeft(ILEmitter.StackValue left, ILEmitter.StackValue right)
        {
            if (System.IntPtr.Size != 4)
            {
                return ILEmitter.Int64Value.ShiftLeft(left, right);
            }

            return ILEmitter.Int32Value.ShiftLeft(left, right);
        }

        public override byte AsByte()
        {
            return this.inner.AsByte();
        }

        public override object GetValue()
        {
            return this.handle;
        }

        public override uint GetUInt32()
        {
            return this.inner.GetUInt32();
        }

        public override nuint ToUIntPtr()
        {
            return this.inner.ToUIntPtr();
        }

        public override float AsSingle()
        {
            return this.inner.AsSingle();
        }

        public override void SetValue(object source)
        {
            // This is an unboxing cast, so the source must be a boxed nint; a boxed int or long
            // throws InvalidCastException.
            this.handle = (nint)source;
            // The companion must be rebuilt after the handle changes, or the delegating
            // conversions would keep returning the old value.
            this.inner = FromHandle(this.handle);
        }

        public override long AsInt64()
        {
            return this.inner.AsInt64();
        }
    }

    private sealed partial class Int64Value : ILEmitter.Accessor
    {
        /// <summary>
        /// Raw signed 64-bit value; the narrow getters keep only its low bits, so 4294967297 gives
        /// 1 from GetUInt32.
        /// </summary>
        private long value;

        public override ushort GetUInt16()
        {
            return (ushort)this.value;
        }

        public override byte AsByte()
        {
            return (byte)this.value;
        }

        /// <summary>
        /// The shift count is masked to its low six bits, so shifting 1 by 65 gives 2, and a count
        /// of -1 becomes 63 and gives long.MinValue.
        /// </summary>
        public static ILEmitter.StackValue ShiftLeft(ILEmitter.StackValue left, ILEmitter.StackValue right)
        {
            long number = left.AsInt64();
            int shift = right.AsInt32();
            return new ILEmitter.Int64Value(number << (shift & 63));
        }

        public override long AsInt64()
        {
            return this.value;
        }

        public override uint GetUInt32()
        {
            return (uint)this.value;
        }
    }
}
