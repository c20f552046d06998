using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Keysight.ObtPhysics.NG.Core.IO.LatchAddress
{
    // This type of addressing is used for LatchDoc drivers. In contrast to SV or flat memory maps which allow
    // read/write access to an address - these properties allow get/set access to a property within the driver
    // class

    public class BackDoorPropertyLatchAddress<T> : Address where T : struct, IConvertible
    {
        object m_o;
        PropertyInfo m_propInfo;
        public BackDoorPropertyLatchAddress(string propertyName, Object o, AccessType accessType)
        {
            // Size follows the marshalled size of T, so a bool property reports 4 bytes.
            this.Size = (uint)Marshal.SizeOf(typeof(T));
            m_o = o;
            this.Access = accessType;

            // validate the property name is supported type. Don't use strings
            Type type = typeof(T);
            // Strings and other reference types are rejected, because every access path converts
            // through integer widths.
            if (SupportedType(type) == false) {throw new Exception("BackDoorPropertyLatchAddress. Unsupported type property: " + propertyName);}

            m_propInfo = o.GetType().GetProperty(propertyName);
            if (m_propInfo == null) { throw new Exception("BackDoorPropertyLatchAddress. Error finding property: " + propertyName); }

            // Validate the types match
            Type propType = m_propInfo.PropertyType;
            // The property type must equal T exactly; int and uint do not match each other.
            if (type.Equals(propType) == false)
            {
                throw new Exception("Naughty backdoor! " + propertyName);
            }
        }

        private Boolean SupportedType(Type type)
        {
            return type.Equals(typeof(Boolean)) ||
            type.Equals(typeof(byte)) || type.Equals(typeof(ushort)) || type.Equals(typeof(int)) || type.Equals(typeof(uint)) || type.Equals(typeof(long)) || type.Equals(typeof(ulong));
        }
        public override AccessType DefaultAccess
        {
            get { return AccessType.RW; }
        }

        protected override void vread(out byte rtrn)
        {
            rtrn = 0;
            // Only an exact type match is served; other widths throw, so handles have to use the
            // path that matches T.
            if (rtrn is T)
            {
                rtrn = (byte)m_propInfo.GetValue(m_o);
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        protected override void vread(out ushort rtrn)
        {
            rtrn = 0;
            if (rtrn is T)
            {
                rtrn = (ushort)m_propInfo.GetValue(m_o);
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        protected override void vread(out uint rtrn)
        {
            rtrn = 0;
            if (rtrn is T)
            {
                rtrn = (uint)m_propInfo.GetValue(m_o, null);
                return;
            }

            // uints are used for both 'real' uints or casted booleans
            Boolean isBit;
            // Bool properties are exposed as 0 or 1 through the 32-bit path.
            if (typeof(T).Equals(typeof(Boolean))) { isBit = (Boolean)m_propInfo.GetValue(m_o); rtrn = (uint)(isBit ? 1 : 0); return; }

            // must be an int
            int intVal = (int)m_propInfo.GetValue(m_o);
            // Negative ints keep their bit pattern, for example -1 reads as 0xFFFFFFFF.
            rtrn = (uint)(intVal);
        }

        protected override void vread(out ulong rtrn)
        {
            rtrn = 0;
            if (rtrn is T)
            {
                rtrn = (ulong)m_propInfo.GetValue(m_o);
            }
            else
            {
                // must be a long; its bits are kept, as vwrite(ulong) converts them
                rtrn = (ulong)(long)m_propInfo.GetValue(m_o);
            }
        }

        protected override void vwrite(byte value)
        {
            if (value is T)
            {
                m_propInfo.SetValue(m_o, value, null);
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        protected override void vwrite(ushort value)
        {
            if (value is T)
            {
                m_propInfo.SetValue(m_o, value, null);
            }
            else
            {
                throw new NotImplementedException();
            }
        }

        protected override void vwrite(uint value)
        {
            if (value is T)
            {
                m_propInfo.SetValue(m_o, value, null);
                return;
            }

            // uints are used for both 'real' uints or casted booleans
            if (typeof(T).Equals(typeof(Boolean))) { m_propInfo.SetValue(m_o, (value != 0), null); return; }

            //must be an int
            int intVal = (int)value;
            m_propInfo.SetValue(m_o, intVal, null);
        }

        protected override void vwrite(ulong value)
        {
            if (value is T)
            {
                m_propInfo.SetValue(m_o, value, null);
            }
            else
            {
                // The bits are reinterpreted as long, so values above long.MaxValue become
                // negative.
                long converted = (long)value;
                m_propInfo.SetValue(m_o, converted, null);
            }
        }
    }
}
