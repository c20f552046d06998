using System;
using System.Reflection;
using System.Diagnostics;
using Agilent.Physics.Logging;

namespace Keysight.ObtPhysics.NG.Core.Util
{
    /// <summary>
    /// Used to query the version of any assembly (DLL)
    /// Used in creation of Visa instance
    /// </summary>
    public class AssemblyVersionInfo
    {
        /// <summary>
        /// Get the file version of the current assembly or an assembly passed in
        /// </summary>
        /// <param name="a"></param>
        /// <param name="failversion"></param>
        /// <returns></returns>
        public static string GetFileVersion(Assembly a = null, string failversion = "X.X.X.X")
        {
            try
            {
                // Null means this library's own assembly, not the caller's.
                if (a == null) a = Assembly.GetExecutingAssembly();                
                // A file version can differ from the assembly version. Any failure, such as an
                // assembly with no file location, is traced and failversion is returned.
                return FileVersionInfo.GetVersionInfo(a.Location).FileVersion;                
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("GetFileVersion", ex);
            }
            return failversion;            
        }

        /// <summary>
        /// Get the version number (useful if stored as such, otehrwise file version is best)  
        /// of the current assembly or an assembly passed in
        /// </summary>
        /// <param name="a"></param>
        /// <param name="failversion"></param>
        /// <returns></returns>
        public static string GetVersion(Assembly a = null, string failversion = "X.X.X.X")
        {
            try
            {
                if (a == null) a = Assembly.GetExecutingAssembly();                
                // Returns the assembly version from metadata; failures fall back to failversion in
                // the same way as GetFileVersion.
                return a.GetName().Version.ToString();                
            }
            catch (Exception ex)
            {
                PhysicsTrace.TraceException("GetVersion", ex);
            }
            return failversion;            
        }
       
    }
}
