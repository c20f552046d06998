/*
 * Wraps one 64-bit value fixed at construction and exposes it at four widths. The narrower getters
 * keep only the low bits, and every setter discards its input, so the value never changes after
 * construction.
 */
using System;

namespace Keysight.ObtPhysics.NG.Core.IO
{
    public class ReadOnlyBdLatchHelper
    {
        #region Fields

        ulong Value;
        /// <summary>
        /// Matches the name of the Value32 property below; renaming that property without updating
        /// this constant breaks any lookup done with this string.
        /// </summary>
        public const string Value32PropName = "Value32";

        #endregion Fields

        #region Constructors

        public ReadOnlyBdLatchHelper(UInt64 v)
        {
            Value = v;
        }

        #endregion Constructors

        #region Properties

        public UInt64 Value64
        {
            get 
            {
                return Value; 
            }
            set 
            {
                // do nothing
            }
        }

        public UInt32 Value32 
        {
            get 
            {
                // The cast keeps the low 32 bits: 0x123456789 reads back as 0x23456789.
                return (UInt32)Value; 
            }
            set 
            {
                // do nothing
            }
        }

        public UInt16 Value16
        {
            get 
            {
                return (UInt16)Value; 
            }
            set 
            {
                // do nothing
            }
        }

        public Byte Value8 
        {
            get 
            {
                return (Byte)Value; 
            }
            set 
            {
                // do nothing
            }
        }

        #endregion Properties
    }
}
