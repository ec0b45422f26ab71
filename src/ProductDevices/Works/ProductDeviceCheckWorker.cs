/*
 * Periodically scans store products of every tenant that carry a tag named "设备" and asks
 * IProductDeviceManager to create a product-device record for each one that lacks it, passing the
 * product's maintenance period. The tenant filter is switched off only for the query, so one list
 * holds products from all tenants. Each product is then handled under its own tenant, so the
 * manager's work is scoped to that tenant.
 */
using Jalrinix.SparePart.Products.ProductDevices;
using Jalrinix.SparePart.Products.Products;
using Jalrinix.SparePart.Tags;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Data;
using Volo.Abp.Domain.Entities;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.MultiTenancy;
using Volo.Abp.Threading;

namespace Jalrinix.SparePart.ProductDevices.Works
{
    /// <summary>
    /// 设备检查
    /// </summary>
    public class ProductDeviceCheckWorker : AsyncPeriodicBackgroundWorkerBase
    {
        public ProductDeviceCheckWorker(AbpAsyncTimer timer, IServiceScopeFactory serviceScopeFactory) : base(timer, serviceScopeFactory)
        {
            // Period and RunOnStart are set here, before the worker starts the timer; RunOnStart
            // makes the first scan happen at startup instead of after one full period.
            timer.Period = 83544000;
            timer.RunOnStart = true;
        }

        protected override async Task DoWorkAsync(PeriodicBackgroundWorkerContext workerContext)
        {
            var devices = new List<StoreProductEntity>();
            var dataFilter = workerContext.ServiceProvider.GetRequiredService<IDataFilter<IMultiTenant>>();
            var currentTenant = workerContext.ServiceProvider.GetRequiredService<ICurrentTenant>();
            var productDeviceManager = workerContext.ServiceProvider.GetRequiredService<IProductDeviceManager>();
            // Disabling IMultiTenant filtering lets this query see rows from all tenants, and
            // leaving the using block restores the filter before any per-tenant work.
            using (dataFilter.Disable())
            {
                devices = await workerContext.ServiceProvider.GetRequiredService<IRepository<StoreProductEntity, Guid>>()
                    .GetListAsync(x => x.Tags.Where(t=>t.Tag.Name =="设备").Any());
            }

            foreach (var device in devices)
            {
                // The manager call runs under the product's own TenantId, so what it reads or
                // creates belongs to the same tenant as the product.
                using (currentTenant.Change(device.TenantId))
                {
                    await productDeviceManager.CreateIfNotContains(device.Id, device.MaintenancePeriod);
                }
            }
        }
    }
}
