using System;
using System.Runtime.InteropServices;

namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    /// <summary>
    /// Keeps track of a localized address, e.g. data latched into FPGA. Typically there is one of these for every HARDWARE_DATA address.
    /// </summary>
    public class PassThruAddressHandle<T> : AddressHandle where T : struct
    {
        /// <summary>
        /// Stays false until the first write through this handle, which lets CompareWriteShadow
        /// report a mismatch before anything was written.
        /// </summary>
        bool Written;

        /// <summary>
        /// Constructor for PassThru address.
        /// </summary>
        /// <param name="addrIn">Address to pass thru</param>
        public PassThruAddressHandle(IAddress addrIn)
            : base(addrIn)
        {

        }

        /// <summary>
        /// Starting bit, which is always 0 for delegated address.
        /// </summary>
        public override uint StartBit { get { return 0; } }

        /// <summary>
        /// Bit width of the address, which is the size of T
        /// </summary>
        public override uint BitWidth
        {
            // Example: T = UInt16 gives NumBytes 2 and so a width of 16 bits.
            get { return (uint)(NumBytes * 8); }
        }

        /// <summary>
        /// Handles a caller width that differs from T by converting to T before writing. Narrowing
        /// keeps only the low bits, so writing 0x1FF to a byte handle stores 0xFF.
        /// </summary>
        private void MismatchedSizeWrite(ulong value)
        {
            Type tType = typeof(T);
            if (tType.Equals(typeof(byte)))
            {
                byte val = (byte)value;
                m_Addr.write(val);
                Written = true;
            }
            else if (tType.Equals(typeof(UInt16)))
            {
                UInt16 val = (UInt16)value;
                m_Addr.write(val);
                Written = true;
            }
            else if (tType.Equals(typeof(UInt32)))
            {
                UInt32 val = (UInt32)value;
                m_Addr.write(val);
                Written = true;
            }
            else if (tType.Equals(typeof(UInt64)))
            {
                m_Addr.write(value);
                Written = true;
            }
            else
            {
                // T is limited to the four unsigned widths; any other struct fails here on its
                // first mismatched access.
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Reads at T's own width and widens to ulong, so the caller's cast can then truncate to
        /// the width it asked for.
        /// </summary>
        private ulong MismatchedSizeRead()
        {
            ulong retVal = 0;           //safe: No variable length types in the reads, initial assignment to 0 is just for compiler
            Type tType = typeof(T);
            if (tType.Equals(typeof(byte)))
            {
                byte val;
                m_Addr.read(out val, false);
                retVal = val;
            }
            else if (tType.Equals(typeof(UInt16)))
            {
                UInt16 val;
                m_Addr.read(out val, false);
                retVal = val;
            }
            else if (tType.Equals(typeof(UInt32)))
            {
                UInt32 val;
                m_Addr.read(out val, false);
                retVal = val;
            }
            else if (tType.Equals(typeof(UInt64)))
            {
                UInt64 val;
                m_Addr.read(out val, false);
                retVal = val;
            }
            else
            {
                throw new NotSupportedException();
            }
            return retVal;
        }

        /// <summary>
        /// Same width dispatch as MismatchedSizeRead, but it takes the shadow of the last write
        /// instead of reading the device.
        /// </summary>
        private ulong MismatchedSizeReadShadow()
        {
            ulong retVal = 0;           //safe: No variable length types in the reads, initial assignment to 0 is just for compiler
            Type tType = typeof(T);
            if (tType.Equals(typeof(byte)))
            {
                byte val;
                m_Addr.shadow(out val);
                retVal = val;
            }
            else if (tType.Equals(typeof(UInt16)))
            {
                UInt16 val;
                m_Addr.shadow(out val);
                retVal = val;
            }
            else if (tType.Equals(typeof(UInt32)))
            {
                UInt32 val;
                m_Addr.shadow(out val);
                retVal = val;
            }
            else if (tType.Equals(typeof(UInt64)))
            {
                UInt64 val;
                m_Addr.shadow(out val);
                retVal = val;
            }
            else
            {
                throw new NotSupportedException();
            }
            return retVal;
        }

        /// <summary>
        /// Read byte
        /// </summary>
        public override void read(out byte rtrn)
        {
            rtrn = 0;                   //safe: Initial 0 assignement is to assist the compiler for the out param usage
            // The boxed 0 has the exact type of the out parameter, so this tests whether the
            // caller's width equals T and picks the direct path.
            if (rtrn is T)
            {
                // The false argument is passed through unchanged on every direct and mismatched
                // read.
                m_Addr.read(out rtrn, false);
            }
            else
            {
                // Example: a byte read on a UInt32 handle reads 32 bits, for instance 0x12345678,
                // and returns 0x78.
                rtrn=(byte)MismatchedSizeRead();
            }
        }

        /// <summary>
        /// Read ushort
        /// </summary>
        public override void read(out UInt16 rtrn)
        {
            rtrn = 0;                   //safe: Initial 0 assignement is to assist the compiler for the out param usage
            if (rtrn is T)
            {
                m_Addr.read(out rtrn, false);
            }
            else
            {
                rtrn=(UInt16)MismatchedSizeRead();
            }
        }

        /// <summary>
        /// Read uint
        /// </summary>
        public override void read(out UInt32 rtrn)
        {
            rtrn = 0;                   //safe: Initial 0 assignement is to assist the compiler for the out param usage
            if (rtrn is T)
            {
                m_Addr.read(out rtrn, false);
            }
            else
            {
                rtrn=(UInt32)MismatchedSizeRead();
            }
        }

        /// <summary>
        /// Read ulong
        /// </summary>
        public override void read(out UInt64 rtrn)
        {
            rtrn = 0;                   //safe: Initial 0 assignement is to assist the compiler for the out param usage
            if (rtrn is T)
            {
                m_Addr.read(out rtrn, false);
            }
            else
            {
                rtrn=MismatchedSizeRead();
            }
        }

        /// <summary>
        /// Support previously written shadow functionality
        /// </summary>
        /// <param name="rtrn">output value</param>
        public override void GetWriteShadow(out UInt32 rtrn)
        {
            rtrn = 0;                   //safe: Initial 0 assignement is to assist the compiler for the out param usage
            // A UInt32 shadow is fetched directly only when T is UInt32; the other widths come
            // through the mismatched shadow read, widened or truncated to 32 bits.
            if (rtrn is T)
            {
                m_Addr.shadow(out rtrn);
            }
            else
            {
                rtrn=(UInt32)MismatchedSizeReadShadow();
            }
        }

        /// <summary>
        /// Support previously written shadow comparison functionality
        /// </summary>
        public override bool CompareWriteShadow(uint val)
        {
            uint shad;
            GetWriteShadow(out shad);
            // An equal value does not count as a match until this handle has written at least
            // once.
            return (Written && val == shad);
        }

        /// <summary>
        /// Writes to underlying address
        /// </summary>
        public override void write(byte value)
        {
            // Same exact-type test as in the reads; only this path and MismatchedSizeWrite set
            // Written.
            if (value is T)
            {
                m_Addr.write(value);
                Written = true;
            }
            else
            {
                MismatchedSizeWrite(value);
            }
        }

        /// <summary>
        /// Writes to underlying address
        /// </summary>
        public override void write(UInt16 value)
        {
            if (value is T)
            {
                m_Addr.write(value);
                Written = true;
            }
            else
            {
                MismatchedSizeWrite(value);
            }
        }

        /// <summary>
        /// Writes to underlying address
        /// </summary>
        public override void write(UInt32 value)
        {
            if (value is T)
            {
                m_Addr.write(value);
                Written = true;
            }
            else
            {
                MismatchedSizeWrite(value);
            }
        }

        /// <summary>
        /// Writes to underlying address
        /// </summary>
        public override void write(UInt64 value)
        {
            if (value is T)
            {
                m_Addr.write(value);
                Written = true;
            }
            else
            {
                MismatchedSizeWrite(value);
            }
        }

        /// <summary>
        /// Number of bytes that the T type represents
        /// </summary>
        public override int NumBytes
        {
            // Marshal size of the unsigned integer types is 1, 2, 4 or 8, which matches the Size
            // cases in XmlLatchCreator.
            get { return Marshal.SizeOf(typeof(T)); }
        }
    }
}
