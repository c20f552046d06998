using Agilent.Physics.Logging;

namespace Keysight.ObtPhysics.NG.Core.IO
{
    /// <summary>
    /// Helpers that raise VisaException, either always or only for hardware sessions.
    /// </summary>
    public static class Visa32Helper
    {
        #region Public Methods (3) 

        /// <summary>
        /// Throws a VisaException exception.
        /// </summary>
        /// <param name="errorCode">Visa error code new value</param>
        public static void Throw(int errorCode)
        {
            throw new VisaException(errorCode);
        }

        /// <summary>
        /// Throws a VisaException exception.
        /// </summary>
        /// <param name="errMsg">Visa error message new value</param>
        /// <param name="errorCode">Visa error code new value</param>
        public static void Throw(string errMsg, int errorCode)
        {
            throw new VisaException(errMsg, errorCode);
        }

        /// <summary>
        /// Throws a VisaException exception when it's a real instrument, or calls trace with critical flag.
        /// </summary>
        /// <param name="session">Visa session</param>
        /// <param name="error">Error message</param>
        public static void SmartThrowEx(ISession session, string error)
        {
            // The error is traced before the check, so simulated sessions still record it but go
            // on without an exception.
            PhysicsTrace.Trace(System.Diagnostics.TraceEventType.Critical, error);
            if (!session.IsSimulated)
            {
                throw new VisaException(error);
            }
        }

        #endregion Public Methods 
    }
}
