using System;

namespace Keysight.ObtPhysics.NG.Core.DspToolbox
{
    public class DspToolbox
    {
        /// <summary>
        /// Analytic signal of the input, zero-padded or cut to r points: the real part is the input
        /// and the imaginary part its Hilbert transform.
        /// </summary>
        public static DspLib.Complex[] Hilbert(double[] pwr, int r)
        {
            var x = new DspLib.Complex[r];
            for (int i = 0; i < r && i < pwr.Length; i++)
                x[i] = pwr[i];

            // Keep bin 0 (and bin r/2 when r is even), double the positive bins, zero the rest.
            DspLib.Complex[] spectrum = Dft(x, -1);
            for (int k = 1; k < r; k++)
                spectrum[k] = (2 * k < r) ? spectrum[k] * 2 : (2 * k == r) ? spectrum[k] : new DspLib.Complex(0, 0);

            DspLib.Complex[] analytic = Dft(spectrum, 1);
            for (int i = 0; i < r; i++)
                analytic[i] = analytic[i] / r;
            return analytic;
        }

        /// <summary>
        /// Plain discrete Fourier transform, unscaled; sign -1 is forward, +1 inverse.
        /// </summary>
        private static DspLib.Complex[] Dft(DspLib.Complex[] x, int sign)
        {
            int n = x.Length;
            var y = new DspLib.Complex[n];
            for (int k = 0; k < n; k++)
                for (int t = 0; t < n; t++)
                    y[k] += x[t] * DspLib.Complex.Exp(new DspLib.Complex(0, sign * 2 * Math.PI * ((long)k * t % n) / n));
            return y;
        }
    }
}
