/*
 * Holds one cal file's build settings as deserialized from an XML array; the constructor's
 * defaults apply to elements the XML omits, and IsValid decides whether CalFileXmlCreator builds a
 * file from the entry.
 */
using System;
using Keysight.ObtPhysics.NG.Core.CalFiles;
using System.Xml.Serialization;

namespace Keysight.ObtPhysics.NG.Core.CalFiles.XmlCreator
{
    public class CalFileSettings
    {
        public enum DataStorageFormatType
        {
            ClassDefault=0,
            BinaryR8WithHeader,
            BinaryR4WithHeader,
            BinaryI4WithHeader,
        }

        public CalFileSettings()
        {
            // Starting at -1 makes an entry that gives no file number fail IsValid.
            FileNumber = -1;
            DataStorageFormat = DataStorageFormatType.BinaryR8WithHeader;
            ColSize = 1;
            RowSize = 1;
            SubTableSize = 1;
            LoadingFlexibility = CalFile.LoadingFlexibilityType.ExactSize;
            IsAlignment = false;
            IsFlashCache = false;
            IsDefaultOnly = false;
            RequiresVersion = -1;
        }


        /// <summary>
        /// Not serialized; requires a positive file number, a non-blank name and type, and positive
        /// column, row and sub-table counts.
        /// </summary>
        [XmlIgnore]
        public bool IsValid
        {
            get
            {
                return FileNumber > 0 && !String.IsNullOrWhiteSpace(FileName) && !String.IsNullOrWhiteSpace(CalFileType) && ColSize > 0 && RowSize > 0 && SubTableSize > 0;
            }
        }

        public string CalFileType { get; set; }

        public int FileNumber { get; set; }

        public string FileName { get; set; }
        public DataStorageFormatType DataStorageFormat { get; set; }

        public int ColSize { get; set; }

        public int RowSize { get; set; }

        public int SubTableSize { get; set; }

        public CalFile.LoadingFlexibilityType LoadingFlexibility { get; set; }

        public bool IsAlignment { get; set; }
        public bool Optional { get; set; }

        public bool NotImplemented { get; set; }

        public bool RequiresTemperature { get; set; }
        public bool IsDefaultOnly { get; set; }

        /// <summary>
        /// Not read from XML: CalFileXmlCreator sets IsFlashCache and FlashDeviceID from its own
        /// arguments.
        /// </summary>
        [XmlIgnore]
        public bool IsFlashCache { get; set; }

        [XmlIgnore]
        public int FlashDeviceID { get; set; }

        public uint FlashOffset { get; set; }

        public int RequiresVersion { get; set; }

    }
}
