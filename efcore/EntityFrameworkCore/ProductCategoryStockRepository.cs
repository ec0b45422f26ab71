/*
 * Repository of ProductCategoryStock rows on SparePartDbContext; it adds nothing to ABP's generic
 * EF Core repository.
 */
using Jalrinix.SparePart.Products.ProductCategories;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePart.EntityFrameworkCore;

public class ProductCategoryStockRepository : EfCoreRepository<SparePartDbContext, ProductCategoryStock, Guid>, IProductCategoryStockRepository
{
    public ProductCategoryStockRepository(IDbContextProvider<SparePartDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }
}
