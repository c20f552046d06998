using System;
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

        public InstrumentTests()
        {
            Environment.SetEnvironmentVariable("VISA_RESOURCES", Slot5 + ";" + Slot6);
        }

        [Fact]
        public void FindModulesListsMatchingInstruments()
        {
            Assert.True(VisaRm.Open());
            Assert.Equal(new[] { Slot5, Slot6 }, VisaRm.FindModules());
            Assert.Equal(new[] { Slot6 }, VisaRm.FindModules("pxi0::6?*"));
            Assert.Empty(VisaRm.FindModules("GPIB?*INSTR"));
            VisaRm.Close();
        }
    }
}
