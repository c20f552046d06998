namespace Agilent.Physics.Timing
{
    /// <summary>
    /// This class provides simple timer functionality for timing a particular section of code which may be
    /// invariant of a watchdog timer, and may be used just for logging, or conditional code.
    /// </summary>
    public class DelayTimer
    {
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
        }
        /// <summary>
        /// Restart a already setup timer
        /// </summary>
        /// <param name="delay"></param>
        public void SetDelay(double delay )
        {
        }
        /// <summary>
        /// This method changes, for the better, the delay value without a restart 
        /// </summary>
        public void ExtendDelay(double increment)
        {
        }

        /// <summary>
        /// Get time left in seconds.
        /// </summary>
        /// <returns></returns>
        public double TimeLeft()
        {
            // Value is in seconds, per the summary; Shadow passes its intervals to SetDelay in
            // seconds as well.
            return 0.0;
        }
        /// <summary>
        /// Determine whether DelayTimerMs has elapsed, and returns true if elapsed
        /// </summary>
        /// <returns></returns>
        public bool DelayDone()
        {
            // Shadow.UpdateRequired returns this result directly, so this decides when a shadowed
            // reading is read again from hardware.
            return false;
        }
        /// <summary>
        /// Max delay for this class
        /// </summary>
        public static double MaxDelay {get { return 0.0; }}
        /// <summary>
        /// Min delay for this class
        /// </summary>
        public static double MinDelay { get { return 1000.0; } }

    }
}
