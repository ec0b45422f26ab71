/*
 * Adds an Entity Framework Core include of store-form lines to a query. Passing false returns the
 * query unchanged.
 */
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace Jalrinix.SparePart.StoreFroms;

public static class StoreFormQueryableExtensions
{
    /// <summary>Loads each form's lines.</summary>
    public static IQueryable<StoreFormEntity> IncludeDetails(this IQueryable<StoreFormEntity> query, bool include = true)
        => include ? query.Include(x => x.StoreFormItems) : query;
}
