/*
 * Checks that the ADF5355 driver, whose register writes a callback captures in a dictionary,
 * programs the asked output frequency, rebuilding the VCO from the kept integer and fraction
 * fields.
 */
using System.Collections.Generic;
using Keysight.ObtPhysics.NG.Core.Chip;
using Xunit;

namespace InstrumentSupport.Tests
{
    public class ChipTests
    {
        /// <summary>
        /// Takes width bits from bit start upward; Field(0xABCD, 4, 8) gives 0xBC.
        /// </summary>
        static uint Field(uint reg, int start, int width)
        {
            return (reg >> start) & ((1u << width) - 1);
        }

        /// <summary>
        /// VCO frequency from the kept INT, FRAC1, FRAC2 and MOD2 fields at a 25 MHz PFD.
        /// </summary>
        static double Vco(Dictionary<uint, uint> regs)
        {
            // fraction = (FRAC1 + FRAC2 / MOD2) / 2^24, added to INT before scaling by the PFD.
            double fraction = (Field(regs[1], 0, 24) + (double)Field(regs[2], 14, 14) / Field(regs[2], 0, 14)) / (1 << 24);
            return 25e6 * (Field(regs[0], 0, 16) + fraction);
        }

        [Fact]
        public void SetFrequencyProgramsTheAskedFrequency()
        {
            var regs = new Dictionary<uint, uint>();
            var synth = new ADF5355Driver((reg, val, lazy) => regs[reg] = val, 100e6);
            synth.Initialize();
            Assert.Equal(13, regs.Count);

            synth.SetFrequency(1234.5678e6);
            // Bits 17 to 19 of register 6 hold the divider as a power of two; 1234.5678 MHz
            // expects 4, while 7123.456789 MHz expects an output of twice the VCO.
            uint divider = 1u << (int)Field(regs[6], 17, 3);
            Assert.Equal(4u, divider);
            Assert.Equal(1234.5678e6, Vco(regs) / divider, 0.5);
            Assert.Equal(0u, Field(regs[4], 2, 1));

            synth.SetFrequency(7123.456789e6);
            Assert.Equal(7123.456789e6, Vco(regs) * 2, 0.5);

            synth.SetFrequency(0);
            Assert.Equal(1u, Field(regs[4], 2, 1));
        }
    }
}
