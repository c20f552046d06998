using System;
using System.Collections.Generic;
using System.Linq;
using Keysight.ObtPhysics.NG.Core.CalFiles;

namespace Keysight.ObtPhysics.NG.Core.CalFiles
{
    /// <summary>
    /// Sparse in-memory cal file: only written cells are stored, all others read as 0, so memory
    /// grows with writes, not with Size.
    /// </summary>
    internal class CalFileMemInfo : CalFile
    {
        private Dictionary<int, double> m_cache = new Dictionary<int, double>();

        public CalFileMemInfo(String basepath, string hwId, CalFileDefaultStream defaultStream, XmlCreator.CalFileSettings prop) : base(prop.FileName, prop.FileNumber)
        {
            int cols = prop.ColSize;
            int rows = prop.RowSize;

            // Zero or negative dimensions are rejected because Size and the row/column readers
            // depend on them.
            if (cols <= 0 || rows <= 0)
                throw new Exception("Illegal cal file Size");

            ColSize = cols;
            RowSize = rows;

            ValidColSize = ColSize;
            ValidRowSize = RowSize;

            Size = cols * rows;

            IsDefaultOnly = true;
            IsFlashFile = false;
            IsAlignmentFile = false;
            LoadingFlexibility = LoadingFlexibilityType.ExactSize;
            FullFileName = FileName;

            // Fixed creation date so the table reports the same timestamp on every run.
            SetCreationDateTime(new DateTime(1984, 1, 22));
        }

        /// <summary>
        /// Clears the calfile contents. Causes all content to be zero.
        /// </summary>
        public override void ClearAll()
        {
            // Clearing the dictionary makes every cell read 0 again; listeners are then notified
            // once.
            m_cache.Clear();
            DoNotify();
        }

        /// <summary>
        /// Returns the value of the specified indexed cell as a double.
        /// </summary>
        /// <param name="index">Index of cell to return.</param>
        /// <returns>Cell's value, as a double.</returns>
        public override double GetValue(int index)
        {
            double value;
            if (!m_cache.TryGetValue(index, out value))
                value = 0;
            return value;
        }

        /// <summary>
        /// Returns a range of values from the calfile.
        /// </summary>
        /// <param name="startindex">Start index of desired range.</param>
        /// <param name="endindex">End index + 1 of desired range.</param>
        /// <param name="value">Output export parameter double[].</param>
        public override void GetRangeValues(int startindex, int endindex, out double[] value)
        {
            value = new double[endindex - startindex];
            int ind = 0;
            for (int i = startindex; i < endindex; ++i)
                value[ind++] = GetValue(i);
        }

        /// <summary>
        /// Get values of a specified column.
        /// </summary>
        /// <param name="colindex">Index of column to get.</param>
        /// <param name="value">Export double[] paramter containing resulting values.</param>
        public override void GetColValues(int colindex, out double[] value)
        {
            value = new double[RowSize];
            int ind = colindex;
            for (int i = 0; i < RowSize; ++i)
            {
                value[i] = GetValue(ind);
                ind += ColSize;
            }
        }


        /// <summary>
        /// Get values of a specified row.
        /// </summary>
        /// <param name="rowindex">Index of row to get.</param>
        /// <param name="value">Export double[] paramter containing resulting values.</param>
        public override void GetRowValues(int rowindex, out double[] value)
        {
            value = new double[ColSize];
            int ind = rowindex * ColSize;
            for (int i = 0; i < ColSize; ++i)
                value[i] = GetValue(ind++);
        }

        /// <summary>
        /// Sets the value of the specified indexed cell to the given value.
        /// </summary>
        /// <param name="index">Index of cell to set.</param>
        /// <param name="value">Value to set cell to.</param>
        public override void SetValue(int index, double value)
        {
            // Adds or overwrites, so repeated writes to one index keep only the last value.
            if (!m_cache.ContainsKey(index))
                m_cache.Add(index, value);
            else
                m_cache[index] = value;
            // Each cell change is reported individually; SetRangeValues adds one overall
            // notification after the loop.
            SendItemChanged(index, value);
        }

        /// <summary>
        /// Sets a group of values currently in the CalFile as indicated by startindex and endindex
        /// </summary>
        /// <param name="startindex"></param>
        /// <param name="endindex"></param>
        /// <param name="value"></param>
        public override void SetRangeValues(int startindex, int endindex, double[] value)
        {
            int ind = 0;
            for (int i = startindex; i < endindex; ++i)
                SetValue(i, value[ind++]);
            // One bulk notification after the whole range, on top of the per-item events.
            DoNotify();
        }

        /// <summary>
        /// Binary search is not supported for this cal file.
        /// </summary>
        /// <param name="value">Value to search for.</param>
        /// <param name="startIndex">range start index</param>
        /// <param name="length">range length</param>
        public override int BinarySearch(double value, int startIndex, int length)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Loads a CalFile. useCache param is ignored.
        /// </summary>
        public override LoadSuccess Load(bool useCache, bool notify = true, bool defaultData = false, bool import = false)
        {
            LoadStatus = LoadSuccess.Success;
            return LoadSuccess.Success;
        }

        public override void Update()
        {
        }

    }
}
