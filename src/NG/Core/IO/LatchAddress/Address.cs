/*
 * Routes 1, 2, 4 and 8 byte reads and writes to subclass vread/vwrite hooks and keeps a shadow of
 * the last value written. Writes are dropped when Access is RO; otherwise the hook runs first and
 * then the shadow field of the same width is updated. Reads come from the shadow instead of the
 * hook when Access is WO, or when Access is WR and the caller asks for a masked-write read, so
 * read-modify-write callers can rebuild a value they cannot read back. Init seeds the shadow from
 * any configured initial value, then sends the reset control code if one is set.
 */
using System;
using System.Runtime.InteropServices;
using System.Xml.Serialization;

namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    // A memory type access entity
    // Can it be read from, written to, or both?
    // Setup the shadow registers
    // Can set an initial value at construction
    public abstract class Address : IAddress
    {
        private uint m_Size;
        private AccessType m_Access;
        private Shadow m_Shadow;
        private ulong m_InitialValue;
        /// <summary>
        /// True once InitialValue has been assigned, directly or through InitialValueHex, so Init
        /// still applies a configured value of zero.
        /// </summary>
        protected Boolean m_InitialValueSet;
        public abstract AccessType DefaultAccess { get; }
        // Read 1, 2, 4, or 8 bytes
        protected abstract void vread(out byte rtrn);
        protected abstract void vread(out ushort rtrn);
        protected abstract void vread(out uint rtrn);
        protected abstract void vread(out ulong rtrn);

        // Write 1, 2, 4, or 8 bytes
        protected abstract void vwrite(byte value);
        protected abstract void vwrite(ushort value);
        protected abstract void vwrite(uint value);
        protected abstract void vwrite(ulong value);  

        // Constructor
        public Address()
        {
            m_Access = this.DefaultAccess;
            m_InitialValueSet = false;
            m_Shadow = new Shadow();
        }

        public virtual void Init()
        {
            if (m_InitialValueSet) {
                // Only the shadow is seeded; no vwrite is issued, so the hardware keeps its
                // contents until the first write.
                m_Shadow.u64 = m_InitialValue;
            }

            // A Reset of zero or below sends no control code.
            if (this.Reset > 0) {
                Ctrl(this.Reset);
            }
        }

        public virtual bool UseAlternateAddress
        {
            get { throw new NotImplementedException(); }
            set { throw new NotImplementedException(); }
        }

        [XmlProperty("size")]
        public virtual uint Size
        {
            get { return m_Size; }
            set
            {
                m_Size = value;
            }
        }

        [XmlProperty("access")]
        public virtual AccessType Access
        {
            get { return m_Access; }
            set
            {
                m_Access = value;
            }
        }

       [XmlIgnore]
        public virtual ulong InitialValue
        {
           get {return m_InitialValue;}
            set { m_InitialValue = value; 
                   m_InitialValueSet = true;}
        }

        [XmlProperty("value")]
        public string InitialValueHex
        {
            get {
                // Lower-case hex with no prefix, e.g. 255 becomes "ff".
                return InitialValue.ToString("x");
            }
            set {
                // HexNumber parsing rejects a "0x" prefix and signs; assigning through
                // InitialValue also marks the value as set.
                InitialValue = ulong.Parse(value, System.Globalization.NumberStyles.HexNumber);
            }
        }

        [XmlProperty("reset")]
        public int Reset { get; set; }

        // Access to the shadow registers
        protected Shadow Shadow { get { return m_Shadow; } }

        // Issue contro command
        public virtual int Ctrl(int function)
        {
            // The base implementation does nothing and echoes the function code back.
            return function;
        }

        // write 1, 2, 4 or 8 bytes - and update the shadow
        public void write(byte value) { if (this.Access != AccessType.RO) { this.vwrite(value); this.m_Shadow.u8 = value; } }
        /// <summary>
        /// On an RO address every write overload is ignored: neither the hook nor the shadow
        /// changes.
        /// </summary>
        public void write(ushort value) { if (this.Access != AccessType.RO) { this.vwrite(value); this.m_Shadow.u16 = value; } }
        public void write(uint value) { if (this.Access != AccessType.RO) { this.vwrite(value); this.m_Shadow.u32 = value; } }
        public void write(ulong value) { if (this.Access != AccessType.RO) { this.vwrite(value); this.m_Shadow.u64 = value; } }

        // Read the shadow
        public void shadow(out byte shadow) { shadow = this.m_Shadow.u8; }
        public void shadow(out ushort shadow) { shadow = this.m_Shadow.u16; }
        public void shadow(out uint shadow) { shadow = this.m_Shadow.u32; }
        public void shadow(out ulong shadow) { shadow = this.m_Shadow.u64; }

        // read 1, 2, 4 or 8 bytes
        public void read(out byte rtrn, Boolean maskedWrite = false) { if (this.Access == AccessType.WO || (this.Access == AccessType.WR && maskedWrite != false)) { rtrn = this.m_Shadow.u8; return; }; this.vread(out rtrn);  }
        /// <summary>
        /// Reads through vread never touch the shadow, so it always holds the last value written,
        /// not the last value read.
        /// </summary>
        public void read(out ushort rtrn, Boolean maskedWrite = false) { if (this.Access == AccessType.WO || (this.Access == AccessType.WR && maskedWrite != false)) { rtrn = this.m_Shadow.u16; return; }; this.vread(out rtrn); }
        public void read(out uint rtrn, Boolean maskedWrite = false) { if (this.Access == AccessType.WO || (this.Access == AccessType.WR && maskedWrite != false)) { rtrn = this.m_Shadow.u32; return; }; this.vread(out rtrn); }
        public void read(out ulong rtrn, Boolean maskedWrite = false) { if (this.Access == AccessType.WO || (this.Access == AccessType.WR && maskedWrite != false)) { rtrn = this.m_Shadow.u64; return; }; this.vread(out rtrn); }

        public virtual LatchInfoDocumentBuilder GetDumpInfo()
        {
            // Xpt is reported as "-" and bar offset and register as 0; the bit range is added by
            // the handle.
            return new LatchInfoDocumentBuilder("-", this.Access.ToString(), this.Size, 0, 0);
        }
    }
}
