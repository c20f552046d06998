using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Reflection;
using System.Collections;
using System.ComponentModel;
using System.IO;
using System.Globalization;
using System.Diagnostics;

namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    /// <summary>
    /// Utility class, static, which reads the latch definition file and creates the base level address objects and latches
    /// </summary>
    public class XmlLatchCreator
    {
        /// <summary>
        /// Start up initialization of supported address types. 
        /// </summary>
        public static SupportedAddressClasses Sac = new SupportedAddressClasses();

        /// <summary>
        /// Parses standalone latch definition file static.
        /// </summary>
        /// <param name="s">FileStream to the definition file</param>
        /// <returns>ALL the latches in the file</returns>
        public static List<Latch> ParseLatchFile(object session,Stream s, object lockObject, List<string> errorList)
        {
            // Rewinds first, so a stream that has already been read can be parsed again.
            List<Latch> latches = new List<Latch>();
            s.Position = 0;
            XDocument addrDoc = XDocument.Load(s);

            // Only direct "address" children of the root are read. An address with no type
            // attribute produces nothing and no error.
            foreach (XElement addressElement in addrDoc.Root.Elements("address"))
            {
                IAddress addr = null;
                foreach (string addresstype in from addressType in addressElement.Attributes() where addressType.Name.LocalName == "type" select addressType.Value)
                {
                    addr = BuildAddressClass(session, addressElement, addresstype, errorList);
                    if (addr != null)
                    {
                        // Instance ID -1 means latch names get no suffix.
                        latches.AddRange(BuildLatchesForAddress(addr, addressElement, lockObject,-1, errorList));
                    }
                }
            }
            return latches;
        }

        /// <summary>
        /// Parses multiple instance  definition file static.
        /// </summary>
        /// <param name="s">FileStream to the definition file</param>
        /// <param name="deviceInstances">The instances to build, each instance ID is appended to each latch name</param>
        public static List<Latch> ParseMultiInstanceLatchFile(Stream s, List<MultiDeviceParserInfo> deviceInstances, List<string> errorList)
        {
            // One address object is built for every device instance of each XML address, so N
            // instances produce N copies of each latch, each with its own session, offset and lock
            // group.
            List<Latch> latches = new List<Latch>();
            s.Position = 0;
            XDocument addrDoc = XDocument.Load(s);

            foreach (XElement addressElement in addrDoc.Root.Elements("address"))
            {
                IAddress addr = null;
                foreach (string addresstype in from addressType in addressElement.Attributes() 
                                               where addressType.Name.LocalName == "type" 
                                               select addressType.Value)
                {
                    foreach (var mult in deviceInstances)
                    {
                        addr = BuildAddressClass(mult.ioSession, addressElement, addresstype, mult.offset, mult.offsetIncrement, errorList);
                        if (addr != null)
                        {
                            // InstanceID is optional; address types without that property are
                            // still built, but only the latch name carries the instance.
                            PropertyInfo iid = addr.GetType().GetProperty("InstanceID");

                            if (iid != null)
                            {
                                // Runs after BuildAddressClass, and so after Init has already been
                                // called on the address.
                                iid.SetValue(addr, mult.id);
                            }
                            // Each latch name gets "_" plus the instance id: latch "en" with id 2
                            // becomes "en_2".
                            latches.AddRange(BuildLatchesForAddress(addr, addressElement, mult.latchLockGroup, mult.id, errorList));
                        }
                    }
                }
            }
            return latches;
        }

        /// <summary>
        /// Constructs an address class from info given in a single address element within a latch XML file
        /// </summary>
        /// <param name="session">Object needed by LHWEx construction to identify the associated session</param>
        /// <param name="addressInfo">XML element as parsed by the XML parsing facilities external to this method</param>
        /// <param name="addressTypeString">string verison of the Address class name which is looked up in the supported address classes within the driver</param>
        /// <returns>If named class found, returns a base level address to be used for creating latches and addressHandles</returns>
        private static IAddress BuildAddressClass(object session, XElement addressInfo, string addressTypeString, List<string> errorList)
        {
            Type type = Sac.GetAddressClass(addressTypeString);
            
            IAddress rtrnVal = null;
            if (type != null)
            {
                // Every address type needs a constructor that takes a single session argument, as
                // MemoryLatchAddress provides; without one, Activator throws and the whole parse
                // fails.
                rtrnVal = (IAddress)Activator.CreateInstance(type, session);

                string[] errors;
                if (!ParseXmlToProperty(rtrnVal, type, addressInfo, out errors))
                {
                    // Property conversion errors are collected, but the address is still
                    // initialised and returned, so latches are still built for it.
                    errorList.AddRange(errors);
                }
                rtrnVal.Init();
            }
            else
            {
                errorList.Add("Can't find address class " + addressTypeString);
            }
            return rtrnVal;
            
        }

        /// <summary>
        /// Constructs an address class from info given in a single address element within a latch XML file
        /// </summary>
        /// <param name="session">Object needed by LHWEx construction to identify the associated session</param>
        /// <param name="addressInfo">XML element as parsed by the XML parsing facilities external to this method</param>
        /// <param name="addressTypeString">string verison of the Address class name which is looked up in the supported address classes within the driver</param>
        /// <param name="offset">amount to offset the base address by</param>
        /// <param name="offsetIncrement">toggle for whether to increment the base address or assign it, which equates to an offset from 0</param>
        /// <returns>If named class found, returns a base level address to be used for creating latches and addressHandles</returns>
        private static IAddress BuildAddressClass(object session, XElement addressInfo, string addressTypeString, uint offset, bool offsetIncrement, List<string> errorList)
        {
            Type type = Sac.GetAddressClass(addressTypeString);

            IAddress rtrnVal = null;
            if (type != null)
            {
                rtrnVal = (IAddress)Activator.CreateInstance(type, session);
                string[] errors;
                if (!ParseXmlToProperty(rtrnVal, type, addressInfo, out errors))
                {
                    errorList.AddRange(errors);
                }
                // An offset of 0 leaves BarOffset exactly as the XML set it, even when
                // offsetIncrement is false.
                if (offset > 0)
                {
                    //Right now we'll hard code it per our use case of the bar offset.
                    PropertyInfo propInfo = rtrnVal.GetType().GetProperty("BarOffset");
                    if (propInfo != null)
                    {
                        if (offsetIncrement)
                        {
                            // The cast assumes BarOffset is a uint. Example: XML 0x100 with offset
                            // 0x40 and increment gives 0x140; without increment it gives 0x40.
                            uint oldVal = (uint)propInfo.GetValue(rtrnVal);
                            propInfo.SetValue(rtrnVal, oldVal+offset);
                        }
                        else
                        {
                            propInfo.SetValue(rtrnVal, offset);
                        }
                    }
                }

                // Init runs after the offset is applied, so anything Init derives from BarOffset
                // sees the final value.
                rtrnVal.Init();
            }
            else
            {
                errorList.Add("Can't find address class " + addressTypeString );
            }
            return rtrnVal;

        }
        #region Helper Functions

        /// <summary>
        /// Finds the unclaimed "orphans" i.e. xml property tags that are not described within the class type that we are going to 
        /// create, and adds them to the error list.
        /// </summary>
        /// <param name="addressType"></param>
        /// <param name="addressInfo"></param>
        [Conditional("DEBUG")]
        static void ReportOrphanedElements(Type addressType, XElement addressInfo, List<string> errorList)
        {
            errorList.AddRange(CheckForOrphanedElements(addressType, addressInfo));
        }

        /// <summary>
        /// Finds the unclaimed "orphans" i.e. xml property tags that are not described within the class type that we are going to 
        /// create.
        /// </summary>
        /// <param name="addressType"></param>
        /// <param name="addressInfo"></param>
        /// <returns>String of errors indicating which elements are orphaned, e.g. could indicate misspelled xml property tags</returns>
        static string[] CheckForOrphanedElements(Type addressType, XElement addressInfo)
        {
            List<string> rtrnVal = new List<string>();

            ArrayList propList = new ArrayList();
            foreach (PropertyInfo propInfo in addressType.GetProperties())
            {
                XmlProperty[] xmlPropAry = (XmlProperty[])propInfo.GetCustomAttributes(typeof(XmlProperty), true);
                foreach (XmlProperty xp in xmlPropAry)
                {
                    propList.Add(xp.XmlTag);
                }
            }
            // "latch" children are read by BuildLatchesForAddress, not through properties, so they
            // must not be reported as orphans.
            propList.Add("latch");

            foreach (XElement xe in addressInfo.Elements())
            {
                if (!propList.Contains(xe.Name.LocalName))
                {
                    rtrnVal.Add(string.Format("Orphaned element {0} for address {1}", xe.Name.LocalName, addressType.ToString()));
                }
            }

            return rtrnVal.ToArray();
        }

        /// <summary>
        /// Generic xml parser, extracts properties from the base address XML element and assigns the specified class's attributes, as indicated by the XML property attribute.
        /// </summary>
        /// <param name="element"> Instantiated element to be populated with properties</param>
        /// <param name="elementType">Type of the element, so we can look for matching properties and assign the element</param>
        /// <param name="elementInfo">The XML element as parsed from the file</param>
        /// <returns>List of errors indicating whcih XML property tags were not matched by the address element, indicating we should fail the build. If empty, parsing success.</returns>
        static bool ParseXmlToProperty(object element, Type elementType, XElement elementInfo, out string[] errors)
        {
            List<string> errorList = new List<string>();
            foreach (PropertyInfo propInfo in elementType.GetProperties())
            {
                XmlProperty[] xmlPropAry = (XmlProperty[])propInfo.GetCustomAttributes(typeof(XmlProperty), true);
                foreach (XmlProperty xp in xmlPropAry)
                {
                    // Every tag occurrence is applied in document order, so when a tag repeats,
                    // the last one decides the property value.
                    foreach (XElement xe in elementInfo.Elements(xp.XmlTag))
                    {
                        // Assumes every tagged property has a public setter. Without one mInfo is
                        // null and this call throws instead of adding an error.
                        MethodInfo mInfo = propInfo.GetSetMethod();
                        ParameterInfo[] paramAry = mInfo.GetParameters();
                        // String conversion is tried first; the XElement converter is used only
                        // when the type cannot be parsed from text.
                        if( TypeDescriptor.GetConverter(paramAry[0].ParameterType).CanConvertFrom(typeof(string)) )
                        {
                            object val = TypeDescriptor.GetConverter(paramAry[0].ParameterType).ConvertFrom(xe.Value);
                            mInfo.Invoke(element, new object[] { val });
                        }
                        else if ( TypeDescriptor.GetConverter(paramAry[0].ParameterType).CanConvertFrom(typeof(XElement)) )
                        {
                            object val = TypeDescriptor.GetConverter(paramAry[0].ParameterType).ConvertFrom(xe);
                            mInfo.Invoke(element, new object[] { val });
                        }
                        else
                        {
                            errorList.Add(string.Format("Can't convert string to {0}", paramAry[0].ParameterType.ToString()));
                        }
                    }
                }
            }
            if (errorList.Count > 0)
            {
                errors= errorList.ToArray();
                return false;
            }
            // On success errors is null, not empty, so callers must read it only when false is
            // returned.
            errors = null;
            return true;
        }

 
        private static List<Latch> BuildLatchesForAddress(IAddress addr, XElement addressInfo, object lockObject, int instanceID, List<string> errorList)
        {
            List<Latch> rtrnList = new List<Latch>();

            // Latch elements with no name child are skipped silently.
            IEnumerable<XElement> latchList = from latchInfo in addressInfo.Elements("latch")
                                              where latchInfo.Element("name") != null
                                              select latchInfo;
            foreach (XElement latchInfo in latchList)
            {
                AddressHandle addrHndl = null;
                // A start and width pair makes a bit-field handle; without both, the latch covers
                // the whole register. uint.Parse throws on non-numeric text instead of adding an
                // error.
                if (latchInfo.Element("start") != null && latchInfo.Element("width") != null)
                {
                    switch (addr.Size)
                    {
                        case 1:
                            addrHndl = new MaskedAddressHandle<byte>(addr, uint.Parse(latchInfo.Element("start").Value),
                                                                            uint.Parse(latchInfo.Element("width").Value));
                            break;
                        case 2:
                            addrHndl = new MaskedAddressHandle<UInt16>(addr, uint.Parse(latchInfo.Element("start").Value),
                                                                             uint.Parse(latchInfo.Element("width").Value));
                            break;
                        // The 4-byte case uses a dedicated MaskedAddressHandle32 type instead of
                        // the generic handle.
                        case 4:
                            addrHndl = new MaskedAddressHandle32(addr, uint.Parse(latchInfo.Element("start").Value),
                                                                             uint.Parse(latchInfo.Element("width").Value));
                            break;
                        case 8:
                            addrHndl = new MaskedAddressHandle<UInt64>(addr, uint.Parse(latchInfo.Element("start").Value),
                                                                            uint.Parse(latchInfo.Element("width").Value));
                            break;
                        default:
                            errorList.Add("Can't determine size of address: " + addr.Size.ToString());
                            break;
                    }
                }
                else
                {
                    switch (addr.Size)
                    {
                        case 1:
                            addrHndl = new PassThruAddressHandle<byte>(addr);
                            break;
                        case 2:
                            addrHndl = new PassThruAddressHandle<UInt16>(addr);
                            break;
                        case 4:
                            addrHndl = new PassThruAddressHandle<UInt32>(addr);
                            break;
                        case 8:
                            addrHndl = new PassThruAddressHandle<UInt64>(addr);
                            break;
                        default:
                            errorList.Add("Can't determine size of address: " + addr.Size.ToString());
                            break;
                    }
                } 

                Latch latch =null;

                if (addrHndl != null)
                {
                    // The name is trimmed, so surrounding whitespace in the XML does not become
                    // part of the latch name.
                    string latchName=latchInfo.Element("name").Value.Trim();
                    if (instanceID > -1 )
                    {
                        latchName += "_" + instanceID.ToString();
                    }
                    latch = new Latch(latchName, addrHndl, lockObject);
                }
                else
                {
                    errorList.Add("Failed to build address handle for latch " + latchInfo.Element("name").Value);
                    continue;
                }

                if (latch != null)
                {
                    if (latchInfo.Element("setvalue") != null)
                    {
                        UInt64 setValue;    
                        // The setvalue text is always read as hex without a "0x" prefix: "10"
                        // means 16. A parse failure adds an error and leaves the latch out of the
                        // result.
                        if (!UInt64.TryParse(latchInfo.Element("setvalue").Value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out setValue))
                        {
                            errorList.Add(string.Format("Unable to parse setvalue entry ({0}) of latch {1}", latchInfo.Element("setvalue").Value, latch.Name));
                            continue;
                        }
                        else
                        {
                            switch (addr.Size)
                            {
                                case 1:
                                    // The value is truncated to the address width before it is
                                    // set, so extra high bits in the XML are dropped.
                                    latch.Set((byte)setValue);
                                    break;
                                case 2:
                                    latch.Set((UInt16)setValue);
                                    break;
                                case 4:
                                    latch.Set((UInt32)setValue);
                                    break;
                                case 8:
                                    latch.Set(setValue);
                                    break;
                                default:
                                    errorList.Add(string.Format("ERROR: {0} Illegal address size: {1}", latch.Name, addr.Size));
                                    break;
                            }
                        }
                    }
                }
                else
                {
                    errorList.Add("Error building latch: " + latchInfo.Element("name").Value);
                    continue;
                }

                rtrnList.Add(latch);
            }
            return rtrnList;
            
        }

        #endregion
    }
}
