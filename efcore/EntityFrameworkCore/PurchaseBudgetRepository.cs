/*
 * Repository of PurchaseBudget rows on SparePartDbContext, adding nothing to ABP's generic EF Core
 * repository.
 */
using System;
using Jalrinix.SparePart.Purchase;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePart.EntityFrameworkCore;

public class PurchaseBudgetRepository : EfCoreRepository<SparePartDbContext, PurchaseBudget, Guid>, IPurchaseBudgetRepository
{
    public PurchaseBudgetRepository(IDbContextProvider<SparePartDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }
}
