/*
 * Provides numeric helpers for signal processing: a greatest-common-divisor routine, a value-type
 * complex number with arithmetic, square root, logarithm and exponential, and raw block copies
 * between complex arrays and interleaved double arrays. Complex keeps its parts in the public
 * fields re and im, in that order, and ComplexUtil's copies depend on that layout reading as two
 * consecutive doubles. Log and Exp with a LogBase and LogAngle scale through multiplier tables
 * indexed by the enum values, so enums and tables must keep the same order.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Contracts;
using System.Reflection;
using System.Security.Permissions;
using Keysight.ObtPhysics.NG.Core;

namespace Keysight.ObtPhysics.NG.Core.DspLib
{
    public class Dsp
    {
        /// <summary>
        /// Repeatedly replaces the pair by the smaller value and the remainder: Gcd(12, 18) starts
        /// with d = 18 and f = 12, then 12 and 6, then 6 and 0, and returns 6.
        /// </summary>
        public static long Gcd(long a, long b)
        {
            //Find the Greatest Common Denominator, Euclid's method
            long c;
            long d = a > b ? a : b;
            long f = a > b ? b : a;
            do
            {
                Math.DivRem(d, f, out c);
                d = f;
                f = c;
            } while (c != 0);
            return d;
        }

    }

    [Serializable]
    [Obfuscation(Exclude = true, ApplyToMembers = true)]
    public struct Complex
    {
        public enum LogBase { Natural, Ten, Db, Binary }
        public enum LogAngle { Radians, Degrees, Cycles }

        /// <summary>
        /// Converts natural-log units; in the order Natural, Ten, Db, Binary the factors are 1,
        /// 1/ln 10, 20/ln 10 and 1/ln 2, so ln|z| times 20/ln 10 gives 20·log10|z| in dB.
        /// </summary>
        private static readonly double[] mLogBaseMult = { 1, 1/Math.Log(10.0), 20/Math.Log(10.0), 1/Math.Log(2.0) };
        /// <summary>
        /// Converts radians to radians, degrees and cycles, in LogAngle order.
        /// </summary>
        private static readonly double[] mLogAngleMult = { 1, 180/Math.PI, 0.5/Math.PI };    //[Radian/Deg/Cycles]

        /// <summary>
        /// These two doubles are the struct's only instance fields, so a Complex occupies 16 bytes
        /// with re first, which ComplexUtil's copies rely on.
        /// </summary>
        public double re;
        public double im;

        public double Mag()
        {
            return Math.Sqrt(re * re + im * im);
        }

        public double MagSqr()
        {
            return re * re + im * im;
        }

        [Pure]
        public Complex(double real, double imaginary)
        {
            //Constructor
            re = real;
            im = imaginary;
        }

        public Complex(Complex a)
        {
            //Copy Constructor
            re = a.re;
            im = a.im;
        }

        public static implicit operator Complex(double x)
        {
            //conversion from real to complex
            Complex z = new Complex {re = x, im = 0};
            return z;
        }

        public static bool operator ==(Complex a, Complex b)
        {
            // Uses an absolute tolerance of 1e-12 on each part, whereas Equals and GetHashCode
            // compare exactly, so two values can be == yet not Equals.
            const double atol = 1E-12;

            // Floating point compare between real value a and b re and im
            return Math.Abs(a.re - b.re) < atol && Math.Abs(a.im - b.im) < atol;
        }

        public static bool operator !=(Complex a, Complex b)
        {
            return !(a == b);
        }

        //Unary Operators
        //---------------
        [Pure]
        public static Complex operator -(Complex a)
        {
            Complex newRes = new Complex();
            newRes.re = -a.re;
            newRes.im = -a.im;
            return newRes;
        }


        //Binary Operators
        //----------------
        [Pure]
        public static Complex operator +(Complex a, Complex b)
        {
            //complex and complex
            Complex newRes = new Complex();
            newRes.re = a.re + b.re;
            newRes.im = a.im + b.im;
            return newRes;
        }

        [Pure]
        public static Complex operator +(Complex a, double b)
        {
            //complex and double
            Complex newRes = new Complex();
            newRes.re = a.re + b;
            newRes.im = a.im;
            return newRes;
        }

        [Pure]
        public static Complex operator +(double a, Complex b)
        {
            //double and complex
            Complex newRes = new Complex();
            newRes.re = a + b.re;
            newRes.im = b.im;
            return newRes;
        }

        [Pure]
        public static Complex operator -(Complex a, Complex b)
        {
            //subtract complex from complex
            Complex newRes = new Complex();
            newRes.re = a.re - b.re;
            newRes.im = a.im - b.im;
            return newRes;
        }

        [Pure]
        public static Complex operator -(Complex a, double b)
        {
            //subtract double from complex
            Complex newRes = new Complex();
            newRes.re = a.re - b;
            newRes.im = a.im;
            return newRes;
        }

        [Pure]
        public static Complex operator -(double a, Complex b)
        {
            //subtract complex from double
            Complex newRes = new Complex();
            newRes.re = a - b.re;
            newRes.im = -b.im;
            return newRes;
        }

        [Pure]
        public static Complex operator *(Complex a, Complex b)
        {
            //multiply two complex numbers
            Complex newRes = new Complex();
            newRes.re = a.re * b.re - a.im * b.im;
            newRes.im = a.re * b.im + a.im * b.re;
            return newRes;
        }
        [Pure]
        public static Complex operator *(Complex a, double b)
        {
            //multiply a complex times a real
            Complex newRes = new Complex();
            newRes.re = a.re * b;
            newRes.im = a.im * b;
            return newRes;
        }
        [Pure]
        public static Complex operator *(double a, Complex b)
        {
            //multiply a complex times a real
            Complex newRes = new Complex();
            newRes.re = a * b.re;
            newRes.im = a * b.im;
            return newRes;
        }
        [Pure]
        public static Complex operator /(Complex a, double b)
        {
            Complex newRes = new Complex();
            newRes.re = a.re / b;
            newRes.im = a.im / b;
            return newRes;
        }
        [Pure]
        public static Complex operator /(double a, Complex b)
        {
            //divide complex b into double a
            Complex newRes = new Complex();
            // Scales by the ratio of the smaller to the larger part of b instead of squaring |b|,
            // keeping intermediates in range; 1 / (2 + i) takes this branch with r = 0.5 and d =
            // 2.5, giving 0.4 − 0.2i.
            if (Math.Abs(b.re) > Math.Abs(b.im))
            {
                double r = b.im/b.re;
                double nr = a;
                double ni = -a*r;
                double d = b.re + b.im*r;
                newRes.re = nr/d;
                newRes.im = ni/d;
                return newRes;
            }
            // Reached when |b.im| ≥ |b.re|; b = 0 fails this test too and falls through to the
            // infinite result.
            if (Math.Abs(b.im) > 0)
            {
                double r = b.re/b.im;
                double nr = a*r;
                double ni = -a;
                double d = b.re*r + b.im;
                newRes.re = nr/d;
                newRes.im = ni/d;
                return newRes;
            }
            // Zero divisor: both parts become infinity with the sign of a, and a = 0 gives NaN
            // because 0 × infinity is NaN.
            newRes.re = Math.Sign(a)*double.PositiveInfinity;
            newRes.im = Math.Sign(a)*double.PositiveInfinity;
            return newRes;
        }
        [Pure]
        public static Complex operator /(Complex a, Complex b)
        {
            //divide complex by complex
            Complex newRes = new Complex();
            // Same ratio scaling; (1 + 2i) / (3 + 4i) skips this branch since |3| < |4|, then r =
            // 0.75, nr = 2.75, ni = 0.5 and d = 6.25, giving 0.44 + 0.08i.
            if (Math.Abs(b.re) > Math.Abs(b.im))
            {
                double r = b.im/b.re;
                double nr = a.re + a.im*r;
                double ni = a.im - a.re*r;
                double d = b.re + b.im*r;
                newRes.re = nr/d;
                newRes.im = ni/d;
                return newRes;
            }
            if (Math.Abs(b.im) > 0)
            {
                double r = b.re/b.im;
                double nr = a.re*r + a.im;
                double ni = a.im*r - a.re;
                double d = b.re*r + b.im;
                newRes.re = nr/d;
                newRes.im = ni/d;
                return newRes;
            }
            // Zero divisor: each part takes the sign of the matching part of a, and a zero part
            // gives NaN.
            newRes.re = Math.Sign(a.re)*double.PositiveInfinity;
            newRes.im = Math.Sign(a.im)*double.PositiveInfinity;                        
            return newRes;
        }

        // Complex / Imaginary
        // -------------------
        [Pure]
        public Complex Conj()
        {
            //return conjugate of complex x
            Complex z;
            z.re = re;
            z.im = -im;
            return z;
        }

        [Pure]
        public Complex Sqrt()
        {
            return Sqrt(this);
        }

        [Pure]
        public static Complex Sqrt(Complex z)
        {
            //return sqrt of complex
            Complex r = new Complex();

            // Zero is handled separately because the general path divides by |re| or |im|.
            if (z.re == 0.0 && z.im == 0.0)
            {
                r.re = 0;
                r.im = 0;
                return r;
            }
            double x = Math.Abs(z.re);
            double y = Math.Abs(z.im);
            double w;
            double t;
            // w equals sqrt((|re| + |z|) / 2), computed through the ratio t so that large parts
            // are never squared; for 3 + 4i, t = 0.75 and w = 2 · sqrt(0.5 · 2) = 2.
            if (x >= y)
            {
                t = y/x;
                w = Math.Sqrt(x)*Math.Sqrt(0.5*(1 + Math.Sqrt(1 + t*t)));
            }
            else
            {
                t = x/y;
                w = Math.Sqrt(y)*Math.Sqrt(0.5*(t + Math.Sqrt(1 + t*t)));
            }
            // Non-negative re gives (w, im / 2w), e.g. 2 + i for 3 + 4i; negative re puts w in the
            // imaginary part with the sign of im, so sqrt(−4) gives 2i, and in both cases the real
            // part is not negative.
            if (z.re >= 0.0)
            {
                r.re = w;
                r.im = z.im/(2*w);
            }
            else
            {
                r.im = z.im >= 0.0 ? w : -w;
                r.re = z.im/(2*r.im);
            }
            return r;
        }
        [Pure]
        public Complex Log(LogBase b, LogAngle a)
        {
            //Return log of complex (normal log with base 10 and db are adjusted)
            Complex z = Log();
            // For 10i with Db and Degrees, ln 10 · 20/ln 10 = 20 and (π/2) · 180/π = 90.
            z.re *= mLogBaseMult[(int)b];
            z.im *= mLogAngleMult[(int)a];
            return z;
        }

        [Pure]
        public Complex Log()
        {
            return Log(this);
        }

        /// <summary>
        /// Half the log of |z|² equals ln|z|, and Atan2 yields the angle between −π and π; zero
        /// gives −infinity as the real part.
        /// </summary>
        [Pure]
        public static Complex Log(Complex z)
        {
            //return normal log of complex
            return new Complex(Math.Log(z.MagSqr()) * 0.5, Math.Atan2(z.im, z.re));
        }

        /// <summary>
        /// Inverse of Log(b, a): dividing by the same factors turns (20, 90) with Db and Degrees
        /// back into about 10i.
        /// </summary>
        [Pure]
        public Complex Exp(LogBase b, LogAngle a)
        {
            //Return exp of complex x  (normal with base 10 and db are adjusted)
            double t = Math.Exp(re/mLogBaseMult[(int)b]);
            double r = im/mLogAngleMult[(int)a];
            return new Complex(t*Math.Cos(r), t*Math.Sin(r));
        }

        [Pure]
        public Complex Exp()
        {
            return Exp(this);
        }

        [Pure]
        public static Complex Exp(Complex z)
        {
            //return exp of complex
            double t = Math.Exp(z.re);
            return new Complex(t*Math.Cos(z.im), t*Math.Sin(z.im));
        }

        #region Overrides

        public bool Equals(Complex other)
        {
            // double.Equals treats NaN as equal to NaN, unlike the tolerance-based ==.
            return other.re.Equals(re) && other.im.Equals(im);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (obj.GetType() != typeof (Complex)) return false;
            return Equals((Complex) obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiplication by 397 wrap instead of throwing when built with
            // overflow checking.
            unchecked
            {
                return (re.GetHashCode()*397) ^ im.GetHashCode();
            }
        }

        public override string ToString()
        {
            // Six significant digits per part, e.g. "0.333333, -2".
            return string.Format("{0:G6}, {1:G6}", re, im);
        }

        #endregion
    }

    public class ComplexUtil
    {

        #region Array functions, inlined copypasta, not elegant but fast
        /// <summary>
        /// Passes count as the destination size too, so the size check inside MemoryCopy always
        /// passes; callers must make sure both ranges fit their arrays.
        /// </summary>
        private static unsafe IntPtr memcpy(void* dest, void* src, ulong count)
        {
            // The runtime's own memory copy, so no C runtime library is needed.
            Buffer.MemoryCopy(src, dest, count, count);
            return (IntPtr)dest;
        }

        /*  This version does a direct copy, with an offset in the destination.  No type allocations or range checking.
         *  The complex values are written to the double array as interleaved re/im pairs.
         */
        public static unsafe void ArrayCopyComplexToDouble(Complex[] source, int sourceOffset, int count, double[] destination, int destOffset = 0)
        {
            // you want to tell it number of bytes rather than doubles, so times 2 again
            ulong nBytesToCopy = (ulong)(count * 2 * sizeof(double));
            // count is in complex values, 16 bytes each: count 3 copies 48 bytes, i.e. six
            // doubles.
            fixed (Complex* pSrc = source)
            {
                fixed (double* pDest = destination)
                {
                    // pDest + destOffset advances in doubles, while pSrc + sourceOffset advances
                    // in whole Complex values.
                    double* pD = pDest + destOffset;
                    double* pS = (double*)(pSrc + sourceOffset);
                    memcpy(pD, pS, nBytesToCopy);
                }
            }
        }

        /* This is the same as the above, but in reverse.  Interleaved re/im pairs in the double array
         * are copied into the array of complex.
         */
        public static unsafe void ArrayCopyDoubleToComplex(double[] source, int sourceOffset, int count, Complex[] destination, int destOffset = 0)
        {
            ulong nBytesToCopy = (ulong)(count * 2 * sizeof(double));
            fixed (double* pSrc = source)
            {
                fixed (Complex* pDest = destination)
                {
                    // Here the units swap: destOffset counts Complex values and sourceOffset
                    // doubles, so destOffset 1 starts writing at the destination's third double.
                    double* pD = (double*)(pDest + destOffset);
                    double* pS = pSrc + sourceOffset;
                    memcpy(pD, pS, nBytesToCopy);
                }
            }
        }      
        #endregion
    }

}
