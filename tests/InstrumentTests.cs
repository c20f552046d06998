/*
 * Drives the VISA-level IO classes against the VISA stub, whose instruments are the resources
 * listed in VISA_RESOURCES and whose register memory is shared by every session on one resource.
 * The tests cover resource search, a simulated session's registers and versioning, VisaException
 * messages, FPGA event polling fed by writes from a second session, and DMA moves.
 */
using System;
using AgVisa32Lib;
using Keysight.ObtPhysics.NG.Core.IO;
using Keysight.ObtPhysics.NG.Core.IO.VisaIO;
using Xunit;

namespace InstrumentSupport.Tests
{
    /// <summary>
    /// Runs against the VISA stand-in, with two instruments listed in its setting.
    /// </summary>
    public class InstrumentTests
    {
        const string Slot5 = "PXI0::5-0.0::INSTR";
        const string Slot6 = "PXI0::6-0.0::INSTR";

        /// <summary>
        /// xUnit creates a new instance for each test, so both slots are listed before every test.
        /// </summary>
        public InstrumentTests()
        {
            Environment.SetEnvironmentVariable("VISA_RESOURCES", Slot5 + ";" + Slot6);
        }

        [Fact]
        public void FindModulesListsMatchingInstruments()
        {
            Assert.True(VisaRm.Open());
            Assert.Equal(new[] { Slot5, Slot6 }, VisaRm.FindModules());
            // '?' matches any character and '*' repeats it, ignoring case, so only slot 6 fits; no
            // GPIB resource is listed, giving an empty result.
            Assert.Equal(new[] { Slot6 }, VisaRm.FindModules("pxi0::6?*"));
            Assert.Empty(VisaRm.FindModules("GPIB?*INSTR"));
            VisaRm.Close();
        }

        [Fact]
        public void SimulatedSessionKeepsRegistersAndPassesVersionCheck()
        {
            ISession session = new TestIOManager().CreateSession();
            // The high half of the 64-bit value sits 4 bytes above its offset, so the 32-bit read
            // at 0x104 sees 0xFFFFFFFF, that is -1.
            session.Out64((short)AddressSpace.PxiBar0, 0x100, unchecked((long)0xFFFFFFFF80000001));
            Assert.Equal(unchecked((long)0xFFFFFFFF80000001), session.In64((short)AddressSpace.PxiBar0, 0x100));
            Assert.Equal(-1, session.In32((short)AddressSpace.PxiBar0, 0x104));
            session.Out16((short)AddressSpace.PxiBar1, 0x8, -3);
            Assert.Equal(-3, session.In16((short)AddressSpace.PxiBar1, 0x8));
            session.Close();
            // After Close the simulated session still answers, reading 0 where a value was
            // written.
            Assert.Equal(0, session.In32((short)AddressSpace.PxiBar0, 0x100));

            int hwId, hwRev;
            TestIOManager.Versioning(session, 0x12, 3, out hwId, out hwRev);
            Assert.Equal((0x12, 3), (hwId, hwRev));
            TestIOManager.Versioning(session, 0x12, -1, out hwId, out hwRev);
            Assert.Equal(0, hwRev);

            Visa32Helper.SmartThrowEx(session, "simulated sessions only trace");
            // A known code is named from StatusCodes; an unknown one with a context gives the
            // context and the number.
            var ex = Assert.Throws<VisaException>(() => Visa32Helper.Throw(unchecked((int)0xBFFF0011)));
            Assert.Equal("Visa error: 'VI_ERROR_RSRC_NFOUND'.", ex.Message);
            Assert.Equal("Open: '-5'.", Assert.Throws<VisaException>(() => Visa32Helper.Throw("Open", -5)).Message);
        }

        [Fact]
        public void FpgaEventReportsBitsSetInItsEventRegister()
        {
            var manager = new TestIOManager();
            FpgaEvent fpgaEvent = manager.CreateFpgaEvent(false, Slot5, new object());
            Assert.Equal(0, fpgaEvent.WaitForEvent(FpgaEvent.CaptureDone, null, 20));

            int instrument;
            Assert.Equal(0, AgVisa32.viOpen(VisaRm.GetRm(), Slot5, 0, 0, out instrument));
            // A second session on slot 5 shares the stub's register memory, so the bits it sets at
            // BAR0 0x20100 are what the event object sees.
            AgVisa32.viOut32(instrument, AgVisa32.VI_PXI_BAR0_SPACE, 0x20100, FpgaEvent.CaptureDone | FpgaEvent.ModemRxFull);

            // Only the asked bits that are set come back, so CaptureDone without ModemRxFull;
            // GetEvents returns every set bit, and after WaitForEvent_real the register at 0x20104
            // reads 0.
            Assert.Equal(FpgaEvent.CaptureDone, fpgaEvent.WaitForEvent(FpgaEvent.CaptureDone | FpgaEvent.CaptureTriggered, null, 1000));
            Assert.Equal(FpgaEvent.CaptureDone | FpgaEvent.ModemRxFull, fpgaEvent.GetEvents());
            Assert.Equal(FpgaEvent.ModemRxFull, fpgaEvent.WaitForEvent_real(FpgaEvent.ModemRxFull, null, 10));
            int enabled;
            AgVisa32.viIn32(instrument, AgVisa32.VI_PXI_BAR0_SPACE, 0x20104, out enabled);
            Assert.Equal(0, enabled);
            fpgaEvent.Clear(FpgaEvent.CaptureDone);
            fpgaEvent.Close();
            AgVisa32.viClose(instrument);
            Assert.Throws<VisaException>(() => fpgaEvent.GetEvents());

            // The simulated event returns the asked ARB_RUNNING from WaitForEvent, yet 0 from
            // GetEvents and from WaitForEvent_real on repeated calls.
            FpgaEvent simulated = manager.CreateFpgaEvent(true, Slot5, null);
            Assert.Equal(FpgaEvent.ARB_RUNNING, simulated.WaitForEvent(FpgaEvent.ARB_RUNNING, null, 0));
            Assert.Equal(0, simulated.GetEvents());
            Assert.Equal(0, simulated.WaitForEvent_real(0x20, null, 30));
            Assert.Equal(0, simulated.WaitForEvent_real(0x20, null, 30));

            var unopened = new FpgaEvent();
            // An event never opened throws on every call, not only on the first.
            Assert.Throws<VisaException>(() => unopened.WaitForEvent_real(0x20, null, 10));
            Assert.Throws<VisaException>(() => unopened.WaitForEvent_real(0x20, null, 10));
        }

        [Fact]
        public void DmaChannelMovesWordsToAndFromTheInstrument()
        {
            var manager = new TestIOManager();
            using (DmaChannel channel = manager.CreateDmaChannel(false, Slot6, AddressSpace.PxiBar2, true, new object()))
            {
                channel.Write(3, new long[] { 1, -2, 0x0123456789ABCDEF }, 0x40);
                var read = new long[3];
                channel.Read(3, read, 0x40);
                Assert.Equal(new long[] { 1, -2, 0x0123456789ABCDEF }, read);

                // The 32-bit words 5 and 6 at 0x40 and 0x44 overwrite only the first long, making
                // 0x600000005, while the second keeps -2; ReadChunky of 2 leaves the rest of the
                // buffer 0.
                channel.Write(2, new[] { 5, 6 }, 0x40);
                var chunk = new long[4];
                channel.ReadChunky(2, chunk, 0x40);
                Assert.Equal(new long[] { 0x600000005, -2, 0, 0 }, chunk);
            }

            // A simulated channel fills each word read with the same fixed value.
            DmaChannel simulated = manager.CreateDmaChannel(true, Slot6, AddressSpace.PxiBar2, true, null);
            var pattern = new long[2];
            simulated.ReadChunky(2, pattern);
            Assert.Equal(new long[] { 0x00A000B000C000D0, 0x00A000B000C000D0 }, pattern);

            // A resource missing from VISA_RESOURCES cannot be opened, so creating the channel
            // throws.
            Assert.Throws<VisaException>(() => manager.CreateDmaChannel(false, "PXI9::1-0.0::INSTR", AddressSpace.PxiBar2, true, new object()));
        }
    }
}
