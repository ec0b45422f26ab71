/*
 * Repositories for product warnings and warning settings. The warning repository keeps ABP's
 * generic behaviour. The settings repository overrides WithDetailsAsync: with no selectors it
 * loads each setting's product, the product's tag links and their tags. With selectors it uses
 * ABP's behaviour, including only the properties named.
 */
using System.Linq.Expressions;
using Jalrinix.SparePart.Products.ProductWarnings;
using Microsoft.EntityFrameworkCore;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePart.EntityFrameworkCore;

public class ProductWarningRepository : EfCoreRepository<SparePartDbContext, ProductWarning, Guid>, IProductWarningRepository
{
    public ProductWarningRepository(IDbContextProvider<SparePartDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }
}

/// <summary>The warning settings; with details, each is read with its product and the product's tags.</summary>
public class ProductWarningSettingRepository : EfCoreRepository<SparePartDbContext, ProductWarningSetting, Guid>, IProductWarningSettingRepository
{
    public ProductWarningSettingRepository(IDbContextProvider<SparePartDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }

    public override async Task<IQueryable<ProductWarningSetting>> WithDetailsAsync(params Expression<Func<ProductWarningSetting, object>>[] propertySelectors)
        => propertySelectors == null || propertySelectors.Length == 0
            ? (await GetQueryableAsync()).Include(x => x.Product).ThenInclude(x => x.Tags).ThenInclude(x => x.Tag)
            : await base.WithDetailsAsync(propertySelectors);
}
