/*
 * Covers standalone utilities: the FPGA version index read from XML, date packing into doubles
 * with clamping, enum description lookup, configuration folders, assembly versions and the uptime
 * guard wait. Each check calls a static helper or a new object directly, so no test depends on
 * another.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Keysight.ObtPhysics;
using Keysight.ObtPhysics.NG.Core.Fpga;
using Keysight.ObtPhysics.NG.Core.IO;
using Keysight.ObtPhysics.NG.Core.Util;
using Keysight.ObtPhysics.NG.E7760x;
using Xunit;

namespace InstrumentSupport.Tests
{
    public class UtilityTests
    {
        const string FpgaIndex = @"<UpdateFPGA>
  <TargetDevice><HardwareID>18.2</HardwareID><CodeRevision>1.2.A.FF</CodeRevision><CodeFile>dig.bit</CodeFile></TargetDevice>
  <TargetDevice><HardwareID>18.2</HardwareID><CodeRevision>2.0.0.1</CodeRevision><CodeFile>opt.bit</CodeFile><AssemblyName>OptB</AssemblyName><ProgramPriority>1</ProgramPriority></TargetDevice>
  <TargetDevice><HardwareID>7</HardwareID><CodeRevision>3.4</CodeRevision><CodeFile>x.bit</CodeFile></TargetDevice>
  <TargetDevice><HardwareID>9</HardwareID><CodeFile>norev.bit</CodeFile></TargetDevice>
</UpdateFPGA>";

        [Fact]
        public void FpgaVersionIndexGivesRequiredVersions()
        {
            var versions = new FpgaVersions();
            Assert.True(versions.LoadFpgaIndexData(new MemoryStream(Encoding.UTF8.GetBytes(FpgaIndex))));
            // The four TargetDevice elements are expected to give three index entries.
            Assert.Equal(3, versions.FpgaIndex.Count);

            // Hardware 18.2 has two entries. The one with ProgramPriority 1 and assembly OptB wins
            // over the 1.2.A.FF entry.
            Assert.Equal("2.0.0.1", versions.GetRequiredFpgaVersion(18, 2));
            Assert.Equal("OptB", versions.GetAssemblyName(18, 2));
            uint packed;
            Assert.True(versions.GetRequiredFpgaVersion(18, 2, "OptB", out packed));
            Assert.Equal(0x02000001u, packed);
            Assert.Equal("3.4", versions.GetRequiredFpgaVersion(7));
            Assert.False(versions.GetRequiredFpgaVersion(7, 0, "", out packed));
            // An entry without a CodeRevision gives an empty version string, and an unknown
            // assembly name gives an empty assembly name.
            Assert.Equal("", versions.GetRequiredFpgaVersion(9));
            Assert.Equal("", versions.GetAssemblyName(18, 2, "OptC"));
        }

        enum Band
        {
            [Description("Low band")] Low,
            High,
        }

        [Fact]
        public void DatesDescriptionsPathsAndVersions()
        {
            var when = new DateTime(2015, 1, 8, 13, 45, 30);
            // Dates pack as yyyyMMdd.HHmmss, so 2015-01-08 13:45:30 becomes 20150108.134530.
            Assert.Equal(20150108.134530, DateUtil.DateToDouble(when), 6);
            Assert.Equal(when, DateUtil.DoubleToDateTime(DateUtil.DateToDouble(when)));
            // Out-of-range parts are clamped. Month 13 becomes 12, day 99 becomes the last day of
            // the month (31 here, 28 for February 2023), hour 99 becomes 23, and minutes or
            // seconds above 59 become 59.
            Assert.Equal(new DateTime(2015, 12, 31, 23, 59, 59), DateUtil.DoubleToDateTime(20151399.996199));
            Assert.Equal(new DateTime(2023, 2, 28, 12, 0, 0), DateUtil.DoubleToDateTime(20230299.12));

            Assert.Equal("Low band", Description.GetAttribute(Band.Low));
            Assert.Equal("High", Description.GetAttribute(Band.High));
            Assert.Equal(Band.Low, Description.FindByDescription("Low band", typeof(Band)));
            // The description lookup is case-sensitive and returns null when nothing matches.
            Assert.Null(Description.FindByDescription("low band", typeof(Band)));

            Assert.Equal(Path.Combine(ConfigDir.GetAlignDataStorageFolder(), "Override.xml"), ConfigDir.GetOverrideFileName("Override.xml"));
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            ConfigDir.VerifyFolder(folder);
            Assert.True(Directory.Exists(folder));
            // The first call creates the folder. A second call on an existing folder returns an
            // empty string.
            Assert.Equal("", ConfigDir.VerifyFolder(folder));
            Directory.Delete(folder);

            Assert.Equal("1.0.0.0", AssemblyVersionInfo.GetVersion(typeof(IOManager).Assembly));
            Assert.Equal("1.0.0.0", AssemblyVersionInfo.GetFileVersion());
            Assert.False(string.IsNullOrEmpty(SystemInfo.GetProcessorName()));
        }

        [Fact]
        public void UpTimeCheckWaitsOutTheGuardBand()
        {
            // Current uptime in seconds, taken from the high-resolution timestamp. The target lies
            // 0.2 s ahead of it, so the call has to wait out about that long, and 0.15 s leaves
            // room for timer slack.
            double upTime = (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
            Stopwatch waited = Stopwatch.StartNew();
            new TestIOManager().UpTimeCheckAndWait(upTime + 0.2);
            Assert.InRange(waited.Elapsed.TotalSeconds, 0.15, 5);
        }
    }
}
