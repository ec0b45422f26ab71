/*
 * Repository of product devices whose default detail query walks from each device to its product,
 * the product's tag links and the tag of each link. When WithDetailsAsync gets no selectors it
 * builds that include chain. When it gets selectors it uses ABP's behaviour, which includes only
 * the properties named.
 */
using System.Linq.Expressions;
using Jalrinix.SparePart.Products.ProductDevices;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePart.EntityFrameworkCore;

/// <summary>The product devices; with details, each is read with its product and the product's tags.</summary>
public class ProductDeviceRepository : EfCoreRepository<SparePartDbContext, ProductDevice, Guid>, IProductDeviceRepository
{
    public ProductDeviceRepository(IDbContextProvider<SparePartDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    public override async Task<IQueryable<ProductDevice>> WithDetailsAsync(params Expression<Func<ProductDevice, object>>[] propertySelectors)
        => propertySelectors == null || propertySelectors.Length == 0
            ? (await GetQueryableAsync()).Include(x => x.Product).ThenInclude(x => x.Tags).ThenInclude(x => x.Tag)
            : await base.WithDetailsAsync(propertySelectors);
}
