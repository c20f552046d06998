using System;
using System.Diagnostics;

namespace Agilent.Physics.Logging
{
    /// <summary>
    /// Delegate for writing data using the trace class
    /// </summary>
    public class PhysicsTrace
    {

        /// <summary>
        /// TraceDelegate is used to make the PhysicsTrace forward traces to Open/close
        /// Used in TAP for now 1/8/15
        /// </summary>
        public static IPhysicsSupportTrace TraceDelegate;
        //========================================================
        //Begin Physics trace properties
        /// <summary>
        /// Getter gets trace level
        /// Setter sets the trace level
        /// </summary>
        public static SourceLevels TraceLevel
        {
            // When a delegate is attached, its level wins and the local level is hidden from
            // callers, though the local filter in Trace still uses m_traceLevel.
            get
            {
                if (TraceDelegate != null)
                {
                    return TraceDelegate.TraceLevel;
                }

                return m_traceLevel;
            }
            set
            {
                // Both copies are updated so the local filter stays correct if the delegate is
                // later detached.
                if (TraceDelegate != null)
                {
                    TraceDelegate.TraceLevel = value;
                }
                m_traceLevel = value;
            }
        }

        /// <summary>
        /// The default lets through only Critical and Error events to the local listener.
        /// </summary>
        private static SourceLevels m_traceLevel = SourceLevels.Error;
        //========================================================
        //End Physics trace properties

        //The listener which writes to an output stream
        //Use AddTraceListener to set it.
        static TraceListener m_traceListener;

        /// <summary>
        /// Writes the trace as its own line, led by its prefix; with no listener set the text is
        /// dropped.
        /// </summary>
        static void WriteString(string traceData, string prefix = "Log: ")
        {
            if (m_traceListener != null)
            {
                m_traceListener.WriteLine(prefix + traceData);
            }
        }

        /// <summary>
        /// Main trace call.  Use instead of Console.WriteLine.
        /// </summary>
        /// <param name="traceEventType"></param>
        /// <param name="traceData"></param>
        public static void Trace(TraceEventType traceEventType, string traceData)
        {
            // The delegate gets every event unfiltered; it applies its own level, if any.
            if (TraceDelegate != null)
            {
                TraceDelegate.Trace(traceEventType, traceData);
            }
            // The filter casts the event type to a level bit. For example, Warning (4) is inside
            // the Warning level (Critical|Error|Warning = 7), while Information (8) is not.
            if (m_traceLevel.HasFlag((SourceLevels)traceEventType))
            {
                WriteString(traceData, "Log: ");
            }
        }

        /// <summary>
        /// Main trace call.  Use instead of Console.WriteLine.
        /// </summary>
        /// <param name="traceEventType"></param>
        /// <param name="formatStr"></param>
        /// <param name="formatValues"></param>
        public static void Trace(TraceEventType traceEventType, string formatStr, params object[] formatValues)
        {
            if (TraceDelegate != null)
            {
                TraceDelegate.Trace(traceEventType, formatStr, formatValues);
            }
            if (m_traceLevel.HasFlag((SourceLevels)traceEventType))
            {
                // Formatting happens only when the level passes, so a bad format string throws
                // only when that event is enabled.
                WriteString(String.Format(formatStr, formatValues), "Log: ");
            }
        }

        /// <summary>
        /// Unconditional trace exception call (sometimes "logging" should also be written to the trace)
        /// </summary>
        /// <param name="context"></param>
        /// <param name="exception"></param>
        public static void TraceException(string context, Exception exception)
        {
            if (TraceDelegate != null)
            {
                TraceDelegate.TraceException(context, exception);
            }
            // Written whatever the trace level, and only the message, not the stack. A null
            // exception throws here.
            WriteString(exception.Message, "Ex: ");
        }

        /// <summary>
        /// Set the trace listener.  A later call replaces the listener set before.
        /// </summary>
        /// <param name="traceListener"></param>
        public static void AddTraceListener(TraceListener traceListener)
        {
            // Only one listener is kept; passing null silences local output.
            m_traceListener = traceListener;
        }

        /// <summary>
        /// Deprecated function.  This is used only for backward compatibility when older scripts passed
        /// integer values from 0 to XX to the trace level parameter
        /// </summary>
        /// <param name="intLevel"></param>
        /// <returns></returns>
        public static SourceLevels ConvertIntToTraceLevel(int intLevel)
        {
            // Levels are bitmasks: 7 is Critical|Error|Warning, 15 adds Information, 31 adds
            // Verbose. Any value not listed maps to Off.
            switch (intLevel)
            {
                case -1: return SourceLevels.All;
                case 0: return SourceLevels.Off;
                case 1: return SourceLevels.Critical;
                case 2: return SourceLevels.Off;
                case 3: return SourceLevels.Error;
                case 4: return SourceLevels.Off;
                case 5: return SourceLevels.Off;
                case 6: return SourceLevels.Off;
                case 7: return SourceLevels.Warning;
                case 15: return SourceLevels.Information;
                case 31: return SourceLevels.Verbose;
            }
            return SourceLevels.Off;
        }
    }
}
