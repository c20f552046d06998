/*
 * Drives a calibration data manager over cal files parsed from an XML resource embedded in the
 * test assembly, checking what each step leaves in memory and on disk. Each test builds its files
 * under its own hardware directory through NewManager, usually purging them first so that startup
 * finds them missing and serves defaults. Further tests cover ranges, per-file info reached
 * through file number 100000, reset, import, zip backup, generated docs, reload from flash,
 * reshaping of a stored file and clamped interpolation.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Keysight.ObtPhysics.NG.Core.CalFiles;
using Keysight.ObtPhysics.NG.Core.CalFiles.XmlCreator;
using Xunit;

namespace InstrumentSupport.Tests
{
    public class CalFileTests
    {
        /// <summary>
        /// File number of the gain table in the embedded XML; the generated constants are expected
        /// to hold CAL_FN_GainTable = 7.
        /// </summary>
        const int Gain = 7;

        /// <summary>
        /// fileNumberOffset shifts every file number, so the flash test reaches the gain table as
        /// Gain + 100; the parse and the registration must each report no errors.
        /// </summary>
        static CalDataManager NewManager(string hwDir, bool purge, out List<CalFile> files, int fileNumberOffset = 0, bool isFlashCache = false)
        {
            var manager = new CalDataManager(typeof(CalFileTests).Assembly);
            var errors = new List<string>();
            using (Stream xml = typeof(CalFileTests).Assembly.GetManifestResourceStream("Tests.CalFiles.xml"))
                files = CalFileXmlCreator.CreateCalFiles(xml, manager.BasePath, hwDir, manager.CalFileBaseBoxDefaultStream, errors, fileNumberOffset, isFlashCache);
            Assert.Empty(errors);
            if (purge)
                files.ForEach(f => f.PurgeFile());
            manager.AddFilesToCalManager(files, errors);
            Assert.Empty(errors);
            return manager;
        }

        [Fact]
        public void StartupLoadsDefaultsAndWrittenValueReadsBack()
        {
            List<CalFile> files;
            // Purged files leave startup with a missing-file error, AllCalDataLoadedOk false and
            // the default 6 at index 5.
            var first = NewManager("RoundTrip", true, out files);
            var startupErrors = new ConcurrentBag<string>();
            first.StartupLoadCalFiles(false, startupErrors);

            Assert.False(first.AllCalDataLoadedOk);
            Assert.Contains(startupErrors, e => e.Contains("missing"));
            Assert.True(first.IsDefaultOrMissingFile(Gain));
            double value;
            Assert.True(first.GetCalFileValue(Gain, 5, out value));
            Assert.Equal(6, value);

            Assert.True(first.SetCalFileValue(Gain, 5, 42.5));
            first.WriteCalFile(Gain);
            // Zeroing the value in memory before ReadCalFile shows that 42.5 comes back from the
            // written file.
            first.SetCalFileValue(Gain, 5, 0);
            first.ReadCalFile(Gain);
            first.GetCalFileValue(Gain, 5, out value);
            Assert.Equal(42.5, value);

            // With no purge, a second manager on the same directory loads the file written above
            // with no errors and no defaults.
            var second = NewManager("RoundTrip", false, out files);
            startupErrors = new ConcurrentBag<string>();
            second.StartupLoadCalFiles(false, startupErrors);
            Assert.Empty(startupErrors);
            Assert.True(second.AllCalDataLoadedOk && second.AllAlignmentDataLoadedOk);
            Assert.False(second.IsDefaultOrMissingFile(Gain));
            second.GetCalFileValue(Gain, 5, out value);
            Assert.Equal(42.5, value);
        }
   
        [Fact]
        public void RangesInfoBackDoorResetImportBackupAndDocs()
        {
            List<CalFile> files;
            var manager = NewManager("Maintenance", true, out files);
            var startupErrors = new ConcurrentBag<string>();
            manager.StartupLoadCalFiles(false, startupErrors);
            CalFile gain = files[0];

            // Ranges include the start and exclude the end over 8 entries: 4 to 8 takes four
            // values, 4 to 9 runs past the end and fails, and 3 to 6 gives the default 4, then 50
            // and 60. With four columns, index 5 is row 1, column 1, so gain[1, 1] is 60.
            Assert.True(manager.SetCalFileRangeValue(Gain, 4, 8, new double[] { 50, 60, 70, 80 }));
            Assert.False(manager.SetCalFileRangeValue(Gain, 4, 9, new double[5]));
            double[] range;
            Assert.True(manager.GetCalFileRangeValue(Gain, 3, 6, out range));
            Assert.Equal(new double[] { 4, 50, 60 }, range);
            Assert.False(manager.GetCalFileValue(Gain, 8, out _));
            Assert.Equal(60, gain[1, 1]);

            double cols;
            // File number 100000 reaches per-file info as file number times ten plus a field: Gain
            // * 10 + 1 reads the 4 columns, and Gain * 10 + 5 sets the version, read back as 3.
            Assert.True(manager.GetCalFileValue(100000, Gain * 10 + 1, out cols));
            Assert.Equal(4, cols);
            manager.SetCalFileValue(100000, Gain * 10 + 5, 3);
            int version;
            Assert.True(manager.GetCalFileVersion(Gain, out version));
            Assert.Equal(3, version);

            manager.WriteCalFile(Gain);
            Directory.CreateDirectory(gain.ImportDirectory);
            File.Copy(gain.FullFileName, Path.Combine(gain.ImportDirectory, "GainTable.cr8"), true);
            // The reset deletes the written file and restores the default 5 at index 4; ImportData
            // then reads the copy placed in the import directory, bringing back 50 and version 3.
            manager.ResetAllCalFiles(true, true, true);
            Assert.False(File.Exists(gain.FullFileName));
            Assert.Equal(5, gain[4]);
            manager.ImportData(Gain);
            Assert.Equal(50, gain[4]);
            Assert.Equal(3, gain.Version);

            manager.WriteCalFile(Gain);
            manager.BackupAllCalFiles("backup.zip", true, true, false);
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(manager.BasePath, "backup.zip")))
                Assert.Single(zip.Entries, e => e.FullName.EndsWith("GainTable.cr8"));

            string consts = Path.GetTempFileName(), csv = Path.GetTempFileName();
            Assert.True(manager.WriteConstDefinitionFile(consts));
            Assert.Contains("public const int CAL_FN_GainTable = 7;", File.ReadAllText(consts));
            Assert.True(manager.WriteCsvDocFile(csv));
            string[] rows = File.ReadAllLines(csv);
            Assert.StartsWith("FileNumber, FileName", rows[0]);
            Assert.StartsWith("7, GainTable, 1, 2, 4, 3", rows[1]);
        }

        [Fact]
        public void FlashBackedFileReloadsFromFlashWhenItsCacheIsGone()
        {
            List<CalFile> files;
            // Offset 100 makes the gain table file 107, cached from flash; startup is expected to
            // report errors while the cache is purged and the flash unwritten.
            var manager = NewManager("Flash", true, out files, 100, true);
            var gain = (CalFileArray)files[0];
            gain.Flash = new SmartFlash(new MemoryFlash(0x1000, 0x4000));
            var startupErrors = new ConcurrentBag<string>();
            manager.StartupLoadCalFiles(false, startupErrors);
            Assert.NotEmpty(startupErrors);

            manager.SetCalFileValue(Gain + 100, 2, -7.25);
            manager.WriteCalFile(Gain + 100);
            // After the cache file is purged and the value zeroed in memory, only the flash holds
            // -7.25, so its return, along with a recreated file, shows that Load(true) read from
            // flash.
            gain.PurgeFile();
            gain[2] = 0;
            Assert.Equal(CalFile.LoadSuccess.Success, gain.Load(true));

            Assert.Equal(-7.25, gain[2]);
            Assert.True(File.Exists(gain.FullFileName));
        }

        [Fact]
        public void StoredFileWithMoreRowsFillsEachSubTable()
        {
            string basePath = Path.Combine(Path.GetTempPath(), "CalShapes");
            // Stores 2 sub-tables of 3 rows by 2 columns holding 0 to 11: sub-table 0 rows {0,1},
            // {2,3}, {4,5}, and sub-table 1 rows {6,7}, {8,9}, {10,11}.
            var stored = new CalFileArray(basePath, "Shape", null, new CalFileSettings { FileNumber = 50, FileName = "Shape", RowSize = 3, ColSize = 2, SubTableSize = 2 });
            stored.SetRangeValues(0, 12, new double[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 });
            stored.Update();

            var smaller = new CalFileArray(basePath, "Shape", null, new CalFileSettings { FileNumber = 50, FileName = "Shape", RowSize = 2, ColSize = 4, SubTableSize = 2 });
            // Loading into 2 rows by 4 columns keeps each stored row in place: row 1 of sub-table
            // 0 gets 2, 3, then zeros, sub-table 1 starts at 6, not 4, and each third row is
            // dropped.
            Assert.Equal(CalFile.LoadSuccess.SuccessWithColumnsAndRowsAdjusted, smaller.Load(false));
            Assert.Equal(new double[] { 2, 3, 0, 0 }, new[] { smaller[0, 1, 0], smaller[0, 1, 1], smaller[0, 1, 2], smaller[0, 1, 3] });
            Assert.Equal(new double[] { 6, 7, 8, 9 }, new[] { smaller[1, 0, 0], smaller[1, 0, 1], smaller[1, 1, 0], smaller[1, 1, 1] });
        }

        [Fact]
        public void InterpolationStaysInsideItsRange()
        {
            var cal = new CalFileDynamicArray(1, 4, "Interp", 1);
            // The values 10, 14, 18 and 30 sit at positions 0 to 3: 1.25 lies a quarter of the way
            // from 14 to 18, giving 15, and 1.5 lies halfway, giving 16.
            cal.SetRangeValues(0, 4, new double[] { 10, 14, 18, 30 });

            Assert.Equal(15, CalFileMathLib.Interpolate(cal, 1.25, 0, 4));
            // Positions outside the range clamp: with end 4, 3.5 gives 30, with end 3 the last
            // index is 2, so 2.5 gives 18, and -1 gives the first value, 10.
            Assert.Equal(30, CalFileMathLib.Interpolate(cal, 3.5, 0, 4));
            Assert.Equal(18, CalFileMathLib.Interpolate(cal, 2.5, 0, 3));
            Assert.Equal(10, CalFileMathLib.Interpolate(cal, -1, 0, 4));
            Assert.Equal(16, CalFileMathLib.InterpolateOnRow(cal, 1.5, 0));
            Assert.Equal(30, CalFileMathLib.InterpolateOnRow(cal, 9, 0));
        }
    }
}
