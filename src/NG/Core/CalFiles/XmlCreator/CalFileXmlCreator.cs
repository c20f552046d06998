/*
 * Turns an XML array of CalFileSettings into CalFile objects. CreateCalFiles rewinds the stream,
 * deserializes it, stamps the flash fields and the file-number offset onto each valid entry, and
 * hands the entry to CreateCalFileClass, which picks the class from its CalFileType string and
 * constructs it by reflection. CreatePlaceHolderCalFiles instead builds a CalFilePlaceHolder for
 * each valid entry whatever its type. Failures are appended to errorList rather than thrown, so
 * callers get whatever files could be built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Keysight.ObtPhysics.NG.Core.CalFiles.XmlCreator
{
    public class CalFileXmlCreator
    {
        public static List<CalFile> CreateCalFiles(Stream s, String basePath, String hwSetDirName, CalFileDefaultStream defaultStream, List<string> errorList,
                                                    int fileNumberOffset = 0, bool isFlashCache = false, int flashDeviceID = -1)
        {
            var fileList = new List<CalFile>();
            try
            {
                // Seeking to 0 lets a stream that was already read be passed in again.
                s.Seek(0, SeekOrigin.Begin);
                XmlSerializer serializer = new XmlSerializer(typeof(CalFileSettings[]));
                var settings = (CalFileSettings[])serializer.Deserialize(s);

                foreach (CalFileSettings prop in settings)
                    if (prop.IsValid)
                    {
                        prop.IsFlashCache = isFlashCache;
                        prop.FlashDeviceID = flashDeviceID;
                        // The offset is added only after validation: with offset 100, entry 3
                        // becomes 103, while an invalid entry is reported under its unshifted
                        // number.
                        prop.FileNumber += fileNumberOffset;
                        var calFile = CreateCalFileClass(prop, basePath, hwSetDirName, defaultStream, errorList);
                        if (calFile != null)
                            fileList.Add(calFile);
                    }
                    else
                    {
                        errorList.Add(String.Format("Unable to create cal file {0}: illegal build configuration", prop.FileNumber));
                    }
            }
            catch (Exception ex)
            {
                // A malformed document ends here with an empty list; an exception later in the
                // loop keeps the files added before it.
                errorList.Add("Unable to deserialize Cal file list: " + ex.Message);
            }
            return fileList;
        }

        public static List<CalFile> CreatePlaceHolderCalFiles(Stream s, List<string> errorList, int fileNumberOffset = 0)
        {
            var fileList = new List<CalFile>();
            try
            {
                s.Seek(0, SeekOrigin.Begin);
                XmlSerializer serializer = new XmlSerializer(typeof(CalFileSettings[]));
                var settings = (CalFileSettings[])serializer.Deserialize(s);

                foreach (CalFileSettings prop in settings)
                    if (prop.IsValid)
                    {
                        prop.FileNumber += fileNumberOffset;
                        var calFile = new CalFilePlaceHolder(prop);
                        fileList.Add(calFile);
                    }
                    else
                    {
                        errorList.Add(String.Format("Unable to create cal file {0}: illegal build configuration", prop.FileNumber));
                    }
            }
            catch (Exception ex)
            {
                errorList.Add("Unable to deserialize Cal file list: " + ex.Message);
            }
            return fileList;
        }

        private static CalFile CreateCalFileClass(CalFileSettings fileProperties, String basePath, String hwSetDirName, CalFileDefaultStream defaultStream, List<string> errorList)
        {
            Type calFileType = null;

            // Only these three names are recognized, compared case-sensitively; any other name is
            // reported and yields null.
            if (fileProperties.CalFileType == "CalFileArray")
                calFileType = typeof(CalFileArray);
            else if (fileProperties.CalFileType == "CalFileDynamicArray")
                calFileType = typeof(CalFileDynamicArray);
            else if (fileProperties.CalFileType == "CalFileMemInfo")
                calFileType = typeof(CalFileMemInfo);
            else
            {
                errorList.Add(String.Format("Unable to create cal file {0}: Unknown class type: {1}", fileProperties.FileNumber, fileProperties.CalFileType));
                return null;
            }

            try
            {
                // The four arguments must match a public constructor of the chosen class in this
                // order; CalFileMemInfo's, for example, takes base path, hardware id, default
                // stream and settings.
                return (CalFile)Activator.CreateInstance(calFileType, basePath, hwSetDirName, defaultStream, fileProperties);
            }
            catch (Exception ex)
            {
                // Constructor failures, such as CalFileMemInfo rejecting a non-positive size,
                // arrive wrapped by reflection; the message is recorded and null returned so the
                // remaining entries are still built.
                errorList.Add(String.Format("Unable to create cal file {0}: {1}", fileProperties.FileNumber, ex.Message));
            }

            return null;
        }
    }
}
