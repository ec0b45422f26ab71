/*
 * On a timer, loads every product tagged "设备" across all tenants, then passes each product's id
 * and maintenance period to the product device manager inside that product's tenant.
 */
using SparePart.Core;

namespace Jalrinix.SparePart.Products.Works;

public class ProductDeviceCheckWorker : AsyncPeriodicBackgroundWorkerBase
{
    public ProductDeviceCheckWorker(
        AbpAsyncTimer timer,
        IServiceScopeFactory serviceScopeFactory)
        : base(
            timer,
            serviceScopeFactory)
    {
        // Period is in milliseconds, so 83,544,000 repeats the work about every 23.2 hours;
        // RunOnStart adds one run at startup.
        Timer.Period = 83_544_000;
        Timer.RunOnStart = true;
    }

    protected override async Task DoWorkAsync(
        PeriodicBackgroundWorkerContext workerContext)
    {
        List<StoreProductEntity> devices=new List<StoreProductEntity>();

        //查询所有的设备
        var tenantFilter = workerContext.ServiceProvider.GetRequiredService<IDataFilter<IMultiTenant>>();
        var currentTenant = workerContext.ServiceProvider
            .GetRequiredService<ICurrentTenant>();
        var productDeviceManager = workerContext.ServiceProvider
            .GetRequiredService<IProductDeviceManager>();
        // With the multi-tenant filter disabled, one query sees products of every tenant; the list
        // is fully loaded before the filter comes back on.
        using (tenantFilter.Disable())
        {
            devices = await workerContext.ServiceProvider.GetRequiredService<IRepository<StoreProductEntity, Guid>>()
                   .GetListAsync(x => x.Tags.Any(t => t.Tag.Name == "设备"));
        }

        foreach (var device in devices)
        {
            // Switching tenant makes the manager's work land in the device's own tenant; a null
            // TenantId runs it as host.
            using (currentTenant.Change(device.TenantId))
            {

                await productDeviceManager.CreateIfNotContains(device.Id,device.MaintenancePeriod);
                
                
            }
         }
        
       

    }
}
