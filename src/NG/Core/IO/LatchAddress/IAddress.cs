/*
 * Describes one latch address: its size, its current and default access types, an
 * alternate-address switch, control calls, dump info, and typed reads, writes and shadow reads at
 * 8 to 64 bits.
 */
using System.Xml.Serialization;

namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    /// <summary>
    /// Latch address
    /// </summary>
    public interface IAddress
    {
        /// <summary>
        /// Serialized under the XML name size.
        /// </summary>
        [XmlProperty("size")]
        uint Size { get; set; }

        AccessType Access { get; set; }

        AccessType DefaultAccess { get; }

        bool UseAlternateAddress { get; set; }

        int Ctrl(int function);

        void write(byte data);
        void write(ushort data);
        void write(uint data);
        void write(ulong data);
        /// <summary>
        /// For every read overload, maskedWrite defaults to false.
        /// </summary>
        void read(out byte rtrn, bool maskedWrite = false);
        void read(out ushort rtrn, bool maskedWrite = false);
        void read(out uint rtrn, bool maskedWrite = false);
        void read(out ulong rtrn, bool maskedWrite = false);

        void Init();

        LatchInfoDocumentBuilder GetDumpInfo();

        /// <summary>
        /// The shadow overloads return a value through out at the same four widths as read.
        /// </summary>
        void shadow(out byte shadow);
        void shadow(out ushort shadow);
        void shadow(out uint shadow);
        void shadow(out ulong shadow);
    }
}
