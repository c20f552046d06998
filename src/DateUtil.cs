using System;

namespace Keysight.ObtPhysics
{
    /// <summary>
    /// Utility class for converting display time to log time and vice versa
    /// </summary>
    public static class DateUtil
    {
        /// <summary>
        /// Convert time to double. Format: YYYYMMDD.HHMMSS
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public static double DateToDouble(DateTime time)
        {
            // Example: 2015-01-08 13:45:30 gives 20150108.134530. A double holds about 15-16
            // significant digits, so the 14 digits fit but the fraction is not stored exactly.
            return time.Year * 10000 +
                   time.Month * 100 +
                   time.Day +
                   (double)time.Hour / 100 +
                   (double)time.Minute / 10000 +
                   (double)time.Second / 1000000;

        }

        /// <summary>
        /// Convert Time from double to date/time.
        /// Comes in format YYYYMMDD.HHMMSS.
        /// adjust range to 9999 (avoid year 10000+).
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static DateTime DoubleToDateTime(double value)
        {
            // Decimal keeps the digits shown in the double's text form, so 0.134530 does not
            // truncate to 0.134529. Abs turns a negative value into the same date.
            decimal absValue = (decimal)Math.Abs(value);
            int whole = (int)absValue;
            // Truncates to six fraction digits, e.g. 0.134530 * 1000000 = 134530, split below as
            // 13, 45, 30.
            int dec = (int)((absValue - whole) * 1000000);

            int year = whole / 10000;
            whole = whole - (year * 10000);
            int month = whole / 100;
            whole = whole - (month * 100);
            int day = whole;

            int hour = dec / 10000;
            int dec2 = dec - (hour * 10000);
            int minute = dec2 / 100;
            int second = dec2 - (minute * 100);

            // Out-of-range fields are clamped instead of throwing, e.g. month 13 becomes 12 and
            // hour 99 becomes 23.
            if (year < 1) year = 1;
            if (year > 9999) year = 9999;

            if (month < 1) month = 1;
            else if (month > 12) month = 12;

            if (day < 1) day = 1;
            else if (day > DateTime.DaysInMonth(year, month)) day = DateTime.DaysInMonth(year, month);

            if (hour > 23) hour = 23;

            if (minute > 59) minute = 59;

            if (second > 59) second = 59;

            return new DateTime(year, month, day, hour, minute, second);
        }

    }
}
