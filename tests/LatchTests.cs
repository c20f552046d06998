using System.Collections.Generic;
using Keysight.ObtPhysics.NG.Core.IO;
using Xunit;

namespace InstrumentSupport.Tests
{
    public class LatchTests
    {
        [Fact]
        public void LatchMapFromXmlWritesFieldAndReadsRegister()
        {
            var manager = new TestIOManager();
            var errors = new List<string>();
            manager.Build("Tests.Latches.xml", errors);

            Assert.Empty(errors);
            Assert.Equal(new[] { "Ctrl", "Ctrl.Gain", "Wide" }, manager.GetSupportedLatchNames());
            uint register;
            manager.GetLatch("Ctrl").Read(out register);
            Assert.Equal(0x50u, register);

            manager.GetLatch("Ctrl.Gain").Write(3u);
            manager.GetLatch("Ctrl").Read(out register);
            Assert.Equal(0x30u, register);
            Assert.Equal(0x123456789ABCul, manager.GetLatch("Wide").Value);
        }
    }
}
