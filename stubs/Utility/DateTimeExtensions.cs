// Stand-in for Jalrinix.Utility's date extensions (Jalrinix.Utility.Date), the maker's date library: the members the
// program calls. Begin is the first tick of the day of a time, End its last tick; no time stays no time.
namespace Jalrinix.Utility.Date
{
    public static class DateTimeExtensions
    {
        public static DateTime Begin(this DateTime time) => time.Date;

        public static DateTime End(this DateTime time) => time.Date.AddDays(1).AddTicks(-1);

        public static DateTime? Begin(this DateTime? time) => time?.Begin();

        public static DateTime? End(this DateTime? time) => time?.End();
    }
}
