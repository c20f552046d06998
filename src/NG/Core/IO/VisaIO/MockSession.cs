/*
 * Simulates a VISA-style session in memory: register writes go into a dictionary keyed by offset
 * and reads return what was stored, or 0 for offsets never written. The BAR argument is ignored,
 * so the same offset in different BARs shares one entry. Open only records the resource string,
 * locking only flips a flag, and Close empties both memory and attributes.
 */
using System;
using System.Collections.Generic;

namespace Keysight.ObtPhysics.NG.Core.IO.VisaIO
{
    /// <summary>
    /// Simulated VisaSession for testing
    /// </summary>
    public class MockSession : ISession
    {
        #region members

        private readonly Dictionary<int, int> mAttributes = new Dictionary<int, int>();
        private readonly Dictionary<int, int> mMemory = new Dictionary<int, int>();

        #endregion
        #region properties

        public Dictionary<int, int> Memory {
            get { return mMemory; }
        }

        public string ResourceDescriptor { get; private set; }
        public object ExternalSessionLock { get; set; } = new object();

        #endregion
        #region construction

        public MockSession()
        {

        }
        /// <summary>
        /// Model code, name and slot are accepted but not stored.
        /// </summary>
        public MockSession(short modelCode, string modelName, short slotNumber)
        {

        }

        public void Dispose()
        {

        }

        #endregion
       
            public void Open(string resource, int timeout)
        {
            Open(resource, timeout, true);
        }
        public void Open(string resource, int timeout, bool exclusive)
        {
            ResourceDescriptor = resource;
        }

        public void Close()
        {
            mAttributes.Clear();
            mMemory.Clear();
        }
        public bool IsSimulated => true;

        public string LockSession(bool exclusive, int timeout, string key)
        {
            IsSessionLocked = true;
            // The key is returned as given; exclusive and timeout are not used.
            return key;
        }

        public void UnlockSession()
        {
            IsSessionLocked = false;
        }

        public bool IsSessionLocked { get; private set; }

        public int GetSessionAttribute(int attribute)
        {
            if (!mAttributes.ContainsKey(attribute)) {
                return 0;
            }

            return mAttributes[attribute];
        }

        public void SetSessionAttribute(int attribute, int value)
        {
            mAttributes[attribute] = value;
        }

        public short In16(short BAR, int offset)
        {
            // The stored int is truncated to 16 bits, so after Out32 of 0x12345 at an offset, In16
            // there returns 0x2345.
            return (short)(mMemory.ContainsKey(offset) ? mMemory[offset] : 0);
        }

        public int In32(short BAR, int offset)
        {
            if (!mMemory.ContainsKey(offset)) {
                return 0;
            }

            return mMemory[offset];
        }

        public void Out16(short BAR, int offset, short value)
        {
            mMemory[offset] = value;
        }

        public void Out32(short BAR, int offset, int value)
        {
            mMemory[offset] = value;
        }
        public void Out64(short bar, long barOffset, long writeValue)
        {
            // A 64-bit value is stored as two 32-bit entries: 0x0000000200000001 puts 1 at
            // barOffset and 2 at barOffset + 4, which In32 can also read separately.
            var dataLow = (int)(writeValue & 0xFFFFFFFF);
            var dataHigh = (int)((writeValue >> 32) & 0xffffffff);
            mMemory[(int)barOffset] = dataLow;
            mMemory[(int)barOffset + 4] = dataHigh;
        }

        public long In64(short bar, long barOffset)
        {
            ulong returnValue = 0;
            if (mMemory.ContainsKey((int)barOffset))
            {
                // Casting through uint keeps a negative low word from sign-extending into the high
                // 32 bits; a stored low word of -1 contributes only 0xFFFFFFFF.
                returnValue = (uint)mMemory[(int)barOffset];
            }
            if (mMemory.ContainsKey((int)barOffset + 4))
            {
                returnValue |= (ulong)mMemory[(int)barOffset + 4] << 32;
            }
            return (long)returnValue;
        }
    }
}
