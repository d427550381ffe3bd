/*
 * Converts a UTC DateTime into a Unix timestamp, counted in whole seconds or milliseconds since
 * the Unix epoch.
 */
using System;

namespace Resto.Front.Api.Spark130.FFD12.Plugin
{
    public static partial class SparkExtensions
    {
        static readonly DateTime UnixBaseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// The cast truncates toward zero, so 1.9 s gives 1, and Kind is never checked, so a local
        /// time is treated as UTC.
        /// </summary>
        public static long ToUnixTime(this DateTime utcDateTime, bool inMilliseconds = false) =>
            inMilliseconds
                ? (long) utcDateTime.Subtract(UnixBaseTime).TotalMilliseconds
                : (long) utcDateTime.Subtract(UnixBaseTime).TotalSeconds;
    }
}
