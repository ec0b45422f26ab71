/*
 * Lists products with their stock. FilterAsync builds one query from the text filter, the category
 * and its sub-categories, and the tags. GetListWithStockAsync pages that query, newest first, and
 * projects it to ProductWithStock. It then fills Stock from the SKU sums of that page only,
 * limited by room and date. GetListWithStockCountAsync counts the same filtered query, so the
 * total agrees with the pages.
 */
using System.Linq.Expressions;
using Jalrinix.SparePart.Products.ProductCategories;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Products.ProductSkus;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePart.EntityFrameworkCore;

/// <summary>The products, read with their details (tags and warning settings); it also serves as their default repository.</summary>
public class ProductRepository : EfCoreRepository<SparePartDbContext, StoreProductEntity, Guid>, IProductRepository
{
    public ProductRepository(IDbContextProvider<SparePartDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    public override async Task<IQueryable<StoreProductEntity>> WithDetailsAsync(params Expression<Func<StoreProductEntity, object>>[] propertySelectors)
        => propertySelectors == null || propertySelectors.Length == 0
            ? (await GetQueryableAsync()).IncludeDetails()
            : await base.WithDetailsAsync(propertySelectors);

    public async Task<List<ProductWithStock>> GetListWithStockAsync(DateTime? startDate, DateTime? endDate, string filter, Guid? roomId,
        Guid? categoryId, string tags, int skipCount, int maxResultCount)
    {
        // ThenBy on Id makes the order total, so Skip and Take give no overlapping or missing rows
        // between pages when creation times are equal.
        var products = await (await FilterAsync(filter, categoryId, tags))
            .OrderByDescending(x => x.CreationTime).ThenBy(x => x.Id)
            .Skip(skipCount).Take(maxResultCount)
            .Select(x => new ProductWithStock
            {
                Id = x.Id,
                ProductCode = x.ProductCode,
                ProductName = x.ProductName,
                SpecificationName = x.SpecificationName,
                CategoryId = x.CategoryId,
                CategoryName = x.CategoryName,
                FactoryName = x.FactoryName,
                SupplierName = x.SupplierName,
                Unit = x.Unit,
                Price = x.Price,
                CreationTime = x.CreationTime,
            })
            .ToListAsync();

        var ids = products.Select(x => x.Id).ToList();
        // The dates are widened to whole days: a start of 3rd 09:00 keeps SKUs from 3rd 00:00, and
        // an end of 5th 14:00 keeps SKUs before 6th 00:00.
        var stocks = await DbContext.Set<ProductSku>()
            .Where(x => ids.Contains(x.ProductId))
            .WhereIf(roomId.HasValue, x => x.RoomId == roomId.Value)
            .WhereIf(startDate.HasValue, x => x.CreationTime >= startDate.Value.Date)
            .WhereIf(endDate.HasValue, x => x.CreationTime < endDate.Value.Date.AddDays(1))
            .GroupBy(x => x.ProductId)
            .Select(g => new { ProductId = g.Key, Stock = g.Sum(x => x.Num) })
            .ToDictionaryAsync(x => x.ProductId, x => x.Stock);
        foreach (var product in products)
        {
            // A product with no matching SKU in the room or date range gets 0, the default of the
            // sum, not null.
            product.Stock = stocks.GetValueOrDefault(product.Id);
        }

        return products;
    }

    /// <summary>
    /// Applies FilterAsync exactly as the list does, and counts products, not SKUs.
    /// </summary>
    public async Task<long> GetListWithStockCountAsync(DateTime? startDate, DateTime? endDate, string filter, Guid? roomId,
        Guid? categoryId, string tags)
        => await (await FilterAsync(filter, categoryId, tags)).LongCountAsync();

    private async Task<IQueryable<StoreProductEntity>> FilterAsync(string filter, Guid? categoryId, string tags)
    {
        // A blank filter adds no condition; otherwise a substring of the name, code or
        // specification matches.
        var query = (await GetQueryableAsync())
            .WhereIf(!filter.IsNullOrWhiteSpace(), x => x.ProductName.Contains(filter) || x.ProductCode.Contains(filter) || x.SpecificationName.Contains(filter));

        if (categoryId.HasValue)
        {
            // The category takes in its sub-categories: their codes start with its code.
            var categories = DbContext.DataDictionaries;
            var code = await categories.Where(x => x.Id == categoryId.Value).Select(x => x.Code).FirstOrDefaultAsync();
            // If the category id has no dictionary row, only that id is used. Otherwise every
            // product-category dictionary row whose code starts with the found code counts: code
            // "01" takes in "01" and "0102".
            var categoryIds = code == null
                ? new List<Guid> { categoryId.Value }
                : await categories.Where(x => x.CategoryCode == ProductCategoryManager.CategoryDictionaryCode && x.Code.StartsWith(code)).Select(x => x.Id).ToListAsync();
            query = query.Where(x => categoryIds.Contains(x.CategoryId));
        }

        // Each tag adds its own condition, so a product must carry every listed tag. The input "a,
        // ,b" yields the tags "a" and "b", and null or empty adds none.
        foreach (var tag in (tags ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            query = query.Where(x => x.Tags.Any(t => t.Tag.Name == tag));
        }

        return query;
    }
}
