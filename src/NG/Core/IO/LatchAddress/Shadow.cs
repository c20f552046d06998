/*
 * Keeps one 64-bit value that can be read or written through 8-, 16-, 32- or 64-bit views, each
 * covering the low bits of the same field. Narrow setters replace only their own low bits and keep
 * the rest, and the explicit casts return the matching view.
 */
using System;

namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    /// <summary>
    /// Container for keeping shadows of multi-bit addresses
    /// </summary>
    public class Shadow
    {
        private UInt64 m_Value;

        public UInt64 u64
        {
            get { return m_Value; }
            set { m_Value = value; }
        }

        public UInt32 u32
        {
            get { return (UInt32)(m_Value & 0x00000000ffffffff); }
            // Clears the low 32 bits before OR-ing in the new value, so 0x1122334455667788 set to
            // 0xAABBCCDD becomes 0x11223344AABBCCDD.
            set { m_Value &= 0xffffffff00000000; m_Value |= value; }
        }

        public UInt16 u16
        {
            get { return (UInt16)(m_Value & 0x000000000000ffff); }
            set { m_Value &= 0xffffffffffff0000; m_Value |= value; }
        }

        public Byte u8
        {
            get { return (Byte)(m_Value & 0x00000000000000ff); }
            set { m_Value &= 0xffffffffffffff00; m_Value |= value; }
        }

        public static explicit operator byte(Shadow shadow)
        {
            return shadow.u8;
        }

        public static explicit operator UInt16(Shadow shadow)
        {
            return shadow.u16;
        }

        public static explicit operator UInt32(Shadow shadow)
        {
            return shadow.u32;
        }

        public static explicit operator UInt64(Shadow shadow)
        {
            return shadow.u64;
        }
    }
}
