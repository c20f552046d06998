/*
 * Keeps a registry of calibration files keyed by file number and routes each client request to the
 * matching CalFile, so callers only deal in numbers. The constructor makes sure the base folder
 * exists, sets both load flags to true and registers an info entry under 100000. Driver code then
 * adds its files through AddFilesToCalManager, and StartupLoadCalFiles loads each one once,
 * falling back to default data when a load fails. After that, the value access, reload, store,
 * reset, backup and documentation methods all walk the same dictionary. The bulk methods gather
 * per-file errors into one comma-separated message and throw it at the end, rather than stopping
 * at the first failure.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Linq;
using Agilent.Physics.Logging;

namespace Keysight.ObtPhysics.NG.Core.CalFiles
{
    /// <summary>
    /// Used by Clients of the CalData methods in ObtCore
    /// </summary>
    public class CalDataManager
    {
        /// <summary>
        /// BACKDOOR CALFIEL NUMBER USED FOR INFO DISPLAY PURPOSES, NOT INTENDED FOR ANY OTHER USE
        /// </summary>
        const int BACKDOOR_CALFILE_INFO_NUM = 100000;
        /// <summary>
        /// The info entry kept here is also stored in CalFiles under BACKDOOR_CALFILE_INFO_NUM. It
        /// therefore takes part in every loop over the dictionary, and ShutDown removes it along
        /// with the rest.
        /// </summary>
        CalFileInfoBackDoor m_CalfileBackDoorFileInfo;

        /// <summary>
        /// Order matters here: CalFiles must exist before the info entry is added, and BasePath
        /// must be set before CheckAndCreatePath creates the folder. A failure to create the folder
        /// is only traced, and construction carries on.
        /// </summary>
        public CalDataManager(Assembly assemblyWithDefaultData)

        {
            CalFiles = new Dictionary<int, CalFile>();
            BasePath = CalFileDirectoryInfo.GetBasePath();

            CheckAndCreatePath(BasePath);

            CalFileBaseBoxDefaultStream = new CalFileDefaultStream(assemblyWithDefaultData);

            // Within this class only StartUpCalFileLoad changes these flags, and it only ever sets
            // them to false. Once a failed load clears one, it stays false unless a caller sets it
            // back.
            AllCalDataLoadedOk = true;
            AllAlignmentDataLoadedOk = true;

            // BACKDOOR CALFILE FOR INFO
            m_CalfileBackDoorFileInfo = new CalFileInfoBackDoor("BACKDOOR_CALFILE_INFO", BACKDOOR_CALFILE_INFO_NUM, this);
            // A driver file added later with number 100000 hits this key, so AddFilesToCalManager
            // rejects it as a duplicate.
            CalFiles.Add(BACKDOOR_CALFILE_INFO_NUM, m_CalfileBackDoorFileInfo);
        }

        public CalFileDefaultStream CalFileBaseBoxDefaultStream { get; private set; }
        public string BasePath { get; private set; }

        /// <summary>
        /// True from construction; StartUpCalFileLoad clears them when a file fails to load.
        /// </summary>
        public bool AllCalDataLoadedOk { get; set; }
        public bool AllAlignmentDataLoadedOk { get; set; }

        /// <summary>
        /// Maps file number to CalFile. Every public method looks files up here. For an unknown
        /// number, the lookup methods return false, IsDefaultOrMissingFile reports missing, and the
        /// load and write methods throw ArgumentOutOfRangeException.
        /// </summary>
        public Dictionary<int, CalFile> CalFiles { get; private set; }

        public void ShutDown()
        {
            // Removes every entry, including the info entry, and nothing in this class registers
            // that entry again. Later lookups fail until files are added back.
            CalFiles.Clear();
        }

        /// <summary>
        /// Clears an internal cal file, effectively making it undefined, until it is loaded from default
        /// Intended for use by automated test only
        /// </summary>
        /// <param name="fileN"></param>
        public bool ClearCalFile(int fileN)
        {
            CalFile cal;
            if (!CalFiles.TryGetValue(fileN, out cal))
            {
                // An unknown number gives false here instead of an exception, unlike
                // LoadDefaultData and ImportData.
                return false;
            }

            cal.ClearAll();
            return true;
        }

        /// <summary>
        /// Loads the cal file with its defaults. 
        /// Optionally deletes the local file copy so that future loads will load the default file again.
        /// Used by automated test only.
        /// </summary>
        /// <param name="fileN"></param>
        /// <param name="purgeLocal"></param>
        public void LoadDefaultData(int fileN, bool purgeLocal)
        {
            CalFile cal;
            if (!CalFiles.TryGetValue(fileN, out cal))
            {
                throw new ArgumentOutOfRangeException(string.Format("CalFile {0} not found",fileN));
            }

            var sb = new System.Text.StringBuilder();
            // ResetCalFile loads the default data and, when purgeLocal is set, calls PurgeFile. It
            // catches its own exceptions and writes them into sb, so the check below is the only
            // way a failure reaches the caller.
            cal.ResetCalFile(purgeLocal, sb);

            if (sb.Length > 0)
            {
                throw new Exception(sb.ToString());
            }
        }

        /// <summary>
        /// Loads the specified external data file into the cal definition.
        /// Used by automated test only.
        /// </summary>
        /// <param name="fileN"></param>
        public void ImportData(int fileN)
        {
            CalFile cal;
            if (!CalFiles.TryGetValue(fileN, out cal))
            {
                throw new ArgumentOutOfRangeException(string.Format("CalFile {0} not found", fileN));
            }

            // The arguments mean no cache, notify, no default, import. IsSuccess treats any
            // non-negative status as success, including the row or column adjusted results.
            CalFile.LoadSuccess success = cal.Load(false, true, false, true);
            if (!CalFile.IsSuccess(success))
            {
                // The message names the import directory followed by the file name in brackets,
                // not FullFileName.
                string msg = CalFile.CalFileInitErrorMessage(success, cal.ImportDirectory + " [ " + cal.FileName + " ]" , cal.FileNumber);
                throw new Exception(msg);
            }
        }

        public bool SetCalFileValue(int fileN, int index, double value)
        {
            CalFile cal;
            if (!CalFiles.TryGetValue(fileN, out cal))
            {
                return false;
            }
            // Only the upper bound is checked: with Size 10, index 9 is written and index 10
            // returns false. The value stays in memory until WriteCalFile or StoreAllCalFiles
            // calls Update.
            if (index >= cal.Size)
            {
                return false;
            }

            cal.SetValue(index, value);
            return true;
        }
        public bool SetCalFileRangeValue(int fileN, int startindex, int endindex, double[] value)
        {
            CalFile cal;
            if (!CalFiles.TryGetValue(fileN, out cal))
            {
                return false;
            }
            // The check uses > rather than >=, so endindex is treated as one past the last
            // element. With Size 10, the range 6 to 10 passes and 6 to 11 returns false.
            if (endindex > cal.Size)
            {
                return false;
            }

            cal.SetRangeValues(startindex, endindex, value);
            return true;
        }
        public bool GetCalFileValue(int fileN, int index, out double value)
        {
            CalFile cal;
            if (!CalFiles.TryGetValue(fileN, out cal))
            {
                // value is set to 0 on failure so the out parameter is always assigned. Only the
                // return value tells a stored zero apart from a missing file or index.
                value = 0;
                return false;
            }
            if (index >= cal.Size)
            {
                value = 0;
                return false;
            }

            value = cal.GetValue(index);
            return true;
        }
        public bool GetCalFileVersion(int fileN, out int version)
        {
            CalFile cal;
            if (!CalFiles.TryGetValue(fileN, out cal))
            {
                version = 0;
                return false;
            }

            version = cal.Version;
            return true;
        }

        public bool GetCalFileRangeValue(int fileN, int startindex, int endindex, out double[] value)
        {
            CalFile cal;
            if (!CalFiles.TryGetValue(fileN, out cal))
            {
                // A failed lookup still hands back an array of endindex - startindex zeros, for
                // example 4 zeros for 10 to 14. Callers that ignore the return value therefore
                // still get an array of the expected length.
                value = new double[(endindex - startindex)];
                return false;
            }
            if (endindex > cal.Size)
            {
                value = new double[(endindex - startindex)];
                return false;
            }

            cal.GetRangeValues(startindex, endindex, out value);
            return true;
        }

        public void WriteCalFile(int fileN)
        {
            CalFile cal;

            if (!CalFiles.TryGetValue(fileN, out cal))
            {
                throw new ArgumentOutOfRangeException("CalFile not found");
            }
            
            // Update writes the in-memory values to the file store. Values set through
            // SetCalFileValue or SetCalFileRangeValue are lost unless this runs.
            cal.Update();
        }

        public void ReadCalFile(int fileN)
        {
            CalFile cal;

            if (!CalFiles.TryGetValue(fileN, out cal))
            {
                throw new ArgumentOutOfRangeException("CalFile not found");
            }

            // Forces a load from the file itself, not from the cache, defaults or import location,
            // with notification on. Adjusted results count as success, while a failure throws with
            // a message naming FullFileName.
            CalFile.LoadSuccess loadSuccess = cal.Load(false, true, false,false);
            if (!CalFile.IsSuccess(loadSuccess))
            {
                string msg = CalFile.CalFileInitErrorMessage(loadSuccess, cal.FullFileName, cal.FileNumber);
                throw new Exception(msg);
            }
        }

        public bool IsDefaultOrMissingFile(int fileN)
        {
            CalFile cal;
            if (!CalFiles.TryGetValue(fileN, out cal))
            {
                // An unregistered number gets the same answer as a file loaded from defaults, so
                // the result cannot tell the two apart.
                return true;
            }

            return cal.LoadedFromDefault;
        }

        /// <summary>
        /// Force reload all cal data in memory, e.g. used after a reset of processor cal files
        /// </summary>
        public void ReloadAllCalData()
        {
            var sb = new System.Text.StringBuilder();
            // Each file has its own try block, so a throw from one Load does not stop the rest.
            // Failures and exceptions are each appended with a trailing ", " and thrown together
            // once every file has been tried.
            foreach (int fileIndex in CalFiles.Keys)
            {
                try
                {
                    PhysicsTrace.Trace(TraceEventType.Verbose, "Reload CalFile: " + fileIndex);

                    CalFile cal = CalFiles[fileIndex];

                    CalFile.LoadSuccess success = cal.Load(false, true, false,false);
                    if (!CalFile.IsSuccess(success))
                    {
                        // This message uses FileName, whereas ReadCalFile reports FullFileName.
                        string msg = "Reload of " + CalFile.CalFileInitErrorMessage(success, cal.FileName, cal.FileNumber);

                        PhysicsTrace.Trace(TraceEventType.Error, msg);
                        sb.Append(msg);
                        sb.Append(", ");
                    }
                }
                catch (Exception ex)
                {
                    sb.Append(string.Format("Exception Reloading cal file: {0}: {1}", fileIndex, ex.Message));
                    sb.Append(", ");
                }
            }
            if (sb.Length > 0)
            {
                throw new Exception(sb.ToString());
            }
        }

        public void StoreAllCalFiles()
        {
            var sb = new System.Text.StringBuilder();
            foreach (int fileIndex in CalFiles.Keys)
            {
                try
                {
                    // The key comes from the dictionary itself, so the lookup inside WriteCalFile
                    // cannot fail. Exceptions caught below therefore come from Update.
                    WriteCalFile(fileIndex);
                }
                catch (Exception ex)
                {
                    sb.Append(string.Format("Exception storing cal file: {0}: {1}", fileIndex, ex.Message));
                    sb.Append(", ");
                }
            }
            if (sb.Length > 0)
            {
                throw new Exception(sb.ToString());
            }
        }

        /// <summary>
        /// Reset all CalFiles
        /// </summary>
        /// <param name="alignmentFiles">should alignmnet files be included in the reset</param>
        /// <param name="factoryFiles">shold factory datafles be included in the reset</param>
        public void ResetAllCalFiles(bool alignmentFiles, bool factoryFiles, bool purgeLocal)
        {
            var sb = new System.Text.StringBuilder();
            // Each file is chosen by its alignment flag alone: alignment files follow
            // alignmentFiles, all others follow factoryFiles. Passing both as false resets
            // nothing.
            foreach (int fileIndex in CalFiles.Keys)
            {
                CalFile cf = CalFiles[fileIndex];
                if (cf.IsAlignmentFile)
                {
                    if (!alignmentFiles)
                    {
                        continue;
                    }
                }
                else
                {
                    if (!factoryFiles)
                    {
                        continue;
                    }
                }

                // No try block is needed because ResetCalFile records its own exceptions in sb.
                cf.ResetCalFile(purgeLocal,sb);
            }
            if (sb.Length > 0)
            {
                throw new Exception(sb.ToString());
            }
        }

        public bool DiagnosticInfoAlignmentsRequired()
        {
            // return true if any alignment calfiles were loaded from default
            foreach (int fileIndex in CalFiles.Keys)
            {
                CalFile cf = CalFiles[fileIndex];
                // A file counts only if it is not default-only, not optional, is an alignment file
                // and was loaded from default. The first such file is traced and ends the search.
                if (!cf.IsDefaultOnly)
                {
                    if (!cf.IsOptional)
                    {
                        if (cf.IsAlignmentFile)
                        {
                            if (cf.LoadedFromDefault)
                            {
                                PhysicsTrace.Trace(TraceEventType.Information, String.Format(" CalFile {0} was loaded from default, Alignments are required", fileIndex));
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        public bool DiagnosticInfoFactoryCalRequired()
        {
            // return true if any factory cal data is missing (and cal files were loaded from default)
            foreach (int fileIndex in CalFiles.Keys)
            {
                CalFile cf = CalFiles[fileIndex];
                // Uses the same filter as DiagnosticInfoAlignmentsRequired, but looks at
                // non-alignment files, which this class treats as factory cal.
                if (!cf.IsDefaultOnly)
                {
                    if (!cf.IsOptional)
                    {
                        if (!cf.IsAlignmentFile)
                        {
                            if (cf.LoadedFromDefault)
                            {
                                PhysicsTrace.Trace(TraceEventType.Information, String.Format(" CalFile {0} was loaded from default, Factory Cal is required", fileIndex));
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Backups all CalFiles up to a zip file
        /// </summary>
        /// <param name="filename">root filename to backup file to</param>
        /// <param name="includeAlignmentFiles">should alignmnet files be included in the backup</param>
        /// <param name="includeFactoryFiles">shold factory datafles be included in the backup</param>
        /// <param name="includeFlashCache">should the flash cache datafles be included in the backup</param>
        public void BackupAllCalFiles(string filename, bool includeAlignmentFiles, bool includeFactoryFiles, bool includeFlashCache)
        {
            var sb = new System.Text.StringBuilder();

            string baseDir = BasePath;

            string fullFilename = Path.Combine(baseDir, filename);

            // ZipArchiveMode.Create needs a fresh file, so any earlier backup with this name is
            // deleted first and replaced rather than added to.
            if (File.Exists(fullFilename))
            {
                File.Delete(fullFilename);
            }

            string baseDirFordelta = baseDir;
            // The trailing backslash is added so that removing the prefix from each entry name
            // leaves no leading separator. With BasePath D:\Cal, the file D:\Cal\Align\a.dat is
            // stored as Align\a.dat.
            if (!baseDirFordelta.EndsWith(@"\"))
            {
                baseDirFordelta += @"\";
            }
            PhysicsTrace.Trace(TraceEventType.Information, string.Format("Backup CalFiles => {0}", fullFilename));

            using (ZipArchive archive = ZipFile.Open(fullFilename, ZipArchiveMode.Create))
            {
               

                // Filters run in this order: default-only files are always skipped, then the
                // alignment or factory flag decides, then flash files also need includeFlashCache.
                foreach (int fileIndex in CalFiles.Keys)
                {
                    CalFile cf = CalFiles[fileIndex];

                    if (cf.IsDefaultOnly)
                    {
                        continue;                    
                    }

                    if (cf.IsAlignmentFile)
                    {
                        if (!includeAlignmentFiles)
                        {
                            continue;
                        }
                    }
                    else
                    {
                        if (!includeFactoryFiles)
                        {
                            continue;
                        }
                    }

                    if (cf.IsFlashFile && !includeFlashCache)
                    {
                        continue;
                    }

                    try
                    {
                        string fullname = cf.FullFileName;

                        if (File.Exists(fullname))
                        {
                            string deltaname = fullname.Replace(baseDirFordelta, "");

                            PhysicsTrace.Trace(TraceEventType.Information, string.Format(" Bkup {0} => {1}", fileIndex, deltaname));
                            archive.CreateEntryFromFile(fullname, deltaname);
                        }
                        else
                        {
                            string msg = string.Format("Error backing up {0}: {1}", fileIndex, "File does not exist");

                            // A missing optional file is only traced and does not fail the backup.
                            // A missing required file is recorded and makes the method throw once
                            // the archive is closed.
                            if (!cf.IsOptional)
                            {
                                sb.Append(msg);
                                sb.Append(", ");
                                PhysicsTrace.Trace(TraceEventType.Warning, msg + " " + fullname);
                            }
                            else
                            {
                                PhysicsTrace.Trace(TraceEventType.Information, " *Optional : " + msg);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        sb.Append(string.Format("Error backing up {0}: {1}", fileIndex, ex.Message));
                        sb.Append(", ");
                    }
                }
            }

            // This check sits after the using block, so the zip has already been disposed and
            // holds every entry added before the exception is thrown.
            if (sb.Length > 0)
            {
                string msgAll = sb.ToString();
                PhysicsTrace.Trace(TraceEventType.Error, msgAll);
                throw new Exception(msgAll);
            }
        }

        List<string> GenerateCode()
        {
            List<string> ret = new List<string>();
            // Lines come in dictionary order, not sorted by number, and include the info entry.
            foreach (CalFile cal in CalFiles.Values)
            {
                ret.Add(cal.CreateFileConstantDefinition());
            }
            return ret;
        }

        /// <summary>
        /// Write a .cs file containing the definition constants
        /// </summary>
        /// <param name="name">file name to create</param>
        /// <returns>true is OK, else false</returns>
        public bool WriteConstDefinitionFile(string name)
        {
            try
            {
                List<string> lines = GenerateCode();
                // StreamWriter replaces any existing file with this name. Any exception, including
                // one raised while generating the lines, is traced and turned into false.
                using (TextWriter t = new StreamWriter(name))
                {
                    foreach (string line in lines)
                    {
                        t.WriteLine(line);
                    }
                }
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("WriteConstDefinitionFile", ex);
                return false;
            }
            return true;
        }


        List<string> GenerateCsvDocumentation()
        {

            List<string> ret = new List<string>();
            ret.Add(CalFile.CreateInfoCsvHeader());

            // Keys are sorted so the CSV rows follow the header in ascending file number.
            List<int> keys = CalFiles.Keys.ToList();
            keys.Sort();

            foreach (int index in keys)
            {
                CalFile cal = CalFiles[index];
                ret.Add(cal.CreateInfoCsv());
            }
            return ret;
        }

        /// <summary>
        /// Write a .csv file containing CalFile documentation (to aid with easy view)
        /// </summary>
        /// <param name="name">file name to create</param>
        /// <returns>true is OK, else false</returns>
        public bool WriteCsvDocFile(string name)
        {
            try
            {
                List<string> lines = GenerateCsvDocumentation();
                using (TextWriter t = new StreamWriter(name))
                {
                    foreach (string line in lines)
                    {
                        t.WriteLine(line);
                    }
                }
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("WriteCsvDocFile", ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check and create paths for calibration files folders
        /// </summary>
        /// <param name="pathToCheck">fully qualified path to check</param>
        /// <returns>ok status</returns>
        bool CheckAndCreatePath(string pathToCheck)
        {
            bool ok = false;
            try
            {
                // GetFullPath resolves a relative path against the current directory before the
                // existence check. CreateDirectory also creates any missing parent folders.
                string dir = Path.GetFullPath(pathToCheck);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                ok = true;
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("Unable to create calfile path for: " + pathToCheck, ex);
            }
            return ok;
        }

        /// <summary>
        /// DriverStartup - loads up CalFiles and reports on success/failure
        /// </summary>
        public void StartupLoadCalFiles(bool reportAlignmentBackupFileError, ConcurrentBag<string> errList, List<CalFile> calFiles = null )
        {
            // With no list, every registered file is loaded. With a list, only its file numbers
            // are used and each is still looked up in CalFiles, so a CalFile object that was never
            // added is reported as unknown rather than loaded.
            IEnumerable<int> fileIndices = calFiles == null ? this.CalFiles.Keys : calFiles.Select(s => s.FileNumber);
            
            // ToArray takes a copy of the numbers, so the loop does not enumerate the dictionary's
            // live key collection.
            foreach (int fileIndex in fileIndices.ToArray() )
            {
                try
                {
                    PhysicsTrace.Trace(TraceEventType.Verbose, "Load Cal File: " + fileIndex);

                    if (!this.CalFiles.ContainsKey(fileIndex))
                    {
                        string msg = "Can't Load Unknown Cal File: " + fileIndex.ToString();
                        PhysicsTrace.Trace(TraceEventType.Critical, msg);
                        errList.Add(msg);
                        continue;
                    }

                    CalFile cal = this.CalFiles[fileIndex];

                    // StartUpLoadPerformed means a second call skips files already handled, even
                    // those whose first load fell back to defaults. The flag is set only after
                    // StartUpCalFileLoad returns, so a file whose load threw is tried again on the
                    // next call.
                    if ( !cal.StartUpLoadPerformed)
                    {
                        StartUpCalFileLoad(cal, reportAlignmentBackupFileError, errList);
                        cal.StartUpLoadPerformed = true;
                    }
                }
                catch (Exception ex)
                {
                    errList.Add(string.Format("Exception Loading cal file: {0}: {1}", fileIndex, ex.Message));
                }

            }
        }

        public void StartUpCalFileLoad(CalFile calfile, bool reportAlignmentBackupFileError, ConcurrentBag<string> errList)
        {
            
            // Loads from the cache with notification off. Unlike the other load paths, only an
            // exact Success skips the checks below; adjusted statuses are accepted only when the
            // file's LoadingFlexibility allows them.
            CalFile.LoadSuccess status = calfile.Load(true, false);

            if (status != CalFile.LoadSuccess.Success)
            {
                string msg = CalFile.CalFileInitErrorMessage(status, calfile.FileName, calfile.FileNumber);

                bool hasError = false;
                // For example, a file with AllowRowExpansion that returns SuccessWithRowsAdjusted
                // is only traced as adjusted. The same file returning SuccessWithColumnsAdjusted,
                // or any failure status, is an error. ExactSize falls through to the else branch,
                // so any status other than Success is an error.
                if (calfile.LoadingFlexibility == CalFile.LoadingFlexibilityType.AllowRowExpansion)
                {
                    hasError = !(status == CalFile.LoadSuccess.SuccessWithRowsAdjusted);
                }
                else if (calfile.LoadingFlexibility == CalFile.LoadingFlexibilityType.AllowColumnExpansion)
                {
                    hasError = !(status == CalFile.LoadSuccess.SuccessWithColumnsAdjusted);
                }
                else if (calfile.LoadingFlexibility == CalFile.LoadingFlexibilityType.AllowColumnAndRowExpansion)
                {
                    // The combined mode accepts any of the three adjusted results, but still
                    // treats every failure status as an error.
                    hasError = ( (status != CalFile.LoadSuccess.SuccessWithColumnsAndRowsAdjusted)
                                && (status != CalFile.LoadSuccess.SuccessWithColumnsAdjusted)
                                && (status != CalFile.LoadSuccess.SuccessWithRowsAdjusted));                              
                }
                else
                {
                    hasError = true;
                }

                if (hasError)
                {
                    // Alignment is tested before optional, so an optional alignment file still
                    // clears AllAlignmentDataLoadedOk. Only required non-alignment files clear
                    // AllCalDataLoadedOk and go into errList.
                    if (calfile.IsAlignmentFile)
                    {
                        AllAlignmentDataLoadedOk = false;
                        PhysicsTrace.Trace(TraceEventType.Information, "Alignment data not loaded: " + msg);
                    }
                    else if (calfile.IsOptional)
                    {
                        PhysicsTrace.Trace(TraceEventType.Verbose, "Optional data not loaded: " + msg);
                    }
                    else
                    {
                        AllCalDataLoadedOk = false;
                        PhysicsTrace.Trace(TraceEventType.Error, msg);
                        errList.Add(msg);
                    }


                    PhysicsTrace.Trace(TraceEventType.Error, "Loading default data for Cal File Number: " + calfile.FileNumber);

                    // Attempt default load
                    CalFile.LoadSuccess status2 = calfile.Load(true, false, true);
                    // The default load must return exactly Success, so an adjusted status here is
                    // also reported. Alignment files reach errList only when
                    // reportAlignmentBackupFileError is set, while every other file's failure is
                    // added, optional ones included.
                    if (status2 != CalFile.LoadSuccess.Success)
                    {
                        string msg2 = "Default load of " + CalFile.CalFileInitErrorMessage(status2, calfile.FileName, calfile.FileNumber);
                        PhysicsTrace.Trace(TraceEventType.Error, msg2);

                        if (calfile.IsAlignmentFile)
                        {
                            if (reportAlignmentBackupFileError)
                            {
                                errList.Add(msg2);
                            }
                        }
                        else
                        {
                            errList.Add(msg2);
                        }
                    }
                }
                else
                {
                    PhysicsTrace.Trace(TraceEventType.Information, "Data Adjusted: " + msg);
                }
            }

            // Now we can check the temperature
            if (calfile.RequiresTemperature)
            {
                // This check runs whether or not a default load happened. A stored temperature
                // below 0.1, including 0, is only traced and adds nothing to errList or the load
                // flags.
                if (calfile.Temperature < 0.1)
                {
                    PhysicsTrace.Trace(TraceEventType.Error, string.Format("CalFile[{0}] missing Temperature data.", calfile.FileNumber));
                }
            }
        }

        /// <summary>
        /// driver calfiles
        /// </summary>
        /// <param name="newCalFiles"></param>
        public void AddFilesToCalManager(List<CalFile> newCalFiles, List<string> errList)
        {
            foreach (CalFile cf in newCalFiles)
            {
                try
                {
                    // Dictionary.Add throws ArgumentException for a number already present. The
                    // first file registered under a number is kept, the later one is dropped with
                    // a warning, and the loop carries on with the remaining files.
                    CalFiles.Add(cf.FileNumber, cf);
                }
                catch (ArgumentException)
                {
                    string msg = "Warning - Duplicate CalFile Number: " + cf.FileNumber;
                    PhysicsTrace.Trace(TraceEventType.Critical, msg);
                    errList.Add(msg);
                    // ignore duplicates
                }
            }
        }

    }
}
