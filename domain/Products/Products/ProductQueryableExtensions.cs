using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace Jalrinix.SparePart.Products.Products;

public static class ProductQueryableExtensions
{
    /// <summary>Loads each product's tags (with their names) and warning settings.</summary>
    public static IQueryable<StoreProductEntity> IncludeDetails(this IQueryable<StoreProductEntity> query, bool include = true)
        => include ? query.Include(x => x.Tags).ThenInclude(x => x.Tag).Include(x => x.WarningSettings) : query;
}
