using System;
using System.Linq;

namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    /// <summary>
    /// Emulates the HARDWARE_DATA FW data structure for development purposes.
    /// </summary>
    public class MemoryLatchAddress : Address
    {
        /// <summary>
        /// Single backing store shared by every width; a write of any size replaces all 64 bits, so
        /// a later wider read sees zeros above the narrower value written.
        /// </summary>
        private ulong m_memValue;

        /// <summary>
        /// Size in bytes of a 32-bit data latch.
        /// </summary>
        public const uint INT32_TYPE_SIZE = 4;

        /// <summary>
        /// Size in bytes of a 64-bit data latch.
        /// </summary>
        public const uint INT64_TYPE_SIZE = 8;

        #region Constructors
        /// <summary>
        /// Default constructor.
        /// </summary>
        public MemoryLatchAddress()
            : base()
        {
        }

        /// <summary>
        /// Compatibility overload.
        /// </summary>
        public MemoryLatchAddress(object session)
            : this()
        {
        }

        #endregion

        /// <summary>
        /// Provide AccessType read/write.
        /// </summary>
        public override AccessType DefaultAccess
        {
            // Reports read/write access, so callers never need to treat the emulated register as
            // read-only or write-only.
            get { return AccessType.RW; }
        }

        /// <summary>
        /// Read function
        /// </summary>
        /// <param name="rtrn">Value read from the address</param>
        protected override void vread(out byte rtrn)
        {
            // Narrow reads truncate to the low bits: after writing 0x1234 as UInt16, a byte read
            // returns 0x34.
            rtrn = (byte)m_memValue;
        }

        /// <summary>
        /// Overload the read() for 16-bit
        /// </summary>
        /// <param name="rtrn">16-bit value to be read</param>
        protected override void vread(out UInt16 rtrn)
        {
            rtrn = (UInt16)m_memValue;
        }

        /// <summary>
        /// Overload the read() for 32-bit
        /// </summary>
        protected override void vread(out UInt32 rtrn)
        {
            rtrn = (UInt32)m_memValue;
        }

        /// <summary>
        /// Overload the read() for 64-bit
        /// </summary>
        protected override void vread(out UInt64 rtrn)
        {
            rtrn = m_memValue;
        }

        /// <summary>
        /// Write function
        /// </summary>
        /// <param name="value">input value from the user</param>
        protected override void vwrite(byte value)
        {
            // Widening assignment clears the upper bits, so a byte write of 0xFF after a 64-bit
            // write of all ones leaves exactly 0xFF.
            m_memValue = value;
        }

        /// <summary>
        /// Overload the write() for 16-bit
        /// </summary>
        protected override void vwrite(UInt16 value)
        {
            m_memValue = value;
        }

        /// <summary>
        /// Overload the write() for 32-bit
        /// </summary>
        protected override void vwrite(UInt32 value)
        {
            m_memValue = value;
        }

        /// <summary>
        /// Overload the write() for 64-bit
        /// </summary>
        protected override void vwrite(UInt64 value)
        {
            m_memValue = value;
        }

        /// <summary>
        /// Send data to/from the driver.
        /// </summary>
        /// <returns>driver returned value</returns>
        public override int Ctrl(int function)
        {
            // There is no driver behind this address, so every control function succeeds with 0
            // and has no effect.
            return 0;
        }
    }
}
