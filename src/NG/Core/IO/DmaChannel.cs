using System;
using System.Linq;
using System.Runtime.InteropServices;
using Keysight.ObtPhysics.NG.Core.IO.VisaIO;
using AgVisa32Lib;

namespace Keysight.ObtPhysics.NG.Core.IO
{
    /// <summary>
    /// Support for DMA, uses 64 bit data chunks which are good for very large data rates. Only defined MoveIN
    /// since for this demo Moveout is not widely used.
    /// </summary>
    public class DmaChannel : IDisposable
    {

        //Private data
        private int mResourceManager;
        private readonly short mSpace;
        private int mSession;

        /// <summary>
        /// Supplied by the caller, so channels given the same object serialize their VISA calls
        /// against each other.
        /// </summary>
        public object Lock;
        #region "DLLImport"
        /// <summary>
        /// Takes a raw pointer so ReadChunky can read into the middle of a pinned array.
        /// </summary>
        unsafe public static int MoveIn64(int vi, short accSpace, int offset, int length, long* buf64)
        {
            return AgVisa32.viMoveIn64(vi, accSpace, offset, length, buf64);
        }
        #endregion "DLLImport"

        private bool m_disposed;         

        /// <summary>
        /// Construct the DMA interface with teh specified address space.
        /// </summary>
        public DmaChannel(string visaResource, AddressSpace addressSpace, bool isInput, object sessionlock)
        {
            // On any failure, Close releases the handles already opened and the exception is
            // rethrown. Handles still zero are skipped.
            int result;
            try
            {
                Lock = sessionlock;
                result = AgVisa32.viOpenDefaultRM(out mResourceManager);
                if (result < 0) throw new VisaException(result);

                result = AgVisa32.viOpen(mResourceManager, visaResource, 0, 0, out mSession);
                if (result < 0) throw new VisaException(result);

                // VISA timeouts are in milliseconds, so each call waits up to 5 s.
                result = AgVisa32.viSetAttribute(mSession, VisaAttributes.VI_ATTR_TMO_VALUE, 5000);
                if (result < 0) throw new VisaException(result);

                result = AgVisa32.viSetAttribute(mSession, 0x0FFF0054, 0);
                if (result < 0) throw new VisaException(result);

                result = AgVisa32.viSetAttribute(mSession, 0x0FFF0055, 0);
                if (result < 0) throw new VisaException(result);

                result = AgVisa32.viSetAttribute(mSession, 0x3FFF001E, (short)1);
                if (result < 0) throw new VisaException(result);

                // Exactly one of the two direction attributes is set to 1.
                int isIn = (isInput) ? 1 : 0;
                int isOut = (isInput) ? 0 : 1;

                result = AgVisa32.viSetAttribute(mSession, 0x3FFF0041, isIn);
                if (result < 0) throw new VisaException(result);
                result = AgVisa32.viSetAttribute(mSession, 0x3FFF0040, isOut);
                if (result < 0) throw new VisaException(result);

                // mSpace is readonly and assigned only when every attribute call succeeded.
                mSpace = (short)addressSpace;
            }
            catch (Exception)
            {
                Close();
                throw;
            }
        }

        /// <summary>
        /// Construct an dummy DmaChannel for automation support
        /// </summary>
        protected DmaChannel()
        {
            // No VISA session is opened; the handles stay 0, so subclasses must override the I/O
            // methods.
            Lock = new object();
        }

        /// <summary>
        /// Read in a block of data from the specified offset
        /// </summary>
        /// <param name="length">Size of the block to read</param>
        /// <param name="data">Long Data</param>
        /// <param name="barOffset">Amount to shift into BAR</param>
        public virtual void Read(int length, long[] data, int barOffset=0)
        {            
            lock (Lock)
            {
                // length counts 64-bit elements, not bytes.
                int result = AgVisa32.viMoveIn64(mSession, mSpace, barOffset, length, data);
                if (result < 0)
                    throw new VisaException(String.Format("Visa DMA Read Error: '{0}'.", result));
            }
        }

        /// <summary>
        /// Handle large memory overscan by chunking into 8MB segments...trying to protect the VISA api
        /// </summary>
        /// <param name="length"></param>
        /// <param name="data"></param>
        /// <param name="barOffset"></param>
        unsafe public virtual void ReadChunky(int length, long[] data, int barOffset=0)
        {
            // Example: a length of 2,500,000 qwords reads 2 chunks of 1,048,576 and then 402,848.
            // Every chunk uses the same barOffset; only the destination pointer advances.
            int max = 1048576;  //base unit is qwords, which are 8 bytes each, so 8 MB limit
            int newlength = length / max; //number of blocks 8MB
            int remainder = length % max;  //remainder

          
            lock (Lock)  
            {
                // Pinning keeps the array from moving while native calls write through the
                // pointer.
                fixed (long* fdatap = data)
                {   
                    //read block up to segment data[0] and 8MB
                    uint writeindex = 0;
                    for (int i = 0; i < newlength; i++)
                    {
                        long* thisptr = fdatap + writeindex;
                        // Reads into the pinned array through the pointer, so data must hold at
                        // least length elements.
                        int result = MoveIn64(mSession, mSpace, barOffset, max, thisptr);
                        if (result < 0)
                            throw new VisaException(String.Format("Visa DMA Read Error: '{0}'.", result));
                        writeindex = writeindex + (uint)max;                        
                    }

                    if (remainder > 0)
                    {       
                        long* thisptr = fdatap + writeindex;                     
                        int result = MoveIn64(mSession, mSpace, barOffset, remainder, thisptr);
                        if (result < 0)
                            throw new VisaException(String.Format("Visa DMA Read Error: '{0}'.", result));             
                    }
                }
            }  
        }


        /// <summary>
        /// Write a block of data at the specified offset
        /// </summary>
        /// <param name="length"></param>
        /// <param name="data"></param>
        /// <param name="barOffset"></param>
        public virtual void Write(int length, long[] data, int barOffset=0)
        {
            lock (Lock)
            {
                int result = AgVisa32.viMoveOut64(mSession, mSpace, barOffset, length, data);
                if(result<0)
                    throw new VisaException(String.Format("Visa DMA Write Error: '{0}'.", result));
            }
        }

        /// <summary>
        /// This method causes the hardware to use 32 bit bus widths causing a completely different data pattern to be written.
        /// Don't me use confused, we still using the 64 bit bus to drive the hardware but this data pattern
        /// is the same as multiple single IOs...note metadata.
        /// </summary>
        /// <param name="length"></param>
        /// <param name="data"></param>
        /// <param name="barOffset"></param>
        public virtual void Write(int length, int[] data, int barOffset=0)
        {
            // Uses the same lock as the 64-bit methods, so 32-bit and 64-bit transfers never
            // interleave.
            lock (Lock) //should not be a nested lock anymore
            {
                int result = AgVisa32.viMoveOut32(mSession, mSpace, barOffset, length, data);
                if(result<0)
                    throw new VisaException(String.Format("Visa DMA Write Error: '{0}'.", result));
            }
        }

        /// <summary>
        /// Close underlying visa resources.
        /// </summary>
        public virtual void Close()
        {             
            // Zeroing each handle makes repeated Close calls, and Close after a failed
            // constructor, do nothing more.
            if(mSession != 0)
            {
                AgVisa32.viClose(mSession);
                mSession = 0;
            }

            if(mResourceManager != 0)
            {
                AgVisa32.viClose(mResourceManager);
                mResourceManager = 0;
            }
        }

        #region IDisposable
        /// <summary>
        /// Dispose pattern
        /// </summary>
        public void Dispose()
        {
            // There is no finalizer, so native handles are released only through Dispose or Close.
            Dispose(true);

            // Suppress finalize
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose pattern
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // Dispose runs Close at most once; a later Close call still works because the handles
            // are then zero.
            if (!m_disposed)
            {
                if (disposing)
                {
                    // free managed resources
                    Close();
                }
                // free native resources
                m_disposed = true;
            }
        }

        #endregion
    }
}
