/*
 * Tests the flash utilities on an in-memory flash of 4 KiB erase blocks filled with a byte
 * pattern, so any byte that an erase and rewrite fails to restore shows up. Partial and
 * block-straddling writes must keep their neighbours, block writes must start on an erase block,
 * reads retry a set number of times, and a board header must read back field by field.
 */
using System;
using System.Linq;
using Keysight.ObtPhysics.NG.Core.IO;
using Keysight.ObtPhysics.NG.Core.Util;
using Xunit;

namespace InstrumentSupport.Tests
{
    public class FlashTests
    {
        /// <summary>
        /// 16 KiB in four 4 KiB blocks; byte i holds the low byte of i * 7.
        /// </summary>
        static MemoryFlash PatternFlash()
        {
            var flash = new MemoryFlash(0x1000, 0x4000);
            for (int i = 0; i < flash.Bytes.Length; i++)
                flash.Bytes[i] = (byte)(i * 7);
            return flash;
        }

        [Fact]
        public void PartialBlockWriteKeepsSurroundingBytesAndNextBlock()
        {
            MemoryFlash flash = PatternFlash();
            byte[] before = (byte[])flash.Bytes.Clone();
            byte[] data = Enumerable.Range(0, 0xF03).Select(i => (byte)(i + 1)).ToArray();

            // 0xF00 bytes from data index 3 go to 0x1100 and end at the boundary 0x2000, so the
            // 0x100 bytes before them in the erased block must be put back.
            FlashLib.WriteEraseVerify(flash, 0x1100, data, 3, 0xF00, 1);

            Assert.Equal(before.Take(0x1100), flash.Bytes.Take(0x1100));
            Assert.Equal(data.Skip(3), flash.Bytes.Skip(0x1100).Take(0xF00));
            Assert.Equal(before.Skip(0x2000), flash.Bytes.Skip(0x2000));
        }

        [Fact]
        public void WriteReachingIntoNextBlockKeepsItsTail()
        {
            MemoryFlash flash = PatternFlash();
            byte[] before = (byte[])flash.Bytes.Clone();
            byte[] data = Enumerable.Repeat((byte)0xA5, 0x200).ToArray();

            // 0x1F00 + 0x200 = 0x2100 crosses into the block at 0x2000, whose bytes from 0x2100 on
            // must survive its erase.
            FlashLib.WriteEraseVerify(flash, 0x1F00, data, 0, 0x200, 0);

            Assert.Equal(before.Take(0x1F00), flash.Bytes.Take(0x1F00));
            Assert.Equal(data, flash.Bytes.Skip(0x1F00).Take(0x200));
            Assert.Equal(before.Skip(0x2100), flash.Bytes.Skip(0x2100));
        }

        [Fact]
        public void BlockWritesAndReadRetries()
        {
            MemoryFlash flash = PatternFlash();
            byte after = flash.Bytes[0x1003];
            // 0x10 is off an erase block boundary and must throw; at 0x1000 the three bytes land
            // and byte 0x1003 keeps its pattern value.
            Assert.Throws<Exception>(() => FlashLib.BlockWriteEraseDoubleVerify(flash, 0x10, new byte[4], 0, 4, 0));

            FlashLib.BlockWriteEraseDoubleVerify(flash, 0x1000, new byte[] { 1, 2, 3 }, 0, 3, 0);
            Assert.Equal(new byte[] { 1, 2, 3, after }, flash.Bytes.Skip(0x1000).Take(4));
            FlashLib.BlockWriteErase(flash, 0x3000, new byte[] { 0, 9, 8 }, 1, 2);
            Assert.Equal(new byte[] { 9, 8 }, flash.Bytes.Skip(0x3000).Take(2));

            int calls = 0;
            // Fails while the incremented count is below 3, so on calls 1 and 2: a retry count of
            // 2 reaches the successful third call, and a count of 1 gives up after two failures.
            var flaky = new FlakyFlash(() => ++calls < 3);
            FlashLib.Read(flaky, 0, new byte[1], 0, 1, 2);
            Assert.Equal(3, calls);
            calls = 0;
            Assert.Throws<FlashException>(() => FlashLib.Read(flaky, 0, new byte[1], 0, 1, 1));
        }

        /// <summary>
        /// Re-implementing IBlockFlash makes interface calls reach this hiding BlockRead, which
        /// copies nothing and only fails when told to.
        /// </summary>
        class FlakyFlash : MemoryFlash, IBlockFlash
        {
            readonly Func<bool> m_fail;
            public FlakyFlash(Func<bool> fail) : base(0x1000, 0x1000) { m_fail = fail; }
            public new void BlockRead(uint address, byte[] data, uint startIndex, uint numberOfBytesToRead)
            {
                if (m_fail()) throw new FlashException("read failed");
            }
        }

        [Fact]
        public void BoardHeaderWrittenReadsBackValid()
        {
            var flash = new MemoryFlash(0x1000, 0x4000);
            FlashLib.BlockErase(flash, 0, 0x4000);
            var board = new WbuBoardInfo(flash, 0x2000);
            Assert.False(board.HeaderValid);

            // The pending values are not visible through PartNumber until BoardWrite stores them.
            board.PendingHardwareRevision = 0x0043;
            board.PendingPartNumber = "N1234-60001";
            board.PendingSerialNumber = "MY5512345";
            board.PendingMaterialRevision = "A.01";
            board.PendingOfRevision = 'B';
            board.PendingName = "Synth board";
            board.PendingOptionFlags = 0x8001;
            Assert.Equal("", board.PartNumber);
            board.BoardWrite(true);

            var read = new WbuBoardInfo(flash, 0x2000);
            Assert.True(read.HeaderValid);
            Assert.Equal(0x0043, read.HardwareRevision);
            Assert.Equal(2, read.PendingHwId);
            Assert.Equal(3, read.PendingHwRev);
            Assert.Equal("N1234-60001", read.PartNumber);
            Assert.Equal("MY5512345", read.SerialNumber);
            Assert.Equal("A.01", read.MaterialRevision);
            Assert.Equal('B', read.OfRevision);
            Assert.Equal("Synth board", read.Name);
            Assert.Equal(0x8001, read.OptionFlags);
            Assert.True(read.TestReading(3));

            var copy = new WbuBoardInfo(new MemoryFlash(0x1000, 0x4000), 0);
            read.Copy(copy);
            Assert.Equal("MY5512345", copy.PendingSerialNumber);

            // Flipping a byte inside the header makes TestReading fail on the board info read
            // earlier.
            flash.Bytes[0x2005] ^= 0xFF;
            Assert.False(read.TestReading(1));
        }
    }
}
