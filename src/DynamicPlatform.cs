using System.Collections.Generic;
using System.Reflection;
using Agilent.Physics.Logging;
using Keysight.ObtPhysics.NG.Core.Util;
using System.Diagnostics;

namespace Keysight.ObtPhysics
{
    /// <summary>
    /// Provides a base class for the proper construction of a platform.
    /// The actual platform, such as the N9010A or N8923A, will be subclassed from
    /// this base class.  As the caller of this dynamically loading code, the caller
    /// needs to know only the very capable and efficient basic method available
    /// in the platform base class.
    /// The platform returned from this method, if everything worked correctly
    /// has IO to the hardware, so it can be used in NewPhysicsAPI classes for
    /// actual measurement control or hardware writes.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true, ApplyToMembers = true)]
    public abstract class DynamicPlatform
    {
        /// <summary>
        /// Method for the ObtPreload to get the platform loaded into memory,
        /// and available for Physics API use.  Typically, programmers
        /// call this static method to get the proper platform.  The platform is
        /// required as it provides to the physics API the hardware access layer.
        /// </summary>
        /// <param name="path"></param>
        /// <param name="errors"></param>
        /// <param name="debugLevelSource"></param>
        /// <param name="options">undefined string used to signal platform construction subclass not to do things like
        /// analog probe initialization or powering up a device</param>
        /// <param name="modelName"></param>
        /// <returns></returns>
        public abstract bool BuildHardwarePlatform(string path, List<string>errors, SourceLevels debugLevelSource, string[] options, string modelName = "");

        /// <summary>
        /// Called once just after the Construction phase of platform init (which is dependent upon model specific constants).
        /// Use this for any storage rework, testpoint rework,  calibration rework, for this particular platform.
        /// Also inits driver objects (c++ objects) that need initalizing after Xml/driver control blocks are in place
        /// (such as MemoryMaps and FineDelays), but are not model specific.
        /// This call occurs each time a new platform subclass derived from IPlatform implements the Init function itself.
        /// Note that the initialization time would ideally be under 50ms, the impact of this call on ObtPreload 
        /// means support ObtPreload will go above 50ms.  The following calls also should be made to remediate startup time.
        /// Code that should go into LateInit first, and only if it is required to be inside ObtPreload let that testmodule's init call,
        /// of each and every platform for each and every testmodule call this function.
        /// 
        /// 1. InitReg driver calls must wait until this code is executed.  This means ALL model specific drivers must wait,
        /// because it is after LateInit that the actual memory maps that are determined by model are constructed.
        /// 2. Anything that is not model specific, such as DXG.reg or SystemPathing.xml or SystemCorrections.xml
        /// 3. Serial numbers where it is not model specific, such as DXG/DAC/DSA serial numbers.  Note that CSDB01s, CSDB2s
        /// and AFEs all occur after LateInit, since where they are and their serial numbers are defined by models.
        /// </summary>
        /// <param name="errors">Returns error messages</param>
        public virtual void LateInit(List<string>errors)
        {
        }

        /// <summary>
        /// A platform subclass might implement this virtual function if there are certain kinds of errors that are
        /// particularly difficult to interpret by the invokers of the platform.
        /// </summary>
        /// <param name="fpgaVersionMismatch">True if the result returned was minor variation of the last communication, or if no previous communication</param>
        public virtual void CheckForSpecificErrors(out bool fpgaVersionMismatch)
        {
            // The default reports no mismatch; only subclasses that override this can report one.
            fpgaVersionMismatch = false;
        }


        /// <summary>
        /// Every concrete platform must implement the members below; callers reach the hardware
        /// only through this base type.
        /// </summary>
        public abstract void PlatformFinalShutdown();
        /// <summary>
        /// The latch name must be one of the names returned by GetAllLatchNames.
        /// </summary>
        public abstract IPimLatchAccess GetLatch(string latchName);
        public abstract List<string> GetAllLatchNames();


        /// <summary>
        /// The default ignores the level and does not touch PhysicsTrace.TraceLevel; subclasses
        /// that want it must override this.
        /// </summary>
        public virtual void SetTraceLevel(SourceLevels debugLevelSource)
        {
        }

        /// <summary>
        /// Returns access to one calibration file, chosen by number; the valid numbers are defined
        /// by the subclass.
        /// </summary>
        public abstract IPimDiagCalDataAccess GetCalDataAccess(int calFileNumber);
        /// <summary>
        /// The reset depth is chosen by CalFileResetType; what each level clears is up to the
        /// subclass.
        /// </summary>
        public abstract void ResetAllCalData(CalFileResetType level);

        /// <summary>
        /// Returns the names that MeasureTestPoint accepts as its tp argument.
        /// </summary>
        public abstract string[] FindAllTestPoints();
        /// <summary>
        /// Returns false when the point cannot be measured; value is then whatever the subclass
        /// assigns.
        /// </summary>
        public abstract bool MeasureTestPoint(string tp, out double value);

        /// <summary>
        /// Both arrays are out values filled by the subclass on each call, so each call refreshes
        /// the readings.
        /// </summary>
        public abstract void UpdateThermometersAndTemperatures(out string[] thermometerList, out double[] tempSensorShadowValueList);
        /// <summary>
        /// The pass or fail result comes back as the bool; the report name is passed through to the
        /// subclass.
        /// </summary>
        public abstract bool RunSelfTests(int level, string reportName);
    }
}
