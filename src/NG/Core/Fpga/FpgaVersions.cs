using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Text;
using System.IO;
using System.Globalization;
using Agilent.Physics.Logging;

namespace Keysight.ObtPhysics.NG.Core.Fpga
{
    /// <summary>
    /// Holds the FPGA version data parsed from the data file.
    /// </summary>
    public class FpgaVersions
    {
        /// <summary>
        /// The ordering and duplicate detection come from FpgaIndexEntry.CompareTo: hardware ID
        /// string, then priority, then assembly name.
        /// </summary>
        private SortedSet<FpgaIndexEntry> m_fpgaIndex = new SortedSet<FpgaIndexEntry>();
        /// <summary>
        /// Nothing to do.
        /// </summary>
        public FpgaVersions()
        {

        }

        /// <summary>
        /// Accessor for the FPGA Index.
        /// </summary>
        public SortedSet<FpgaIndexEntry> FpgaIndex { get { return m_fpgaIndex; } }

        /// <summary>
        /// Gets the required FPGA code revision.
        /// </summary>
        /// <param name="hwId">The hardware ID.</param>
        /// <param name="rev">The required current revision of the code.</param>
        /// <param name="assemblyName">The option assembly name to match in the FPGA description.</param>
        /// <returns>The required FPGA code revision.</returns>
        public string GetRequiredFpgaVersion(int hwId, int rev = 0, string assemblyName = "")
        {
            // Walks in sorted order, so among entries with the same id and rev, the lowest
            // ProgramPriority number wins.
            foreach (FpgaIndexEntry fie in m_fpgaIndex)
            {
                int entryHwId, entryRev;
                fie.GetIdInfo(out entryHwId, out entryRev);
                // GetIdInfo throws on a non-numeric hardware ID, which aborts the entire lookup.
                if (entryHwId == hwId && rev == entryRev)
                {
                    // An empty assemblyName matches any entry, so the first entry in priority
                    // order is returned.
                    if (string.IsNullOrEmpty(assemblyName) || (assemblyName == fie.AssemblyName))
                    {
                        return fie.Revision;
                    }
                }
            }
            PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Error, string.Format("FPGA Version not found for HWID {0}.", hwId));
            // Not found gives an empty string, which the uint overload then reports as false.
            return "";
        }

        /// <summary>
        /// Get the assembly name matching the required HWID.
        /// </summary>
        /// <param name="hwId">The hardware ID.</param>
        /// <param name="rev">The required current revision of the code.</param>
        /// <param name="assemblyName">The option assembly name to match in the FPGA description.</param>
        public string GetAssemblyName(int hwId, int rev = 0, string assemblyName = "")
        {
            foreach (FpgaIndexEntry fie in m_fpgaIndex)
            {
                int entryHwId, entryRev;
                fie.GetIdInfo(out entryHwId, out entryRev);
                if (entryHwId == hwId && rev == entryRev)
                {
                    if (string.IsNullOrEmpty(assemblyName) )
                    {
                        return fie.AssemblyName;
                    }
                    else if (fie.AssemblyName == assemblyName)
                    {
                        return fie.AssemblyName;
                    }
                }
            }
            PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Error, string.Format("Assembly name not found for HWID {0}.", hwId));
            return "";
        }

        /// <summary>
        /// Gets the required FPGA code version.
        /// </summary>
        /// <param name="hwId">The hardware ID.</param>
        /// <param name="rev">The required current revision of the code.</param>
        /// <param name="assemblyName">The option assembly name to match in the FPGA description.</param>
        /// <param name="version">The output version from the FPGA.</param>
        /// <returns>True if the version was retreived.</returns>
        public bool GetRequiredFpgaVersion(int hwId, int rev, string assemblyName, out uint version)
        {
            // The version needs four dot-separated hex fields, with the first as the most
            // significant byte: "1.2.A.FF" gives 0x01020AFF.
            string[] parts = GetRequiredFpgaVersion(hwId, rev, assemblyName).Split('.');
            if (parts.Length != 4)
            {
                version = 0;
                return false;
            }

            // A field that is not hex throws here, while a wrong number of fields returns false. A
            // field above 0xFF is not masked and spills into the higher bytes.
            uint b0 = UInt32.Parse(parts[3], System.Globalization.NumberStyles.AllowHexSpecifier);
            uint b1 = UInt32.Parse(parts[2], System.Globalization.NumberStyles.AllowHexSpecifier);
            uint b2 = UInt32.Parse(parts[1], System.Globalization.NumberStyles.AllowHexSpecifier);
            uint b3 = UInt32.Parse(parts[0], System.Globalization.NumberStyles.AllowHexSpecifier);

            version = b0 | (b1 << 8) | (b2 << 16) | (b3 << 24);
            return true;
        }

        /// <summary>
        /// Load the FPGA version XML data from a data stream.
        /// </summary>
        /// <param name="s">Input stream to read the data from.</param>
        public bool LoadFpgaIndexData(Stream s)
        {
            XmlDocument doc = new XmlDocument();
            // Without a resolver, external DTDs and entities are never fetched while the document
            // loads.
            doc.XmlResolver = null;
            doc.Load(s);

            // Parse out the Fpga index data.
            XmlNodeList uFpgaList = doc.SelectNodes("UpdateFPGA");
            if (uFpgaList.Count == 0)
            {
                return false;
            }
            foreach (XmlElement uFpga in uFpgaList)
            {
                foreach (XmlElement targetDevice in uFpga.SelectNodes("TargetDevice"))
                {
                    FpgaIndexEntry fie = new FpgaIndexEntry(targetDevice);
                    if (string.IsNullOrEmpty(fie.HardwareId) ||
                        string.IsNullOrEmpty(fie.Revision) ||
                        string.IsNullOrEmpty(fie.Filename))
                    {
                        PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, string.Format("Invalid FPGA Version XML entry: {0}.", fie));
                    }
                    else
                    {
                        AddFpgaIndexEntry(fie);
                    }
                }
                // Stops after the first UpdateFPGA element that yields any valid entry.
                if (m_fpgaIndex.Count > 0)
                {
                    break;
                }
            }
            return m_fpgaIndex.Count > 0;
        }

        /// <summary>
        /// Adds the FpgaIndexEntry if it's unique, else post an error.
        /// </summary>
        /// <param name="entry">The new FpgaIndexEntry.</param>
        private void AddFpgaIndexEntry(FpgaIndexEntry entry)
        {
            // Contains uses CompareTo, so entries with the same ID, priority and assembly name are
            // duplicates even if revision or file differ. The first one loaded is kept.
            if (m_fpgaIndex.Contains(entry))
            {
                string msg = string.Format("FPGA Version already contains an entry for {0}, ignoring duplicate: {1}.", entry.ToString(FpgaIndexEntry.Format.Std), entry.ToString(FpgaIndexEntry.Format.StdFileForce));
                PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, msg);
            }
            else
            {
                PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Verbose, "FPGA Version file adding entry: " + entry.ToString());
                m_fpgaIndex.Add(entry);
            }
        }
    }

    /// <summary>
    /// A single FPGA Version entry.
    /// </summary>
    public class FpgaIndexEntry : IComparable<FpgaIndexEntry>
    {
        /// <summary>
        /// String formatting flags.
        /// </summary>
        [Flags]
        public enum Format
        {
            None = 0,
            HwId = 1,
            ForceDev = 2,
            ForcePri = 4,
            Rev = 8,
            File = 16,
            FullFile = 32,
            Std = HwId + Rev, // HwId, Rev
            StdFile = HwId + Rev + File, // HwId, Rev, File
            StdFileForce = HwId + Rev + File + ForceDev + ForcePri, // HwId, Rev, File, AssemblyName, Priority
            StdForce = HwId + Rev, // HwId, Rev
            StdFull = HwId + Rev + FullFile, // HwId, Rev, FullFile
            All = 255,
        }

        /// <summary>
        /// An entry with no priority sorts after every entry that has an explicit priority.
        /// </summary>
        private const int DefaultPriority = Int32.MaxValue;

        private string m_hwId;
        private string m_revision;
        private string m_filename;
        private string m_assemblyName;
        private int m_priority;

        /// <summary>
        /// Constructor for a FpgaIndexEntry.
        /// </summary>
        /// <param name="indexElement">The XmlElement containing the parsed data.</param>
        public FpgaIndexEntry(XmlElement indexElement)
        {
            XmlNode idNode = indexElement.SelectSingleNode("HardwareID");
            m_hwId = GetNodeTextValue(idNode);

            XmlNode revisionNode = indexElement.SelectSingleNode("CodeRevision");
            m_revision = GetNodeTextValue(revisionNode);

            XmlNode fileNode = indexElement.SelectSingleNode("CodeFile");
            m_filename = GetNodeTextValue(fileNode);

            XmlNode assemblyNode = indexElement.SelectSingleNode("AssemblyName");
            m_assemblyName = GetNodeTextValue(assemblyNode);

            XmlNode priorityNode = indexElement.SelectSingleNode("ProgramPriority");
            m_priority = DefaultPriority;
            if (priorityNode != null)
            {
                string priorityValue = GetNodeTextValue(priorityNode);
                if (!String.IsNullOrEmpty(priorityValue))
                {
                    // An unparsable priority makes TryParse set 0, the highest priority, not the
                    // default.
                    Int32.TryParse(priorityValue, out m_priority);
                }
            }
        }

        private static string GetNodeTextValue(XmlNode node)
        {
            if (node == null)
            {
                return string.Empty;
            }

            XmlNode childNode = node.FirstChild;
            if (childNode == null)
            {
                return string.Empty;
            }

            // Only a leading text node is used, so a value that starts with a comment or CDATA
            // reads as empty.
            if (childNode.NodeType != XmlNodeType.Text)
            {
                return string.Empty;
            }

            if (string.IsNullOrWhiteSpace(childNode.Value))
            {
                return string.Empty;
            }

            return childNode.Value;
        }

        /// <summary>
        /// Getter for hardware ID
        /// </summary>
        public string HardwareId { get { return m_hwId; } }

        /// <summary>
        /// Getter for revision
        /// </summary>
        public string Revision { get { return m_revision; } }

        /// <summary>
        /// Getter for assembly name
        /// </summary>
        public string AssemblyName { get { return m_assemblyName; } }

        /// <summary>
        /// Getter for filename
        /// </summary>
        public string Filename { get { return m_filename; } }

        /// <summary>
        /// Getter for priority
        /// </summary>
        public int Priority { get { return m_priority; } }

        /// <summary>
        /// Split the super set of ID and rev into its two parts.
        /// </summary>
        /// <param name="hwID">Output ID.</param>
        /// <param name="rev">Output rev.</param>
        public void GetIdInfo(out int hwID, out int rev)
        {
            string t = HardwareId;
            string[] pieces = t.Split('.');
            // "1234.2" gives ID 1234, rev 2; "1234" gives rev 0; three or more pieces give 0, 0.
            if (pieces.Length == 2)
            {
                hwID = Int32.Parse(pieces[0]);
                rev = Int32.Parse(pieces[1]);
            }
            else if (pieces.Length == 1)
            {
                hwID = Int32.Parse(t);
                rev = 0;
            }
            else
            {
                hwID = 0;
                rev = 0;
            }
        }

        /// <summary>
        /// A sorting helper.
        /// </summary>
        /// <param name="other">Another object to compare to.</param>
        /// <returns>The ordering by hwId, then priority, then assemblyName.</returns>
        public int CompareTo(FpgaIndexEntry other)
        {
            // Ordinal ordering of ID strings is not assumed; string.CompareTo is
            // culture-sensitive, so "10" and "9" compare as text rather than as numbers.
            int test = m_hwId.CompareTo(other.m_hwId);
            if (test != 0)
            {
                return test;
            }
            test = m_priority.CompareTo(other.m_priority);
            if (test != 0)
            {
                return test;
            }
            test = m_assemblyName.CompareTo(other.m_assemblyName);
            return test;
        }

        /// <summary>
        /// Override of ToString()
        /// </summary>
        /// <returns>The string representatino of this object.</returns>
        public override string ToString()
        {
            return ToString(Format.Std);
        }

        /// <summary>
        /// Creates a string representation of the object.
        /// </summary>
        /// <param name="format">A collection of flags to enable the different FPGA index fields.</param>
        /// <returns>The formatted string.</returns>
        public string ToString(Format format)
        {
            StringBuilder sb = new StringBuilder();
            if (AllOn(Format.HwId, format))
            {
                sb.Append("ID=" + m_hwId);
            }
            // The dev and pri fields always appear when an assembly name is set, whatever the
            // format flags.
            if (!string.IsNullOrEmpty(m_assemblyName) || AllOn(Format.ForceDev, format))
            {
                sb.AppendFormat(", dev={0}", string.IsNullOrEmpty(m_assemblyName) ? "<n/a>" : m_assemblyName);
            }
            if (AllOn(Format.Rev, format))
            {
                sb.Append(", rev=" + m_revision);
            }
            if (!string.IsNullOrEmpty(m_assemblyName) || AllOn(Format.ForcePri, format))
            {
                sb.AppendFormat(", pri={0}", m_priority == DefaultPriority ? "Last" : m_priority.ToString());
            }
            // FullFile suppresses the short file field, so StdFull prints no file here.
            if (AllOn(Format.File, format) && !AllOn(Format.FullFile, format))
            {
                sb.Append(", file=" + m_filename);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Bit test the format flags.
        /// </summary>
        /// <param name="mask">The mask of flags to look for.</param>
        /// <param name="value">The flags to test.</param>
        /// <returns>True if any of the flags in the mask are in the value.</returns>
        public static bool AnyOn(Format mask, Format value)
        {
            return (mask & value) != 0;
        }

        /// <summary>
        /// Bit test the format flags.
        /// </summary>
        /// <param name="mask">The mask of flags to look for.</param>
        /// <param name="value">The flags to test.</param>
        /// <returns>True if all of the flags in the mask are in the value.</returns>
        public static bool AllOn(Format mask, Format value)
        {
            return (mask & value) == mask;
        }
    }
}
