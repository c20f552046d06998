/*
 * Exposes a bit field of an address, given by a start bit and a width, where the address itself is
 * accessed at the width of T. Reads fetch the whole register at T's width, shift right by the
 * start bit and mask to the field width. Writes are read-modify-write: the register is fetched in
 * masked-write mode, the field bits are cleared, the new value is masked and shifted in, and the
 * result is written back, which sets the Written flag that CompareWriteShadow needs. Calls whose
 * width is not T go through helpers that support only byte, ushort, uint and ulong.
 */
using System;
using System.Runtime.InteropServices;

namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    internal class MaskedAddressHandle<T> : AddressHandle where T : struct
    {
        uint m_Shift;
        uint m_Width;
        /// <summary>
        /// Unshifted mask of field width, used to trim values to the field.
        /// </summary>
        UInt64 m_SetMask;
        /// <summary>
        /// Whole-register mask with zeros over the field, used to clear it before a write.
        /// </summary>
        UInt64 m_ClearMask;

        /// <summary>
        /// Set by any write through this handle; until then CompareWriteShadow returns false.
        /// </summary>
        Boolean Written;
        // Construct an address handle to a masked portion of an address
        public MaskedAddressHandle(IAddress addrIn, UInt32 startIn, UInt32 widthIn) : base(addrIn)
        {
            UInt64 mask = 0;
            m_Shift = startIn;
            m_Width = widthIn;
            // Builds widthIn one bits: start 4 and width 3 give a set mask of 0x7 and a clear mask
            // of ~0x70; width 0 leaves the mask 0, so the field reads 0 and writes leave the
            // register unchanged.
            for(int i = 1; i <= m_Width; i++)
            {
                mask = (mask << 1) | 1;
            }

            m_SetMask = mask;
            m_ClearMask = ~(mask << (int)m_Shift);
        }

        public override uint StartBit {  get { return m_Shift; } }
        public override uint BitWidth {  get { return m_Width; } }

        
        public override void read(out byte rtrn)
        {
            rtrn = 0;
            UInt64 lowVal;
            // When the caller's width is T the register is read at that width; otherwise it is
            // read at T's width and the extracted field is narrowed to the caller's width.
            if (rtrn is T) { m_Addr.read(out rtrn); lowVal = rtrn; }
            else {  lowVal = this.MismatchedSizeRead();}
            
            // With start 4, width 3 and register 0xAF: 0xAF >> 4 is 0xA, and 0xA & 0x7 gives 2.
            rtrn = (byte)((lowVal >> (int)m_Shift) & m_SetMask);
        }

        public override void read(out ushort rtrn)
        {
            rtrn = 0;
            UInt64 lowVal;
            if (rtrn is T) { m_Addr.read(out rtrn); lowVal = rtrn; }
            else { lowVal = this.MismatchedSizeRead(); }
            rtrn = (ushort)((lowVal >> (int)m_Shift) & m_SetMask);
        }

        public override void read(out uint rtrn)
        {
            rtrn = 0;
            UInt64 lowVal;
            if (rtrn is T) { m_Addr.read(out rtrn); lowVal = rtrn; }
            else { lowVal = this.MismatchedSizeRead(); }
            rtrn = (uint)((lowVal >> (int)m_Shift) & m_SetMask);
        }
        public override void GetWriteShadow(out uint rtrn)
        {
            rtrn = 0;
            UInt64 lowVal;
            if (rtrn is T) { m_Addr.shadow(out rtrn); lowVal = rtrn; }
            else { lowVal = this.MismatchedSizeReadShadow(); }
            rtrn = (uint)((lowVal >> (int)m_Shift) & m_SetMask);
        }

        public override bool CompareWriteShadow(uint val)
        {
            uint shadowval;
            GetWriteShadow(out shadowval);
            // True only if this handle has written and the value trimmed to the field width
            // matches the field in the shadow; with width 3, val 10 is compared as 2.
            return this.Written && ((val & m_SetMask) == shadowval);
        }

        public override void read(out ulong rtrn)
        {
            rtrn = 0;
            UInt64 lowVal;
            if (rtrn is T) { m_Addr.read(out rtrn); lowVal = rtrn; }
            else { lowVal = this.MismatchedSizeRead(); }
            rtrn = (lowVal >> (int)m_Shift) & m_SetMask;
        }

        public override void write(byte value)
        {
            if (value is T)
            {
                byte lowVal;
                // Passing true makes a WO or WR address return its shadow instead of hardware, so
                // the other bits are rebuilt from the last write.
                m_Addr.read(out lowVal, true);
                lowVal &= (byte)m_ClearMask;
                // With register 0xFF, start 4, width 3 and value 2: 0xFF & ~0x70 is 0x8F, (2 &
                // 0x7) << 4 is 0x20, and 0xAF is written; value bits above the field width are
                // dropped.
                lowVal |= (byte)((value & m_SetMask) << (int)m_Shift);
                m_Addr.write(lowVal);
                Written = true;
            }
            else
            {
                // The register is read and written at T's width; Written is set inside
                // MismatchedSizeWrite.
                UInt64 lowVal = MismatchedSizeRead(true);
                lowVal &= m_ClearMask;
                lowVal |= (value & m_SetMask) << (int)m_Shift;
                this.MismatchedSizeWrite(lowVal);
            }
        }

        public override void write(ushort value)
        {
            if (value is T)
            {
                ushort lowVal;
                m_Addr.read(out lowVal, true);
                lowVal &= (ushort)m_ClearMask;
                lowVal |= (ushort)((value & m_SetMask) << (int)m_Shift);
                m_Addr.write(lowVal);
                Written = true;
            }
            else
            {
                UInt64 lowVal = MismatchedSizeRead(true);
                lowVal &= m_ClearMask;
                lowVal |= (value & m_SetMask) << (int)m_Shift;
                this.MismatchedSizeWrite(lowVal);
            }
        }

        public override void write(uint value)
        {
            if (value is T)
            {
                uint lowVal;
                m_Addr.read(out lowVal, true);
                lowVal &= (uint)m_ClearMask;
                lowVal |= (uint)((value & m_SetMask) << (int)m_Shift);
                m_Addr.write(lowVal);
                Written = true;
            }
            else
            {
                UInt64 lowVal = MismatchedSizeRead(true);
                lowVal &= m_ClearMask;
                lowVal |= (value & m_SetMask) << (int)m_Shift;
                this.MismatchedSizeWrite(lowVal);
            }
        }

        public override void write(ulong value)
        {
            if (value is T)
            {
                UInt64 lowVal;
                m_Addr.read(out lowVal, true);
                lowVal &= m_ClearMask;
                lowVal |= (value & m_SetMask) << (int)m_Shift;
                m_Addr.write(lowVal);
                Written = true;
            }
            else
            {
                UInt64 lowVal = MismatchedSizeRead(true);
                lowVal &= m_ClearMask;
                lowVal |= (value & m_SetMask) << (int)m_Shift;
                this.MismatchedSizeWrite(lowVal);
            }
        }

        private UInt64 MismatchedSizeRead(Boolean maskedWrite = false)
        {
            UInt64 rtrn = 0;

            var type = typeof(T);
            if (type.Equals(typeof(byte))) { byte lowVal; m_Addr.read(out lowVal, maskedWrite); rtrn = lowVal; }
            else if (type.Equals(typeof(ushort))) { ushort lowVal; m_Addr.read(out lowVal, maskedWrite); rtrn = lowVal; }
            else if (type.Equals(typeof(uint))) { uint lowVal; m_Addr.read(out lowVal, maskedWrite); rtrn = lowVal; }
            else if (type.Equals(typeof(ulong))) { ulong lowVal; m_Addr.read(out lowVal, maskedWrite); rtrn = lowVal; }
            else {throw new NotImplementedException(); }

            return rtrn;
        }
        /// <summary>
        /// Same dispatch as MismatchedSizeRead but takes the shadow, so hardware is never read.
        /// </summary>
        private UInt64 MismatchedSizeReadShadow()
        {
            UInt64 rtrn = 0;

            var type = typeof(T);
            if (type.Equals(typeof(byte))) { byte lowVal; m_Addr.shadow(out lowVal); rtrn = lowVal; }
            else if (type.Equals(typeof(ushort))) { ushort lowVal; m_Addr.shadow(out lowVal); rtrn = lowVal; }
            else if (type.Equals(typeof(uint))) { uint lowVal; m_Addr.shadow(out lowVal); rtrn = lowVal; }
            else if (type.Equals(typeof(ulong))) { ulong lowVal; m_Addr.shadow(out lowVal); rtrn = lowVal; }
            else { throw new NotImplementedException(); }

            return rtrn;
        }
        private void MismatchedSizeWrite(UInt64 value)
        {
            var type = typeof(T);
            if (type.Equals(typeof(byte))) { byte lowVal = (byte)value; m_Addr.write(lowVal); Written = true; return; }
            if (type.Equals(typeof(ushort))) { ushort lowVal = (ushort)value; m_Addr.write(lowVal); Written = true; return; }
            if (type.Equals(typeof(uint))) { uint lowVal = (uint)value; m_Addr.write(lowVal); Written = true; return; }
            if (type.Equals(typeof(ulong))) { m_Addr.write(value); Written = true; return; }
            else { throw new NotImplementedException(); }
        }

        public override int NumBytes
        {
            get
            {
                return Marshal.SizeOf(typeof(T));
            }
        }
    }
}
