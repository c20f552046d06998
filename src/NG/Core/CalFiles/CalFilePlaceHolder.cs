using System;
using Keysight.ObtPhysics.NG.Core.CalFiles;
using Agilent.Physics.Logging;

namespace Keysight.ObtPhysics.NG.Core.CalFiles
{
    /// <summary>
    /// This class is for hardware that are supposed to have cal files but for some reason the customer doesn't have them
    /// their driver tries to read off this class and hence cause a crash
    /// instead of crashing, we'll do a trace on the first attempt and log the error and keep returning 0 to the driver
    /// so they can function albeit without a calfile
    /// </summary>

    internal class CalFilePlaceHolder : CalFile
    {
        /// <summary>
        /// Static flag, shared by every placeholder instance, so the critical trace is logged once
        /// per process, not once per file.
        /// </summary>
        private static Boolean onetime = true;
        public CalFilePlaceHolder(XmlCreator.CalFileSettings prop) : base(prop.FileName, prop.FileNumber)
        {
            int cols = prop.ColSize;
            int rows = prop.RowSize;

            if (cols <= 0 || rows <= 0)
                throw new Exception("Illegal cal file Size");

            ColSize = cols;
            RowSize = rows;

            ValidColSize = ColSize;
            ValidRowSize = RowSize;

            Size = cols * rows;

            IsFlashFile = false;
            IsDefaultOnly = true;
            IsAlignmentFile = false;
            LoadingFlexibility = LoadingFlexibilityType.ExactSize;

            FullFileName = FileName;

            // Fixed placeholder creation date, distinct from other default-only tables.
            SetCreationDateTime(new DateTime(1911,1,1));
        }

        public override void ClearAll() { }

        /// <summary>
        /// Reads always return 0 so drivers keep running without the real table.
        /// </summary>
        public override double GetValue(int index) 
        {
            if (onetime)
            {
                PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, "CalFilePlaceHolder - Attempting to read missing hardware's calfile");
                onetime = false;
            }
            return 0;
        }

        public override void GetRangeValues(int startindex, int endindex, out double[] value)
        {
            value = new double[endindex - startindex];
            int ind = 0;
            
            for (int i = startindex; i < endindex; ++i)
                value[ind++] = GetValue(i);
        }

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

        public override void GetRowValues(int rowindex, out double[] value)
        {
            value = new double[ColSize];
            int ind = rowindex * ColSize;
            
            for (int i = 0; i < ColSize; ++i)
                value[i] = GetValue(ind++);
        }

        /// <summary>
        /// Writes are discarded; a placeholder never holds data.
        /// </summary>
        public override void SetValue(int index, double value) { }

        public override void SetRangeValues(int startindex, int endindex, double[] value) { }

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
