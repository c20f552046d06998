namespace Keysight.ObtPhysics.NG.Core.IO
{
    /// <summary>
    /// Class used to hold hardware or calculated information in the Physics Application.
    /// </summary>
    public class DataLatchInt32
    {
        private Latch m_memoryLatch = null;

        public DataLatchInt32(Latch latch)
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
        public int Value
        {
            get
            {
                int value;
                // ReadNoTrace keeps reads out of the trace while writes still trace.
                m_memoryLatch.ReadNoTrace(out value);
                return value;
            }
            set
            {
                // Negative values are stored by bit pattern through Write(int).
                m_memoryLatch.Write(value);
            }
        }
    }
}
