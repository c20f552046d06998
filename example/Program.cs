/*
 * Builds an IO manager whose register map comes from the latch XML embedded in this assembly, with
 * flash refused by a throwing CreateFlash. It then writes 0x13 to the Attenuation field of the
 * Control register, reads the whole Control register back and prints it as eight hex digits.
 */
using System;
using System.Collections.Generic;
using Keysight.ObtPhysics.NG.Core.IO;

namespace Example
{
    /// <summary>
    /// A caller's IO manager: builds its register map from the latch XML embedded in this program.
    /// </summary>
    class ExampleIOManager : IOManager
    {
        public ExampleIOManager(List<string> errors)
        {
            BuildLatchesFromFile("Example.Registers.xml", null, new object(), typeof(ExampleIOManager).Assembly, errors);
        }

        public override IBlockFlash CreateFlash(int hwid, int hwrev, int logicalID = 0, int flashIndex = 0)
        {
            throw new NotSupportedException("This example has no flash.");
        }
    }

    static class Program
    {
        static void Main()
        {
            var errors = new List<string>();
            var manager = new ExampleIOManager(errors);

            manager.GetLatch("Control.Attenuation").Write(0x13u);
            uint control;
            manager.GetLatch("Control").Read(out control);
            Console.WriteLine("Control = 0x{0:X8}", control);
        }
    }
}
