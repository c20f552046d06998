using Agilent.Physics.Timing;
using Keysight.ObtPhysics;

namespace Keysight.ObtPhysics.NG.Core.Util
{
    // Simple Shadow Value class to allow for periodic hw read of a value
    /// <summary>
    /// This is an ObtPhysics support class, that shadows the latest value read out of the instrument.
    /// This is used to eliminate constant readout of IO asserts for temperature sensors, baseband
    /// thermometers, etc...when it is all but guaranteed not to have changed.
    /// </summary>
    public class Shadow
    {

        /// <summary>
        /// Create a shadow value
        /// </summary>
        /// <param name="updateIntervalSecondsLow">The shadow value is updated after this time interval if temterature is below the tempThreshold</param>
        /// <param name="updateIntervalSecondsHigh">The shadow value is updated after this time interval if temterature is above the tempThreshold</param>
        /// <param name="tempThreshHold">The threshold temperature in deg C at which the shadow value update interval switches between low and high settings</param>
        public Shadow(int updateIntervalSecondsLow = 60, int updateIntervalSecondsHigh = 600, double tempThreshHold = 45)
        {
            UpdateIntervalLow = updateIntervalSecondsLow;
            UpdateIntervalHigh = updateIntervalSecondsHigh;
            TempThreshold = tempThreshHold;
            // -100 marks a value that has never been read.
            Value = -100;
        }

        /// <summary>
        /// The latest value read from the DUT.This value may not be accurate if the update interval is too long.
        /// </summary>
        public double Value { get; private set; }

        /// <summary>
        /// Update the  Shadow value based on the value read based on the update interval
        /// </summary>
        /// <param name="value"></param>
        public void Update(double value)
        {            
            Value = value;
            // if the temperature is below the threshold us the low threshold else use the higher threshold
            int interval = value < TempThreshold ? UpdateIntervalLow : UpdateIntervalHigh;            
            // Each update restarts the timer, so the interval counts from the last read.
            m_DelayTimer.SetDelay(interval);
        }

        /// <summary>
        /// The maximum update interval
        /// </summary>
        public int UpdateIntervalHigh { get; set; }

        /// <summary>
        /// The minimum update interval
        /// </summary>
        public int UpdateIntervalLow { get; set; }

        /// <summary>
        /// The threshold temperature at which the update interval switches from minimum to maximum as the temp rises
        /// </summary>
        public double TempThreshold { get; set; }

        /// <summary>
        /// Returns true if the shadow value is old and needs to be updated
        /// </summary>
        /// <returns></returns>
        public bool UpdateRequired()
        {            
            // Before the first Update this reports whatever a fresh DelayTimer returns from
            // DelayDone.
            return m_DelayTimer.DelayDone();
        }        
    
        //Dependent objects
        Agilent.Physics.Timing.DelayTimer m_DelayTimer = new DelayTimer();                
    }
}
