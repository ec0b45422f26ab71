/*
 * Repository of ReceiveApplay rows on SparePartDbContext, adding nothing to ABP's generic EF Core
 * repository.
 */
using System;
using Jalrinix.SparePart.Receive;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePart.EntityFrameworkCore;

public class ReceiveApplayRepository : EfCoreRepository<SparePartDbContext, ReceiveApplay, Guid>, IReceiveApplayRepository
{
    public ReceiveApplayRepository(IDbContextProvider<SparePartDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }
}
