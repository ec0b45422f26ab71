// Stand-in for Jalrinix.Utility's DateTimeHelper (Jalrinix.Utility.Date), the maker's date library: the members the
// program calls. The start and end of the period ("Day", "Month" or "Year") that holds a time.
namespace Jalrinix.Utility.Date
{
    public static class DateTimeHelper
    {
        public static DateTime GetTimeStartByType(DateTime time, string type) => type switch
        {
            "Day" => time.Date,
            "Month" => new DateTime(time.Year, time.Month, 1, 0, 0, 0, time.Kind),
            "Year" => new DateTime(time.Year, 1, 1, 0, 0, 0, time.Kind),
            _ => throw new ArgumentException($"Unknown period type: {type}", nameof(type))
        };

        /// <summary>The last tick of the period.</summary>
        public static DateTime GetTimeEndByType(DateTime time, string type) => type switch
        {
            "Day" => GetTimeStartByType(time, type).AddDays(1).AddTicks(-1),
            "Month" => GetTimeStartByType(time, type).AddMonths(1).AddTicks(-1),
            "Year" => GetTimeStartByType(time, type).AddYears(1).AddTicks(-1),
            _ => throw new ArgumentException($"Unknown period type: {type}", nameof(type))
        };
    }
}
