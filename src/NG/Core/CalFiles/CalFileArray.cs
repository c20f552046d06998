using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using Keysight.ObtPhysics.NG.Core.IO;
using Keysight.ObtPhysics.NG.Core.CalFiles.XmlCreator;

namespace Keysight.ObtPhysics.NG.Core.CalFiles
{
	/// <summary>
	/// This class is intended to be used by Hardware classes to store tabular calibration data either as files or
	/// in flash memoires.
	/// 
	/// Tabular files are essentially 1 zero based double value arrays constrained to access in several
	/// different fashions, but can loosely thought of as a 2 dimensional array, and often are.
	/// 
	/// This class is derived from CalFile which is a simple means of encapsulating simple double values.
	/// 
	/// CalFileArray is a base class.  The hardware object must define classes from CalFileArray for each specific
	/// calibration file.
	/// 
	/// Generally:
	/// Hardware objects have a 'calibration interface' derived from IHwCalibration, and that interface defines
	/// the names for the various CalFileArray derived classes.
	/// 
	/// Although this class is a concrete and functional for construction of a cal file, the functionality
	/// this class globally provides is intended for the calibration services.  Other classes should use
	/// indexers to access these tabular values such as:
	/// xresp = localAnalogOut.xresp[ latencyadjustindex ];	
	/// </summary>
	public class CalFileArray : CalFile
	{
		//size of the file header in bytes
		private const int HeaderLength = HeaderData.HEADER_SIZE;

		/// <summary>
		/// Flat storage for all sub-tables: the element at (table t, row r, col c) sits at
		/// t*RowSize*ColSize + r*ColSize + c. With 3 cols, 2 rows and 2 tables, Size is 12 and
		/// (1,1,2) is at 6+3+2 = 11.
		/// </summary>
		private double[] m_data;
		/// <summary>
		/// Width of one stored element on disk and in flash. It scales every header size check and
		/// every data read.
		/// </summary>
		private int m_bytesPerStorageElement;
		private CalFileSettings.DataStorageFormatType m_StoreFormat;
		private CalFileDefaultStream m_defaultStream;

		/// <summary>
		/// Creates a cal file array from its settings.
		/// </summary>
		/// <param name="basepath">The directory off of the primary calfiles base directory</param>
		/// <param name="hwSubDir">The subdirectory to the specfic hardware or firmwear</param>
		/// <param name="defaultStream">Source of the default data</param>
		/// <param name="prop">The settings of this cal file</param>
		public CalFileArray(string basepath, string hwSubDir, CalFileDefaultStream defaultStream, CalFileSettings prop)
			: base(prop.FileName, prop.FileNumber)
		{
			//get the properties
			int cols = prop.ColSize;
			int rows = prop.RowSize;
			int tables = prop.SubTableSize;

			// All three dimensions must be positive, so Size is never zero and an empty table
			// cannot be configured.
			if (cols <= 0 || rows <= 0 || tables <= 0)
			{
				throw new Exception("Illegal cal file Size");
			}
			this.ColSize = cols;
			this.RowSize = rows;
			this.SubTableSize = tables;
			// Valid sizes stay zero until a load passes its checksum. ProcessData then sets them
			// to the smaller of the stored and configured dimensions.
			this.ValidColSize = 0;
			this.ValidRowSize = 0;
			this.Size = cols * rows * tables;
			this.m_data = new double[this.Size];
			this.IsFlashFile = prop.IsFlashCache;
			this.IsAlignmentFile = prop.IsAlignment;
			this.LoadingFlexibility = prop.LoadingFlexibility;
			this.IsDefaultOnly = prop.IsDefaultOnly;
			// A file marked NotImplemented is handled the same as an optional one.
			this.IsOptional = prop.Optional || prop.NotImplemented;
			this.RequiresTemperature = prop.RequiresTemperature;
			this.RequiresVersion = prop.RequiresVersion;

			if (this.IsOptional)
			{
				Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Verbose,
					string.Format("CalFile {0}, undesirable state: Optional: {1}, NotImplemented: {2}",
					prop.FileNumber,
					prop.Optional, prop.NotImplemented));
			}

			//assemble the file path
			string path = Path.Combine(basepath, hwSubDir);
			// A folder problem is only traced here. It surfaces later, when the file is read or
			// written.
			CheckAndCreatePath(path);

			m_StoreFormat = prop.DataStorageFormat;
			this.FullFileName = Path.Combine(path, this.FileName + this.FileExtension);

			// Unknown formats fall back to 4-byte Int32 here, in FileExtension, in ProcessData and
			// in PackAndCheckSum. These four switches must keep the same mapping, or sizes and
			// extensions disagree.
			switch(m_StoreFormat)
			{
				case CalFileSettings.DataStorageFormatType.BinaryR8WithHeader:
					m_bytesPerStorageElement = 8;
					break;

				case CalFileSettings.DataStorageFormatType.BinaryR4WithHeader:
					m_bytesPerStorageElement = 4;
					break;

				case CalFileSettings.DataStorageFormatType.BinaryI4WithHeader:
				default:
					m_bytesPerStorageElement = 4;
					break;
			}

			// Placeholder date. A successful load sets the header's date, and a save stamps the
			// current time.
			this.SetCreationDateTime(new DateTime(1984, 1, 22)); //assign it an early date to be replaced during save
			this.Temperature = 0.0;  //default temp until loaded
			this.Version = 0;
			this.FlashOffset = prop.FlashOffset;
			this.FlashDeviceID = prop.FlashDeviceID;
			m_defaultStream = defaultStream;
		}

		/// <summary>
		/// Flash Offset reported in FDQA
		/// </summary>
		public uint FlashOffset { get; private set; }

		/// <summary>
		/// Flash Device ID reported in FDQA
		/// </summary>
		public int FlashDeviceID { get; private set; }
		/// <summary>
		/// Flash Object light wrapper that contains all the means to read/write the particular device memory
		/// </summary>
		public Keysight.ObtPhysics.NG.Core.IO.ISmartFlash Flash { get; set; }

		public CalFileSettings.DataStorageFormatType StoreFormat { get { return m_StoreFormat; } }

		private string FileExtension
		{
			get
			{
				switch (m_StoreFormat)
				{
					case CalFileSettings.DataStorageFormatType.BinaryR8WithHeader:
						return ".cr8";

					case CalFileSettings.DataStorageFormatType.BinaryR4WithHeader:
						return ".cr4";

					default:
					case CalFileSettings.DataStorageFormatType.BinaryI4WithHeader:
						return ".ci4";
				}
			}
		}

		public override void ClearAll()
		{
			// Zeroes every sub-table and raises one notification for the whole array, not one per
			// item.
			for (int i = 0; i < this.Size; i++)
			{
				this.m_data[i] = 0;
			}
			this.DoNotify();
		}

		public override double GetValue(int index)
		{
			return this.m_data[index];
		}

		public override void GetRangeValues(int startindex, int endindex, out double[] value)
		{
			// endindex is exclusive, so (2,5) returns three values. Equal indices give an empty
			// array, and an endindex below startindex throws when the array is allocated.
			value = new double[endindex - startindex];
			int j = 0;
			for (int i = startindex; i < endindex; i++)
			{
				value[j++] = this.m_data[i];
			}
		}

		public override void GetColValues(int colindex, out double[] value)
		{
			value = new double[this.RowSize];
			// Steps by ColSize through RowSize rows, so it only walks the first sub-table. Column
			// 1 of a 3-column table reads indices 1, 4, 7 and so on.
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
			// rowindex is not limited to RowSize, so rows of later sub-tables are reached as
			// rowindex = table*RowSize + row.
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
			// value must hold at least endindex - startindex items. One notification covers the
			// whole range, unlike SetValue, which reports each item.
			int j = 0;
			for (int i = startindex; i < endindex; i++)
			{
				this.m_data[i] = value[j++];
			}
			//this certainly is not the standard use model.  This note will serve as a flag to return notificaiton to non-standard use models.
			this.DoNotify();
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
			// Only meaningful on an ascending range. A miss returns the bitwise complement of the
			// insertion point, as Array.BinarySearch does.
			return Array.BinarySearch(this.m_data, startIndex, length, value);
		}

		/// <summary>
		/// Load Cal File from Disk
		/// </summary>
		/// <param name="import">Load data from the import directory for migration purposes</param>
		/// <returns></returns>
		public override LoadSuccess Load(bool smartLoadFromCache, bool notify = true, bool loadDefault = false, bool import = false)
		{
			// Default-only files always come from the embedded default data, never from disk or
			// flash.
			if (this.IsDefaultOnly)
				loadDefault = true;


			this.LoadedFromDefault = loadDefault;

			LoadSuccess retval;

			// Plain disk files, default data and imports always go through ReadFileFromDisk.
			// Flash-backed files use the disk copy only as a cache.
			if (!this.IsFlashFile || loadDefault || import)
			{
				retval = ReadFileFromDisk(loadDefault, import);
			}
			else if (smartLoadFromCache)
			{
				byte[] headerBuffer;

				// The disk copy is read only when its header matches the flash header.
				// headerBuffer then holds the flash header, so the fallback read does not fetch it
				// again.
				if (HeaderData.CompareDiskAndFlashHeader(this.FullFileName, Flash, FlashOffset, out headerBuffer))
				{
					Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Verbose, string.Format("CalFileArray.Load[{0}] Loading from cache", this.FileNumber));
					retval = ReadFileFromDisk(loadDefault, false);

					if (!IsSuccess(retval))
					{
						Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Information, string.Format("CalFileArray.Load[{0}] cache invalid, reloading from flash", this.FileNumber));
						retval = ReadFileFromFlash(Flash, true, headerBuffer);
					}
				}
				else
				{
					Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Information, string.Format("CalFileArray.Load[{0}] Updating from Flash", this.FileNumber));
					// On a mismatch the flash contents are read and written back to disk,
					// refreshing the cache.
					retval = ReadFileFromFlash(Flash, true, headerBuffer);
				}
			}
			else
			{
				Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Information, string.Format("CalFileArray.Load[{0}] Updating from Flash", this.FileNumber));
				retval = ReadFileFromFlash(Flash, true, null);
			}

			// Subscribers are notified even when loading failed, and before LoadStatus holds the
			// new result.
			if (notify) this.DoNotify();
			this.LoadStatus = retval;
			return retval;
		}

		private LoadSuccess ReadFileFromFlash(ISmartFlash flash, bool saveToCache, byte[] headerBuffer)
		{
			LoadSuccess retval;
			try
			{
				// read the header from flash memory
				// is the flash cache valid
				// read the flash casche from the flash memory 
				// get the caches' creation date and time

				HeaderData hd = new HeaderData();

				// first couple of bytes in the flash file is teh header

				if (headerBuffer == null)
				{
					// The header is fetched here only when the caller has not already read it
					// during the cache comparison.
					headerBuffer = new byte[HeaderLength];
					flash.Read(this.FlashOffset, headerBuffer, 0, HeaderLength, 1); //read the header size. (because I know how long it is)
				}

				using (BinaryReader binReader = new System.IO.BinaryReader(new MemoryStream(headerBuffer)))
				{
					// ProcessHeader gets the expected data byte count, Size times element width.
					// For example, 24 R8 elements give 192.
					retval = hd.ProcessHeader(binReader, this.m_bytesPerStorageElement, (this.Size * m_bytesPerStorageElement));
					if (retval != LoadSuccess.Success) return retval;
				}

				// Did not return in the ProcessHeader -> great we can continue to copy the data

				if (this.RequiresVersion >= 0)
				{
					// A negative RequiresVersion disables the version check. Otherwise the
					// versions must match exactly.
					if (this.RequiresVersion != hd.Version)
					{
						return LoadSuccess.WrongVersionFound;
					}
				}

				this.SetCreationDateTime(hd.CreationDateTime);
				this.Temperature = hd.Temperature;
				this.Version = hd.Version;

				//data size is the range between offset, and size.
				uint dataSize = (uint)(hd.Size * this.m_bytesPerStorageElement);
				// hd.Size is the stored element count, which may differ from this.Size.
				// ProcessData reconciles the two.
				byte[] data = new byte[dataSize];

				// The data follow the fixed-size header directly in flash.
				flash.Read(this.FlashOffset + HeaderLength, data, 0, dataSize, 1);

				//reverify crc
				string md5CheckSum = GetCheckSum(data, 0, (int)dataSize);

				using (BinaryReader binReader = new System.IO.BinaryReader(new MemoryStream(data)))
				{
					// read the file from flash memory
					retval = ProcessData(binReader, hd, md5CheckSum);
				}

				// The cache gets the exact flash bytes, header included, so a later header
				// comparison can match.
				if (saveToCache)
					this.WriteCache(headerBuffer, data, (int)dataSize);

			}
			catch (Core.IO.ProtocolException ex) //usually caused by flash lock, or SCPI error.
			{
				Agilent.Physics.Logging.PhysicsTrace.TraceException(string.Format("ProtocolException CalFileArray.ReadFileFromFlash[{0}].", this.FileNumber), ex);
				retval = LoadSuccess.FileReadProtocolError;
			}
			catch (Exception ex)
			{
				Agilent.Physics.Logging.PhysicsTrace.TraceException(string.Format("Exception CalFileArray.ReadFileFromFlash[{0}].", this.FileNumber), ex);
				retval = LoadSuccess.FileReadError;
			}

			return retval;
		}

		private LoadSuccess ReadFileFromDisk(bool loadDefault, bool import)
		{
			if (!CheckFileExists(loadDefault, import))
			{
				return LoadSuccess.FileNotFound;
			}

			LoadSuccess retval;

			try
			{
				// read the header from file
				// read the creation date and time released with the default file
				// read the version of the file
				// read the size of the file
				// read the temperature the data in this file was generated in

				HeaderData hd = new HeaderData();
				byte[] headerBuffer = new byte[HeaderLength];

				// The stream is opened twice because each BinaryReader disposes it. For default
				// data, GetFileStream returns a fresh resource stream on each call.
				using (BinaryReader binReader = new BinaryReader(GetFileReadStream(loadDefault, import)))
				{
					binReader.BaseStream.Position = 0;
					binReader.Read(headerBuffer, 0, HeaderLength);
				}

				using (BinaryReader binReader = new System.IO.BinaryReader(new MemoryStream(headerBuffer)))
				{
					// process the File header, fill in the calArray instance variables
					// CreationDateTime, Version, Temperature to the header specified date, Temperature and Version (from the file header)
					// process the File header end of file specifier
					// return a error if EOF does not match the data array size
					retval = hd.ProcessHeader(binReader, this.m_bytesPerStorageElement, (this.Size * m_bytesPerStorageElement));
					if (retval != LoadSuccess.Success) return retval;
				}

				// Did not return in the ProcessHeader -> great we can continue to copy the data
				// now starts the actual copying -> copies each line in the appropriate order

				if (this.RequiresVersion >= 0)
				{
					if (this.RequiresVersion != hd.Version)
					{
						if (loadDefault)
							Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Error, string.Format("CalFileArray.ReadFileFromDisk[{0}] found unexpected version for default data!!!", this.FileNumber));
						return LoadSuccess.WrongVersionFound;
					}
				}

				this.SetCreationDateTime(hd.CreationDateTime);
				this.Temperature = hd.Temperature;
				this.Version = hd.Version;

				//data size is the range between offset, and size.
				uint dataSize = (uint)(hd.Size * this.m_bytesPerStorageElement);
				byte[] data = new byte[dataSize];

				using (BinaryReader binReader = new BinaryReader(GetFileReadStream(loadDefault, import)))
				{
					// Skips past the header. The checksum is taken over the data bytes only,
					// matching PackAndCheckSum.
					binReader.BaseStream.Position = HeaderLength;
					binReader.Read(data, 0, (int)dataSize);
				}

				string md5CheckSum = GetCheckSum(data, 0, (int)dataSize);

				using (BinaryReader binReader = new System.IO.BinaryReader(new MemoryStream(data)))
				{
					retval = this.ProcessData(binReader, hd, md5CheckSum);
				}
			}
			catch (Core.IO.ProtocolException ex) //usually caused by flash lock, or SCPI error.
			{
				Agilent.Physics.Logging.PhysicsTrace.TraceException(string.Format("CalFileArray.ReadFileFromDisk[{0}].", this.FileNumber), ex);
				retval = LoadSuccess.FileReadProtocolError;
			}
			catch (Exception ex)
			{
				Agilent.Physics.Logging.PhysicsTrace.TraceException(string.Format("CalFileArray.ReadFileFromDisk[{0}].", this.FileNumber), ex);
				retval = LoadSuccess.FileReadError;
			}
			return retval;
		}

		private LoadSuccess ProcessData(BinaryReader binReader, HeaderData header, string md5CheckSum)
		{
			int size = header.Size;
			int colSize = header.ColSize;
			int rowSize = header.RowSize;
			int subTableSize = header.SubTableSize;

			// The reader wraps only the data bytes, so position 0 is the first element.
			binReader.BaseStream.Position = 0L;

			LoadSuccess retval;

			//original file size
			if (size == this.Size)
			{
				// Exact-size data are read straight through. Only this path rounds R4 values.
				switch (m_StoreFormat)
				{
					case CalFileSettings.DataStorageFormatType.BinaryR8WithHeader:
						for (int i = 0; i < this.Size; i++)
						{
							this.m_data[i] = binReader.ReadDouble();
						}
						break;
					case CalFileSettings.DataStorageFormatType.BinaryR4WithHeader:

						int index;
						double val, normalizer;
						for (index = 0; index < this.Size; index++)
						{
							val = binReader.ReadSingle();
							//normalize, easier to wrap our head around the precision
							if (val == 0d)
							{
								this.m_data[index] = 0d;
							}
							else
							{
								// Scales val into [0.1, 1) and rounds to six places, keeping six
								// significant digits and dropping float-to-double noise. For
								// example, 123.456787 has normalizer 1000, 0.123456787 rounds to
								// 0.123457, and the result is 123.457. The decimal casts throw for
								// magnitudes beyond decimal's range, and the callers report that
								// as FileReadError.
								normalizer = Math.Pow(10d, Math.Floor(Math.Log10(Math.Abs(val))) + 1);
								this.m_data[index] = (double)((decimal)Math.Round((val / normalizer),6) * (decimal)normalizer);
							}
						}
						break;

					default:
					case CalFileSettings.DataStorageFormatType.BinaryI4WithHeader:
						for (int i = 0; i < this.Size; i++)
						{
							this.m_data[i] = binReader.ReadInt32();
						}
						break;
				}
			}
			else
			{
				// Stored columns past ColSize are never skipped, so a wider stored row would shift
				// every later element. Fewer stored columns are padded with zeros instead.
				if (header.ColSize > this.ColSize)
				{
					Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Error, string.Format("CalFileArray.ProcessData[{0}] stored column size larger than expected", this.FileNumber));
					return LoadSuccess.InvalidHeaderError;
				}

				// else we can fill the array with the required values, fill the empty ones with 0
				// Copy the actual data

				for (int i = 0; i < this.SubTableSize; i++) // first loop over the sub-tables
				{
					// Stored sub-tables beyond SubTableSize are left unread.
					int index = i * this.RowSize * this.ColSize;
					for (int j = 0; j < this.RowSize; j++) //inner loop over rows
					{
						for (int k = 0; k < this.ColSize; k++) //innermost loop over cols
						{
							int pos = index + j * (this.ColSize) + k;

							// Stored values are consumed in table, row, column order, and only for
							// cells inside the stored dimensions. All other cells are zeroed.
							if (i < subTableSize && j < rowSize && k < colSize)
							{
								switch (m_StoreFormat)
								{
									case CalFileSettings.DataStorageFormatType.BinaryR8WithHeader:
										this.m_data[pos] = binReader.ReadDouble();
										break;
									case CalFileSettings.DataStorageFormatType.BinaryR4WithHeader:
										this.m_data[pos] = binReader.ReadSingle();
										break;

									default:
									case CalFileSettings.DataStorageFormatType.BinaryI4WithHeader:
										this.m_data[pos] = binReader.ReadInt32();
										break;
								}
							}
							else
							{
								this.m_data[pos] = 0d;
							}
						}
					}
					// Stored rows past the configured ones are skipped, so the next sub-table
					// starts at its own data.
					if (i < subTableSize && rowSize > this.RowSize)
						binReader.BaseStream.Position += (long)(rowSize - this.RowSize) * colSize * m_bytesPerStorageElement;
				}
			}

			//use checksum
			string headercrc = BitConverter.ToString(header.CheckSum);

			// Both strings come from BitConverter.ToString, hyphen-separated hex such as
			// "0A-1B-...". The case-insensitive compare accepts either letter case.
			StringComparer ordCompare = System.StringComparer.OrdinalIgnoreCase;
			if (ordCompare.Compare(md5CheckSum, headercrc) != 0)
			{
				Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Error, string.Format("CalFileArray.ReadFileFromDisk[{0}] Md5 checksum error.", this.FileNumber));
				return LoadSuccess.CheckSumError;
			}

			// Valid sizes are set only after the checksum passes. For example, a stored table with
			// 2 of 4 columns yields ValidColSize 2.
			this.ValidColSize = (header.ColSize < this.ColSize) ? header.ColSize : this.ColSize;
			this.ValidRowSize = (header.RowSize < this.RowSize) ? header.RowSize : this.RowSize;

			// The result reports which dimension differed, so callers can tell a padded or
			// truncated table from an exact one.
			if (header.ColSize != this.ColSize)
			{
				if (header.RowSize == this.RowSize)
				{
					return LoadSuccess.SuccessWithColumnsAdjusted;
				}
				return LoadSuccess.SuccessWithColumnsAndRowsAdjusted;
			}
			else if(header.RowSize != this.RowSize)
			{
				return LoadSuccess.SuccessWithRowsAdjusted;
			}
			return LoadSuccess.Success;
		}

		public override void Update()
		{
			Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Information, string.Format("CalFileArray.Update[{0}] Updating file.", this.FileNumber));

			// Saved data no longer reflect the defaults, unless the file is default-only.
			if (!IsDefaultOnly) LoadedFromDefault = false;

			// The disk file is written first. The same bytes, header included, then go to flash,
			// so the disk copy matches what the cache comparison expects.
			byte[] bytes = this.CreateFile();

            if (this.IsFlashFile)
			{
				Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Information, string.Format("CalFileArray.Update[{0}] Updating flash.", this.FileNumber));
				this.Flash.WriteEraseVerify(this.FlashOffset, bytes, 0, (uint)bytes.Length, 3);
			}
		}

		private byte[] CreateFile()
		{
			byte[] binaryBytesToWrite = this.CreateDataStreamToWrite();

			//clean up the existing file, maintain possible readonly checkout
			if (File.Exists(this.FullFileName))
			{
				// Only the ReadOnly attribute is cleared, so the existing file can be overwritten.
				this.EnsureFileIsNotReadOnly();
			}

			try
			{
				using (BinaryWriter streamWriter = new BinaryWriter(File.Open(this.FullFileName, FileMode.Create)))
				{
					streamWriter.Write(binaryBytesToWrite);
				}
			}
			catch (Exception ex)
			{
				// The rethrown exception keeps only the message of the original.
				string msg = string.Format("CalFileArray.CreateFile FileNumber {0}, error: {1}", this.FileNumber, ex.Message);
				Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Error, msg);

				//rethrow (it is not recoverable)
				//but if it is just a flash cache, writing is optional, don't throw.
				if (!this.IsFlashFile)
					throw new Exception(msg);
			}
			return binaryBytesToWrite;
		}

		private void WriteCache(byte[] header, byte[] data, int databytesToWrite)
		{
			//clean up the existing file, maintain possible readonly checkout
			if (File.Exists(this.FullFileName))
			{
				this.EnsureFileIsNotReadOnly();
			}

			try
			{
				using (BinaryWriter streamWriter = new BinaryWriter(File.Open(this.FullFileName, FileMode.Create)))
				{
					streamWriter.Write(header);
					streamWriter.Write(data, 0, databytesToWrite);
				}
			}
			catch (Exception ex)
			{
				// Cache write failures are only traced. The values already loaded from flash stay
				// in use.
				string msg = string.Format("CalFileArray.WriteCache FileNumber {0}, error: {1}", this.FileNumber, ex.Message);
				Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Error, msg);
			}
		}

		/// <summary>
		/// Convert the DoubleArray into a byte[] representation, suitable for streaming.
		/// </summary>
		private byte[] CreateDataStreamToWrite()
		{
			//use helper to pack the data
			byte[] dataBytes;
			byte[] md5Bytes;

			// Data are packed after HeaderLength bytes and hashed first. The header is then
			// written into the start of the same buffer.
			PackAndCheckSum(this.m_data, this.Size, out dataBytes, out md5Bytes, HeaderLength, this.m_StoreFormat, this.m_bytesPerStorageElement);

			//memorystream around the byte[]
			using (BinaryWriter b = new BinaryWriter(new System.IO.MemoryStream(dataBytes)))
			{
				// Stamped before writing, so the header carries the save time.
				this.UpdateCreationDateTime(); //specify new datetime to just updated file.
				// This field order and these widths form the header that the readers hand to
				// HeaderData.ProcessHeader. Changing them changes the format for disk and flash
				// alike, and the header must fit within HeaderLength bytes.
				b.Write(this.RowSize);
				b.Write(this.ColSize);
				b.Write(m_bytesPerStorageElement);

				long creationData = this.CreationDateTime.ToBinary();
				b.Write(creationData);
				b.Write(this.Temperature);
				b.Write(this.Version); //integer
				// SubTableSize is written as a 16-bit value, so counts above 32767 do not
				// round-trip.
				b.Write((short)this.SubTableSize);
				b.Write((short)0); //Ignore
				// The hash length precedes the hash bytes.
				b.Write(md5Bytes.Length);
				b.Write(md5Bytes);
			}

			return dataBytes;
		}

        private Stream GetFileReadStream(bool loadDefault, bool import)
        {
			if (import)
			{
				// Import reads the same file name from ImportDirectory. Default data come from
				// embedded resources keyed by file name plus extension.
				return File.Open(Path.Combine(this.ImportDirectory, this.FileName + this.FileExtension), System.IO.FileMode.Open, System.IO.FileAccess.Read);
			}
            else if (loadDefault)
            {
                string path = this.FileName + this.FileExtension;
                return m_defaultStream.GetFileStream(path);
            }
            else
            {
                return File.Open(this.FullFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
            }
        }

        private bool CheckFileExists(bool loadDefault, bool import)
        {
			if (import)
			{
				string importFilePath = Path.Combine(this.ImportDirectory, this.FileName + this.FileExtension);
				if (!File.Exists(importFilePath))
				{
					Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Error, string.Format("CalFileArray can't find import file: {0}.", importFilePath));
					return false;
				}
				else return true;
			}
			else if (loadDefault)
            {
                string path = this.FileName + this.FileExtension;
                return m_defaultStream.DoesFileExist(path);
            }
            else
            {
	            // A missing regular file is traced only as Verbose, because the caller already
	            // receives FileNotFound. A missing import file is traced as Error.
	            if (!File.Exists(this.FullFileName))
	            {
		            Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Verbose, string.Format("CalFileArray can't find file: {0}.", this.FullFileName));
		            return false;
	            }
	            else return true;
            }

            
        }

		public override void PurgeFile()
		{
			// A missing file is not an error.
			if (!File.Exists(this.FullFileName))
			{
				return;
			}

			//maintain possible readonly checkout
			EnsureFileIsNotReadOnly();

			//erase it
			File.Delete(this.FullFileName);

		}

		private void EnsureFileIsNotReadOnly()
		{
			try
			{
				if ((File.GetAttributes(this.FullFileName) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
				{
					// Clears only the ReadOnly bit and keeps the other attributes.
					File.SetAttributes(this.FullFileName, File.GetAttributes(this.FullFileName) & ~FileAttributes.ReadOnly);
				}
			}
			catch (Exception ex)
			{
				// Failures are only traced, so a following open or delete may still throw.
				string msg = string.Format("CalFileArray.EnsureFileISNotReadOnly {0}, error: {1}",this.FullFileName, ex.Message);
				Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Error, msg);
			}
		}

		/// <summary>
		/// Static helper to repack data according to the needed data size. 
		/// 
		/// Allows space after offset for generic header.
		/// </summary>
		private static void PackAndCheckSum(double[] data, int size, out byte[] dataOut, out byte[] md5Out, uint offset, CalFileSettings.DataStorageFormatType format, int dataSize)
		{
			// The buffer holds the header space plus the data. For example, 24 R4 elements give
			// HeaderLength + 96 bytes.
			uint totalSize = (uint)(size * dataSize);
			totalSize += offset;
			dataOut = new byte[totalSize];

			MemoryStream ms = new System.IO.MemoryStream(dataOut);

			using (BinaryWriter dataStream = new System.IO.BinaryWriter(ms))
			{
				using (MD5 md5Ctx = new MD5CryptoServiceProvider())
				{
					// Leaves the first offset bytes for the header, which the caller writes.
					dataStream.Seek((int)offset, System.IO.SeekOrigin.Begin);

					switch (format)
					{
						case CalFileSettings.DataStorageFormatType.BinaryR8WithHeader:
							for (int i = 0; i < size; i++)
							{
								dataStream.Write(data[i]);
							}
							break;

						case CalFileSettings.DataStorageFormatType.BinaryR4WithHeader:
							for (int i = 0; i < size; i++)
							{
								dataStream.Write((float)data[i]);
							}
							break;

						default:
						case CalFileSettings.DataStorageFormatType.BinaryI4WithHeader:
							for (int i = 0; i < size; i++)
							{
								// The cast truncates toward zero, so 2.9 is stored as 2 and -2.9
								// as -2.
								dataStream.Write((Int32)data[i]);
							}
							break;

					}

					// The writer left the stream at its end. Rewinding to offset makes the hash
					// cover the data only, as GetCheckSum does on load.
					ms.Position = offset;
					md5Out = md5Ctx.ComputeHash(ms);
				}
			}
		}

		private string GetCheckSum(byte[] data, int start, int count)
		{
			using (MD5 md5Ctx = new MD5CryptoServiceProvider())
			{
				// Returns hyphen-separated upper-case hex pairs, the same form the header checksum
				// is compared in.
				return BitConverter.ToString(md5Ctx.ComputeHash(data, start, count));
			}
		}

		private bool CheckAndCreatePath(string pathToCheck)
		{
			// A non-empty result from VerifyFolder counts as failure and is traced as critical.
			string e = ConfigDir.VerifyFolder(System.IO.Path.GetFullPath(pathToCheck));
			if (!string.IsNullOrEmpty(e))
			{
				Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, e);
				return false;
			}
			else
				return true;
		}

		public override string CreateFileConstantDefinition()
		{
			// Emits C# source text for a constant. Flash files put FlashDeviceID in the name, so
			// equal file names on different devices give distinct constants.
			string retval = string.Format("\t/// <summary>CalFile {0}: {1}</summary>\r\n", FileName, this.FileNumber);
			if (!IsFlashFile)
			{
				retval += string.Format("\tpublic const int CAL_FN_{0} = {1};", FileName, this.FileNumber);
			}
			else
			{
				retval += string.Format("\tpublic const int {0}_{1} = {2};", FileName, this.FlashDeviceID, this.FileNumber);
			}
			return retval;
		}
	}

	/// <summary>
	/// Finds default cal data among the embedded resources of one assembly, trying the primary
	/// prefix before the base prefix.
	/// </summary>
	public class CalFileDefaultStream
	{
		System.Reflection.Assembly m_assembly = null;
		string m_resourcePrefix = "Keysight.ObtPhysics.NG.DefaultData.";
		string m_resourcePrimaryPrefix = "Keysight.ObtPhysics.NG.DefaultData.";
		public CalFileDefaultStream()
		{
			m_assembly = typeof(CalFileDefaultStream).Assembly;
		}
		public CalFileDefaultStream(System.Reflection.Assembly assembly)
		{
			m_assembly = assembly;
		}
		public CalFileDefaultStream(System.Reflection.Assembly assembly, string prefix)
		{
			m_assembly = assembly;
			m_resourcePrefix = prefix;
			m_resourcePrimaryPrefix = prefix;
		}
		public void SetPrefixes(string prefix, string overridePrefix)
		{
			m_resourcePrefix = prefix;
			if (!string.IsNullOrWhiteSpace(overridePrefix))
			{
				m_resourcePrimaryPrefix = overridePrefix;
			}
			else
			{
				// With no override, the primary prefix equals the base one, so the lookup tries
				// the same name twice.
				m_resourcePrimaryPrefix = prefix;
			}
		}
		public void SetPrimarySubDirectory(string sub)
		{
			if (!string.IsNullOrWhiteSpace(sub))
			{
				// Appends to the current primary prefix, so repeated calls nest further.
				// SetPrefixes resets it.
				m_resourcePrimaryPrefix = m_resourcePrimaryPrefix + sub + ".";
			}
		}

        public System.IO.Stream GetFileStream(string name)
        {
            string s = m_resourcePrimaryPrefix + name;
            Stream retval = m_assembly.GetManifestResourceStream(s);
            // A null from the primary name falls through to the base prefix. A null from both is
            // returned to the caller.
            if (retval != null)
            {
                Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Verbose, "Using revision Specific default override: " + s);
                return retval;
            }

            s = m_resourcePrefix + name;

            return m_assembly.GetManifestResourceStream(s);            
        }

        public bool DoesFileExist(string name)
        {
            try
            {
                Stream cfStream = GetFileStream(name);

                if (cfStream == null)
                {
                    Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, string.Format("CalFileDefaultStream can't find CalFile: {0}.", name));
                    return false;
                }
                else
                {
                    // The stream is opened only to test for presence and is disposed at once.
                    cfStream.Dispose();
                    return true;
                }
            }
            catch (Exception ex)
            {
                Agilent.Physics.Logging.PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, string.Format("CalFileDefaultStream can't find CalFile: {0}. {1}", name, ex.Message));
                return false;
            }
        }
	}
}
