/*
 * Repository of PurchaseApplay rows on SparePartDbContext, adding nothing to ABP's generic EF Core
 * repository.
 */
using System;
using Jalrinix.SparePart.Purchase;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePart.EntityFrameworkCore;

public class PurchaseApplayRepository : EfCoreRepository<SparePartDbContext, PurchaseApplay, Guid>, IPurchaseApplayRepository
{
    public PurchaseApplayRepository(IDbContextProvider<SparePartDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }
}
