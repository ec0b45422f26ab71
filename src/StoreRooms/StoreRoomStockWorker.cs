/*
 * Runs hourly, and once at startup, to keep one stock total per store room per day. It reads rooms
 * across all tenants, sums the Num of the SKUs in each room, and writes that sum into today's
 * statistics row, inserting the row if it is missing. Every room is handled inside one new unit of
 * work, and changes are committed only when the whole loop finishes.
 */
using Jalrinix.SparePart.Products.ProductSkus;
using Jalrinix.SparePart.StoreRoomStockStatisticEntitys;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Data;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Guids;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Threading;
using Volo.Abp.Timing;
using Volo.Abp.Uow;

namespace Jalrinix.SparePart.StoreRooms
{
    public class StoreRoomStockWorker : AsyncPeriodicBackgroundWorkerBase
    {
        public ICurrentTenant CurrentTenant { get; set; }
        public IClock Clock { get; set; }
        public IGuidGenerator GuidGenerator { get; set; }
        public IUnitOfWorkManager UnitOfWorkManager { get; set; }

        public StoreRoomStockWorker(
            AbpAsyncTimer timer,
            IServiceScopeFactory serviceScopeFactory
            ) : base(timer, serviceScopeFactory)
        {
            // The period is in milliseconds: 1000 × 60 × 60 = 3,600,000 ms, which is one hour.
            Timer.Period = 1000 * 60 * 60;
            Timer.RunOnStart = true;
        }


        protected override async Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext)
        {
            Logger.LogWarning("---StoreRoomStockWorker---");
            // requiresNew keeps this run's writes in their own transaction, apart from any ambient
            // unit of work.
            using var uow = UnitOfWorkManager.Begin(requiresNew: true);
            var skuRepository = workerContext.ServiceProvider.GetRequiredService<IRepository<ProductSku, Guid>>();
            var roomRepository = workerContext.ServiceProvider.GetRequiredService<IRepository<StoreRoom, Guid>>();
            var roomStockRepository = workerContext.ServiceProvider.GetRequiredService<IStoreRoomStockStatisticsRepository>();
            var dataFilter = workerContext.ServiceProvider.GetRequiredService<IDataFilter>();
            // The tenant filter is off so the room list covers every tenant, not just the worker's
            // current one.
            using (dataFilter.Disable<IMultiTenant>())
            {
                var rooms = await roomRepository.GetListAsync();
                foreach (var item in rooms)
                {
                    // Switching to the room's tenant makes the SKU and statistics work for this
                    // room run under that tenant.
                    using (CurrentTenant.Change(item.TenantId))
                    {
                        var skus = await skuRepository.GetListAsync(x => x.RoomId == item.Id);
                        // Clock.Now.Date drops the time of day, so every hourly run on the same
                        // day finds and updates the same row. For example, runs at 09:00 and 10:00
                        // both match midnight of that date.
                        var statistic = await roomStockRepository.FirstOrDefaultAsync(x => x.RoomId == item.Id && x.Date == Clock.Now.Date);
                        if (statistic == null)
                        {
                            // Sum over an empty SKU list gives 0, so a room without SKUs still
                            // gets a row with zero stock.
                            statistic = new StoreRoomStockStatistics(GuidGenerator.Create(), item.Id, item.RoomName, Clock.Now.Date, skus.Sum(x => x.Num), item.TenantId);
                            await roomStockRepository.InsertAsync(statistic);
                        }
                        else
                        {
                            statistic.Stock = skus.Sum(x => x.Num);
                            await roomStockRepository.UpdateAsync(statistic);
                        }
                    }
                }
            }

            // If an exception is thrown earlier, this line is never reached and the run's changes
            // are not committed.
            await uow.CompleteAsync();
        }
    }
}
