using System;
using System.Diagnostics;
using Agilent.Physics.Logging;


namespace Agilent.Physics.Timing
{
    /// <summary>
    /// Simple timing code for determining the time elapsed of a block of code
    /// </summary>
    public class CodeTimer
    {
        private readonly Stopwatch m_watch = new Stopwatch();

        /// <summary>
        /// Stop and TimeAction report elapsed time in milliseconds, so callers must not treat the
        /// result as seconds.
        /// </summary>
        public CodeTimer()
        {
        }
        /// <summary>
        /// Start timing
        /// </summary>
        public void Start()
        {
            m_watch.Restart();
        }

        /// <summary>
        /// Stop the time
        /// </summary>
        /// <returns>The elapsed time in milliseconds</returns>
        public double  Stop()
        {
            m_watch.Stop();
            return m_watch.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Time the execution of an action
        /// </summary>
        /// <param name="title">Log printout title of action</param>
        /// <param name="action">Action to time</param>
        /// <returns></returns>
        public double TimeAction(string title, Action action)
        {
            Start();
            action();
            double elapsedMs = Stop();
            PhysicsTrace.Trace(TraceEventType.Information, "{0}: {1} ms", title, elapsedMs);
            return elapsedMs;
        }
    }


}
