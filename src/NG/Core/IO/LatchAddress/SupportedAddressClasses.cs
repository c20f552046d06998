using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Agilent.Physics.Logging;

namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    /// <summary>
    /// Maintains, or at least takes note of, which types of address classes are supported by the current physics driver.
    /// </summary>
    public class SupportedAddressClasses
    {
        /// <summary>
        /// Keyed by the short type name without namespace; the first type found with a given name
        /// wins and later ones with the same name are ignored.
        /// </summary>
        private Dictionary<string, Type> m_AddressClasses = new Dictionary<string, Type>();

        /// <summary>
        /// Constructor for tracking supported classes.
        /// </summary>
        public SupportedAddressClasses()
        {
            // Scans the assembly that defines IAddress. Types in other assemblies can be found
            // only by calling Scan on them explicitly.
            this.Scan(Assembly.GetAssembly(typeof(IAddress)));
        }

        /// <summary>
        /// Scans the assembly, where the driver is located, for supported types.
        /// </summary>
        public void Scan(Assembly asmbly)
        {
            Type[] types = null;
            try
            {
                types = asmbly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                foreach (Exception ex in e.LoaderExceptions)
                {
                    PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, ex.Message);
                }
                // When some types fail to load, the array holds nulls for them; the loop below
                // skips those and keeps the types that did load.
                types = e.Types ?? new Type[0];
            }

            foreach (Type t in types)
            {
                // Only concrete IAddress implementations are kept, because XmlLatchCreator creates
                // each one through Activator.
                if (t != null && !t.IsAbstract && !t.IsInterface && typeof(IAddress).IsAssignableFrom(t))
                {
                    string typeName = t.Name;
                    if (!m_AddressClasses.ContainsKey(typeName))
                    {
                        m_AddressClasses.Add(typeName, t);
                    }
                }
            }
        }

        /// <summary>
        /// Main accessor, would typically be called by the XmlLatchCreator class, which parses the latch.xml file and 
        /// see an address type from its XML file, e.g. <![CDATA[ <address type="HardwareDataAddress"> ]]>
        /// </summary>
        /// <param name="className">string name of the class to look for</param>
        /// <returns>The address class type</returns>
        public Type GetAddressClass(string className)
        {
            // Returns null for unknown names; the callers turn that into a "Can't find address
            // class" error.
            return m_AddressClasses.ContainsKey(className) == true ? m_AddressClasses[className] : null;
        }
    }
}
