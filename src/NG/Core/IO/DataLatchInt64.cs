using System;

namespace Keysight.ObtPhysics.NG.Core.IO
{
    /// <summary>
    /// Class used to hold hardware or calculated information in the Physics Application.
    /// </summary>
    public class DataLatchInt64
    {
        private Latch m_memoryLatch = null;

        public DataLatchInt64(Latch latch)
        {
            m_memoryLatch = latch;
        }

        /// <summary>
        /// Returns the latch name
        /// </summary>
        public string Name
        {
            get { return m_memoryLatch.Name; }
        }

        /// <summary>Gets or sets the lock</summary>
        /// When you lock a latch the values returned by reading the latch are latched.
        /// The application will see the old values, while the software is free to execute.
        public bool Lock
        {
            get { return m_memoryLatch.Lock; }
            set { m_memoryLatch.Lock = value; }
        }

        /// <summary>Gets or sets the value</summary>
        public Int64 Value
        {
            // Goes through Latch.Value, so a read error is traced and returns 0.
            get { return (Int64)m_memoryLatch.Value; }
            // Set logs and swallows errors; the unsigned cast keeps the bits.
            set { m_memoryLatch.Set((UInt64)value); }
        }
    }
}
