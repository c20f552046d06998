using System.Diagnostics;

namespace Agilent.Physics.Logging
{
    /// <summary>
    /// Interface that implements the trace and exception handling.
    /// </summary>
    public interface IPhysicsSupportTrace
    {
        /// <summary>
        /// Gets or sets the trace level.
        /// </summary>
        /// <value>The trace level.</value>
        SourceLevels TraceLevel { get; set; }

        /// <summary>
        /// Trace the specified trace event type.
        /// </summary>
        /// <param name="traceEventType">Type of the trace event.</param>
        /// <param name="traceData">The trace data.</param>
        void Trace(TraceEventType traceEventType, string traceData);

        /// <summary>
        /// Trace the specified trace event type.
        /// </summary>
        /// <param name="traceEventType">Type of the trace event.</param>
        /// <param name="formatStr">The format string.</param>
        /// <param name="formatValues">The format values.</param>
        void Trace(TraceEventType traceEventType, string formatStr, params object[] formatValues);

        /// <summary>
        /// Traces the exception.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <param name="exception">The exception.</param>
        void TraceException(string context, System.Exception exception);
    }
}
