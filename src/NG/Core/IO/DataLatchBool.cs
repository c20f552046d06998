namespace Keysight.ObtPhysics.NG.Core.IO
{
    /// <summary>
    /// Class used to hold hardware or calculated information in the Physics Application.
    /// </summary>
    public class DataLatchBool
    {
        private Latch m_memoryLatch = null;

        public DataLatchBool(Latch latch)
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
        public bool Value
        {
            get
            {
                int value;
                // Reads without tracing; any nonzero word counts as true.
                m_memoryLatch.ReadNoTrace(out value);
                return value != 0;
            }
            set
            {
                // Stored as 1 or 0 through Write(int), which traces when tracing is on.
                m_memoryLatch.Write(value ? 1 : 0);
            }
        }
    }
}
