/*
 * Builds on ABP's DDD domain module and binds SparePartOptions to the host's "SparePart"
 * configuration section.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Modularity;

namespace Jalrinix.SparePart;

[DependsOn(typeof(AbpDddDomainModule))]
public class SparePartDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var configuration = context.Services.GetConfiguration();
        Configure<SparePartOptions>(configuration.GetSection("SparePart"));
    }
}
