using System;
using Agilent.Physics.Logging;
using System.Diagnostics;

namespace Keysight.ObtPhysics.NG.Core.IO
{
    /// <summary>
    /// Main class for interfacing to test instrument registers.
    /// </summary>
    /// <remarks>
    /// Provides for several data widths to allow exact control of instrument registers.
    /// </remarks>
    public class Latch :IPimLatchAccess
    {
        /// <summary>
        /// Names are also the keys of the IOManager table, so they are not changed after
        /// construction.
        /// </summary>
        private String m_Name;   //Descriptive name

        private object m_LockObject;  //Object that containts the lock

        /// <summary>
        /// Addressing block.
        /// </summary>
        protected LatchAddress.AddressHandle m_AddrHandle;

        /// <summary>
        /// Latch lock flag.
        /// </summary>
        protected bool m_Locked;

        /// <summary>
        /// Static and shared by all latches in the process; SetTraceLevel sets it for every
        /// instance.
        /// </summary>
        public static bool LatchTracingOn = false;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="nameIn">A string indicating the name of the instance.</param>
        /// <param name="addrHandleIn">An addressing block.</param>
        public Latch(String nameIn, LatchAddress.AddressHandle addrHandleIn, Object resourceLockIn)
        {
            // A null lock gives the latch a private lock, so it serializes only its own accesses.
            m_LockObject = (resourceLockIn == null) ? new Object() : resourceLockIn;
            m_Name = nameIn;
            m_AddrHandle = addrHandleIn;
            this.Description = "";
        }
        #region Public Properties.
        /// <summary>
        /// This property is used by debug only.
        /// </summary>
        /// <remarks>
        /// We expect that this property, once established, does not require changers.
        /// </remarks>
        public string Description
        {
            get;
            set;
        }
        /// <summary>
        /// For use in testing only, this property locks a latch.
        /// </summary>
        public virtual bool Lock
        {
            get
            {
                return this.m_Locked;
            }
            set
            {
                // Lock is a plain flag with no synchronization; a write already past its check
                // still completes.
                this.m_Locked = value;
            }
        }
        /// <summary>
        /// Human readable name of the latch, as defined in latch xml file.
        /// </summary>
        public string Name
        {
            get
            {
                return this.m_Name;
            }
        }
        /// <summary>
        /// Object used to achieve mutex between multiple writers to common resources.
        /// </summary>
        protected object ResourceLock
        {
            get
            {
                return this.m_LockObject;
            }
        }
        /// <summary>
        /// For use in register debug levels 3 + only, allows user to read from a non-standard address that may
        /// have alternate functionality.
        /// </summary>
        public bool UseAlternateAddress
        {
            get
            {
                lock (this.ResourceLock)
                {
                    return this.m_AddrHandle.UseAlternateAddress;
                }
            }
            set
            {
                // While locked, changes to the alternate address setting are dropped silently.
                if (!this.Lock)
                {
                    lock (this.ResourceLock)
                    {
                        this.m_AddrHandle.UseAlternateAddress = value;
                    }
                }
            }
        }
        #endregion
        #region Public methods for writes
        /// <summary>
        /// Writes a data value to the instrument latch.              
        /// </summary>
        /// <param name="value">8-bit value to write.</param>
        /// <remarks>
        /// No write takes place while the latch is locked.
        /// </remarks>
        public void Write(byte value)
        {
            if (LatchTracingOn)
            {
                //Output trace messages to help debug PIM operations.
                if (Lock)
                    PhysicsTrace.Trace(TraceEventType.Critical, string.Format("\"{0}\" Locked, not setting {1:X}", Name, value));
                else
                    PhysicsTrace.Trace(TraceEventType.Critical, string.Format("\"{0}\" set: {1:X}", Name, value));
            }

            // A locked latch drops writes without error; reads still reach the hardware.
            if (!Lock) //must use unlocked latch.
                lock (ResourceLock)
                {
                    m_AddrHandle.write(value);
                }
        }

        /// <summary>
        /// Writes a data value to the instrument latch.              
        /// </summary>
        /// <param name="value">16-bit value to write.</param>
        public void Write(ushort value)
        {
            if (LatchTracingOn)
            {
                if (Lock)
                    PhysicsTrace.Trace(TraceEventType.Critical, string.Format("\"{0}\" Locked, not setting {1:X}", Name, value));
                else
                    PhysicsTrace.Trace(TraceEventType.Critical, string.Format("\"{0}\" set: {1:X}", Name, value));
            }

            if (!Lock)
                lock (ResourceLock)
                {
                    m_AddrHandle.write(value);
                }
        }
        /// <summary>
        /// Writes a data value to the instrument latch.              
        /// </summary>
        /// <param name="value">32-bit value to write.</param>
        public void Write(uint value)
        {
            if (LatchTracingOn)
            {
                if (Lock)
                    PhysicsTrace.Trace(TraceEventType.Critical, string.Format("\"{0}\" Locked, not setting {1:X}", Name, value));
                else
                    PhysicsTrace.Trace(TraceEventType.Critical, string.Format("\"{0}\" set: {1:X}", Name, value));
            }
            if (!Lock)
                lock (ResourceLock)
                {
                    m_AddrHandle.write(value);
                }
        }

        /// <summary>
        /// Writes a data value to the instrument latch.              
        /// </summary>
        /// <param name="value">32-bit int to write.</param>
        /// <remarks>
        /// Converts signed to unsigned.
        /// </remarks>
        public void Write(int value)
        {
            if (LatchTracingOn)
            {
                if (Lock)
                    PhysicsTrace.Trace(TraceEventType.Critical, string.Format("\"{0}\" Locked, not setting {1:X}", Name, value));
                else
                    PhysicsTrace.Trace(TraceEventType.Critical, string.Format("\"{0}\" set: {1:X}", Name, value));
            }
            if (!Lock)
                lock (ResourceLock)
                {
                    // The cast keeps the bit pattern, e.g. -1 is written as 0xFFFFFFFF.
                    m_AddrHandle.write((UInt32)value);
                }
        }

        /// <summary>
        /// Writes a data value to the instrument latch.              
        /// </summary>
        /// <param name="value">64-bit value to write.</param>
        /// <value>64-bit value to write.</value>
        public void Write(ulong value)
        {
            if (LatchTracingOn)
            {
                if (Lock)
                    PhysicsTrace.Trace(TraceEventType.Critical, string.Format("\"{0}\" Locked, not setting {1:X}", Name, value));
                else
                    PhysicsTrace.Trace(TraceEventType.Critical, string.Format("\"{0}\" set: {1:X}", Name, value));
            }

            if (!Lock)
                lock (ResourceLock)
                {
                    m_AddrHandle.write(value);
                }
        }
        /// <summary>
        /// Writes a data value to the instrument latch, only if the data value written is different from the value from the
        /// previous write operation.
        /// </summary>
        /// <param name="value">32-bit value to write.</param>
        /// <remarks>
        /// LazyWrite is equivalent to LazySet without the integrated read function.  Once the RISC
        /// mod Io is complete some performance testing may be appropriate to see how much Latch Caching we can
        /// get away with, particularly for SPDT settings.
        /// </remarks>
        public void LazyWrite(uint value)
        {
            if (!Lock)
            {
                if (LatchTracingOn)
                    PhysicsTrace.Trace(TraceEventType.Critical, string.Format("\"{0}\" lazyset: {1:X}", Name, value));

                lock (ResourceLock)
                {
                    // The shadow compare and the write share one lock, so a concurrent write
                    // cannot slip between them.
                    if (!m_AddrHandle.CompareWriteShadow(value))
                    {
                        m_AddrHandle.write(value);
                    }
                }
            }
            else
            {
                //Report trace messages
                if (LatchTracingOn)
                    PhysicsTrace.Trace(TraceEventType.Critical, string.Format("\"{0}\" Locked, not setting {1:X}", Name, value));
            }
        }
        ///<summary>
        ///Writes a data value to the instrument latch, only if the data value written is different from the value from the 
        ///previous write operation.
        ///</summary>
        /// <param name="value">32-bit int to write.</param>
        public void LazyWrite(int value)
        {
            // Same bit pattern reuse as Write(int), e.g. -1 compares as 0xFFFFFFFF.
            LazyWrite((uint)value);
        }

        #endregion
        #region Public methods for Reads
        /// <summary>
        /// Reads a data value from the instrument latch.
        /// </summary>
        /// <param name="value">8-bit number read from the latch.</param>
        public void Read(out byte value)
        {
            lock (ResourceLock)
            {
                m_AddrHandle.read(out value);
            }
            // Trace runs outside the lock so logging does not lengthen the time the shared
            // resource is held.
            if (LatchTracingOn)
                PhysicsTrace.Trace(TraceEventType.Critical, string.Format("\"{0}\" read: {1:X}", Name, value));
        }

        /// <summary>
        /// Reads a data value from the instrument latch.
        /// </summary>
        /// <param name="value">16-bit number read from the latch.</param>
        public void Read(out ushort value)
        {
            lock (ResourceLock)
            {
                m_AddrHandle.read(out value);
            }
            if (LatchTracingOn)
                PhysicsTrace.Trace(TraceEventType.Critical, string.Format("\"{0}\" read: {1:X}", Name, value));
        }
        /// <summary>
        /// Reads a data value from the instrument latch.
        /// </summary>
        /// <param name="value">32-bit unsigned number read from the latch.</param>
        public void Read(out uint value)
        {
            lock (ResourceLock)
            {
                m_AddrHandle.read(out value);
            }
            if (LatchTracingOn)
                PhysicsTrace.Trace(TraceEventType.Critical, string.Format("\"{0}\" read: {1:X}", Name, value));
        }

        /// <summary>
        /// Reads a data value from the instrument latch.
        /// </summary>
        /// <param name="value">32-bit unsigned number read from the latch.</param>
        /// <remarks>
        /// Converts unsigned to signed.
        /// </remarks>
        public void Read(out int value)
        {
            lock (ResourceLock)
            {
                uint temp;
                m_AddrHandle.read(out temp);
                // Reinterprets the bits, e.g. 0xFFFFFFFE reads as -2.
                value = (Int32)temp;
            }
            if (LatchTracingOn)
                PhysicsTrace.Trace(TraceEventType.Critical, string.Format("\"{0}\" read: {1:X}", Name, value));
        }

        /// <summary>
        /// Reads a data value from the instrument latch.
        /// </summary>
        /// <param name="value">32-bit unsigned number read from the latch.</param>
        /// <remarks>
        /// Converts unsigned to signed.
        /// </remarks>
        public void ReadNoTrace(out int value)
        {
            // Same as Read(int) but without tracing; the data latch wrappers use it for frequent
            // reads.
            lock (ResourceLock)
            {
                uint temp;
                m_AddrHandle.read(out temp);
                value = (Int32)temp;
            }
        }

        /// <summary>
        /// Reads a data value from the instrument latch.
        /// </summary>
        /// <param name="value">64-bit number read from the latch.</param>
        public void Read(out ulong value)
        {
            lock (ResourceLock)
            {
                m_AddrHandle.read(out value);
            }
            if (LatchTracingOn)
                PhysicsTrace.Trace(TraceEventType.Critical, string.Format("\"{0}\" read: {1:X}", Name, value));
        }
        #endregion
        #region Extended Functionality
        /// <summary>
        /// Implementation-dependent control function.
        /// </summary>
        /// <param name="function">Integer to control function.</param>
        /// <returns>Value dependent on the control function.</returns>
        public int Ctrl(int function)
        {
            return m_AddrHandle.ctrl(function);
        }
        #endregion

        #region Properties
        /// <summary>
        /// Gets the number of bytes that the addressing block refers to.
        /// </summary>
        public virtual int NumBytes
        {
            get
            {
                return m_AddrHandle.NumBytes;
            }
        }

        /// <summary>
        /// Gets the number of elements.
        /// </summary>
        public int NumElements
        {
            get
            {
                return m_AddrHandle.NumElements;
            }
        }



        #endregion
        /// <summary>
        /// Returns information about this latch.
        /// </summary>
        /// <returns>Information about this latch.</returns>
        public LatchAddress.LatchInfoDocumentBuilder GetDumpInfo()
        {
            LatchAddress.LatchInfoDocumentBuilder info = m_AddrHandle.GetDumpInfo();
            // The handle does not know the latch name, so it is filled in here.
            info.Name = this.m_Name;
            return info;
        }
        /// <summary>
        /// Ideally this class will be able to use interface IPimLatchSet
        /// </summary>
        /// <param name="value"></param>
        /// <returns>True if it succeeded
        /// </returns>
        /// <remarks>
        /// Specified because interfaces cannot specify constructors
        /// <para>Once we require OM setting versions 2.1 and higher then boolean return type
        /// can be removed from main interface.
        /// Once the OM is obsolete then we could eliminate this Interface becuase IPimLatchGet, IPimLatchSet,
        /// DataLatchBool, and DataLatchInt all support the same interface and we could require them all to
        /// implement that interface.
        /// It is a clear candidate for protected class methods available for inheritance.
        /// </para></remarks>
        public bool Set(ulong value)
        {
            try
            {
                // A locked latch still returns true because Write drops the value without error.
                this.Write(value);
                return true;
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("Latch.Set", ex);
            }
            return false;
        }

        public ulong Value
        {
            get
            {
                ulong val = 0;
                try
                {
                    // A failed read is traced and 0 is returned, so a read error looks like a zero
                    // value.
                    this.Read(out val);
                }
                catch (Exception ex)
                {
                    PhysicsTrace.TraceException("Latch.Value", ex);
                }
                return val;
            }
            set
            {
                // Failures are only traced; the setter cannot report them.
                this.Set(value);
            }
        }

        public int NumberOfElements
        {
            get
            {
                return m_AddrHandle.NumElements;
            }
        }

        public bool ContinuousDataStream
        {
            get { return false; }
        }
    }
}
