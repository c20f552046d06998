/*
 * Reads and writes a 64-byte board header kept in block flash at a fixed address, caching the
 * decoded fields and holding separate editable Pending values for the next write. The constructor
 * reads the header once and, if its checksum passes, seeds the pending values from it. The
 * read-only getters go through RefreshBoardHeaderIfNeeded, so they re-read flash until a valid
 * header has been decoded. BoardWrite copies the pending values into the cache, adds a checksum,
 * erases and writes the block, and marks the cache invalid so the next getter reads flash back.
 * Multi-byte integers are big-endian in flash and are swapped on each read and write.
 */
using System;
using System.Runtime.InteropServices;
using System.Net;
using System.Diagnostics;

using Agilent.Physics.Logging;
using Agilent.Physics.Timing;
using Keysight.ObtPhysics.NG.Core.Util;

namespace Keysight.ObtPhysics.NG.Core.IO
{
    public class WbuBoardInfo
    {
        #region Fields 


        // multi byte fields should be stored in network byte order

        private const int WBU_HEADER_SIZE = 64;       // in bytes

        /// <summary>
        /// Flash address of the header, fixed at construction; every read and write uses it and
        /// each trace message prints it in hex.
        /// </summary>
        private readonly uint m_infoAddr;
        /// <summary>
        /// Flash device handed to every FlashLib read and write; it is set once in the constructor
        /// and never replaced.
        /// </summary>
        private readonly IBlockFlash m_blockFlash;

        /// <summary>
        /// Byte widths of the fixed-size string fields; the struct's MarshalAs attributes and the
        /// matching Size properties both read them, so changing one changes the on-flash layout.
        /// </summary>
        private const int PART_NUMBER_SIZE = 12;
        private const int SERIAL_NUMBER_SIZE = 12;
        private const int MATERIAL_REVISION_SIZE = 5;
        private const int NAME_SIZE = 26;

        /// <summary>
        /// Last decoded header, integers in host byte order. A read that fails the check leaves it
        /// unchanged, so it may still hold older data while mHeaderValid is false.
        /// </summary>
        private WbuBoardHeader mBoardHeader;
        /// <summary>
        /// True only after a read whose words summed to zero; cleared before each read and by every
        /// write, so the getters keep re-reading flash until it is set again.
        /// </summary>
        private bool mHeaderValid = false;
        #endregion Fields 

        #region Constructors (1) 

        public WbuBoardInfo( IBlockFlash blockFlash, uint infoAddr )
        {
            this.m_blockFlash = blockFlash;
            this.m_infoAddr = infoAddr;
            PendingHardwareRevision = 0;
            PendingPartNumber = "";
            PendingSerialNumber = "";
            PendingMaterialRevision = "";
            PendingOfRevision = '0';
            PendingName = "";
            PendingOptionFlags = 0;

            // The struct's strings start null; setting them to empty makes the getters return
            // empty strings when flash never yields a valid header.
            mBoardHeader.partNumber = "";
            mBoardHeader.serialNumber = "";
            mBoardHeader.materialRevision = "";
            mBoardHeader.ofRevision = '0';
            mBoardHeader.name = "";

            // Pending values are copied from flash only when this read passes the checksum;
            // otherwise they keep the defaults set above.
            ReadBoardHeader();

            if (mHeaderValid)
            {
                PendingHardwareRevision = mBoardHeader.hardwareRevision;
                PendingPartNumber = mBoardHeader.partNumber;
                PendingSerialNumber = mBoardHeader.serialNumber;
                PendingMaterialRevision = mBoardHeader.materialRevision;
                PendingOfRevision = mBoardHeader.ofRevision;
                PendingName = mBoardHeader.name;
                PendingOptionFlags = mBoardHeader.optionFlags;
            }
        }

        #endregion Constructors 

        #region Properties 

        /// <summary>
        /// Gets whether Header is valid or not
        /// </summary>
        public Boolean HeaderValid
        {
            // Reports the result of the last read without touching flash again.
            get { return mHeaderValid;  }
        }

        /// <summary>
        /// Refreshes the Board Header Info if it is not valid already.
        /// </summary>
        public void RefreshBoardHeaderIfNeeded()
        {
            // While the header is invalid, each getter call repeats a full flash read and
            // checksum, so an unreadable header is read again on every access.
            if (mHeaderValid)
                return;

            ReadBoardHeader();
        }

        /// <summary>
        /// Hides these getters from debugger variable windows, so inspecting the object does not
        /// trigger a flash read.
        /// </summary>
        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        /// <summary>
        /// Gets the hardware revision.
        /// </summary>
        public ushort HardwareRevision {
            get { RefreshBoardHeaderIfNeeded(); return mBoardHeader.hardwareRevision; }
        }

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        /// <summary>
        /// Gets the part number.
        /// </summary>
        public string PartNumber {
            get { RefreshBoardHeaderIfNeeded(); return mBoardHeader.partNumber; }
        }

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        public string MaterialRevision
        {
            get 
            {
                RefreshBoardHeaderIfNeeded(); 
                return mBoardHeader.materialRevision; 
            }
        }

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        /// <summary>
        /// Gets the revision index.
        /// </summary>
        public char OfRevision {
            get { 
                RefreshBoardHeaderIfNeeded();
                char result = mBoardHeader.ofRevision;
                // A zero byte from flash is reported as the character '0', the same default the
                // constructor uses.
                if (result == (char)0){
                    result = '0';
                }
                return result; 
            }
        }

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        /// <summary>
        /// Gets the board name.
        /// </summary>
        public string Name {
            get { RefreshBoardHeaderIfNeeded(); return mBoardHeader.name; }
        }


        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        /// <summary>
        /// Gets the option bitmap flags.
        /// </summary>
        public ushort OptionFlags {
            get { 
                RefreshBoardHeaderIfNeeded();
                return mBoardHeader.optionFlags; 
            }
        }

        /// <summary>
        /// Gets or sets the hardware revision for Write operation.
        /// </summary>
        public ushort PendingHardwareRevision { get; set; }
        public int PendingHwId
        {
            get {
                // Upper 11 bits of the revision word: 0x0123 (291) gives 291 >> 5 = 9.
                return (ushort)(PendingHardwareRevision >> 5 );
            }
        }
        public int PendingHwRev
        {
            get
            {
                // Low 5 bits: the same 0x0123 gives 291 & 0x1F = 3, and 9 * 32 + 3 rebuilds 291.
                return (ushort)(PendingHardwareRevision & 0x1f);
            }
        }
        
        /// <summary>
        /// Gets or sets the part number for Write operation.
        /// </summary>
        public string PendingPartNumber { get; set; }
        public int PartNumberSize
        {
            get
            {
                return PART_NUMBER_SIZE;
            }
        }

        /// <summary>
        /// Gets or sets the material revision for Write operation.
        /// </summary>
        public string PendingMaterialRevision { get; set; }
        public int MaterialRevisionSize
        {
            get
            {
                return MATERIAL_REVISION_SIZE;
            }
        }

        /// <summary>
        /// Gets or sets the revision index number for Write operation.
        /// </summary>
        public char PendingOfRevision { get; set; }

 
        public int NameSize
        {
            get
            {
                return NAME_SIZE;
            }
        }

        /// <summary>
        /// Gets or sets the board name for Write operation.
        /// </summary>
        public string PendingName { get; set; }

        /// <summary>
        /// Gets or sets the option bitmap flags for Write operation.
        /// </summary>
        public ushort PendingOptionFlags { get; set; }

        #endregion Properties 

        #region Public Methods 

        /// <summary>
        /// Reads the header ntimes, clearing the valid flag first so each pass really goes to
        /// flash. Returns false at the first pass that fails the checksum or throws, and true
        /// otherwise, including when ntimes is zero or negative. The cached header and validity
        /// stay as the last pass left them.
        /// </summary>
        public bool TestReading(int ntimes)
        {
            PhysicsTrace.Trace(TraceEventType.Critical, String.Format("HeaderTest starting. loops: {0}", ntimes));

            CodeTimer timer = new CodeTimer();
            timer.Start();
            
            for (int i = 0; i < ntimes; i++)
            {
                try
                {
                    mHeaderValid = false;
                    ReadBoardHeader();
                    if (!HeaderValid)
                    {
                        PhysicsTrace.Trace(TraceEventType.Critical, String.Format("HeaderTest Fail loop: {0}", i));
                        return false;
                    }

                }
                catch (Exception e)
                {
                    PhysicsTrace.Trace(TraceEventType.Critical, String.Format("HeaderTest Fail loop: {0}, {1}", i, e.Message));
                    return false;
                }
            } 
            // Stop() gives milliseconds, traced as whole seconds.
            var elapsedsecs = (int) (timer.Stop() / 1000D);
            PhysicsTrace.Trace(TraceEventType.Critical, String.Format("HeaderTest Ok. {0} seconds", elapsedsecs));
            return true;
        }

        /// <summary>
        /// Copy the WBU information to a copy instance.
        /// </summary>
        /// <param name="dest">Reference to the destinastion WbuBoardInfo.</param>
        public void Copy( WbuBoardInfo dest )
        {
            // Copies only the pending values; the destination's cached header, address and
            // validity are untouched, so its getters still report its own flash until it calls
            // BoardWrite.
            dest.PendingHardwareRevision = PendingHardwareRevision;
            dest.PendingPartNumber = PendingPartNumber;
            dest.PendingSerialNumber = PendingSerialNumber;
            dest.PendingMaterialRevision = PendingMaterialRevision;
            dest.PendingOfRevision = PendingOfRevision;
            dest.PendingName =  PendingName;
            dest.PendingOptionFlags = PendingOptionFlags;
        }

        [global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
        /// <summary>
        /// Gets the serial number.
        /// </summary>
        public string SerialNumber {
            get { RefreshBoardHeaderIfNeeded(); return mBoardHeader.serialNumber; }
        }

        /// <summary>
        /// Gets or sets the serial number for Write operation.
        /// </summary>
        public string PendingSerialNumber { get; set; }
        public int SerialNumberSize
        {
            get
            {
                return SERIAL_NUMBER_SIZE;
            }
        }

        
        #endregion Public Methods 

        #region Private Methods 

        /// <summary>
        /// Read WBU information
        /// </summary>
        private void ReadBoardHeader()
        {
            PhysicsTrace.Trace( System.Diagnostics.TraceEventType.Verbose, string.Format("Reading board header from address {0:x8}", m_infoAddr) );


            byte[] headerBuffer = new byte[WBU_HEADER_SIZE];
            // If the read below fails, the buffer stays zero apart from this byte, so the word sum
            // is 0x0100 and the header is rejected; an all-zero buffer would otherwise sum to 0
            // and pass.
            headerBuffer[0] = 1;

            try
            {
                // Read failures are only traced here; the check below then judges whatever the
                // buffer holds.
                FlashLib.Read(m_blockFlash, m_infoAddr, headerBuffer, 0, WBU_HEADER_SIZE, 1);
            }
            catch (Exception ex)
            {
                PhysicsTrace.Trace(TraceEventType.Critical, string.Format("Unable to read board header at address 0x{0:x8}.  Error: {1}", m_infoAddr, ex.Message));
            }
            
            // check integrity

            UInt16 sum = 0;
            bool allFF = true;
            // Sums all 32 big-endian 16-bit words, checksum included, in 16-bit arithmetic, so a
            // header written by WriteBoardHeader totals 0. allFF looks only at the high byte of
            // each word.
            for (int i = 0; i < WBU_HEADER_SIZE; i += 2)
            {
                sum = (UInt16)(sum + (UInt16)((headerBuffer[i] << 8) | (headerBuffer[i + 1]))); // should be network order
                if (headerBuffer[i] != 0xff)
                    allFF = false;
            }

            // Cleared before decoding so a failed check marks the header invalid even if an
            // earlier read had passed.
            mHeaderValid = false;

            // An erased or corrupt header leaves the pending fields as they are: the constructor
            // starts them empty, and values a caller set stay for the next BoardWrite.
            if ((sum != 0) | (allFF == true))
            {
                PhysicsTrace.Trace(TraceEventType.Warning, string.Format("Invalid board header at address 0x{0:x8}", m_infoAddr) );
                return;
            }

            // SizeOf gives 64 from the struct's declared Size; the raw bytes are copied into
            // unmanaged memory and marshaled field by field, the strings as fixed-width ANSI text.
            IntPtr headerPtr = Marshal.AllocHGlobal(Marshal.SizeOf(mBoardHeader));
            Marshal.Copy(headerBuffer, 0, headerPtr, WBU_HEADER_SIZE);
            mBoardHeader = (WbuBoardHeader)Marshal.PtrToStructure(headerPtr, typeof(WbuBoardHeader));
            Marshal.FreeHGlobal(headerPtr);

            // Marshaling copies bytes unchanged, so big-endian words need swapping: flash bytes 01
            // 23 arrive as 0x2301 on a little-endian host and become 0x0123. The casts pick
            // IPAddress's 16-bit overload; extra is not converted.
            mBoardHeader.hardwareRevision = (UInt16)System.Net.IPAddress.NetworkToHostOrder((Int16)mBoardHeader.hardwareRevision);
            mBoardHeader.optionFlags = (UInt16)IPAddress.NetworkToHostOrder((short)mBoardHeader.optionFlags);
            mBoardHeader.checksum = (UInt16)IPAddress.NetworkToHostOrder((short)mBoardHeader.checksum);

            mHeaderValid = true;
        }

        /// <summary>
        /// Write WBU information
        /// </summary>
        private void WriteBoardHeader(bool verify)
        {
            // Works on a copy so mBoardHeader keeps host byte order after the swaps below.
            WbuBoardHeader header = mBoardHeader;

            header.hardwareRevision = (UInt16)IPAddress.HostToNetworkOrder((short)mBoardHeader.hardwareRevision);
            header.optionFlags = (UInt16)IPAddress.HostToNetworkOrder((short)mBoardHeader.optionFlags);


            IntPtr headerPtr = Marshal.AllocHGlobal(Marshal.SizeOf(mBoardHeader));
            byte[] headerBuffer = new byte[WBU_HEADER_SIZE];
            Marshal.StructureToPtr(header, headerPtr, false);
            Marshal.Copy(headerPtr, headerBuffer, 0, WBU_HEADER_SIZE);
            Marshal.FreeHGlobal(headerPtr);

            // update the checksum
            UInt16 sum = 0;
            // Sums the first 31 words and stops before the checksum at bytes 62 and 63, so the
            // stale checksum carried in the struct does not count.
            for (int i = 0; i < (WBU_HEADER_SIZE - 2); i += 2)
            {
                sum = (UInt16)(sum + (UInt16)((headerBuffer[i] << 8) | (headerBuffer[i+1]) )); // should be network order
            }
            // Two's complement makes the full 32-word sum wrap to zero: words summing to 0x1234
            // get checksum 0xEDCC, and 0x1234 + 0xEDCC = 0x10000, which is 0 in 16 bits.
            sum = (UInt16)(~(sum) + 1);  // the complement of the sum
            // Stored high byte first, the same big-endian order ReadBoardHeader sums in.
            headerBuffer[62] = (byte)((sum & 0xff00) >> 8);
            headerBuffer[63] = (byte)( sum & 0xff);

            mBoardHeader.checksum = sum;
            PhysicsTrace.Trace(TraceEventType.Information, string.Format("Writing board header at address 0x{0:x8}", m_infoAddr) );
            // Cleared before writing so the next getter reads back what flash actually holds; it
            // also stays cleared if the write throws.
            mHeaderValid = false;
            // verify picks the verifying write call; otherwise the 64 bytes get a plain
            // erase-and-write.
            if (verify)
                FlashLib.BlockWriteEraseDoubleVerify(m_blockFlash, m_infoAddr, headerBuffer, 0, WBU_HEADER_SIZE, 3, true);
            else
                FlashLib.BlockWriteErase(m_blockFlash, m_infoAddr, headerBuffer, 0, WBU_HEADER_SIZE);
        }

        /// <summary>
        /// Copies every pending value into the cached header, zeroes extra and writes it. The cache
        /// is invalid afterwards, so later getters return what is read back from flash rather than
        /// the pending values.
        /// </summary>
        public void BoardWrite(bool verify)
        {
            mHeaderValid = false;
            mBoardHeader.hardwareRevision = PendingHardwareRevision;
            mBoardHeader.partNumber = PendingPartNumber;
            mBoardHeader.serialNumber = PendingSerialNumber;
            mBoardHeader.materialRevision = PendingMaterialRevision;
            mBoardHeader.ofRevision = PendingOfRevision;
            mBoardHeader.name = PendingName;
            mBoardHeader.optionFlags = PendingOptionFlags;
            mBoardHeader.extra = 0;
            WriteBoardHeader(verify);
        }

        #endregion Private Methods 

        #region Nested Classes (1) 

        /// <summary>
        /// WBU board header descriptor. Use serialization constraint to determine sizes more easily.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Size=WBU_HEADER_SIZE)]
        private struct WbuBoardHeader
        {
            /// <summary>
            /// The sequential fields fill exactly 64 bytes: revision at 0, part number 2–13, serial
            /// 14–25, material revision 26–30, ofRevision as one ANSI byte at 31, name 32–57,
            /// option flags 58–59, extra 60–61 and checksum 62–63, which WriteBoardHeader's byte
            /// indexes depend on.
            /// </summary>
            public UInt16 hardwareRevision;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = PART_NUMBER_SIZE)]
            public string partNumber;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = SERIAL_NUMBER_SIZE)]
            public string serialNumber;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = MATERIAL_REVISION_SIZE)]
            public string materialRevision;
            public Char ofRevision;
            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = NAME_SIZE)]
            public string name;
            public UInt16 optionFlags;
            public UInt16 extra;
            public UInt16 checksum;
        }

        #endregion Nested Classes 
    }
}
