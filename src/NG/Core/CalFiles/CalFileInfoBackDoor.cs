/*
 * Exposes the cal data manager's file inventory as a read/write pseudo cal file: each row stands
 * for one entry of m_calDataManager.CalFiles, looked up by the row number as key, and each of the
 * ten columns holds one attribute of that entry. Reads split a flat index into row and column,
 * look the entry up and return the attribute as a double, and the range, row and column getters
 * all go through GetValue. Writes take the same path but change only temperature, creation date,
 * version and default sub-table, while two negative indices instead dump the inventory to files.
 */
using System;
using Keysight.ObtPhysics.NG.Core.CalFiles;

namespace Keysight.ObtPhysics.NG.Core.CalFiles
{
    // CalFileInfoBackDoor is created to dump the content of our cal file inventory programmatically from the instrument
    internal class CalFileInfoBackDoor : CalFile
    {
        private CalDataManager m_calDataManager;

        /// <summary>
        /// Number of rows GetColValues returns, independent of RowSize; rows with no matching entry
        /// come back as 0.
        /// </summary>
        private const int MAX_ROWS = 9200;

        public CalFileInfoBackDoor(String filename, int fileNumber, CalDataManager calDataManager)
            : base(filename, fileNumber)
        {
            m_calDataManager = calDataManager;
            ColSize = 10;
            // Size becomes 10 × 1,000,000 = 10,000,000 cells, but no value is stored here:
            // GetValue computes each one on demand from the inventory.
            RowSize = 100000 * 10;

            ValidColSize = ColSize;
            ValidRowSize = RowSize;

            Size = ColSize * RowSize;
            IsFlashFile = false;
            IsAlignmentFile = false;
            LoadingFlexibility = LoadingFlexibilityType.ExactSize;

            IsDefaultOnly = true;
            FullFileName = FileName;

            SetCreationDateTime(DateTime.Now);
        }

        public override void ClearAll()
        {
        }

        public override double GetValue(int index)
        {
            // Index 57 gives findex 5 and cindex 7, so it reads SubTableSize of the entry with key
            // 5; an absent key reads as 0 in every column.
            int findex = index / ColSize;
            int cindex = index % ColSize;

            CalFile calfile;
            if (!m_calDataManager.CalFiles.TryGetValue(findex, out calfile))
                return 0;

            double val = 0;
            switch (cindex)
            {
                case 0:
                    val = calfile.RowSize;
                    break;
                case 1:
                    val = calfile.ColSize;
                    break;
                case 2:
                    val = calfile.Size;
                    break;
                case 3:
                    val = calfile.Temperature;
                    break;
                case 4:
                    val = DateUtil.DateToDouble(calfile.CreationDateTime);
                    break;
                case 5:
                    val = calfile.Version;
                    break;
                case 6:
                    // Column 6 is -1 unless the entry is a flash-backed CalFileArray; column 9
                    // matches no case and reads 0.
                    if (calfile is CalFileArray && calfile.IsFlashFile)
                        val = ((CalFileArray)calfile).FlashOffset; 
                    else
                        val = -1;  // value for non-flash file
                    break;
                case 7:
                    val = calfile.SubTableSize;
                    break;
                case 8:
                    val = calfile.DefaultSubTable;
                    break;
            }

            return val;
        }

        public override void GetRangeValues(int startindex, int endindex, out double[] value)
        {
            // endindex is exclusive: start 20 and end 30 return the ten attributes of entry 2.
            value = new double[endindex - startindex];
            int ind = 0;
            for (int i = startindex; i < endindex; ++i)
                value[ind++] = GetValue(i);
        }

        public override void GetColValues(int colindex, out double[] value)
        {
            value = new double[MAX_ROWS];
            // Stepping by ColSize walks down one column, e.g. colindex 3 reads indices 3, 13, 23
            // and so on, giving the temperatures of entries 0 to 9199.
            int ind = colindex;
            for (int i = 0; i < MAX_ROWS; ++i)
            {
                value[i] = GetValue(ind);
                ind += ColSize;
            }
        }

        public override void GetRowValues(int rowindex, out double[] value)
        {
            value = new double[ColSize];
            int ind = rowindex * ColSize;
            for (int i = 0; i < ColSize; ++i)
                value[i] = GetValue(ind++);
        }

        public override void SetValue(int index, double value)
        {
            // Sentinel indices skip the lookup: -99 writes a constant definition file to a
            // relative path and -100 a CSV document file; the value argument is ignored for both.
            if(index == -99)
                m_calDataManager.WriteConstDefinitionFile(@".\CalFileConst.cs");
            else if (index == -100)
                m_calDataManager.WriteCsvDocFile(@"c:\temp\CalFileDoc.csv");
            else
            {
                int findex = index / ColSize;
                int cindex = index % ColSize;

                CalFile calfile;
                if (!m_calDataManager.CalFiles.TryGetValue(findex, out calfile))
                    return;

                // Columns 0 to 2, 6, 7 and 9 cannot be written here; writes to them, or to an
                // absent key, are dropped without error.
                switch (cindex)
                {
                    case 3:
                        calfile.Temperature = value;
                        break;
                    case 4:
                        DateTime dt = DateUtil.DoubleToDateTime(value);
                        calfile.SetExplictCreationDateTime(dt);
                        break;
                    case 5:
                        // Rounds half away from zero, so 2.5 stores 3 and -2.5 stores -3.
                        calfile.Version = (int)Math.Round(value, MidpointRounding.AwayFromZero);
                        break;
                    case 8:
                        calfile.DefaultSubTable = (int)Math.Round(value, MidpointRounding.AwayFromZero);
                        break;
                    default:
                        break;
                }
            }
        }

        public override void SetRangeValues(int startindex, int endindex, double[] value)
        {
            int ind = 0;
            // Each element goes through SetValue, so a range that covers -99 or -100 also triggers
            // the file dumps.
            for (int i = startindex; i < endindex; ++i)
                SetValue(i, value[ind++]);
        }

        /// <summary>
        /// Binary search is not supported for this cal file.
        /// </summary>
        public override int BinarySearch(double value, int startIndex, int length)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Marks the cal file as loaded. Nothing is read.
        /// </summary>
        /// <returns>returns success.</returns>
        public override LoadSuccess Load(bool useCache, bool notify = true, bool def = false, bool import = false)
        {
            // Sets LoadStatus so callers that check it see this file as loaded, though nothing was
            // read.
            LoadStatus = LoadSuccess.Success;
            return LoadSuccess.Success;
        }
        public override void Update()
        {
        }
    }
}
