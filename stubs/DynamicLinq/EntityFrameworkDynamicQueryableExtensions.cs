// Stand-in for the async list method of Dynamic LINQ's Entity Framework Core package (EntityFrameworkDynamicQueryableExtensions),
// which no registry here serves: the member the program calls. Runs the query and gives its rows as a list of T.
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;

namespace System.Linq.Dynamic.Core
{
    public static class EntityFrameworkDynamicQueryableExtensions
    {
        public static async Task<List<T>> ToDynamicListAsync<T>(this IQueryable source, CancellationToken cancellationToken = default)
        {
            var typed = source.Cast<T>();
            return typed.Provider is IAsyncQueryProvider ? await typed.ToListAsync(cancellationToken) : typed.ToList();
        }
    }
}
