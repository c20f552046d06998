/*
 * Checks the Hilbert transform and the complex-number and array-copy helpers against values worked
 * by hand.
 */
using System;
using Keysight.ObtPhysics.NG.Core.DspLib;
using Xunit;
using Toolbox = Keysight.ObtPhysics.NG.Core.DspToolbox.DspToolbox;

namespace InstrumentSupport.Tests
{
    public class DspTests
    {
        [Fact]
        public void HilbertOfCosineGivesSineAndFlatEnvelope()
        {
            const int n = 64;
            var cosine = new double[n];
            for (int i = 0; i < n; i++)
                cosine[i] = Math.Cos(2 * Math.PI * 5 * i / n);

            // A cosine of 5 whole cycles in 64 samples must give a real part equal to the input,
            // an imaginary part equal to the sine and a magnitude of 1, to 9 places.
            Complex[] analytic = Toolbox.Hilbert(cosine, n);

            for (int i = 0; i < n; i++)
            {
                Assert.Equal(cosine[i], analytic[i].re, 9);
                Assert.Equal(Math.Sin(2 * Math.PI * 5 * i / n), analytic[i].im, 9);
                Assert.Equal(1.0, analytic[i].Mag(), 9);
            }
            Assert.Equal(8, Toolbox.Hilbert(cosine, 8).Length);
        }

        [Fact]
        public void ComplexArithmeticGcdAndArrayCopies()
        {
            var a = new Complex(3, 4);
            Assert.True(a * a.Conj() == new Complex(25, 0));
            // (3 + 4i) / 2i = (3 + 4i)(-2i) / 4 = 2 - 1.5i.
            Assert.True((a / new Complex(0, 2)) == new Complex(2, -1.5));
            Assert.True(Complex.Sqrt(new Complex(-4, 0)) == new Complex(0, 2));
            Assert.Equal(6, Dsp.Gcd(12, 18));

            var doubles = new double[6];
            // Copies 2 complex values from source index 1 as re, im pairs into doubles from index
            // 1, giving 3, 4, 5, 6 with both ends left 0; the copy back fills only back[1] and
            // back[2].
            ComplexUtil.ArrayCopyComplexToDouble(new[] { new Complex(9, 9), a, new Complex(5, 6) }, 1, 2, doubles, 1);
            Assert.Equal(new double[] { 0, 3, 4, 5, 6, 0 }, doubles);
            var back = new Complex[3];
            ComplexUtil.ArrayCopyDoubleToComplex(doubles, 1, 2, back, 1);
            Assert.True(back[1] == a && back[2] == new Complex(5, 6) && back[0] == new Complex(0, 0));
        }
    }
}
