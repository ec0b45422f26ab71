/*
 * Repository of ReceiveApplayItem rows on SparePartDbContext, adding nothing to ABP's generic EF
 * Core repository.
 */
using System;
using Jalrinix.SparePart.Receive;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePart.EntityFrameworkCore;

public class ReceiveApplayItemRepository : EfCoreRepository<SparePartDbContext, ReceiveApplayItem, Guid>, IReceiveApplayItemRepository
{
    public ReceiveApplayItemRepository(IDbContextProvider<SparePartDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }
}
