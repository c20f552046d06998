/*
 * Abstract base for views onto an IAddress: subclasses decide which bits and which width a caller
 * sees, while control codes, the alternate-address flag and dump information pass through to the
 * shared address.
 */
using System;

namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    public abstract class AddressHandle
    {
        protected IAddress m_Addr;
        public abstract void read(out byte rtrn);
        public abstract void read(out ushort rtrn);
        public abstract void read(out uint rtrn);
        public abstract void read(out ulong rtrn);
        public abstract void write(byte value);
        public abstract void write(ushort value);
        public abstract void write(uint value);
        public abstract void write(ulong value);

        public AddressHandle(IAddress addrIn)
        {
            m_Addr = addrIn;
        }

        public virtual int ctrl(int function)
        {
            // Delegates to the address; Address.Ctrl returns the code unchanged unless overridden.
            return m_Addr.Ctrl(function);
        }

        // Number of elements, obviously this works increasing this variable if inheriting
        // from this class. 

        public virtual int NumElements { get { return 1; } }
        public virtual Boolean UseAlternateAddress
        {
            get
            {
                return m_Addr.UseAlternateAddress;
            }
            set
            {
                m_Addr.UseAlternateAddress = value;
            }
        }

        // Number of Bytes of this address
        public abstract int NumBytes { get; }

        // Useful info about location/ bitfield
        public LatchInfoDocumentBuilder GetDumpInfo()
        {
            var info = m_Addr.GetDumpInfo();
            // The address info carries no bit range, so the handle adds the start bit and width it
            // exposes.
            info.StartBit = this.StartBit;
            info.BitWidth = this.BitWidth;
            return info;
        }

        public abstract UInt32 StartBit { get; }
        public abstract UInt32 BitWidth { get; }

        public abstract void GetWriteShadow(out uint shadow);
        public abstract bool CompareWriteShadow(uint val);
    }
}
