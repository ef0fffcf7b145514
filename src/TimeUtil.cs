using System;
using System.Globalization;

namespace TalbeRa
{
    /// <summary>Epoch-millisecond and tick-count helpers.</summary>
    internal static class TimeUtil
    {
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long NowEpochMs()
        {
            return EpochMs(DateTime.UtcNow);
        }

        /// <summary>A local time is converted to UTC first.</summary>
        public static long EpochMs(DateTime time)
        {
            return (long)(time.ToUniversalTime() - Epoch).TotalMilliseconds;
        }

        /// <summary>
        /// Milliseconds since an Environment.TickCount value; correct across the tick count's
        /// wrap from int.MaxValue to int.MinValue.
        /// </summary>
        public static int ElapsedMs(int startTick)
        {
            return unchecked(Environment.TickCount - startTick);
        }

        /// <summary>Local time of an epoch-ms stamp in the given format; "" for none (0 or less).</summary>
        public static string FormatLocalTime(long epochMs, string format)
        {
            if (epochMs <= 0)
            {
                return string.Empty;
            }
            return Epoch.AddMilliseconds(epochMs).ToLocalTime().ToString(format, CultureInfo.InvariantCulture);
        }
    }
}
