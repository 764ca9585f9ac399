/*
 * Holds a validity flag together with a local and an expected time-zone name.
 */
namespace AlnoVio.Core.Models
{
    public class TimeZoneStatus
    {
        public bool IsValid { get; set; }
        public string LocalTimeZone { get; set; }
        public string ExpectedTimeZone { get; set; }
    }
}
