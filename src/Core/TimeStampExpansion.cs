/*
 * Converts between DateTime and whole seconds counted from the 1970 epoch converted to local time.
 */
using System;

namespace VODRecorder2.Core
{
    public static class TimeStampExpansion
    {
        static DateTime Epoch = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1));

        public static long ToTimeStamp(this DateTime dateTime)
        {
            return (long)(dateTime - Epoch).TotalSeconds;
        }

        public static DateTime ToDateTime(this string timeStamp)
        {
            // Appending seven zeros multiplies seconds by 10^7 to get ticks, so "60" becomes
            // 600000000 ticks, one minute.
            long lTime = long.Parse(timeStamp + "0000000");
            TimeSpan sinceEpoch = new TimeSpan(lTime);
            return Epoch.Add(sinceEpoch);
        }
    }
}
