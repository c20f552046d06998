/*
 * Describes latches as rows of comma-separated text for dumping an address map. HexStringContainer
 * wraps a 64-bit value, and its type converter builds one from a hex string.
 * LatchInfoDocumentBuilder carries one row's fields and formats them in the same column order as
 * its static header, and LatchInfoCompare orders rows by location.
 */
using System;
using System.Collections.Generic;
using System.Xml.Schema;
using System.Text;
using System.ComponentModel;
using System.Xml.Linq;

namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    // This driver includes a description of it's memory map
    // This can be used to dump the map, create documentation, etc.
    // The driver can still include latch/field descriptions even if using LatchDoc instead of XML
   [TypeConverter(typeof(HexStringTypeConverter))]
    public class HexStringContainer
    {
        public UInt64 Value;
        public HexStringContainer(UInt64 value)
        {
            Value = value;
        }
    }

    // type converter converts strings to HexStringContainers
    class HexStringTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string)) {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            string strValue = value as string;
            if (strValue != null) {
                // The string is parsed as base 16, e.g. "1F" becomes 31; text that is not valid
                // hex throws from Convert instead of yielding a container.
                return new HexStringContainer(System.Convert.ToUInt64(strValue, 16));
            }
            return base.ConvertFrom(context, culture, value);
        }
    }
    public class  LatchInfoDocumentBuilder
    {
        public LatchInfoDocumentBuilder()
        {
            // Description starts empty rather than null because GetInfo calls Replace on it.
            Description = "";
            Name = "";
        }
        public LatchInfoDocumentBuilder(String xpt, String access, UInt32 size, UInt32 barOffset, UInt32 register)
        {
            // StartBit and BitWidth stay 0 here; AddressHandle.GetDumpInfo fills them in.
            Xpt = xpt; Access = access; Size = size; BarOffset = barOffset; Register = register;
            Description = "";
            Name = "";
        }

        public String Name { get; set; } 
        public String Xpt { get; set; }
        public UInt32 BarOffset { get; set; }
        public UInt32 Register { get; set; }
        public String Access { get; set; }
        public UInt32 StartBit { get; set; }
        public UInt32 BitWidth { get; set; }
        public UInt32 Size { get; set; }
        public String Description { get; set; }

        public string GetInfo()
        {
            StringBuilder info = new StringBuilder();
            info.Append(Name);
            info.Append(", ");
            info.Append(Xpt);
            info.Append(", 0x");
            // X8 pads the bar offset to eight upper-case hex digits, e.g. 0x1A0 prints as
            // 0x000001A0; the register gets no padding.
            info.Append(BarOffset.ToString("X8"));
             info.Append(", 0x");
            info.Append(Register.ToString("X"));
            info.Append(", ");
            info.Append(StartBit);
            info.Append(", ");
            info.Append(BitWidth);
            info.Append(", ");
            info.Append(Size);
            info.Append(", ");
            info.Append(Access);
            info.Append(", ");
            // Commas inside the description become semicolons so the row keeps the header's column
            // count.
            info.Append(Description.Replace(',',';'));

            return info.ToString();
        }

        public static string GetHeaderInfo()
        {
            // Column order must stay in step with GetInfo.
            StringBuilder info = new StringBuilder();
            info.Append("Latch");
            info.Append(", ");
            info.Append("IO");
            info.Append(", ");
            info.Append("FPGA Address");
            info.Append(", ");
            info.Append("Sub Address");
            info.Append(", ");
            info.Append("StartBit");
            info.Append(", ");
            info.Append("BitWidth");
            info.Append(", ");
            info.Append("Address Size");
            info.Append(", ");
            info.Append("Access");
            info.Append(", ");
            info.Append("Description");

            return info.ToString();
        }
    }

    public class LatchInfoCompare : IComparer<LatchInfoDocumentBuilder>
    {
        // Sort by barOffset and then register (both ascending), then start bit (ascending), then bitWidth (descending), then alphabetical order for any shadowing
        public int Compare(LatchInfoDocumentBuilder x, LatchInfoDocumentBuilder y)
        {
            if (x.BarOffset.CompareTo(y.BarOffset) != 0)
            {
                return x.BarOffset.CompareTo(y.BarOffset);
            }
            if (x.Register.CompareTo(y.Register) != 0)
            {
                return x.Register.CompareTo(y.Register);
            }
            if (x.StartBit.CompareTo(y.StartBit) != 0)
            {
                return x.StartBit.CompareTo(y.StartBit);
            }
            if (x.BitWidth.CompareTo(y.BitWidth) != 0)
            {
                // Negated so wider fields sort first: at the same start bit a 32-bit field comes
                // before an 8-bit field inside it.
                return -1 * x.BitWidth.CompareTo(y.BitWidth);
            }
            // Name breaks ties between entries covering identical bits, using culture-sensitive
            // string comparison.
            return x.Name.CompareTo(y.Name);
        }    }
}
