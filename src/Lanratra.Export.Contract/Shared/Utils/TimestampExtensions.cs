using System;

namespace Lanratra.Shared.Utils
{
    public static class TimestampExtensions
    {
        /// <summary>The UTC time of a timestamp in milliseconds since 1970-01-01 UTC.</summary>
        public static DateTime LongToDateTime(this long timestamp)
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(timestamp).UtcDateTime;
        }
    }
}
