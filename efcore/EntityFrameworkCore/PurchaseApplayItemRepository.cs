/*
 * Repository of PurchaseApplayItem rows on SparePartDbContext; it adds nothing to ABP's generic EF
 * Core repository.
 */
using System;
using Jalrinix.SparePart.Purchase;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePart.EntityFrameworkCore;

public class PurchaseApplayItemRepository : EfCoreRepository<SparePartDbContext, PurchaseApplayItem, Guid>, IPurchaseApplayItemRepository
{
    public PurchaseApplayItemRepository(IDbContextProvider<SparePartDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }
}
