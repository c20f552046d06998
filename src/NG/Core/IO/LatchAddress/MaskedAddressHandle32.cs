/*
 * Exposes a bit field of an address that is always accessed as a 32-bit value, using the same
 * shift and mask scheme and read-modify-write sequence as the generic masked handle. Every read
 * and write overload funnels into the uint versions, so the register width never depends on the
 * caller's width.
 */
using System;

namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    // 32bit masked field. 32bit or less register size
    internal class MaskedAddressHandle32 : AddressHandle
    {
        uint m_Shift;
        uint m_Width;
        UInt64 m_SetMask;
        UInt64 m_ClearMask;
        Boolean Written;

        // Construct an address handle to a masked portion of an address
        public MaskedAddressHandle32(IAddress addrIn, UInt32 startIn, UInt32 widthIn) : base(addrIn)
        {
            UInt64 mask = 0;
            m_Shift = startIn;
            m_Width = widthIn;
            for (int i = 1; i <= m_Width; i++)
            {
                mask = (mask << 1) | 1;
            }

            m_SetMask = mask;
            m_ClearMask = ~(mask << (int)m_Shift);
        }


        public override uint StartBit { get { return m_Shift; } }
        public override uint BitWidth { get { return m_Width; } }
        /// <summary>
        /// Narrower reads truncate the extracted field, e.g. a 12-bit field holding 0x123 read as a
        /// byte gives 0x23.
        /// </summary>
        public override void read(out byte rtrn) { UInt32 result; read(out result); rtrn = (byte)result; }
        public override void read(out ushort rtrn) { UInt32 result; read(out result); rtrn = (ushort)result; }
        public override void read(out uint rtrn)
        {
            m_Addr.read(out rtrn);
            UInt64 lowVal = rtrn;
            rtrn = (uint)((lowVal >> (int)m_Shift) & m_SetMask);
        }
        public override void read(out ulong rtrn) { UInt32 result; read(out result);  rtrn = result; }

        public override void GetWriteShadow(out uint rtrn)
        {
            m_Addr.shadow(out rtrn);
            UInt64 shadowval = rtrn;
            rtrn = (uint)((shadowval >> (int)m_Shift) & m_SetMask);
        }

        public override bool CompareWriteShadow(uint val)
        {
            uint shadowval;
            GetWriteShadow(out shadowval);
            return this.Written && ((val & m_SetMask) == shadowval);
        }

        public override void write(byte value) { this.write((uint)value); }
        public override void write(ushort value) { this.write((uint)value); }
        public override void write(uint value)
        {
            uint lowVal;
            // WO and WR addresses return their shadow here, so untouched bits come from the last
            // write.
            m_Addr.read(out lowVal, true);
            lowVal &= (uint)m_ClearMask;
            lowVal |= (uint)((value & m_SetMask) << (int)m_Shift);
            m_Addr.write(lowVal);
            Written = true;
        }
        public override void write(ulong value)
        {
            // Only the low 32 bits of a ulong value reach the field.
            this.write((uint)value);
        }

        public override int NumBytes
        {
            get
            {
                // Fixed at 4 because all register access goes through uint.
                return 4;
            }
        }
    }
}
