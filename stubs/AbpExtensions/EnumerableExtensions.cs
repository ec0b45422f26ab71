// Stand-in for the sequence extensions of Jalrinix.AbpExtensions (Jalrinix.AbpExtensions.Core), the maker's ABP
// extensions library: the members the program calls.
namespace Jalrinix.AbpExtensions.Core
{
    public static class EnumerableExtensions
    {
        /// <summary>Whether the sequence holds at least one item (false for null).</summary>
        public static bool IsNotNullOrEmpty<T>(this IEnumerable<T> source) => source != null && source.Any();
    }
}
