using System;
using System.Diagnostics;
using System.Linq;
using System.IO;

namespace Keysight.ObtPhysics.NG.Core.CalFiles
{
    /// <summary>
    /// Base for one calibration table, held as a flat array of doubles addressed by index, row/col
    /// or sub-table/row/col; subclasses supply storage, loading and writing.
    /// </summary>
    public abstract class CalFile
    {

        protected int m_defaultSubTable;

        private bool m_UpdatedCreationDateTime;

        public int RequiresVersion { get; set; } = -1;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="filename"> filename </param>
        /// <param name="fileNumber"> fileNumber (ID) </param>
        public CalFile(string filename, int fileNumber)
        {
            FileNumber = fileNumber;
            FileName = filename;

            // FileNotFound is the starting status until a Load sets something else.
            LoadStatus = LoadSuccess.FileNotFound;
            // One sub-table by default, so the two-index accessor uses plain row * ColSize + col
            // addressing.
            SubTableSize = 1;
        }

        /// <summary>
        /// delegates
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public delegate void ItemChangedEventHandler(object sender, CalFileChangedEventArgs e);

        /// <summary>
        /// Event
        /// </summary>
        public event ItemChangedEventHandler ItemChanged;

        /// <summary>
        /// Clear the entire array
        /// </summary>
        public abstract void ClearAll();

        /// <summary>
        /// Read a value - note that the row col values must be computed using knowledge of col size
        /// </summary>
        /// <param name="index"> index </param>
        /// <returns></returns>
        public abstract double GetValue(int index);              // read a value

        /// <summary>
        /// Read a range of values
        /// </summary>
        /// <param name="startindex">start index</param>
        /// <param name="endindex">end index</param>
        /// <param name="value">value</param>
        public abstract void GetRangeValues(int startindex, int endindex, out double[] value);

        /// <summary>
        /// Read a column
        /// </summary>
        /// <param name="colindex"> index of column </param>
        /// <param name="value">value</param>
        public abstract void GetColValues(int colindex, out double[] value);     // read a full column

        /// <summary>
        /// Read a row
        /// </summary>
        /// <param name="rowindex">index of row</param>
        /// <param name="value">value</param>
        public abstract void GetRowValues(int rowindex, out double[] value);     // read a full row

        /// <summary>
        /// Searches for a value within the array
        /// </summary>
        /// <param name="value">value to search for</param>
        /// <param name="startIndex">start index amd search direction - ascending or descending</param>
        /// <param name="length">no of elements to search over</param>
        /// <returns>Index of found value, else int.MinValue (no value), negative index = closest below</returns>
        public abstract int BinarySearch(double value, int startIndex, int length);

        /// <summary>
        /// Sets a calfile value - does not update the file, call Write() to write the file
        /// </summary>
        /// <param name="index">index</param>
        /// <param name="data">value</param>
        public abstract void SetValue(int index, double data);

        /// <summary>
        /// Sets a range of values - does not update the file, call Write() to write the file
        /// </summary>
        /// <param name="startindex">start index</param>
        /// <param name="endindex">end index</param>
        /// <param name="value">value</param>
        public abstract void SetRangeValues(int startindex, int endindex, double[] value);

        /// <summary>
        /// Load CalFile
        /// </summary>
        /// <param name="smartLoadFromCache">true if smart load from cal fie cache, false force load</param>
        /// <param name="notify">true notify about load</param>
        /// <param name="loadDefault">should this cal file be loaded from the default file</param>
        public abstract LoadSuccess Load(bool smartLoadFromCache, bool notify = true, bool loadDefault = false, bool import = false);

        /// <summary>
        /// Update CalFile
        /// 
        /// Writes the local storage to the file store
        /// Should be called after SetValue operations otherwuse the changes will be lost
        /// </summary>
        public abstract void Update();

        /// <summary>
        /// Gets/Sets The Filename of the CalFile
        /// </summary>
        public string FileName { get; protected set; }

        /// <summary>
        /// Gets/Sets The Full Filename of the CalFile
        /// </summary>
        public string FullFileName { get; protected set; }

        /// <summary>
        /// Gets The Import Directory of the CalFile
        /// </summary>
        public string ImportDirectory
        {
            get
            {
                // A fixed absolute import directory that is the same for every file and every
                // machine.
                return "E:\\AlignDataStorage\\IMPORT\\";
            }
        }

        /// <summary>
        /// Gets/Sets The File Number of the CalFile
        /// </summary>
        public int FileNumber { get; protected set; }

        /// <summary>
        /// Gets/Sets The Size of the Cal File
        /// </summary>
        public int Size { get; protected set; }

        /// <summary>
        /// Gets/Sets The Size of a Row in the File
        /// </summary>
        public int ColSize { get; protected set; }

        /// <summary>
        ///  Gets/Sets the valid colsize
        /// </summary>
        public int ValidColSize { get; set; }

        /// <summary>
        /// Gets/Sets The Row Size of the File
        /// </summary>
        public int RowSize { get; protected set; }

        /// <summary>
        ///  Gets/Sets the valid rowsize
        /// </summary>
        public int ValidRowSize { get; set; }

        /// <summary>
        /// Gets/Sets The Sub-Table Size of the File
        /// </summary>
        public int SubTableSize { get; protected set; }

        /// <summary>
        /// Gets/Sets The Sub Table number for the default file
        /// </summary>
        public int DefaultSubTable
        {
            get
            {
                return m_defaultSubTable;
            }

            set
            {
                // Values outside 0..SubTableSize-1 are silently ignored, so SubTableSize must be
                // set before DefaultSubTable.
                if (value >= 0 && value < SubTableSize)
                {
                    m_defaultSubTable = value;
                }
            }
        }

        /// <summary>
        ///  Gets/Sets LoadedFromDefault, which indcates whether the CalFile is using the Specified Default
        /// </summary>
        public bool LoadedFromDefault { get; set; }

        /// <summary>
        /// Gets/Sets IsFlashFile which indicates whether the CalFile is a temporariy flash file
        /// </summary>
        public bool IsFlashFile { get; protected set; }

        /// <summary>
        /// Gets/Sets IsAlignmentFile which indicates whether the CalFile is an alignment file or not
        /// </summary>
        public bool IsAlignmentFile { get; protected set; }

        /// <summary>
        /// Gets/Sets IsOptional which indicates whether the CalFile is optional or not
        /// </summary>
        public bool IsOptional { get; protected set; }

        /// <summary>
        /// Gets/Sets if CalFile uses Temperature Data.
        /// </summary>
        public bool RequiresTemperature { get; protected set; }

        /// <summary>
        /// Gets/Sets IsDefaultOnly.  Which means a File does not exist, and is only loaded via Resource.
        /// </summary>
        public bool IsDefaultOnly { get; protected set; }

        /// <summary>
        /// Gets/Sets The Load Flexibility for the CalFile
        /// </summary>
        public LoadingFlexibilityType LoadingFlexibility { get; protected set; }

        /// <summary>
        /// Gets/Sets StartUpLoadPerformed which indicates whjether a start up CalFile load has occurred or not
        /// </summary>
        public bool StartUpLoadPerformed { get; set; }

        /// <summary>
        /// Gets/Sets LoadStatus which indicates the CalFile Load Status
        /// </summary>
        public CalFile.LoadSuccess LoadStatus { get;  protected set; }

        /// <summary>
        /// Gets/Sets CalFileCreationDateTime which represents the time a CalFile was last written (i.e. when it was created)
        /// </summary>
        public DateTime CreationDateTime { get; private set; }

        /// <summary>
        /// Sets the CreationDateTime to a specific date, which over-writes the Automatic setting which will be Now()
        /// when a CalFile Write operation occurs
        /// </summary>
        /// <param name="dt">date to set</param>
        public void SetExplictCreationDateTime(DateTime dt)
        {
            // Marks the date as explicit so the next UpdateCreationDateTime keeps it rather than
            // using Now.
            m_UpdatedCreationDateTime = true;
            CreationDateTime = dt;
        }

        /// <summary>
        /// Sets CreationDateTime to a specific date, which over-writes the Automatic setting which will be Now()
        /// when a CalFile Write operation occurs
        /// </summary>
        /// <param name="dt">date to set</param>
        public void SetCreationDateTime(DateTime dt)
        {
            m_UpdatedCreationDateTime = false;
            CreationDateTime = dt;
        }

        /// <summary>
        /// Automatically sets CalFileCreationDateTime which represents the time a CalFile was last written (i.e. when it was created)
        /// ONLY if the SetCalFileCreationDateTime has not been previously called which indicates the date has been explicitly set
        /// </summary>
        public void UpdateCreationDateTime()
        {
            if (!m_UpdatedCreationDateTime)
            {
                // The explicit date lasts for one update only; the flag is cleared afterwards, so
                // the following update uses Now again.
                CreationDateTime = DateTime.Now;
            }
            m_UpdatedCreationDateTime = false;
        }

        ////////////////////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Gets/Sets Temperature which tells us the Temperature from when an Alignment Operation was performed
        /// </summary>
        public double Temperature { get; set; }

        /// <summary>
        /// Gets/Sets Version which tells us what is the current version loaded up.
        /// </summary>
        public int Version { get; set; }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double this[int index]                       // index accessor
        {
            get
            {
                return this.GetValue(index);
            }
            set
            {
                this.SetValue(index, value);
            }
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double this[int row, int col]                // row, col accessor
        {
            get
            {
                if (SubTableSize > 1)
                {
                    // With more than one sub-table, row/col access goes to DefaultSubTable.
                    return this[DefaultSubTable, row, col];
                }

                int index = row * ColSize + col;
                return this.GetValue(index);
            }

            set
            {
                if (SubTableSize > 1)
                {
                    this[DefaultSubTable, row, col] = value;
                    return;
                }

                int index = row * ColSize + col;
                this.SetValue(index, value);
            }
        }
        /// <summary>
        /// Gets the value at the specified position (index) or set the value at the specified position.
        /// </summary>
        /// <param name="subTable">Indexes the sub-table whose values is to be accessed.</param>
        /// <param name="row">Indexes the row whose value is to be accessed.</param>
        /// <param name="col">Indexes the column whose value is to be accessed.</param>
        /// <returns>The value at the specified position (index).</returns>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        public double this[int subTable, int row, int col]   // row, col accessor
        {
            get
            {
                int rowsCols = RowSize * ColSize;
                // The flat index steps over whole sub-tables first; e.g. RowSize 4, ColSize 3,
                // subTable 1, row 2, col 1 gives 12 + 7 = 19. No bounds are checked here.
                int index = (subTable * rowsCols) + (row * ColSize + col);
                return this.GetValue(index);
            }

            set
            {
                int rowsCols = RowSize * ColSize;
                int index = (subTable * rowsCols) + (row * ColSize + col);
                this.SetValue(index, value);
            }
        }

        /// <summary>
        /// Erase Currently Loaded Cal File contents
        /// </summary>
        public virtual void PurgeFile()
        {
        }
        /// <summary>
        /// Reset cal file to original and (optionally purge) local file
        /// </summary>
        /// <param name="purgeLocal">purge local copy of file</param>
        /// <param name="sb">string buidler used to report any errors so please don't cause any</param>
        public void ResetCalFile(bool purgeLocal, System.Text.StringBuilder sb)
        {
            try
            {
                // The defaults are reloaded before the optional purge, so memory keeps the default
                // values even after the local copy is removed.
                CalFile.LoadSuccess success = this.Load(false, true, true, false);

                if (!CalFile.IsSuccess(success))
                {
                    string msg = "Reload of " + CalFile.CalFileInitErrorMessage(success, this.FileName, this.FileNumber);
                    sb.Append(msg);
                    sb.Append(", ");
                }
            }
            catch (Exception ex)
            {
                sb.Append(string.Format("Exception loading default cal file: {0}: {1}", this.FileNumber, ex.Message));
                sb.Append(", ");
            }

            // Purging runs even if the default load failed; both failures are recorded in sb.
            try
            {
                if (purgeLocal)
                {
                    this.PurgeFile();
                }
            }
            catch (Exception ex)
            {
                sb.Append(string.Format("Exception purging cal file: {0}: {1}", this.FileNumber, ex.Message));
                sb.Append(", ");
            }
        }

        /// <summary>
        /// Sends out ItemChange Notification for All Cal Items so as to set up external data structures.
        /// </summary>
        public void DoNotify()
        {
            // Raises one event per element, from 0 to Size-1, so a Size of 0 raises none.
            if (this.ItemChanged != null)
            {
                for (int i = 0; i < this.Size; i++)
                {
                    double value = this.GetValue(i);
                    this.ItemChanged(this, new CalFileChangedEventArgs(i, value));
                }
            }
        }

        /// <summary>
        /// Raises ItemChanged Event
        /// </summary>
        /// <param name="index"> index </param>
        /// <param name="value"> value </param>
        protected void SendItemChanged(int index, double value)
        {
            if (this.ItemChanged != null)
            {
                this.ItemChanged(this, new CalFileChangedEventArgs(index, value));
            }
        }

        /// <summary>
        /// Load Success Type
        /// </summary>
        public enum LoadSuccess
        {

            // Failures
            HeaderReadProtocolError = -103,
            /// <summary>
            /// Negative values are failures and zero or positive values are successes; IsSuccess
            /// depends on this sign rule.
            /// </summary>
            FileReadProtocolError = -102,
            WrongVersionFound = -7,

            FileNotFound = -6,
            CheckSumError = -5,
            InvalidHeaderError = -4,
            HeaderReadError = -3,
            FileReadError = -2,

            // Successes
            Success = 0,
            /// <summary>
            /// The adjusted values 1 and 2 combine to 3, the same numbering LoadingFlexibilityType
            /// uses.
            /// </summary>
            SuccessWithRowsAdjusted = 1,
            SuccessWithColumnsAdjusted = 2,
            SuccessWithColumnsAndRowsAdjusted = 3
        }   

        /// <summary>
        /// Loading Flexibility Type
        /// </summary>
        public enum LoadingFlexibilityType
        {
            ExactSize = 0,
            AllowRowExpansion = 1,
            AllowColumnExpansion = 2,
            AllowColumnAndRowExpansion = 3
        }

        /// <summary>
        /// Cal File initalization error message
        /// </summary>
        /// <param name="success">Load Success</param>
        /// <param name="fullFileName">fully qualified filename</param>
        /// <param name="FileNumber">file number</param>
        /// <returns>error message</returns>
        public static string CalFileInitErrorMessage(LoadSuccess success, string fullFileName, int FileNumber)
        {
            string msg;
            switch (success)
            {
                case LoadSuccess.HeaderReadProtocolError:
                    msg = string.Format("CalFile[{0}] header could not be read due to protocol errors to external device", FileNumber);
                    break;
                case LoadSuccess.FileReadProtocolError:
                    msg = string.Format("CalFile[{0}] data could not be read due to protocol errors to external device", FileNumber);
                    break;
                case LoadSuccess.WrongVersionFound:
                    msg = string.Format("CalFile[{0}] wrong version found: {1}", FileNumber, fullFileName);
                    break;
                case LoadSuccess.FileNotFound:
                    msg = string.Format("CalFile[{0}] missing: {1}", FileNumber, fullFileName);
                    break;
                case LoadSuccess.CheckSumError:
                    msg = string.Format("CalFile[{0}] checksum error", FileNumber);
                    break;
                case LoadSuccess.InvalidHeaderError: // magic number error
                    msg = string.Format("CalFile[{0}] invalid header", FileNumber);
                    break;
                case LoadSuccess.HeaderReadError:
                    msg = string.Format("CalFile[{0}] header read error", FileNumber);
                    break;
                case LoadSuccess.FileReadError:
                    msg = string.Format("CalFile[{0}] data read error", FileNumber);
                    break;
                case LoadSuccess.Success:
                    msg = "No error";
                    break;
                case LoadSuccess.SuccessWithRowsAdjusted:
                    msg = string.Format("CalFile[{0}] had empty data rows", FileNumber);
                    break;
                case LoadSuccess.SuccessWithColumnsAdjusted:
                    msg = string.Format("CalFile[{0}] had empty data columns", FileNumber);
                    break;
                case LoadSuccess.SuccessWithColumnsAndRowsAdjusted:
                    msg = string.Format("CalFile[{0}] had empty data columns and rows", FileNumber);
                    break;
                default:
                    msg = string.Format("CalFile[{0}] Error", FileNumber);
                    break;
            }
            return msg;
        }

        /// <summary>
        /// If Load was a Success
        /// </summary>
        /// <param name="success">reason for failure</param>
        /// <returns></returns>
        public static bool IsSuccess(LoadSuccess success)
        {
            // Adjusted-size results count as success here; StartUpCalFileLoad is stricter and
            // checks them against LoadingFlexibility.
            return (int)success >= 0;
        }

        /// <summary>
        /// create file constant definition used for internal build file only
        /// </summary>
        /// <returns>string</returns>
        public virtual string CreateFileConstantDefinition()
        {
            // FileName is used as part of a C# identifier, so names with characters that are not
            // valid there give constants that do not compile.
            return string.Format("\t/// <summary>CalFile {0}: {1}</summary>\r\n", FileName, FileNumber) +
                   string.Format("\tpublic const int CAL_FN_{0} = {1};", FileName, FileNumber);
        }

        /// <summary>
        /// Fields are joined with ", " and not quoted, so a FileName containing a comma shifts the
        /// later columns.
        /// </summary>
        public string CreateInfoCsv()
        {
            // "FileNumber, FileName, SubTableSize, RowSize, ColSize, Version, Alignment, FlashCache, Generated-Internally, Optional, Temperature, Description";

            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append(this.FileNumber);
            sb.Append(", ");

            sb.Append(this.FileName);
            sb.Append(", ");

            sb.Append(this.SubTableSize);
            sb.Append(", ");

            sb.Append(this.RowSize);
            sb.Append(", ");

            sb.Append(this.ColSize);
            sb.Append(", ");

            sb.Append(this.Version);
            sb.Append(", ");

            sb.Append(this.IsAlignmentFile ? "Y" : "N");
            sb.Append(", ");

            sb.Append(this.IsFlashFile ? "Y" : "N");
            sb.Append(", ");

            sb.Append(this.IsDefaultOnly ? "Y" : "N");
            sb.Append(", ");

            sb.Append(this.IsOptional ? "Y" : "N");
            sb.Append(", ");

            sb.Append(this.RequiresTemperature ? "Y" : "N");
            sb.Append(", ");

            // description is on the decendant drivers, generated in driver.

            sb.Append("...");

            return sb.ToString();
        }

        public static string CreateInfoCsvHeader()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            sb.Append("FileNumber");
            sb.Append(", ");

            sb.Append("FileName");
            sb.Append(", ");

            sb.Append("SubTableSize");
            sb.Append(", ");

            sb.Append("RowSize");
            sb.Append(", ");

            sb.Append("ColSize");
            sb.Append(", ");

            sb.Append("Version");
            sb.Append(", ");

            sb.Append("Alignment");
            sb.Append(", ");

            sb.Append("Flash");
            sb.Append(", ");

            sb.Append("Internal Gen");
            sb.Append(", ");

            sb.Append("Optional");
            sb.Append(", ");

            sb.Append("Requires Temp");
            sb.Append(", ");

            sb.Append("Description");

            return sb.ToString();
        }
    }

}
