/*
 * A serializable Exception subclass that adds no members; its two constructors only pass a
 * message, and optionally an inner exception, to the base.
 */
using System;
using System.Security.Permissions;

namespace Keysight.ObtPhysics.NG.Core.IO
{
    [global::System.Serializable]
    public class ProtocolException : Exception
    {
        #region Public Constructors (2) 

        public ProtocolException(string msg)
            : base(msg)
        {
        }

        public ProtocolException(string msg, Exception inner)
            : base(msg, inner)
        {
        }

        #endregion Public Constructors 
    }
}
