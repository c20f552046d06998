using System;
using System.Diagnostics;
using System.Threading;
using System.Collections.Generic;
using Keysight.ObtPhysics.NG.Core.IO.VisaIO;
using AgVisa32Lib;

namespace Keysight.ObtPhysics.NG.Core.IO
{
    /// <summary>
    /// Generic class to handle interrupts from an FPGA
    /// FPGA struct is defined as follows
    /// 32 bit address containing:
    ///     0 - CaptureDone
    /// </summary>
    public class FpgaEvent : IDisposable
    {
        #region Definitions
        /// <summary>
        /// Read;Write
        /// Capture Done event mask for the ModLogic sequencer
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int CaptureDone = 0x0001;    

        /// <summary>
        /// Read; n/u on Zephyr Demod
        /// Read;Write on Mod Logic, HeadIf
        /// Capture Triggered event mask for the ModLogic sequencer
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int CaptureTriggered = 0x0002;

        /// <summary>
        /// Read; n/u on Zephyr Demod
        /// Read;Write on Mod Logic, HeadIf
        /// Capture Pre-Trigger Acquired event mask for the ModLogic sequencer
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int CapturePreTriggerAcquired = 0x0004;

        /// <summary>
        /// Read;Write
        /// Vector Average Complete event mask
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int VectorAverageOperationComplete = 0x0008;  

        /// <summary>
        /// Read;Write
        /// Modem Rx FIFO Full event mask
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int ModemRxFull = 0x0010;             

        /// <summary>
        /// Read;Write
        /// Modem Tx FIFO Empty event mask
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int ModemTxEmpty = 0x0020;            

        /// <summary>
        /// Read;n/u on HeadIF
        /// Goes true after when 10Mhz IO Board Ref is lost
        /// Cleared when event mask read
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int TB_EXT_REF_ALIVE_FALLING = 0x0040;

        /// <summary>
        /// Read;n/u on HeadIF
        /// Goes true after when 10Mhz Internal Board Ref is lost
        /// Cleared when event mask read
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int TB_INT_REF_ALIVE_FALLING = 0x0080;

        /// <summary>
        /// Read; n/u on MODENG
        /// Read;Write on Rural Retreat, SOL
        /// Goes true after when 100Mhz Internal Ref is lost
        /// Cleared when event mask read
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int LOCKED_100M_PLL_FALLING  = 0x00100; 

        /// <summary>
        /// Read;Write
        /// Set if LMX2594 on ADC is locked
        /// Cleared when event mask read
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int ADC_TRF_LOCK = 0x00800;            

        /// <summary>
        /// Read;Write
        /// Set if LMX2594 on DAC is locked
        /// Cleared when event mask read
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int DAC_TRF_LOCK = 0x01000;       

        /// <summary>
        /// Read;Write
        /// Set if modulator to demodulator chip to chip link was lost or/and reestablished
        /// Cleared when event mask read
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int MOD_DEMOD_CHIP2CHIP_LINK = 0x02000;    

        /// <summary>
        /// Read;n/u on Zephyr Demod
        /// Read;Write on HeadIf, Mod Logic
        /// Set if Head Interface to modulator chip to chip link was lost or/and reestablished
        /// Cleared when event mask read
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int HEADIF_CHIP2CHIP_LINK = 0x04000;
        
        /// <summary>
        /// Read;n/u on HeadIF
        /// Goes true after when 10Mhz IO Board Ref is lost
        /// Cleared when event mask read
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int TB_EXT_REF_ALIVE_RISING = 0x08000;

        /// <summary>
        /// Read;n/u on HeadIF
        /// Goes true after when 10Mhz Internal Board Ref is lost
        /// Cleared when event mask read
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int TB_INT_REF_ALIVE_RISING = 0x10000;             

        /// <summary>
        /// Read; n/u on MODENG
        /// Read;Write on Rural Retreat, SOL
        /// Goes true after when 100Mhz Internal Ref is lost
        /// Cleared when event mask read
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int LOCKED_100M_PLL_RISING = 0x20000;  

        /// <summary>
        /// Read;Write
        /// Set if ADC 0 link was lost or/and reestablished
        /// Cleared when event mask read
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int ADC0_LINK_LOST   = 0x100000;      

        /// <summary>
        /// Read;Write
        /// Set if ADC 1 link was lost or/and reestablished
        /// Cleared when event mask read
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int ADC1_LINK_LOST = 0x200000;        

        /// <summary>
        /// Read;Write
        /// Set if ADC 0 frame is not defined by the JESD core
        /// Cleared when event mask read
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int ADC0_FRAME_ERROR = 0x400000;  

        /// <summary>
        /// Read;Write
        /// Set if ADC 1 frame is not defined by the JESD core
        /// Cleared when event mask read
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int ADC1_FRAME_ERROR = 0x800000;    

        /// <summary>
        /// Read;n/u on HeadIF
        /// Read;Write on MOdLogic
        /// 
        /// Set when IQ->CLIP state machine completes a run.
        /// Will never reset
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int ARB_RUNNING = 0x1000000;

        /// <summary>
        /// Read; Read;Write on Mod Logic
        /// Set when playback counter hits zero
        /// Cleared when event mask read
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int ARB_PLAY_COUNT_COMPLETE = 0x2000000;

        /// <summary>
        /// Read; Read;Write on Mod Logic
        /// Set when the 10MHz input external reference is lost.
        /// Cleared when event mask is read.
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        /// implementation of a register, we will make one exception.
        public const int REF_SENSE_EXT = 0x4000000;

        /// <summary>
        /// Read; Read;Write on Mod Logic
        /// Set when the 10MHz input internal reference is lost.
        /// Cleared when event mask is read.
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        ///  implementation of a register, we will make one exception.
        public const int REF_SENSE_INT = 0x8000000;

        /// <summary>
        /// Read;Write; but only Mod Logic port.
        /// Set when the 10MHz input and internal references are lost.
        /// Cleared when event mask is read.
        /// </summary>
        /// 170006 specifically disallowed adding documentation to an interface.  Since this is a direct
        ///  implementation of a register, we will make one exception.
        public const int REF_AO = 0x20000000;

        /// <summary>
        /// FpgaEvent Address and mask
        /// </summary>
        private const int EVENT_ADDR = 0x20100;
        /// <summary>
        /// Interrupt enable register; bits follow the event masks above, and only bits written here
        /// as 1 raise a PXI interrupt.
        /// </summary>
        private const int EVENT_MASK_ADDR = 0x20104;
        #endregion

        /// <summary>
        /// Shared with the register bank when a lock is passed in, so event register access and
        /// register writes on the same slot never interleave on the session.
        /// </summary>
        private readonly object mLock;   // Lock for the VISA session

        /// <summary>
        /// VISA session for PXI slot
        /// </summary>
        private int mSession;


        /// <summary>
        /// Mask of interrupt to grant
        /// </summary>
        private volatile int mEnabledMask = 0;

        /// <summary>
        /// Mask of interrupts allocated by clients
        /// </summary>
       private volatile int mInUseMask = 0;

        /// <summary>
        /// Set once the object has been disposed
        /// </summary>
        private bool m_disposed;
        #region WaitEvent Methods
        /// <summary>
        /// Dictionaray of bits and signaled when the register comes in
        /// </summary>
        private Dictionary<int, EventWaitHandle> mSignalDictionary = new Dictionary<int, EventWaitHandle>(); 

        /// <summary>
        /// handeler to wait for pxi interrupts
        /// </summary>
        private AgVisa32.viEventHandler mPxiInterruptHandler;
        #endregion
        #region Constructor & Destructor
        /// <summary>
        /// Defaut constructor
        /// </summary>
        public FpgaEvent( object sessionLock = null)
        {
            // When the caller passes a register bank lock, every method here serializes against
            // that bank's accesses.
            mLock = sessionLock; //Session Does not need to be thread safe, it uses the lock of the register bank
            if(mLock == null)
            {
                // Without a shared lock this instance still needs its own monitor, because the
                // interrupt handler and callers run on different threads.
                mLock = new Object();
            }
        }

        public virtual void Open(String resource, int timeout)
        {
            // A negative status is a VISA error and a positive one is a completion warning, so
            // only negatives abort the open.
            int status = AgVisa32.viOpen(VisaRm.GetRm(), resource, 0, timeout, out mSession);
            if (status < 0)
            {
                throw new VisaException(string.Format("FpgaEvent Open {0}, error", resource), status);
            }
            else if (status > 0)
            {
                System.Diagnostics.Trace.WriteLine(string.Format("FpgaEvent Open {0}, warning: {1}", resource, status));
            }
            //Set the timeout
            AgVisa32.viSetAttribute(mSession, AgVisa32.VI_ATTR_TMO_VALUE, timeout);

            // The delegate is kept in a field so the garbage collector cannot collect it while
            // native VISA still holds the callback.
            mPxiInterruptHandler = new AgVisa32.viEventHandler(InterruptHandler);
            // The handler is installed before any interrupt is enabled so the first PXI interrupt
            // always finds it.
            AgVisa32.viInstallHandler(mSession, AgVisa32.VI_EVENT_PXI_INTR, mPxiInterruptHandler, 0);   
            // All interrupt sources start masked; bits are unmasked one at a time by AddSignal as
            // waiters register.
            AgVisa32.viOut32(mSession, AgVisa32.VI_PXI_BAR0_SPACE, EVENT_MASK_ADDR, 0);                         
            // Events are enabled last, after the handler is in place and the mask is zero, so no
            // stale interrupt is delivered.
            AgVisa32.viEnableEvent(mSession, AgVisa32.VI_EVENT_PXI_INTR, AgVisa32.VI_HNDLR, 0);        
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Allocates a signal.  mask should uniquely identify the event in question
        /// </summary>
        /// <returns></returns>
        private void AddSignal(int mask, EventWaitHandle eventWaitHandle)
        {
            // Takes the same lock as the interrupt handler, so the dictionary is never changed
            // while the handler enumerates it.
            lock (mLock)
            {
                // Each bit may have only one waiter; a mask overlapping any bit already in use
                // throws, e.g. adding 0x3 while 0x1 is held.
                if((mask & this.mInUseMask) != 0)
                {
                    throw new System.Exception("FpgaEvent bit is already in use");
                }
                this.mInUseMask |= mask;
                // The key is the whole mask, so RemoveSignal must be passed the identical mask to
                // remove this entry.
                this.mSignalDictionary.Add(mask, eventWaitHandle);
                // The bit is unmasked only after the wait handle is stored, so an interrupt
                // arriving at once still finds someone to signal. A failed enable releases the bit.
                try
                {
                    this.Enable(mask);
                }
                catch
                {
                    this.RemoveSignal(mask);
                    throw;
                }
            }
        }

        /// <summary>
        /// Clears event mask
        /// </summary>
        /// <returns></returns>
        public virtual void Clear(int mask)
        {
            lock (mLock)
            {
                // Writes the mask to the event register itself rather than the enable register;
                // which bits this affects is up to the FPGA.
                int status = AgVisa32.viOut32(mSession, AgVisa32.VI_PXI_BAR0_SPACE, EVENT_ADDR, mask);
                if (status < 0)
                {
                    throw new VisaException(status);
                }
            }
        }

        /// <summary>
        /// Disable parameter mask interrupt
        /// </summary>
        /// <returns></returns>
        private void Disable(int mask)
        {
            lock (mLock)
            {
                // mEnabledMask is the software copy of the enable register; the whole copy is
                // written back because the register is set as one word.
                mEnabledMask &= ~mask;
                int status = AgVisa32.viOut32(mSession, AgVisa32.VI_PXI_BAR0_SPACE, EVENT_MASK_ADDR, mEnabledMask);
                if (status < 0)
                {
                    throw new VisaException(status);
                }

            }
        }

        /// <summary>
        /// Enable parameter mask interrupt
        /// </summary>
        /// <returns></returns>
        private void Enable(int mask)
        {
            lock (mLock)
            {
                // Bits are ORed into the copy so other waiters' enabled bits stay unmasked when
                // the register is rewritten.
                mEnabledMask |= mask;
                int status = AgVisa32.viOut32(mSession, AgVisa32.VI_PXI_BAR0_SPACE, EVENT_MASK_ADDR, mEnabledMask);
                if (status < 0)
                {
                    throw new VisaException(status);
                }
            }
        }

        /// <summary>
        /// Reads event register
        /// </summary>
        /// <returns></returns>
        virtual public int GetEvents()
        {
            lock (mLock)
            {
                int data;
                // Reads the live event register, which is not filtered by the enable mask.
                int status = AgVisa32.viIn32(mSession, AgVisa32.VI_PXI_BAR0_SPACE, EVENT_ADDR, out data);
                if (status < 0)
                {
                    throw new VisaException(status);
                }
                else
                {
                    return data;
                }
            }
        }
        

        /// <summary>
        /// removes event mask
        /// </summary>
        /// <returns></returns>
        private void RemoveSignal(int mask)
        {
            lock (mLock)
            {
                // The in-use bits are released before disabling, so a new waiter may take the bit
                // as soon as the lock is dropped.
                this.mInUseMask &= ~mask;
                this.mSignalDictionary.Remove(mask);
                // The handler may already have masked the bits that fired; only bits still enabled
                // are written back as disabled.
                int intersect = mask & mEnabledMask;
                if (intersect != 0)
                {
                    Disable(intersect);
                }
            }
        }

        /// <summary>
        /// Waits for event mask to be generated
        /// </summary>
        /// <returns>Status bit register</returns>
        virtual public int WaitForEvent_real(int mask, WaitHandle abortEvent, int msTimeout)
        {
            //Allocate a signal, released when the wait returns
            using EventWaitHandle eventWaitHandle = new ManualResetEvent(false);
            // Throws before any wait when the bit is already claimed, so two callers never share
            // one bit.
            this.AddSignal(mask, eventWaitHandle);
            //Wait for the signal
            bool aborted = false;
            if(abortEvent == null)
            {
                // The return value of WaitOne is ignored; a timeout and a signal both fall through
                // to reading the event register.
                eventWaitHandle.WaitOne(msTimeout);
            }
            else
            {
                // Index 1 is abortEvent; when both handles are signaled WaitAny returns the lowest
                // index, so a fired event wins over an abort.
                aborted = (WaitHandle.WaitAny(new WaitHandle[] { eventWaitHandle, abortEvent }, msTimeout) == 1);
            }
            // Deallocate the signal
            this.RemoveSignal(mask);
            //Report back the event register is aborted, otherwise get events
            return (aborted) ? 0 : mask & this.GetEvents();
        }


        /// <summary>
        /// Waits for event mask to be generated
        /// </summary>
        /// <returns>Status bit register</returns>
        virtual public int WaitForEvent(int mask, WaitHandle abortEvent, int msTimeout)
        {
            // This polling version does not use interrupts; it rereads the event register until a
            // requested bit shows up.
            Stopwatch sw = Stopwatch.StartNew();
            do
            {
                // Any one of the requested bits is enough to return; the result holds every
                // requested bit set at that moment.
                int eventResult = mask & GetEvents();
                if (eventResult != 0)
                {
                    // Bits are returned without clearing; the caller clears them through Clear if
                    // needed.
                    return eventResult;
                }
                else if (abortEvent != null && abortEvent.WaitOne(0))
                {
                    return 0;
                }
            }
            while (msTimeout < 0 || sw.ElapsedMilliseconds < msTimeout);
            return 0;
        }
        

        /// <summary>
        /// Closes a VISA session.
        /// </summary>
        /// <remarks>
        /// This function closes the session specified by the
        /// sesn parameter.
        /// </remarks>
        public virtual void Close()
        {
            // Under the shared lock so the handler cannot run against a session that is half
            // closed.
            lock (mLock)
            {
                // mSession is zero both before Open and after a previous Close, which makes a
                // second Close do nothing.
                if(mSession != 0)
                {
                     // Interrupts are masked in hardware before the handler is removed, so none
                     // arrive with no handler to take them.
                     AgVisa32.viOut32(mSession, AgVisa32.VI_PXI_BAR0_SPACE, EVENT_MASK_ADDR, 0);
                    AgVisa32.viUninstallHandler(mSession, AgVisa32.VI_EVENT_PXI_INTR, mPxiInterruptHandler, 0);
                    AgVisa32.viClose( mSession);
                    mSession = 0;
                    // After Close any later AddSignal or pending interrupt would hit a null
                    // dictionary; the object is not meant to be reopened.
                    this.mSignalDictionary = null;
                }
            }
        }

        /// <summary>
        /// Disposing FPGA register... closes session
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent sinalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Cleans up any resources (native and managed) associated with the current instance.
        /// </summary>
        /// <param name="disposing">Dispose initiated by class users.</param>
        /// <remarks>
        /// Dispose() calls Dispose(true)
        /// </remarks>
        protected virtual void Dispose(bool disposing)
        {
            // m_disposed makes repeated Dispose calls do nothing after the first.
            if (!this.m_disposed)
            {
                // If disposing equals true, dispose all managed
                // and unmanaged resources.
                if (disposing)
                {
                    //Close the H/W session
                    Close();
                }
                // Set even when disposing is false; there is no finalizer here, so only
                // Dispose(true) runs Close.
                m_disposed = true;
            }
        }

        #endregion

        #region Event Handlers
        #region PXI 3 Interrupt Related
        /// <summary>
        /// Event handler for PXI_3 interrupt generated by FPGA
        /// </summary>
        /// <param name="visaSession"></param>
        /// <param name="eventType"></param>
        /// <param name="context"></param>
        /// <param name="userHandle"></param>
        /// <returns></returns>
        private int InterruptHandler(int visaSession, int eventType, int context, int userHandle)
        {
            // Runs on a VISA thread and takes the shared lock, so it waits behind any register
            // access in progress.
            lock (mLock)
            {
                int data;                                                                               // Temporary data
                // The read status is not checked; a failed read leaves data as returned by VISA.
                AgVisa32.viIn32(mSession, AgVisa32.VI_PXI_BAR0_SPACE, EVENT_ADDR, out data);
                //only respond to the events that we enabled
                data &= this.mEnabledMask;
                //Disable all events that have been triggered
                mEnabledMask &= ~data;
                // The whole enable word is rewritten, as in Enable and Disable.
                AgVisa32.viOut32(mSession, AgVisa32.VI_PXI_BAR0_SPACE, EVENT_MASK_ADDR, mEnabledMask);
                //Set all blocked calls waiting for the event
                foreach (KeyValuePair<int, EventWaitHandle> pair in this.mSignalDictionary)
                {
                    // Any overlap of a waiter's mask with the fired bits wakes it, so a multi-bit
                    // waiter wakes on its first bit.
                    if((pair.Key & data) != 0)
                    {
                        // ManualResetEvent stays set, so a waiter that has not yet reached WaitOne
                        // still sees the signal.
                        pair.Value.Set();
                    }
                }
                // Zero is returned to VISA as success.
                return 0;
            }
        }
        #endregion PXI 3 Interrupt Related
        #endregion
    }

    /// <summary>
    /// class to handle interrupts from an FPGA
    /// </summary>
    public class SimFpgaEvent : FpgaEvent
    {
        /// <summary>
        /// No session or handler is created, so the simulation needs no hardware resource.
        /// </summary>
        public override void Open(String resource, int timeout)
        {
        }

        /// <summary>
        /// Clears event register
        /// </summary>
        /// <returns></returns>
        public override void Clear(int mask)
        {
        }

        /// <summary>
        /// Reads event register
        /// </summary>
        /// <returns></returns>
        override public int GetEvents()
        {
            // The simulated register always reads zero, so WaitForEvent_real always reports no event.
            return 0;
        }

        /// <summary>
        /// Blocks to wait for event
        /// </summary>
        /// <returns></returns>
        public override int WaitForEvent(int mask, WaitHandle abortEvent, int msTimeout)
        {
            // Every requested bit is reported as fired at once, so simulated waits never block or
            // time out.
            return mask;
        }

        /// <summary>
        /// Waits for an interrupt; no VISA session is touched and no bit is claimed.
        /// </summary>
        /// <returns></returns>
        public override int WaitForEvent_real(int mask, WaitHandle abortEvent, int msTimeout)
        {
            return mask & GetEvents();
        }

        /// <summary>
        /// Closes a VISA session.
        /// </summary>
        /// <remarks>
        /// This function closes the session specified by the
        /// sesn parameter.
        /// </remarks>
        public override void Close()
        {
        }
    }
}
