/*
 * Exposes a whole address, with no bit field, as a value of type T while accepting reads and
 * writes of any of the four widths. When the caller's width is exactly T the call goes straight to
 * the address; otherwise the value is converted to or from T's width through the MismatchedSize
 * helpers, so the address is accessed at T's width. Boolean travels as a uint, int as uint and
 * long as ulong; any other T throws NotImplementedException on a mismatched call.
 */
using System;
using System.Runtime.InteropServices;

namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    // This address handle is for HW LatchDoc addresses. Pay attention that the address type you pass 
    // matches the underlying property you are trying to write or read. These are handles so they will happily
    // expose 1,2,4,8 byte writes or reads regardless.

    public class BackDoorPropertyAddressHandle<T> : AddressHandle where T : struct
    {
        public BackDoorPropertyAddressHandle(IAddress addrIn) : base(addrIn) { }
         public override uint StartBit {  get { return 0; } } // no bitfield, covering whole range
        /// <summary>
        /// NumBytes comes from Marshal.SizeOf, which reports 4 for Boolean, so a Boolean handle
        /// reports 32 bits.
        /// </summary>
        public override uint BitWidth {  get { return (uint) (this.NumBytes * 8); } }

        private void MismatchedSizeWrite(ulong value)
        {
            var type = typeof(T);
            // Each branch narrows to T's width by keeping the low bits, e.g. with T as ushort a
            // value of 0x12345 is written as 0x2345.
            if (type.Equals(typeof(Boolean))) { uint lowVal = (uint)value; m_Addr.write(lowVal); return; }
            if (type.Equals(typeof(byte))) { byte lowVal = (byte)value; m_Addr.write(lowVal); return; }
            if (type.Equals(typeof(ushort))) { ushort lowVal = (ushort)value; m_Addr.write(lowVal); return; }
            if (type.Equals(typeof(uint)) || type.Equals(typeof(int))) { uint lowVal = (uint)value; m_Addr.write(lowVal); return; }
            if (type.Equals(typeof(ulong)) || type.Equals(typeof(long))) { m_Addr.write(value); return; }
            else { throw new NotImplementedException(); }
        }

        private ulong MismatchedSizeRead()
        {
            // The value is read at T's width and zero-extended; the calling overload then narrows
            // it, so reading a byte from a uint property keeps only the low 8 bits.
            ulong rtrn = 0;

            var type = typeof(T);
            if (type.Equals(typeof(Boolean))) { uint lowVal; m_Addr.read(out lowVal); rtrn = lowVal; }
            else if (type.Equals(typeof(byte))) { byte lowVal; m_Addr.read(out lowVal); rtrn = lowVal; }
            else if (type.Equals(typeof(ushort))) { ushort lowVal; m_Addr.read(out lowVal); rtrn = lowVal; }
            else if (type.Equals(typeof(uint)) || type.Equals(typeof(int))) { uint lowVal; m_Addr.read(out lowVal); rtrn = lowVal; }
            else if (type.Equals(typeof(ulong)) || type.Equals(typeof(long))) { ulong lowVal; m_Addr.read(out lowVal); rtrn = lowVal; }
            else { throw new NotImplementedException(); }

            return rtrn;
        }

        public override void GetWriteShadow(out uint rtrn)
        {
            throw new NotImplementedException();
        }

        public override bool CompareWriteShadow(uint val)
        {
            throw new NotImplementedException();
        }

        public override void read(out byte rtrn)
        {
            // The out parameter must be assigned before it can be tested; the boxed zero only asks
            // whether the caller's width is T itself.
            rtrn = 0;
            if (rtrn is T)
            {
                m_Addr.read(out rtrn);
            }
            else
            {
                rtrn = (byte)MismatchedSizeRead();
            }
        }

        public override void read(out ushort rtrn)
        {
            rtrn = 0;
            if (rtrn is T)
            {
                m_Addr.read(out rtrn);
            }
            else
            {
                rtrn = (ushort)MismatchedSizeRead();
            }
        }

        public override void read(out uint rtrn)
        {
            rtrn = 0;
            if (rtrn is T)
            {
                m_Addr.read(out rtrn);
            }
            else
            {
                rtrn = (uint)MismatchedSizeRead();
            }
        }

        public override void read(out ulong rtrn)
        {
            rtrn = 0;
            if (rtrn is T)
            {
                m_Addr.read(out rtrn);
            }
            else
            {
                rtrn = MismatchedSizeRead();
            }
        }

        public override void write(byte value)
        {
            // An exact match passes through unchanged; otherwise the value is widened to ulong and
            // cut to T's width before writing.
            if (value is T)
            {
                m_Addr.write(value);
            }
            else
            {
                MismatchedSizeWrite(value);
            }
        }

        public override void write(ushort value)
        {
            if (value is T)
            {
                m_Addr.write(value);
            }
            else
            {
                MismatchedSizeWrite(value);
            }
        }

        public override void write(uint value)
        {
            if (value is T)
            {
                m_Addr.write(value);
            }
            else
            {
                MismatchedSizeWrite(value);
            }
        }

        public override void write(ulong value)
        {
            if (value is T)
            {
                m_Addr.write(value);
            }
            else
            {
                MismatchedSizeWrite(value);
            }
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
