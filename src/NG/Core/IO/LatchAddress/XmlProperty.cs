using System;

namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    /// <summary>
    /// Forms the connection between a class property, for subclasses of the Address class, and the name of that property as specified in the latch.xml file.
    /// </summary>
    public class XmlProperty : Attribute
    {
        /// <summary>
        /// The XML element name that ParseXmlToProperty and CheckForOrphanedElements match against
        /// a property.
        /// </summary>
        private string m_XmlTag;
        /// <summary>
        /// Constrcutor for XML property attribute.
        /// </summary>
        /// <param name="xmlTagIn">Tag name</param>
        public XmlProperty(string xmlTagIn)
        {
            m_XmlTag = xmlTagIn;
        }

        /// <summary>
        /// Readonly getter for tag name.
        /// </summary>
        public string XmlTag
        {
            get { return m_XmlTag; }
        }
    }
}
