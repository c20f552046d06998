/*
 * Reads and checks the fixed binary header that precedes a cal file's data, and compares a disk
 * copy of it against a flash copy. The ADDRESS_ constants give each field's byte offset in the
 * same order ProcessHeader reads the fields, so the reads and the constants must change together.
 * ProcessHeader fills the properties from a BinaryReader, rejects sizes or element widths the
 * caller cannot accept, and maps read failures to LoadSuccess codes instead of throwing.
 * CompareDiskAndFlashHeader uses the same offsets to decide whether flash holds the header of the
 * file on disk.
 */
using System;
using System.IO;
using Keysight.ObtPhysics.NG.Core.IO;
using Agilent.Physics.Logging;


namespace Keysight.ObtPhysics.NG.Core.CalFiles
{
    /// <summary>
    /// HeaderData class holds the calibration file header info. The fields are:
    ///   int rowsize;
    ///   int colsize;
    ///   int elementByteSize;
    ///   long datetime;
    ///   double temperature;
    ///   int version;
    ///   Int16 subTableSize;  -- each column can have multiple subtables under it
    ///   Int16 reserved;
    ///   byte[] checkSum;
    /// </summary>
    internal class HeaderData
    {
        /// <summary>
        /// Bytes reserved for checksum data; a stored checksum size must lie between 1 and 24.
        /// </summary>
        public const int CHECKSUM_SIZE_RESERVE = 24;

        public const int ADDRESS_ROWSIZE = 0;
        public const int ADDRESS_COLSIZE = ADDRESS_ROWSIZE + sizeof(int);
        public const int ADDRESS_ELESIZE = ADDRESS_COLSIZE + sizeof(int);
        public const int ADDRESS_DATETIME = ADDRESS_ELESIZE + sizeof(int);
        public const int ADDRESS_TEMPERATURE = ADDRESS_DATETIME + sizeof(long);
        public const int ADDRESS_VERSION = ADDRESS_TEMPERATURE + sizeof(double);
        public const int ADDRESS_SUBTABLE = ADDRESS_VERSION + sizeof(int);
        public const int ADDRESS_RESERVED = ADDRESS_SUBTABLE + sizeof(Int16);
        public const int ADDRESS_CHECKSUM_SIZE = ADDRESS_RESERVED + sizeof(Int16);
        /// <summary>
        /// Resulting offsets: rows 0, columns 4, element size 8, date 12, temperature 20, version
        /// 28, sub-table 32, reserved 34, checksum size 36, checksum data 40.
        /// </summary>
        public const int ADDRESS_CHECKSUM_DATA = ADDRESS_CHECKSUM_SIZE + sizeof(int);

        /// <summary>
        /// Rounds up to the next multiple of 8: 40 + 24 = 64 and (64 + 7) / 8 * 8 = 64, so data and
        /// HEADER_SIZE both start at byte 64.
        /// </summary>
        public const int ADDRESS_DATASET_DATA = (ADDRESS_CHECKSUM_DATA + CHECKSUM_SIZE_RESERVE + 7) / 8 * 8;

        public const int HEADER_SIZE = ADDRESS_DATASET_DATA;

        public int ColSize { get; private set; }
        public int RowSize { get; private set; }
        public int ElementByteSize { get; private set; }
        public int CheckSumSize { get; private set; }
        /// <summary>
        /// Starts at 1 so Size equals ColSize × RowSize before any header has been processed.
        /// </summary>
        public int SubTableSize { get; private set; } = 1;

        /// <summary>
        /// Counts elements over all sub-tables: 2 sub-tables of 10 columns by 100 rows give 2000
        /// elements, or 16000 bytes with 8-byte elements.
        /// </summary>
        public int Size { get => SubTableSize * ColSize * RowSize; }
        public int DataSizeInBytes { get => Size * ElementByteSize; }

        public byte[] CheckSum { get; private set; }
        public DateTime CreationDateTime { get; private set; }
        public double Temperature { get; private set; }
        public int Version { get; private set; }

        public CalFile.LoadSuccess ProcessHeader(BinaryReader binReader, int bytesPerDataElement, int maxByteSize)
        {
            try
            {
                // Rewinds so the header is read from the start of the stream whatever was read
                // before.
                binReader.BaseStream.Position = 0;

                // first fields: these are backward compatible
                RowSize = binReader.ReadInt32();
                ColSize = binReader.ReadInt32();
                ElementByteSize = binReader.ReadInt32();

                long datetimeVal = binReader.ReadInt64();
                // The stored long is in DateTime.ToBinary form, which also carries the
                // DateTimeKind.
                CreationDateTime = DateTime.FromBinary(datetimeVal);

                // 2012/12/17: Got to read this in now to be backward compatible with older flash cal store
                Temperature = binReader.ReadDouble();

                // 2013/02/21: added version and check sum for cal file guardband determinism
                Version = binReader.ReadInt32();

                // 2020/07/22: added subTableSize = # of subtables per column
                SubTableSize = binReader.ReadInt16();

                // A stored zero counts as one sub-table so that Size and the size check below do
                // not collapse to zero.
                if (SubTableSize == 0)
                    SubTableSize = 1;

                binReader.ReadInt16(); // reserved field

                // Properties assigned so far stay set even when a later check fails, so they are
                // meaningful only after Success.
                CheckSumSize = binReader.ReadInt32();

                // Rejects empty or negative dimensions, data larger than the caller allows (counted
                // without overflow), and element widths the caller cannot decode.
                if (RowSize <= 0 || ColSize <= 0 || SubTableSize <= 0 || (double)RowSize * ColSize * SubTableSize * ElementByteSize > maxByteSize || ElementByteSize != bytesPerDataElement)
                    return CalFile.LoadSuccess.InvalidHeaderError;

                if (CheckSumSize <= 0 || CheckSumSize > CHECKSUM_SIZE_RESERVE)
                    return CalFile.LoadSuccess.InvalidHeaderError;

                // ReadBytes returns fewer bytes without throwing if the stream ends early, so
                // CheckSum can be shorter than CheckSumSize.
                CheckSum = binReader.ReadBytes(CheckSumSize);
            }
            catch (ProtocolException x)
            {
                // A ProtocolException is reported as HeaderReadProtocolError; any other failure,
                // such as EndOfStreamException from a header shorter than 40 bytes, becomes
                // HeaderReadError.
                PhysicsTrace.TraceException("ProcessHeader", x);
                return CalFile.LoadSuccess.HeaderReadProtocolError;
            }
            catch (Exception x)
            {
                PhysicsTrace.TraceException("ProcessHeader", x);
                return CalFile.LoadSuccess.HeaderReadError;
            }

            return CalFile.LoadSuccess.Success;
        }


        /// <summary>
        /// Seeks to offset, reads the size and throws unless it is between 1 and 24, the same
        /// bounds ProcessHeader applies.
        /// </summary>
        public static int GetCheckSumSize(BinaryReader binReader, int offset)
        {
            binReader.BaseStream.Position = offset;
            int size = binReader.ReadInt32();

            if (size <= 0 || size > CHECKSUM_SIZE_RESERVE)
                throw new Exception("Invalid Checksum size in header");

            return size;
        }

        public static bool CompareDiskAndFlashHeader(string fullFileNameToLoad, ISmartFlash flash, uint flashOffset, out byte[] headerBuffer)
        {
            if (!File.Exists(fullFileNameToLoad))
            {
                headerBuffer = null;
                return false;
            }
            try
            {
                byte[] buffer;
                using (BinaryReader binReader = new BinaryReader(File.Open(fullFileNameToLoad, FileMode.Open, FileAccess.Read, FileShare.Read)))
                {
                    // Takes up to 64 bytes of the disk file; a shorter file yields a shorter
                    // buffer.
                    buffer = binReader.ReadBytes(HEADER_SIZE);
                }

                headerBuffer = new byte[HEADER_SIZE];
                // headerBuffer holds the flash header and goes back to the caller whether or not
                // the headers match; it is null only when the file is missing or an exception
                // occurs.
                flash.Read(flashOffset, headerBuffer, 0, HEADER_SIZE, 1);

                int checkSumSize;
                using (BinaryReader flashBinReader = new BinaryReader(new MemoryStream(headerBuffer)))
                {
                    // The checksum size comes from the flash copy; an out-of-range size throws
                    // into the catch below and gives false.
                    checkSumSize = GetCheckSumSize(flashBinReader, ADDRESS_CHECKSUM_SIZE);
                }

                // Compares every header field plus the used checksum bytes and skips the unused
                // tail of the reserve: a checksum size of 16 compares bytes 0 to 55. A disk buffer
                // shorter than that throws on indexing and the result is false.
                int nDataSetOffsetUpperBound = ADDRESS_CHECKSUM_DATA + checkSumSize;
                for (int i = 0; i < nDataSetOffsetUpperBound; i++)
                {
                    if (headerBuffer[i] != buffer[i])
                        return false;
                }
                return true;
            }
            catch
            {
                headerBuffer = null;

                return false;
            }
        }


    }
}
