/*
 * Exercises the latch layer end to end: latch maps are built from an XML definition, then read and
 * written through whole registers, sub-fields, locks, per-instance copies, a CSV listing and
 * back-door latches. Most tests start from a freshly built TestIOManager, so state from one test
 * never reaches another. Field latches share storage with their parent register, so a write
 * through either one shows up in the other.
 */
using System.Collections.Generic;
using System.IO;
using Keysight.ObtPhysics.NG.Core.IO;
using Keysight.ObtPhysics.NG.Core.IO.LatchAddress;
using Xunit;

namespace InstrumentSupport.Tests
{
    public class LatchTests
    {
        /// <summary>
        /// Builds a new manager from the latch definition and fails the test at once if the build
        /// reported any error, so later assertions never run on a partial map.
        /// </summary>
        static TestIOManager BuiltManager()
        {
            var manager = new TestIOManager();
            var errors = new List<string>();
            manager.Build("Tests.Latches.xml", errors);
            Assert.Empty(errors);
            return manager;
        }

        [Fact]
        public void LatchMapFromXmlWritesFieldAndReadsRegister()
        {
            var manager = BuiltManager();

            Assert.Equal(new[] { "Ctrl", "Ctrl.Gain", "Wide" }, manager.GetSupportedLatchNames());
            uint register;
            // The register's starting value of 0x50 comes from the XML definition, not from any
            // write in this test.
            manager.GetLatch("Ctrl").Read(out register);
            Assert.Equal(0x50u, register);

            // Ctrl.Gain is three bits wide starting at bit 4, as the CSV test shows. Writing 3
            // clears bits 4 to 6 of 0x50 (leaving 0x00) and ORs in 3 << 4, which gives 0x30.
            manager.GetLatch("Ctrl.Gain").Write(3u);
            manager.GetLatch("Ctrl").Read(out register);
            Assert.Equal(0x30u, register);
            Assert.Equal(0x123456789ABCul, manager.GetLatch("Wide").Value);
        }

        [Fact]
        public void FieldsLockRemovalDuplicatesAndInstances()
        {
            var manager = BuiltManager();
            Latch ctrl = manager.GetLatch("Ctrl"), gain = manager.GetLatch("Ctrl.Gain");

            ctrl.Write(0xFFFFFF0Fu);
            // Only the low three bits of 0xA (binary 1010) fit the field, so the field holds 2.
            // Shifted to bit 4 that is 0x20, and 0xFFFFFF0F with bits 4 to 6 set to 010 becomes
            // 0xFFFFFF2F.
            gain.Write(0xAu);
            Assert.Equal(0xFFFFFF2Ful, ctrl.Value);
            uint field;
            gain.Read(out field);
            Assert.Equal(2u, field);

            // While Lock is set, the write of 0 has no effect. Set still returns true, but the
            // register keeps 0xFFFFFF2F.
            ctrl.Lock = true;
            ctrl.Write(0u);
            Assert.True(ctrl.Set(1));
            Assert.Equal(0xFFFFFF2Ful, ctrl.Value);

            manager.RemoveLatch("Wide");
            Assert.Null(manager.GetLatch("Wide"));
            var errors = new List<string>();
            // Rebuilding the same definition reports one error for each of the two names still
            // registered, while the removed Wide is created again.
            manager.Build("Tests.Latches.xml", errors);
            Assert.Equal(2, errors.Count);
            Assert.NotNull(manager.GetLatch("Wide"));

            var instances = new List<MultiDeviceParserInfo>
            {
                new MultiDeviceParserInfo { id = 1, latchLockGroup = new object() },
                new MultiDeviceParserInfo { id = 2, latchLockGroup = new object() },
            };
            // Each instance gets its own copy of the map with "_" and its id added to every name.
            // Writing 7 to Ctrl.Gain_1 turns 0x50 into 0x70 in Ctrl_1 only, and Ctrl_2 keeps 0x50.
            manager.BuildMulti("Tests.Latches.xml", instances, errors);
            manager.GetLatch("Ctrl.Gain_1").Write(7u);
            Assert.Equal(0x70ul, manager.GetLatch("Ctrl_1").Value);
            Assert.Equal(0x50ul, manager.GetLatch("Ctrl_2").Value);
        }

        [Fact]
        public void LatchDocumentListsLatchesByAddressThenBit()
        {
            // Writes LatchDoc.csv into the working directory. Each row gives the latch's address,
            // start bit, width and size in bytes, so the 64-bit Wide latch shows 8 and the 32-bit
            // Ctrl register shows 4.
            BuiltManager().CreateLatchDocumentCsvFile(0, 0);

            Assert.Equal(new[]
            {
                "Latch, IO, FPGA Address, Sub Address, StartBit, BitWidth, Address Size, Access, Description",
                "Wide, -, 0x00000000, 0x0, 0, 64, 8, RW, ",
                "Ctrl, -, 0x00000000, 0x0, 0, 32, 4, RW, ",
                "Ctrl.Gain, -, 0x00000000, 0x0, 4, 3, 4, RW, ",
            }, File.ReadAllLines("LatchDoc.csv"));
        }

        /// <summary>
        /// Target for the property back-door latches, which reach Level and Position by property
        /// name.
        /// </summary>
        public class Device
        {
            public int Level { get; set; }
            public long Position { get; set; }
        }

        [Fact]
        public void BackDoorLatchesReachDelegatesPropertiesAndMemory()
        {
            var manager = new TestIOManager();
            var store = new Dictionary<int, ulong>();
            int writes = 0;
            // The trailing 3 is the parameter handed to both delegates, so this latch reads and
            // writes store[3].
            Latch bd = manager.CreateBackDoorLatch("Bd", p => store[p], (v, p) => { store[p] = v; writes++; }, 3);
            bd.Write(0x1FFul);
            Assert.Equal(0x1FFul, store[3]);
            byte low;
            // Reading into a byte keeps only the low eight bits of 0x1FF, which gives 0xFF.
            bd.Read(out low);
            Assert.Equal(0xFF, low);
            // LazyWrite calls the write delegate only when the value differs from the current one.
            // Both calls pass the 0x1FF already stored, so the count stays at the 1 from the
            // earlier Write.
            bd.LazyWrite(0x1FF);
            bd.LazyWrite(0x1FF);
            Assert.Equal(1, writes);
            // Creating a second latch under a name already in use returns null instead of
            // replacing the first latch.
            Assert.Null(manager.CreateBackDoorLatch("Bd", p => 0, (v, p) => { }));
            var wide = new DataLatchUInt64(bd);
            wide.Value = ulong.MaxValue;
            Assert.Equal(ulong.MaxValue, wide.Value);

            var device = new Device();
            Latch level = manager.CreateBackDoorPropertyLatch("Level", "Level", device);
            Latch position = manager.CreateBackDoorPropertyLatch("Position", "Position", device);
            level.Write(-2);
            int levelRead;
            level.Read(out levelRead);
            Assert.Equal(-2, device.Level);
            Assert.Equal(-2, levelRead);
            device.Position = -5;
            // Value reports the long property as its two's-complement bit pattern, so -5 reads
            // back as 0xFFFFFFFFFFFFFFFB.
            Assert.Equal(unchecked((ulong)-5L), position.Value);
            position.Write(7ul);
            Assert.Equal(7, device.Position);
            Latch fixedValue = manager.CreateBackDoorPropertyLatch("Fixed", ReadOnlyBdLatchHelper.Value32PropName, new ReadOnlyBdLatchHelper(0x123456789ul));
            // The helper ignores writes and exposes only the low 32 bits of its constructor value,
            // so 0x123456789 reads as 0x23456789.
            fixedValue.Write(0u);
            Assert.Equal(0x23456789ul, fixedValue.Value);

            DataLatchBool flag = manager.CreateBackDoorDataLatchBool("Flag", true);
            DataLatchInt32 count = manager.CreateBackDoorDataLatchInt32("Count", -9);
            DataLatchInt64 big = manager.CreateBackDoorDataLatchInt64("Big", long.MinValue);
            Assert.True(flag.Value);
            Assert.Equal(-9, count.Value);
            Assert.Equal(long.MinValue, big.Value);
            count.Lock = true;
            count.Value = 4;
            Assert.Equal(-9, count.Value);
            // A duplicate name returns null, and the existing Flag latch keeps its true value,
            // which reads as 1.
            Assert.Null(manager.CreateBackDoorDataLatchBool("Flag"));
            Assert.Equal(1ul, manager.GetLatch("Flag").Value);
        }
    }
}
