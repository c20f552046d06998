using System;

namespace Keysight.ObtPhysics.NG.Core.IO
{
    /// <summary>
    /// Typed UInt64 view over a Latch; every member forwards straight to the wrapped latch, so it
    /// holds no state of its own.
    /// </summary>
    public class DataLatchUInt64
    {
        #region Fields

        Latch m_memoryLatch;

        #endregion Fields
 
        #region Constructors

        /// <summary>
        /// Constructor for a reference to a data latch.
        /// </summary>
        /// <param name="latch">Data Latch reference.</param>
        public DataLatchUInt64(Latch latch)
        {
            m_memoryLatch = latch;
        }

        #endregion Constructors

        #region Properties

        /// <summary>
        /// Returns a string of the data latch name.
        /// </summary>
        public string Name
        {
            get
            {
                return m_memoryLatch.Name;
            }
        }

        public bool Lock
        {
            get
            {
                return m_memoryLatch.Lock;
            }
            set
            {
                m_memoryLatch.Lock = value;
            }
        }

        /// <summary>
        /// Reads return the latch's current value; writes go through Latch.Set rather than
        /// assigning a field.
        /// </summary>
        public UInt64 Value
        {
            get
            {
                return m_memoryLatch.Value;
            }
            set
            {
                m_memoryLatch.Set(value);
            }
        }

        #endregion Properties

    }
}
