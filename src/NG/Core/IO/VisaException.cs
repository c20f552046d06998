/*
 * Exception that can carry a numeric error code. The constructors that take a code put the
 * StatusCodes member name in the message when the code is defined there, and the raw number
 * otherwise.
 */
using System;
using System.Security.Permissions;

namespace Keysight.ObtPhysics.NG.Core.IO
{
    [global::System.Serializable]
    public class VisaException : Exception
    {
        #region Public Properties (1) 

        /// <summary>
        /// Set only by the two constructors that take a code; the others leave it at 0.
        /// </summary>
        public int ErrorCode { get; set; }
        
        #endregion Public Properties 

        #region Public Constructors (5) 

        public VisaException()
        {
        }

        public VisaException(string msg)
            : base(msg)
        {
        }

        public VisaException(string msg, Exception inner)
            : base(msg, inner)
        {
        }

        /// <summary>
        /// A code with no StatusCodes member, such as -1, gives the message "Visa error: '-1'."; a
        /// defined code shows its enum name inside the quotes instead.
        /// </summary>
        public VisaException(int errorCode)
            : base(Enum.IsDefined(typeof(StatusCodes), errorCode) ? String.Format("Visa error: '{0}'.", Enum.GetName(typeof(StatusCodes), errorCode)) : String.Format("Visa error: '{0}'.", errorCode))
        {
            ErrorCode = errorCode;
        }

        public VisaException(string errMsg, int errorCode)
            : base(Enum.IsDefined(typeof(StatusCodes), errorCode) ? String.Format("{0}: '{1}'.", errMsg, Enum.GetName(typeof(StatusCodes), errorCode)) : String.Format("{0}: '{1}'.", errMsg, errorCode))
        {
            ErrorCode = errorCode;
        }

        #endregion Public Constructors 
    }
}
