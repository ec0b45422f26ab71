/*
 * Repository of AmendFormItem rows on SparePartDbContext; it adds nothing to ABP's generic EF Core
 * repository.
 */
using System;
using Jalrinix.SparePart.StoreAmends;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePart.EntityFrameworkCore;

public class AmendFormItemRepository : EfCoreRepository<SparePartDbContext, AmendFormItem, Guid>, IAmendFormItemRepository
{
    public AmendFormItemRepository(IDbContextProvider<SparePartDbContext> dbContextProvider) : base(dbContextProvider) { }
}
