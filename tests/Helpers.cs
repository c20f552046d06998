/*
 * Provides test doubles for the IO and flash library: an IO manager that opens its protected
 * builders and versioning to tests, a byte-array flash, and a smart flash that routes each call to
 * the library's flash utilities.
 */
using System;
using System.Collections.Generic;
using Keysight.ObtPhysics.NG.Core.IO;
using Keysight.ObtPhysics.NG.Core.IO.LatchAddress;
using Keysight.ObtPhysics.NG.Core.Util;

namespace InstrumentSupport.Tests
{
    /// <summary>
    /// The IO manager a caller derives from the library's base.
    /// </summary>
    class TestIOManager : IOManager
    {
        /// <summary>
        /// Each call gives a fresh, zero-filled 64 KiB flash in 4 KiB blocks, so nothing written
        /// carries over between calls.
        /// </summary>
        public override IBlockFlash CreateFlash(int hwid, int hwrev, int logicalID = 0, int flashIndex = 0)
        {
            return new MemoryFlash(0x1000, 0x10000);
        }

        public void Build(string resourceName, List<string> errors)
        {
            BuildLatchesFromFile(resourceName, null, new object(), typeof(TestIOManager).Assembly, errors);
        }

        public void BuildMulti(string resourceName, List<MultiDeviceParserInfo> instances, List<string> errors)
        {
            BuildMultiLatchesFromFile(resourceName, instances, typeof(TestIOManager).Assembly, errors);
        }

        public static void Versioning(ISession session, int expectedHwid, int maxRev, out int hwID, out int hwRev)
        {
            GetStandardVersioning(session, 0x10, expectedHwid, maxRev, out hwID, out hwRev);
        }
    }

    /// <summary>
    /// Flash memory a caller hands in: erase sets 0xFF, write and read copy bytes.
    /// </summary>
    class MemoryFlash : IBlockFlash
    {
        /// <summary>
        /// Public so tests can seed and inspect contents directly; a new flash holds zeros, not the
        /// erased 0xFF.
        /// </summary>
        public readonly byte[] Bytes;

        public MemoryFlash(uint eraseBlockSize, int size)
        {
            EraseBlockSize = eraseBlockSize;
            Bytes = new byte[size];
        }

        public uint EraseBlockSize { get; }
        public uint WriteByteAlignment => 1;
        public uint ReadChunkSize => 256;
        public uint WriteChunkSize => 256;
        public uint WordAlignment => 1;

        public void Init() { }

        public void BlockErase(uint address, uint size)
        {
            // Array.Fill and Array.Copy throw on a range past the array, so an out-of-range
            // address fails with an exception.
            Array.Fill(Bytes, (byte)0xFF, (int)address, (int)size);
        }

        public void BlockWrite(uint address, byte[] data, uint startIndex, uint numberOfBytesToWrite)
        {
            Array.Copy(data, startIndex, Bytes, address, numberOfBytesToWrite);
        }

        public void BlockRead(uint address, byte[] data, uint startIndex, uint numberOfBytesToRead)
        {
            Array.Copy(Bytes, address, data, startIndex, numberOfBytesToRead);
        }
    }

    /// <summary>
    /// A caller's smart flash: the library's flash utilities over a block flash.
    /// </summary>
    class SmartFlash : ISmartFlash
    {
        readonly IBlockFlash m_flash;

        public SmartFlash(IBlockFlash flash)
        {
            m_flash = flash;
        }

        public void WriteEraseVerify(uint address, byte[] data, uint startIndex, uint numberOfBytesToWrite, uint retryAttempts)
        {
            FlashLib.WriteEraseVerify(m_flash, address, data, startIndex, numberOfBytesToWrite, retryAttempts);
        }

        /// <summary>
        /// retryAttempts goes straight to FlashLib; in the flash tests a value of n allowed n + 1
        /// reads before throwing.
        /// </summary>
        public void Read(uint address, byte[] data, uint startIndex, uint numberOfBytesToRead, uint retryAttempts = 1)
        {
            FlashLib.Read(m_flash, address, data, startIndex, numberOfBytesToRead, retryAttempts);
        }
    }
}
