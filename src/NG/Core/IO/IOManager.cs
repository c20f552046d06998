using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO;
using Agilent.Physics.Logging;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Xml.Linq;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using Keysight.ObtPhysics.NG.Core.IO.LatchAddress;

namespace Keysight.ObtPhysics.NG.Core.IO
{
    /// <summary>
    /// Provides the PIM with standard implementations of certain Latch creation routines, along with other
    /// functionality that is based on the assumption that latches are created from resource ISession objects.
    /// XDM is an example IOManager that adheres to these assumptions.
    /// </summary>
    /// <remarks>
    /// Modified for Zephyr:</BR>
    /// Each IO Manager now has three resources, acting as interfaces to it when in simulation mode.  They are:
    /// HardwareApiSim for The hardware (FPGA primarily) Register access, SpiBusSimulator for SPI communication
    /// to the Modern Domain, and HwDataSim for Persistent writing of raw hardware data. All SPI communication
    /// will go through these Mocked low level resources, either by Latch created from ISession or BlockFlash
    /// interface. This allows all test-level code to be ignorant of simulation vs real h/w execution.
    /// HardwareDomainAPI was previously the main entry point for the PIM, and contained most all low-level
    /// FPGA read/write functions.  This is now faciliated as a latch and is the single means by
    /// which the HardwareDomainAPI talks to the FPGA, supporting both simulation and real hardware modes.
    ///  
    /// AddSpiLatch has been modified from the integer revision compare design pattern to use the IGetHardwareRevision pattern.</BR>
    /// The class encompasses the three simulator objects, following long-standing XDM patterns. </BR>
    /// Latches can be created from spi srams, using AddSpiLatch.</BR>
    /// HwRawData lives in MimPixInstrument per the IAL architecture
    /// </remarks>
    public abstract class IOManager : IBackDoorLatchCreator
    {
        /// <summary>
        /// Each IO Manager must create a matching IBlockFlash interface for blockwise flash communication.
        /// This is called from the associated PixConnectUtility.  This function should reside in the same
        /// IO Manager, because the flash implementation requires the Hardware Api Session and Latch interfaces as inputs.
        /// </summary>
        /// <param name="hwid"></param>
        /// <param name="hwrev"></param>
        /// <param name="logicalID"></param>
        /// <param name="flashIndex"></param>
        /// <returns></returns>
        public abstract IBlockFlash CreateFlash(int hwid, int hwrev, int logicalID = 0, int flashIndex = 0);

        #region Virtual Methods
        /// <summary>
        /// PIM Dispose will call virtual method ShutDown so the IOManager can close sessions as appropriate
        /// </summary>
        public virtual void ShutDown()
        {
            // Only drops the table; sessions owned by latches are closed by derived managers
            // overriding this.
            m_LatchList.Clear();
        }
        #endregion

        /// <summary>
        /// Sets the static level of the trace for all latches
        /// </summary>
        /// <param name="debugLevelSource"></param>
        public void SetTraceLevel(SourceLevels debugLevelSource)
        {
            // Verbose includes the Information bits, so removing them keeps only the bits that
            // only Verbose has; Information or Warning levels leave tracing off.
            Latch.LatchTracingOn = debugLevelSource.HasFlag(SourceLevels.Verbose & ~SourceLevels.Information);
        }

        /// <summary>
        /// Creates an NgIO ISession object for the current system configuration.  In the case of a hardware instrument,
        /// one might define the IO manager to provide either a HardwareSession or a PimSession, for MIM and MH
        /// configurations respectively.
        /// </summary>
        /// <param name="isIOSimulated">Determines whether to create a simulated instance.</param>
        /// <param name="isSpiTester">Whether this IO is being used by HW spi tester</param>
        /// <returns>ISession object</returns>
        /// <remarks>
        /// This function should be made obsolete, XDM was the original Zephyr NG IO manager, but is no longer implemented as such.
        /// To support spi testers, a new FpgaSimSession was needed for testing, and all use of the Session should be removed
        /// in favor of it.
        ///  </remarks>
        public ISession CreateSession(bool isIOSimulated = false, bool isSpiTester = false)
        {
            // Both flags are ignored; a mock session is always returned.
            return new VisaIO.MockSession();
        }

        /// <summary>
        /// Ctreates a DmaChannel object.
        /// </summary>
        /// <param name="isIOSimulated">Determines whether to create a simulated instance.</param>
        /// <param name="visaResource">The name of the PXI port the bitfile was downloaded to.</param>
        /// <param name="addressSpace">Determines whether this is Dma 0 for command and status, or 1 for raw data.</param>
        /// <param name="isInput">Defines whether the DmaChannel is input (default) or output.</param>
        /// <param name="sessionLock">Lock object used by the Session</param>
        /// <returns>DmaChannel object</returns>
        public DmaChannel CreateDmaChannel(bool isIOSimulated, string visaResource, AddressSpace addressSpace, bool isInput, object sessionLock)
        {
            if (isIOSimulated)
                return new SimDmaChannel();
            // sessionLock goes to the channel so DMA and register accesses on the same port can
            // share one lock.
            return new DmaChannel(visaResource, addressSpace, isInput, sessionLock);
        }

        /// <summary>
        /// Creates an FpgaEvent object
        /// </summary>
        /// <param name="isIOSimulated"> Determines whether to create a simulated instance.</param>
        /// <param name="visaResource"> The name of the PXI port the bitfile was downloaded to.</param>
        /// <param name="sessionLock">Shares the lock from the register bank</param>
        /// <returns>FpgaEvent object</returns>
        public FpgaEvent CreateFpgaEvent(bool isIOSimulated, string visaResource, object sessionLock)
        {
            FpgaEvent fpgaEvent; 
            if (isIOSimulated)
            {
                fpgaEvent = new SimFpgaEvent();
            }
            else
            {
                fpgaEvent = new FpgaEvent(sessionLock);
            }
            // Open runs for both kinds with a fixed 10000 ms VISA timeout; the simulated Open
            // ignores it.
            fpgaEvent.Open(visaResource, 10000);
            return fpgaEvent;
        }

        /// <summary>
        /// Checks if windows uptime is less than X seconds, and wait for X - uptime if it is
        /// This is a work around for hot plugging of PXI devices
        /// </summary>
        /// <param name="guardBandSeconds"></param>
        public void UpTimeCheckAndWait(double guardBandSeconds)
        {
            // The value is Stopwatch ticks over Stopwatch frequency, seconds counted by the high
            // resolution counter.
            double uptime = GetUpTime();
            // A negative uptime is treated as unknown and no wait happens.
            if(uptime >= 0 && uptime < guardBandSeconds)
            {
                Agilent.Physics.Logging.PhysicsTrace.Trace(TraceEventType.Warning, string.Format("Windows uptime less than {0} seconds.. waiting...", guardBandSeconds));
                // Sleeps only the remainder, e.g. guard band 60 s at 45.5 s uptime sleeps 14500
                // ms.
                System.Threading.Thread.Sleep((int)((guardBandSeconds - uptime)*1000));
            }
        }
        /// <summary>
        /// Provides the number of seconds that the computer has been up since boot strap
        /// </summary>
        /// <returns></returns>
        private double GetUpTime()
        {
            // GetTimestamp returns ticks and Frequency is ticks per second, so the quotient is
            // seconds.
            return (double)System.Diagnostics.Stopwatch.GetTimestamp() / Stopwatch.Frequency;
        }

        /// <summary>
        /// Helper function,  usually called from approved HW IO Manager implementations
        /// <para>If this latch is being established in SIM mode,  hwId and hwRev and will be used</para>
        /// <para>to create a syntactically-correct version register, which forces the HW IO Manager to pass</para>
        /// <para>the initial version check.   The maxRev parameter also comes into play at that time.</para>
        /// </summary>
        /// <param name="versionRegister">
        /// 4-byte address from 2017 style register map
        /// </param>
        /// <param name="maxRev">
        /// maximum advertised version for this bin module, -1 if the IO Manager should ignore version check
        /// for this module.
        /// </param>
        /// <param name="hwID"></param>
        /// <param name="hwRev"></param>
        /// <param name="expectedHwid">
        /// HW Id for a given register bank.  For bin modules with versioned register banks this would
        /// be the 2018 or 2021 constants defined in the respective latch file.  For bin modules with unversioned
        /// register banks this would be a single constant defined within the IO Manager itself.
        /// </param>
        protected static void GetStandardVersioning(ISession endPoint, int versionRegister, int expectedHwid, int maxRev, out int hwID, out int hwRev)
        {
            if (!endPoint.IsSimulated)
            {
                // The version word holds the hardware id in the upper 16 bits and the revision in
                // the lower 16, e.g. 0x00120003 gives id 0x12, rev 3.
                uint result = (uint)endPoint.In32((short)AddressSpace.RegA32, versionRegister);
                hwRev = (int)(result & 0xFFFF);
                hwID = (int)((result >> 16) & 0xFFFF);
            }
            else
            {
                // In simulation the expected id and the maximum revision are returned, so the
                // caller's version check passes; a negative maxRev gives revision 0.
                if (maxRev >= 0)
                {
                    hwRev = maxRev;
                }
                else
                {
                    hwRev = 0;
                }
                hwID = expectedHwid;
            }
        }

        /// <summary>
        /// Builds the required latches through the latch XML parser.  This function is called from HW IO Managers.
        /// </summary>
        /// <param name="resourceName">This is the file & folder folder name of the XML resource, which is normally an embedded file.</param>
        /// <param name="session">This is the single object that the Latch(es) will be built from. If null, this is a Backdoor write.</param>
        /// <param name="lockObject">This is the shared lock object for latches to be created from shared sessions.</param>
        /// <param name="resourceAssembly">This is the resource assembly containing the resources.  Most should be in the PIM.</param>
        /// <param name="errList"></param>
        /// <remarks>
        /// The calling function in the HW driver must give the resource name
        /// including version number, i.e. version 2018</remarks>
        protected void BuildLatchesFromFile(string resourceName, object session, object lockObject, System.Reflection.Assembly resourceAssembly, List<string> errList)
        {
            try
            {
                // GetManifestResourceStream returns null when the name is not found; that failure
                // ends up in the catch below.
                using (Stream stream = resourceAssembly.GetManifestResourceStream(resourceName))
                {
                    // Latches are saved after the whole file parses, so a parse exception adds
                    // none from this file.
                    List<Latch> newLatches = LatchAddress.XmlLatchCreator.ParseLatchFile(session, stream, lockObject, errList);
                    this.SaveLatches(newLatches, errList);
                }
            }
            catch (Exception ex)
            {
                // The original exception is reduced to its message; its type and stack are not
                // carried into the new exception.
                string err = string.Format("IOManager.BuildLatchesFromFile failed on {0}, {1}", resourceName, ex.Message);
                PhysicsTrace.Trace(TraceEventType.Critical, err);
                //Rethrow the exception.
                throw new Exception(err);
            }
        }
        /// <summary>
        /// Builds the required latches throug the latch XML parser.  This function is called from HW IO Managers. 
        /// </summary>
        /// <param name="resourceName"></param>
        /// <param name="deviceInstances"></param>
        /// <param name="resourceAssembly"></param>
        /// <param name="errList"></param>
        protected void BuildMultiLatchesFromFile(string resourceName, List<LatchAddress.MultiDeviceParserInfo> deviceInstances, System.Reflection.Assembly resourceAssembly, List<string> errList)
        {
            try
            {
                using (Stream stream = resourceAssembly.GetManifestResourceStream(resourceName))
                {
                    // One file is parsed for several device instances, so latch names must differ
                    // per instance or SaveLatches skips them as duplicates.
                    List<Latch> newLatches = LatchAddress.XmlLatchCreator.ParseMultiInstanceLatchFile(stream, deviceInstances, errList);
                    this.SaveLatches(newLatches, errList);
                }
            }
            catch (Exception ex)
            {
                string err = string.Format("IOManager.BuildMultiLatchesFromFile failed on {0}, {1}", resourceName, ex.Message);
                PhysicsTrace.Trace(TraceEventType.Critical, err);
                //Rethrow the exception.
                throw new Exception(err);
            }
        }

        /// <summary>
        /// Manages the Latch Dictionary.
        /// </summary>
        /// <param name="newLatches"></param>
        /// <param name="errList"></param>
        /// <remarks>
        /// Duplicate names are skipped rather than blowing the method out.</remarks>
        protected void SaveLatches(List<Latch> newLatches, List<string> errList)
        {
            foreach (Latch latch in newLatches)
            {
                try
                {
                    // Dictionary.Add throws ArgumentException on a duplicate key, and this catch
                    // turns it into a warning; the first latch with a name is kept.
                    this.m_LatchList.Add(latch.Name, latch);
                }
                catch (ArgumentException)
                {
                    //Report the error and continue.
                    string mssg = "Warning - Duplicate latch name: " + latch.Name;
                    PhysicsTrace.Trace(TraceEventType.Critical, mssg);
                    // errList must not be null, or the duplicate path throws a
                    // NullReferenceException here.
                    errList.Add(mssg);
                }
            }
        }
        /// <summary>
        /// Gets the list of latches defined in the IO manager.
        /// </summary>
        /// <param name="latchName"></param>
        /// <returns></returns>
        public Latch GetLatch(string latchName)
        {
            // Returns null for an unknown name instead of throwing, so callers must check.
            if (m_LatchList.ContainsKey(latchName))
                return m_LatchList[latchName];
            return null;
        }

        /// <summary>
        /// Removes a latch from the IO manager.
        /// </summary>
        /// <param name="latchName"></param>
        public void RemoveLatch(string latchName)
        {
            if (m_LatchList.ContainsKey(latchName))
                m_LatchList.Remove(latchName);
        }
        /// <summary>
        /// Gets the list of latch names defined in the IO manager.
        /// </summary>
        /// <returns></returns>
        public List<string> GetSupportedLatchNames()
        {
            // Names come out in ordinal sort order because the table is a SortedDictionary.
            return m_LatchList.Keys.ToList();
        }

        /// <summary>
        /// Creates a csv file with the Latch Documentation, sorted by address then name.  Should be called from the integration panel ONLY.
        /// </summary>
        /// <param name="value"></param>
        public void CreateLatchDocumentCsvFile(UInt64 value, int param)                                                 
        {
            // Relative path, so the file goes into the process working directory.
            string fileName = "LatchDoc.csv";
            try
            {
                //sort them nicely and dump the csv file
                SortedList<LatchInfoDocumentBuilder, LatchInfoDocumentBuilder> sortList = new SortedList<LatchInfoDocumentBuilder, LatchInfoDocumentBuilder>(new LatchInfoCompare());
                foreach (string latchName in GetSupportedLatchNames())
                {
                    LatchInfoDocumentBuilder tmpLatch = GetLatch(latchName).GetDumpInfo();
                    // SortedList throws on two equal keys under LatchInfoCompare; that exception
                    // is caught below and no file is written.
                    sortList.Add(tmpLatch, tmpLatch);
                }
                using (TextWriter tw = new StreamWriter(fileName))
                {
                    tw.Write(LatchInfoDocumentBuilder.GetHeaderInfo());
                    tw.WriteLine();
                    foreach (KeyValuePair<LatchInfoDocumentBuilder, LatchInfoDocumentBuilder> kvp in sortList)
                    {
                        LatchInfoDocumentBuilder latchInfo = kvp.Value;
                        tw.Write(latchInfo.GetInfo());
                        tw.WriteLine();
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only traced; callers get no sign that the file was not written.
                PhysicsTrace.TraceException("CreateLatchDocumentCsvFile", ex);
            }

        }
        #region Factory Methods

        /// <summary>
        /// Creates a Latch object based on an address read/write equation.
        /// </summary>
        /// <param name="name">Descriptive name of the Latch.</param>
        /// <param name="read">Read equation for computing the address at run time.</param>
        /// <param name="write">Write equation for computing the address at run time.</param>
        /// <param name="param">Optional argument.</param>
        /// <returns>Latch object.</returns>
        public Latch CreateBackDoorLatch(string name, BackDoorRead read, BackDoorWrite write, int param = 0, AccessType accessType = AccessType.RW)
        {
            // Only ArgumentException is caught, which here means a duplicate name; null name and
            // other errors reach the caller.
            try
            {
                // Create the addressing block.
                BackDoorLatchAddress addr = new BackDoorLatchAddress(read, write, param);
                // Set after construction, so the address defaults to its own access type until
                // this line runs.
                addr.Access = accessType;

                // Add the string and IAddress objects to create a new Latch.
                Latch newLatch = new Latch(name,
                    new PassThruAddressHandle<UInt64>(addr), new object());

                // Store the Latch address.
                m_LatchList.Add(name, newLatch);

                // Return the new Latch.
                return newLatch;
            }
            catch (ArgumentException)
            {
                PhysicsTrace.Trace(TraceEventType.Critical, "Warning - Duplicate latch name: " + name);
                return null;
            }
        }
        /// <summary>
        /// Creates a Backdoor latch using Reflection to access a property in an object
        /// </summary>
        /// <param name="name">Name that the latch will be known as in the latch dictionary</param>
        /// <param name="propertyName">string value of the instance property from an object.</param>
        /// <param name="o">The property to access must be in a class object and this should be it</param>
        /// <param name="accessType">read, write or read/write</param>
        /// <returns></returns>
        public Latch CreateBackDoorPropertyLatch(string name, string propertyName, object o, AccessType accessType = AccessType.RW)
        {
            try
            {
                // get generic type as a type and use it for both the DataLatchType generic type
                // and for the address handle as well
                Type oType = o.GetType();
                // GetProperty finds public instance or static properties only; other names throw.
                PropertyInfo pInfo = oType.GetProperty(propertyName);
                if (pInfo == null)
                {
                    throw new Exception("CreateBackDoorPropertyLatch. Error finding property: " + propertyName);
                }
                // The property's own type closes both generic types, so reads and writes use the
                // property's width.
                Type pType = pInfo.PropertyType;

                // cast back to an IAddress for the handle
                object propertyAddress = Activator.CreateInstance(
                    typeof(BackDoorPropertyLatchAddress<>).MakeGenericType(new[] { pType }),
                    new object[] { propertyName, o, accessType });

                // Add the string and IAddress objects to create a new Latch.
                object addrHandle = Activator.CreateInstance(
                    typeof(BackDoorPropertyAddressHandle<>).MakeGenericType(new[] { pType }),
                    new object[] { (IAddress)propertyAddress });

                // Each backdoor latch gets its own lock object since it shares no hardware
                // session.
                Latch newLatch = new Latch(name, (AddressHandle)addrHandle, new object());

                // Store the Latch address.
                m_LatchList.Add(name, newLatch);

                return newLatch;
            }
            catch (ArgumentException)
            {
                // Duplicate names return null, so callers cannot tell this from other failures
                // without the trace.
                PhysicsTrace.Trace(TraceEventType.Critical, "Warning - Duplicate latch name: " + name);
                return null;
            }
        }

        /// <summary>
        /// Creates a data latch containing a 4 byte readable and writable Boolean value
        /// </summary>
        /// <param name="name">Name of the latch</param>
        /// <returns>a DataLatchBool</returns>
        public DataLatchBool CreateBackDoorDataLatchBool(string name, bool initialValue = false)
        {
            try
            {
                // Create the Memory address block.
                IAddress addr = new MemoryLatchAddress();
                // A boolean is stored as a 32-bit word; any nonzero value reads back as true.
                addr.Size = MemoryLatchAddress.INT32_TYPE_SIZE;

                // Add the string and IAddress objects to create a new Latch.
                Latch newLatch = new Latch(name, new PassThruAddressHandle<UInt32>(addr), new object());
                DataLatchBool memoryValue = new DataLatchBool(newLatch);
                // The initial value is written before the name check in Add, so a duplicate still
                // builds and writes a latch before null is returned.
                memoryValue.Value = initialValue;
                // Store the Latch address.
                m_LatchList.Add(name, newLatch);
                return memoryValue;
            }
            catch (ArgumentException)
            {
                PhysicsTrace.Trace(TraceEventType.Critical, "Warning - Duplicate latch name: " + name);
                return null;
            }
        }

        /// <summary>
        /// Creates a data latch containing a readable and writable 32-bit integer value.
        /// </summary>
        /// <param name="name">Name of the latch.</param>
        /// <returns>MemoryValueInt32 object.</returns>
        public DataLatchInt32 CreateBackDoorDataLatchInt32(string name, int initialValue = 0)
        {
            try
            {
                // Create the Memory address block.
                IAddress addr = new MemoryLatchAddress();
                addr.Size = MemoryLatchAddress.INT32_TYPE_SIZE;

                // Add the string and IAddress objects to create a new Latch.
                Latch newLatch = new Latch(name, new PassThruAddressHandle<UInt32>(addr), new object());
                DataLatchInt32 memoryValue = new DataLatchInt32(newLatch);
                // As in the Bool factory, the value is written before the Add that may reject the
                // name.
                memoryValue.Value = initialValue;
                // Store the Latch address.
                m_LatchList.Add(name, newLatch);
                return memoryValue;
            }
            catch (ArgumentException)
            {
                PhysicsTrace.Trace(TraceEventType.Critical, "Warning - Duplicate latch name: " + name);
                return null;
            }
        }

        /// <summary>
        /// Creates a data latch containing a readable and writable 64-bit integer value.
        /// </summary>
        /// <param name="name">Name of the latch.</param>
        /// <returns>MemoryValueInt64 object.</returns>
        public DataLatchInt64 CreateBackDoorDataLatchInt64(string name, Int64 initialValue = 0)
        {
            try
            {
                MemoryLatchAddress addr = new MemoryLatchAddress();
                // 64-bit storage pairs with the UInt64 handle; the Int64 value round-trips through
                // the unsigned cast unchanged.
                addr.Size = MemoryLatchAddress.INT64_TYPE_SIZE;
                Latch newLatch = new Latch(name, new PassThruAddressHandle<UInt64>(addr), new object());
                DataLatchInt64 memoryValue = new DataLatchInt64(newLatch);
                memoryValue.Value = initialValue;
                // Store the Latch address.
                m_LatchList.Add(name, newLatch);
                return memoryValue;
            }
            catch (ArgumentException)
            {
                string mssg = "Warning - Duplicate latch name: " + name;
                PhysicsTrace.Trace(TraceEventType.Critical, mssg);
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Protected default constructor.
        /// </summary>
        /// <remarks>
        /// Class is abstract, therefore this method is ignored in practice.
        /// </remarks>
        protected IOManager()
        {
        }

        #region Instance Knobs
        /// <summary>
        /// Lookup table for latches.
        /// </summary>
        protected SortedDictionary<string, Latch> m_LatchList = new SortedDictionary<string, Latch>();
        #endregion Instance Knobs
    }
}
