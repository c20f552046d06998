using System;


namespace Agilent.Physics.Timing
{
    /// <summary>
    /// Simple timing code for determining the time elapsed of a block of code
    /// </summary>
    public class CodeTimer
    {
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
        }

        /// <summary>
        /// Stop the time
        /// </summary>
        /// <returns>The elapsed time in milliseconds</returns>
        public double  Stop()
        {
            return 0;
        }

        /// <summary>
        /// Time the execution of an action
        /// </summary>
        /// <param name="title">Log printout title of action</param>
        /// <param name="action">Action to time</param>
        /// <returns></returns>
        public double TimeAction(string title, Action action)
        {
            return 0;
        }
    }


}
