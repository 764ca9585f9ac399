/*
 * Converts a DateTime to Unix seconds after converting it to UTC; Unspecified kinds count as
 * local.
 */
using System;
namespace AlnoVio.Core.Extensions
{
    public static class DateTimeExtensions
    {
        public static long ToEpochTime(this DateTime dateTime)
        {
            var date = new DateTimeOffset(dateTime.ToUniversalTime());
            return date.ToUnixTimeSeconds();
        }
    }
}
