/*
 * Entity Framework Core repository for StoreRoomStockStatistics entities with Guid keys, using
 * ABP's base operations over SparePartDbContext.
 */
using Jalrinix.SparePart.StoreRoomStockStatisticEntitys;
using Volo.Abp.EntityFrameworkCore;

namespace Jalrinix.SparePart.EntityFrameworkCore;

public class StoreRoomStockStatisticsRepository : EfCoreRepository<SparePartDbContext, StoreRoomStockStatistics, Guid>, IStoreRoomStockStatisticsRepository
{
    public StoreRoomStockStatisticsRepository(IDbContextProvider<SparePartDbContext> dbContextProvider) : base(dbContextProvider)
    {
    }
}
