using System;

using Keysight.ObtPhysics.NG.Core.CalFiles.XmlCreator;

namespace Keysight.ObtPhysics.NG.Core.CalFiles
{
	/// <summary>
	/// This CalFile derived array is intended to be used by OBT owned classes internally
	/// when code still heavily depends on calfile semantics.
	/// 
	/// The contents of this class is relatively compact, by default semblling a double value.
	/// Memory consumption comes from handling of the DynamicArrayMgr.
	/// </summary>
	public class CalFileDynamicArray : CalFile
	{
		//Array size is not sensitive, checked in here, but is set by the ICalibraiton or whatever_
		//that wants this to be a function as a CalFile.
		private double[] m_data;

		/// <summary>
		/// Builds the array from the sizes, name and number in prop. Nothing is read from disk.
		/// </summary>
		public CalFileDynamicArray(string basepath, string hwSubDir, CalFileDefaultStream defaultStream, CalFileSettings prop)
			: this(prop.RowSize, prop.ColSize, prop.SubTableSize, prop.FileName, prop.FileNumber)
		{

		}

		public CalFileDynamicArray(int rowSize, int colSize, string fileName, int fileNumber)
			: this(rowSize, colSize, 1, fileName, fileNumber)
		{

		}

		public CalFileDynamicArray(int rowSize, int colSize, int subTableSize, string fileName, int fileNumber) : base(fileName, fileNumber)
		{
			// All three dimensions must be positive. Size is their product, so 4 rows by 3 columns
			// in 2 sub-tables gives 24.
			if (colSize <= 0 || rowSize <= 0 || subTableSize <= 0)
			{
				throw new Exception("Illegal cal file Size");
			}
			this.ColSize = colSize;
			this.RowSize = rowSize;
			this.SubTableSize = subTableSize;
			// Unlike CalFileArray, the whole table counts as valid from the start, since no stored
			// file can shrink it.
			this.ValidColSize = colSize;
			this.ValidRowSize = rowSize;
			this.Size = colSize * rowSize * subTableSize;
			this.m_data = new double[this.Size];

			// Default-only, and the content lives in memory only.
			this.IsDefaultOnly = true;

			// Stamped at construction, because no file header supplies a date.
			this.SetCreationDateTime(DateTime.Now);
			this.Temperature = 0.0d;
			this.Version = 0;
		}

		public override void Update()
		{
			//no purpose
		}

		/// <summary>
		/// Returns success without touching the data, so values set earlier survive a load.
		/// </summary>
		public override LoadSuccess Load(bool smartLoadFromCache, bool notify = true, bool loadDefault = false, bool import = false)
		{
			return LoadSuccess.Success;
		}

		public override void ClearAll()
		{
			for (int i = 0; i < this.Size; i++)
			{
				this.m_data[i] = 0;
			}
			DoNotify();
		}

		public override double GetValue(int index)
		{
			return this.m_data[index];
		}

		public override void GetRangeValues(int startindex, int endindex, out double[] value)
		{
			value = new double[endindex - startindex];
			int j = 0;
			for (int i = startindex; i < endindex; i++)
			{
				value[j++] = this.m_data[i];
			}
		}

		/// <summary>
		/// Walks only the first sub-table, stepping by ColSize.
		/// </summary>
		public override void GetColValues(int colindex, out double[] value)
		{
			value = new double[this.RowSize];
			int index = colindex;
			for (int i = 0; i < this.RowSize; i++)
			{
				value[i] = this.m_data[index];
				index += this.ColSize;
			}
		}

		public override void GetRowValues(int rowindex, out double[] value)
		{
			value = new double[this.ColSize];
			int startindex = rowindex * this.ColSize;
			for (int i = 0; i < this.ColSize; i++)
			{
				value[i] = this.m_data[startindex++];
			}
		}

		public override void SetValue(int index, double data)
		{
			this.m_data[index] = data;
			this.SendItemChanged(index, data);
		}

		public override void SetRangeValues(int startindex, int endindex, double[] value)
		{
			int j = 0;
			for (int i = startindex; i < endindex; i++)
			{
				this.m_data[i] = value[j++];
			}
			DoNotify();
		}

		/// <summary>
		/// tests like .net Array.BinarySearch
		/// </summary>
		/// <param name="value"></param>
		/// <param name="startIndex"></param>
		/// <param name="length"></param>
		/// <returns></returns>
		public override int BinarySearch(double value, int startIndex, int length)
		{
			return Array.BinarySearch(this.m_data, startIndex, length, value);
		}

		public override string CreateFileConstantDefinition()
		{
			// Always the CAL_FN_ form, as for non-flash CalFileArray files.
			string retval = string.Format("\t/// <summary>CalFile {0}: {1}</summary>\r\n", FileName, this.FileNumber);
			retval += string.Format("\tpublic const int CAL_FN_{0} = {1};", FileName, this.FileNumber);
			return retval;
		}
	}
}
