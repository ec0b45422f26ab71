// Stand-in for Jalrinix.Utility's date extensions (Jalrinix.Utility.Date) on optional times: the members the program
// calls. Begin is the first tick of the day of a time, End its last tick; no time stays no time.
namespace Jalrinix.Utility.Date
{
    public static class NullableDateTimeExtensions
    {
        public static DateTime? Begin(this DateTime? time) => time?.Date;

        public static DateTime? End(this DateTime? time) => time?.Date.AddDays(1).AddTicks(-1);
    }
}
