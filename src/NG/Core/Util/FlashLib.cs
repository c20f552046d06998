using System;
using System.Diagnostics;
using Agilent.Physics.Logging;
using Keysight.ObtPhysics.NG.Core.IO;

namespace Keysight.ObtPhysics.NG.Core.Util
{
    /// <summary>
    /// A flash Exception
    /// </summary>
    [Serializable]
    public class FlashException : Exception
    {
        /// <summary>
        /// Inherited constructor
        /// </summary>
        /// <param name="msg"></param>
        public FlashException(String msg) : base(msg) { }
        /// <summary>
        /// Inherited constructor
        /// </summary>
        /// <param name="msg"></param>
        /// <param name="inner"></param>
        public FlashException(String msg, Exception inner) : base(msg, inner) { }

    }

    /// <summary>
    /// This class has some generic support for the IBlockFlah interface
    /// </summary>
    public class FlashLib
    {

        /// <summary>
        /// Read from the flash with retries
        /// </summary>
        /// <param name="flash">The block flash interface</param>
        /// <param name="address"></param>
        /// <param name="data"></param>
        /// <param name="startIndex"></param>
        /// <param name="numberOfBytesToRead"></param>
        /// <param name="retries"></param>
        public static void Read(IBlockFlash flash, uint address, byte[] data, uint startIndex, uint numberOfBytesToRead, uint retries = 0)
        {
            // Makes retries + 1 attempts, so retries = 0 gives one try. Only FlashException and
            // ProtocolException are retried, with no pause between attempts; any other exception
            // escapes at once.
            for (uint i = 0; i < retries + 1; ++i )
            {
                try
                {
                    flash.BlockRead(address, data, startIndex, numberOfBytesToRead);
                }
                catch (FlashException ex)
                {
                    PhysicsTrace.TraceException("FlashLib.Read", ex);
                    // On the last attempt the original exception is rethrown with its stack
                    // intact.
                    if (i >= retries) throw;
                    continue;
                }
                catch (ProtocolException ex)
                {
                    PhysicsTrace.TraceException("FlashLib.Read", ex);
                    if (i >= retries) throw;
                    continue;
                }
                // Success leaves the loop; reaching here means no exception was thrown.
                break;
            }
        }

        /// <summary>
        /// Block Write first using erase and no verification
        /// </summary>
        /// <param name="address"></param>
        /// <param name="data"></param>
        /// <param name="startIndex"></param>
        /// <param name="numberOfBytesToWrite"></param>
        public static void BlockWriteErase(IBlockFlash flash, uint address, byte[] data, uint startIndex, uint numberOfBytesToWrite)
        {
            // Erase comes first because erased flash reads 0xFF (see VerifyErased) and a write
            // assumes that state. There is no retry or verify here.
            flash.BlockErase(address, numberOfBytesToWrite);
            flash.BlockWrite(address, data, startIndex, numberOfBytesToWrite);
        }

        /// <summary>
        /// Id's any partial or full erase blocks respectively
        /// </summary>
        /// <param name="flash"></param>
        /// <param name="address"></param>
        /// <param name="numberOfBytesToWrite"></param>
        public static void BlockErase(IBlockFlash flash, uint address, uint numberOfBytesToWrite)
        {
            flash.BlockErase(address, numberOfBytesToWrite);
        }

        /// <summary>
        /// Reads, Erases (up to a 64KByte block), Writes, Verify's if retries>1 and Verifications else skips.
        /// </summary>
        /// <param name="address"></param>
        /// <param name="data"></param>
        /// <param name="startIndex"></param>
        /// <param name="numberOfBytesToWrite"></param>
        public static void WriteEraseVerify(IBlockFlash flash, uint address, byte[] data, uint startIndex, uint numberOfBytesToWrite, uint retries, bool verifyData = true)
        {
            //if start address is not erase boundary aligned then read data into start of visa write buffer.
            //if end address not erase boundary aligned, read extended range data into end of visa write buffer.
            bool didStartRead = false;
            bool didEndRead = false;

            //if starting nor ending, nor middle (start=end, end-start=0) doesn't need extended buffers
            didStartRead = !(address % flash.EraseBlockSize == 0);
            uint startErasingBlock = address / flash.EraseBlockSize;
            // Uses the exclusive end address, so when the write ends exactly on a boundary this is
            // the block after the last one written.
            uint endErasingBlock = ((address + numberOfBytesToWrite) / flash.EraseBlockSize);

            // Example with 0x10000 blocks. Address 0x10000 with 0x10000 bytes is aligned at both
            // ends across different blocks, so both flags are false (simple path). Address 0x10000
            // with 0x100 bytes ends mid-block, so the end read is needed. Address 0x10100 with
            // 0x100 bytes stays in one block, so only the start read is done. Zero bytes at an
            // aligned address sets didEndRead.
            if (didStartRead) didEndRead = ((address + numberOfBytesToWrite) % flash.EraseBlockSize != 0) && (startErasingBlock != endErasingBlock);         
            else didEndRead = ((address + numberOfBytesToWrite) % flash.EraseBlockSize != 0) || (startErasingBlock == endErasingBlock);

            //If possible, perform simple Erase before write case
            // (don't have to read any data at all, don't have to erase and do an ending update bigger than one block)
            if (!didStartRead && !didEndRead)
            {
                PhysicsTrace.Trace(TraceEventType.Information, String.Format("WriteEraseVerify doing simple block Update @ address: 0x{0:X}, # {1}, max retries: {2}",
                    address, numberOfBytesToWrite, retries));

                // Verification buffer sized to the caller's byte count, indexed from 0.
                byte[] simpleReadBackData = new byte[numberOfBytesToWrite];
                for (uint i = 0; i < retries + 1; ++i)
                {
                    try
                    {
                        // Erase, write and verify all repeat on every attempt, so a failed verify
                        // starts again from an erase.
                        flash.BlockErase(address, numberOfBytesToWrite);
                        flash.BlockWrite(address, data, startIndex, numberOfBytesToWrite);
                        if (verifyData)
                        {
                            PhysicsTrace.Trace(TraceEventType.Information, "WriteEraseVerify - Verification started");
                            VerifyRead(flash, address, simpleReadBackData, 0, numberOfBytesToWrite, data, startIndex);
                            PhysicsTrace.Trace(TraceEventType.Information, "WriteEraseVerify - Verification Successful!");
                        }
                    }
                    catch (FlashException ex)
                    {
                        PhysicsTrace.TraceException("WriteEraseVerify.", ex);

                        //if last retry rethrow exception so user knows it failed
                        if (i >= retries)
                        {
                            PhysicsTrace.Trace(TraceEventType.Critical, "WriteEraseVerify - failed and giving up retrying");
                            throw;
                        }

                        //else
                        PhysicsTrace.Trace(TraceEventType.Critical, "WriteEraseVerify - Retrying due to verification errors");
                        continue;
                    }
                    catch (ProtocolException ex)
                    {
                        PhysicsTrace.TraceException("WriteEraseVerify.", ex);

                        //if last retry rethrow exception so user knows it failed
                        if (i >= retries)
                        {
                            PhysicsTrace.Trace(TraceEventType.Critical, "WriteEraseVerify - failed and giving up retrying");
                            throw;
                        }

                        //else
                        PhysicsTrace.Trace(TraceEventType.Critical, "WriteEraseVerify - Retrying due to verification errors");
                        continue;
                    }

                    break;
                }

                // The simple path ends here; the code below runs only when a block edge must be
                // preserved.
                return;
            }

             //ELSE Block write gets more complex, since new data response will be up to 2 rows longer than request            
            uint startErasingAddr, startReadAddr, startReadIndex;
            uint endErasingAddr, endReadAddr, endReadIndex, numBytesToErase;
            startErasingAddr = address;
            startReadAddr = 0;
            numBytesToErase = numberOfBytesToWrite;
            endReadAddr = 0; 
            endReadIndex = 0;
            
            if (didStartRead)
            {
                // Example: address 0x10100 gives an erase start of 0x10000, and the user bytes
                // begin 0x100 into the merged buffer.
                startErasingAddr = startErasingBlock * flash.EraseBlockSize;        //expand back to previous erase block boundary
                startReadAddr = address - startErasingAddr;     //amount to start re-writing data, with respect to startErasingAddr
            }
            if (didEndRead) 
            {
                endReadAddr = endErasingBlock * flash.EraseBlockSize;                   //expand out the ending address to the next block (even if it ends right at endaddr)
                // Position in the merged buffer where the last block's read-back lands, counted
                // from the erase start.
                endReadIndex = (endErasingBlock - startErasingBlock) * flash.EraseBlockSize;        //offset the write index properly (from the actual start index)                
            }

            // A write that ends on a block boundary touches nothing of the block that starts there.
            if (!didEndRead && (address + numberOfBytesToWrite) % flash.EraseBlockSize == 0) endErasingBlock--;
            // Erases every block from startErasingBlock through endErasingBlock inclusive, e.g.
            // blocks 1..1 gives 0x10000 bytes.
            numBytesToErase = (endErasingBlock - startErasingBlock + 1) * flash.EraseBlockSize;  //then expand total size to get full erase of everything


            PhysicsTrace.Trace(TraceEventType.Information, String.Format("WriteEraseVerify doing complex Update @ address: 0x{0:X}, # {1}, max retries: {2}",
                address, numberOfBytesToWrite, retries));            

            //now use expanded erase idx+erase addr to read back data from flash and combine with new data to fill expanded data array.
            byte[] writeData = new byte[numBytesToErase];
            byte[] readBackData = null;
            if (verifyData)
                readBackData = new byte[numBytesToErase];

            //only read the beginning if it will not start on boundary (simple case, won't exam) 
            if (didStartRead) 
                Read(flash, startErasingAddr, writeData, 0, flash.EraseBlockSize, retries);
                

            // With both reads done, the end block is read after the start block, so when they are
            // adjacent the end read wins for its block.
            if (didEndRead)
                Read(flash, endReadAddr, writeData, endReadIndex, flash.EraseBlockSize, retries);

            //copy user data from their data stream, to start of re-written data write 
            uint j = startIndex;
            // User bytes overwrite the read-back data, so preserved edge bytes remain only outside
            // [startReadAddr, startReadAddr + numberOfBytesToWrite).
            for (uint di = startReadAddr; di < numberOfBytesToWrite + startReadAddr; ++di) //came from user data, from its startIndex
                writeData[di] = data[j++];
                        

            //Update write data: Do a read modify write sequence
            for (uint k = 0; k < retries + 1; ++k)
            {
                try
                {
                    // Writes the whole merged buffer, not just the caller's range.
                    BlockWriteErase(flash, startErasingAddr, writeData, 0, numBytesToErase); //use temp array with zero index
                    if (verifyData)
                    {
                        PhysicsTrace.Trace(TraceEventType.Information, "WriteEraseVerify - Verification started.");
                        VerifyRead(flash, startErasingAddr, readBackData, 0, numBytesToErase, writeData, 0);   //use temp array with zero index
                        PhysicsTrace.Trace(TraceEventType.Information, "WriteEraseVerify - Verification Successful.");
                    }
                }
                catch (FlashException ex)
                {
                    PhysicsTrace.TraceException("WriteEraseVerify.", ex);

                    //if last retry rethrow exception so user knows it failed
                    if (k >= retries)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "WriteEraseVerify - failed and giving up retrying");
                        throw;
                    }

                    //else
                    PhysicsTrace.Trace(TraceEventType.Critical, "WriteEraseVerify - Retrying due to verification errors");
                    continue;
                }
                catch (ProtocolException ex)
                {
                    PhysicsTrace.TraceException("WriteEraseVerify.", ex);

                    //if last retry rethrow exception so user knows it failed
                    if (k >= retries)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "WriteEraseVerify - failed and giving up retrying");
                        throw;
                    }

                    //else
                    PhysicsTrace.Trace(TraceEventType.Critical, "WriteEraseVerify - Retrying due to verification errors");
                    continue;
                }

                //if succeeded exit loop
                break;
            }  
        }

        /// <summary>
        /// The first mismatch throws FlashException, which the callers' loops treat as retryable.
        /// The reported index is relative to the start of the compare.
        /// </summary>
        private static void VerifyRead(IBlockFlash flash, uint address, byte[] data, uint startIndex, uint numberOfBytesToRead, byte[] verifyData, uint verifyStartIndex)
        {
            flash.BlockRead(address, data, startIndex, numberOfBytesToRead);
            for (int i = 0; i < numberOfBytesToRead; ++i)
            {
                if (data[i + startIndex] != verifyData[i + verifyStartIndex])
                    throw new FlashException(string.Format("VerifyRead Error at index: {0}.  0x{1:X} != 0x{2:X}.",
                        i, data[i + startIndex], verifyData[i + verifyStartIndex]));
            }
        }

        /// <summary>
        /// Erased flash reads back as 0xFF; any other byte throws FlashException.
        /// </summary>
        private static void VerifyErased(IBlockFlash flash, uint address, byte[] data, uint startIndex, uint numberOfBytesToRead)
        {
            flash.BlockRead(address, data, startIndex, numberOfBytesToRead);
            for (int i = 0; i < numberOfBytesToRead; ++i)
            {
                if (data[i + startIndex] != 0xFF)
                    throw new FlashException(string.Format("VerifyErased Error at index: {0}.  0x{1:X} != 0xFF.",
                        i, data[i + startIndex]));
            }
        }

        /// <summary>
        /// Perform a block write/erase/double verify with retries.
        /// </summary>
        /// <param name="flash">The Flash arebi interface</param>
        /// <param name="address"></param>
        /// <param name="data"></param>
        /// <param name="startIndex"></param>
        /// <param name="numberOfBytesToWrite"></param>
        /// <param name="retries">Number of times to retry the whole process if data errors are found</param>
        /// <param name="verifyErase">If true verify the erase process as well</param>
        public static void BlockWriteEraseDoubleVerify(IBlockFlash flash, uint address, byte[] data, uint startIndex, uint numberOfBytesToWrite, uint retries, bool verifyErase = true)
        {
            //If not block aligned at start address we should throw an error
            bool erasingPartialStart = address % flash.EraseBlockSize != 0;
            // An unaligned start throws a plain Exception, which is never retried, and this
            // happens before any flash access.
            uint startErasingBlock = address / flash.EraseBlockSize;
            uint endErasingBlock = ((address + numberOfBytesToWrite) / flash.EraseBlockSize);

            if (erasingPartialStart)
                throw new Exception("BlockWriteEraseDoubleVerify not block aligned at start");

            PhysicsTrace.Trace(TraceEventType.Information, String.Format("BlockWriteEraseDoubleVerify @ address: 0x{0:X}, # {1}, max retries: {2}",
                address, numberOfBytesToWrite, retries));
            
            // One buffer is reused for both the erase check and the data check.
            byte[] verifyData = new byte[numberOfBytesToWrite];
            for (uint i = 0; i < retries + 1; ++i)
            {
                try
                {
                    PhysicsTrace.Trace(TraceEventType.Information, "BlockWriteEraseDoubleVerify - Erasing");
                    // Erases exactly the caller's range from an aligned start; bytes beyond it in
                    // a partial last block depend on IBlockFlash.BlockErase.
                    flash.BlockErase(address, numberOfBytesToWrite);
                    if (verifyErase)
                    {
                        PhysicsTrace.Trace(TraceEventType.Information, "BlockWriteEraseDoubleVerify - Verifying Erase");
                        VerifyErased(flash, address, verifyData, 0, numberOfBytesToWrite);
                    }

                    PhysicsTrace.Trace(TraceEventType.Information, "BlockWriteEraseDoubleVerify - Writing Data");
                    flash.BlockWrite(address, data, startIndex, numberOfBytesToWrite);

                    PhysicsTrace.Trace(TraceEventType.Information, "BlockWriteEraseDoubleVerify - Verification started");
                    // Data is always verified; verifyErase controls only the erase check.
                    VerifyRead(flash, address, verifyData, 0, numberOfBytesToWrite, data, startIndex);
                    PhysicsTrace.Trace(TraceEventType.Information, "BlockWriteEraseDoubleVerify - Verification Successful!");
                }
                catch (FlashException ex)
                {
                    PhysicsTrace.TraceException("WriteEraseVerify.", ex);

                    //if last retry rethrow exception so user knows it failed
                    if (i >= retries)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "WriteEraseVerify - failed and giving up retrying");
                        throw;
                    }

                    //else
                    PhysicsTrace.Trace(TraceEventType.Critical, "WriteEraseVerify - Retrying due to verification errors");
                    continue;
                }
                catch (ProtocolException ex)
                {
                    PhysicsTrace.TraceException("WriteEraseVerify.", ex);

                    //if last retry rethrow exception so user knows it failed
                    if (i >= retries)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, "WriteEraseVerify - failed and giving up retrying");
                        throw;
                    }

                    //else
                    PhysicsTrace.Trace(TraceEventType.Critical, "WriteEraseVerify - Retrying due to verification errors");
                    continue;
                }

                //if succeed exit loop
                break;
            }  
        }

    }
}
