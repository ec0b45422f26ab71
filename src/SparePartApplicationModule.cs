/*
 * Declares the application-layer ABP module. It lists the modules that must load before this one,
 * registers this assembly's AutoMapper profiles, and starts two background workers once the
 * application has initialized.
 */
using Jalrinix.SparePart.InStoreAndOutStores;
using Jalrinix.SparePart.ProductDevices.Works;
using Jalrinix.SparePart.StoreRooms;
using Volo.Abp;
using Volo.Abp.Account;
using Volo.Abp.AutoMapper;
using Volo.Abp.BackgroundWorkers;
using Volo.Abp.Caching;
using Volo.Abp.FeatureManagement;
using Volo.Abp.Identity;
using Volo.Abp.Modularity;
using Volo.Abp.PermissionManagement;
using Volo.Abp.TenantManagement;

namespace Jalrinix.SparePart;

[DependsOn(
    typeof(SparePartDomainModule),
    typeof(SparePartAbpFlowableModule),
    typeof(SparePartApplicationContractsModule),
    typeof(SparePartApplicationEventBusSharedModule),
    typeof(AbpAccountApplicationModule),
    typeof(AbpIdentityApplicationModule),
    typeof(AbpPermissionManagementApplicationModule),
    typeof(AbpTenantManagementApplicationModule),
    typeof(AbpFeatureManagementApplicationModule),
    typeof(AbpBackgroundWorkersModule),
    typeof(AbpCachingModule)
    )]
public class SparePartApplicationModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        Configure<AbpAutoMapperOptions>(options =>
        {
            // Scans this module's assembly for AutoMapper profiles. With validation off, profiles
            // such as the one using MemberList.Source are not checked for unmapped members at
            // startup.
            options.AddMaps<SparePartApplicationModule>(validate: false);
        });
    }

    /// <summary>
    /// Runs after services are built, so both workers can resolve their dependencies from the
    /// container.
    /// </summary>
    public override async Task OnApplicationInitializationAsync(ApplicationInitializationContext context)
    {
        await context.AddBackgroundWorkerAsync<ProductDeviceCheckWorker>();

        await context.AddBackgroundWorkerAsync<StoreRoomStockWorker>();
    }
}
