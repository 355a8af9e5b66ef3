/*
 * Converts between DateTime values and whole seconds since the Unix epoch.
 */
using System;

namespace MelreTix.Service.Core
{
    /// <summary>
    /// Extension methods to help us with set/ng/angular date time compat
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The value is converted to UTC first and fractions are truncated. A result of FromEpoch
        /// has unspecified kind, so ToUniversalTime treats it as local time.
        /// </summary>
        public static int Epoch(this DateTime d)
        {
            return (int)(d.ToUniversalTime() - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        public static DateTime FromEpoch(Int32 epoch)
        {
            DateTime dt = new DateTime(1970, 1, 1);
            dt = dt.AddSeconds(epoch);
            return dt;
        }

        public static int UtcNowEpoch()
        {
            return Epoch(DateTime.UtcNow);
        }

    }
}
