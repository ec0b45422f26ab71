/*
 * Repository of daily per-room stock totals, keyed by Guid, with only standard operations.
 */
using System;
using Volo.Abp.Domain.Repositories;

namespace Jalrinix.SparePart.StoreRoomStockStatisticEntitys;

public interface IStoreRoomStockStatisticsRepository : IRepository<StoreRoomStockStatistics, Guid>
{
}
