using System;
using Agilent.Physics;

namespace Keysight.ObtPhysics.NG.Core.CalFiles
{

    /// <summary>
    /// Collection of mathematical functions to work with cal files.
    /// </summary>
    public static class CalFileMathLib
    {
        /// <summary>
        /// Performs a linear interpolation at a floating target index between the start index and length for an array cal file.  Return it as a double.
        /// </summary>
        /// <param name="calFile"></param>
        /// <param name="index">Fractional index to interpolate at.</param>
        /// <param name="startIndex">Where in the calfile to do the interpolation from.</param>
        /// <param name="length">How many elements to include in the interpolation.</param>
        /// <returns></returns>
        public static double Interpolate(CalFile calFile, double index, int startIndex, int length)
        {
            // Index at or before the range start clamps to the first element.
            if (index <= startIndex)
                return calFile.GetValue(startIndex);
            // Index past the last element of the range clamps to that element.
            if (index > (startIndex + length - 1))
                return calFile.GetValue(startIndex + length -1);

            double val1, val2, resBase;
            int flIndex = (int)Math.Floor(index);
            int clIndex = (int)Math.Ceiling(index);
            val1 = calFile.GetValue(flIndex);
            val2 = calFile.GetValue(clIndex);
            // Example: index 3.25 with values 10 and 14 gives 10 + (14 - 10) * 0.25 = 11.
            resBase = index - Math.Floor(index);
            return ((val2 - val1) * resBase + val1);
        }

        public static double InterpolateOnRow(CalFile calFile, double targetIndex, int row)
        {
            int rowLength = calFile.ColSize;
            int index = 0;

            // round down to the column below and interpolate
            if (targetIndex <= 0)
            {
                index = row * rowLength;
                return calFile.GetValue(index);
            }
            // Clamping at the last column keeps nFLIndex + 1 inside the row.
            if (targetIndex >= (rowLength - 1))
            {
                index = row * rowLength + (rowLength - 1);
                return calFile.GetValue(index);
            }

            double colInteger = Math.Floor(targetIndex);
            int nFLIndex = row * rowLength + (int)colInteger;
            double val1 = calFile.GetValue(nFLIndex);
            double val2 = calFile.GetValue(nFLIndex + 1);

            // Example: targetIndex 1.5 on row 2 with 4 columns reads cells 9 and 10 and returns
            // their midpoint.
            double resBase = targetIndex - colInteger;
            return ((val2 - val1) * resBase + val1);
        }


    }
}
