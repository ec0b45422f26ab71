/*
 * Repository of AmendForm rows on SparePartDbContext, adding nothing to ABP's generic EF Core
 * repository.
 */
using System;
using Jalrinix.SparePart.StoreAmends;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePart.EntityFrameworkCore;

public class AmendFormRepository : EfCoreRepository<SparePartDbContext, AmendForm, Guid>, IAmendFormRepository
{
    public AmendFormRepository(IDbContextProvider<SparePartDbContext> dbContextProvider) : base(dbContextProvider) { }
}
