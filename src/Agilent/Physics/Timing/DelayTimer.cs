using System;
using System.Diagnostics;

namespace Agilent.Physics.Timing
{
    /// <summary>
    /// This class provides simple timer functionality for timing a particular section of code which may be
    /// invariant of a watchdog timer, and may be used just for logging, or conditional code.
    /// </summary>
    public class DelayTimer
    {
        private readonly Stopwatch m_watch = new Stopwatch();
        private double m_delay;

        /// <summary>
        /// Overloaded constructor
        /// </summary>
        public DelayTimer()
        {  
        }
        /// <summary>
        /// Overloaded constructor
        /// </summary>
        /// <param name="delay"></param>
        public DelayTimer(double delay)
        {
            SetDelay(delay);
        }
        /// <summary>
        /// Restart a already setup timer
        /// </summary>
        /// <param name="delay"></param>
        public void SetDelay(double delay )
        {
            m_delay = delay;
            m_watch.Restart();
        }
        /// <summary>
        /// This method changes, for the better, the delay value without a restart 
        /// </summary>
        public void ExtendDelay(double increment)
        {
            m_delay += increment;
        }

        /// <summary>
        /// Get time left in seconds.
        /// </summary>
        /// <returns></returns>
        public double TimeLeft()
        {
            // Value is in seconds, per the summary; Shadow passes its intervals to SetDelay in
            // seconds as well.
            return Math.Max(0.0, m_delay - m_watch.Elapsed.TotalSeconds);
        }
        /// <summary>
        /// Determine whether DelayTimerMs has elapsed, and returns true if elapsed
        /// </summary>
        /// <returns></returns>
        public bool DelayDone()
        {
            // Shadow.UpdateRequired returns this result directly, so this decides when a shadowed
            // reading is read again from hardware.
            return m_watch.Elapsed.TotalSeconds >= m_delay;
        }
        /// <summary>
        /// Max delay for this class
        /// </summary>
        public static double MaxDelay {get { return 1000.0; }}
        /// <summary>
        /// Min delay for this class
        /// </summary>
        public static double MinDelay { get { return 0.0; } }

    }
}
