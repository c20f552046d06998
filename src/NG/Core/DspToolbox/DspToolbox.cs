using System;

namespace Keysight.ObtPhysics.NG.Core.DspToolbox
{
    public class DspToolbox
    {
        public static DspLib.Complex[] Hilbert(double[] pwr, int r)
        {
            // Always throws; callers must not rely on this routine.
            throw new Exception("DspToolbox.Hilbert() not available");
        }

    }
}
