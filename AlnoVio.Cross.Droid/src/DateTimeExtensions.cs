/*
 * Copies a .NET DateTime's date and time fields one by one into a Java Calendar for Android APIs
 * that take one.
 */
using System;
using Java.Util;

namespace AlnoVio.Cross.Droid
{
    public static class DateTimeExtensions
    {
        public static Java.Util.Calendar Calendar(this DateTime time)
        {
            // Calendar.Instance is a new calendar in the device's default time zone, and the
            // DateTime's Kind is not consulted.
            var localCalendar = Java.Util.Calendar.Instance;
            localCalendar.Set(CalendarField.Year, time.Year);
            localCalendar.Set(CalendarField.Month, time.Month - 1);  //Java uses different date/time values
            localCalendar.Set(CalendarField.DayOfMonth, time.Day);
            localCalendar.Set(CalendarField.HourOfDay, time.Hour);
            localCalendar.Set(CalendarField.Minute, time.Minute);
            localCalendar.Set(CalendarField.Second, time.Second);
            // Milliseconds are zeroed, not copied: 10:15:30.750 becomes 10:15:30.000.
            localCalendar.Set(CalendarField.Millisecond, 0);
            return localCalendar;
        }
    }
}
