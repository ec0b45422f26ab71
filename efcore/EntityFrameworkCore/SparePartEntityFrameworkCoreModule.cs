/*
 * Registers SparePartDbContext through AddAbpDbContext, so ABP supplies it to the repositories
 * above. The options callback reads IConfiguration from the service provider each time a context
 * is configured, so the connection string comes from the settings that are current then.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.EntityFrameworkCore;
using Volo.Abp.Modularity;

namespace Jalrinix.SparePart.EntityFrameworkCore;

/// <summary>Maps the module's entities to SQLite, with the connection string "Default" of the settings.</summary>
[DependsOn(typeof(SparePartDomainModule), typeof(AbpEntityFrameworkCoreModule))]
public class SparePartEntityFrameworkCoreModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        var services = context.Services;
        services.AddAbpDbContext<SparePartDbContext>((serviceProvider, options) =>
            options.UseSqlite(serviceProvider.GetRequiredService<IConfiguration>().GetConnectionString("Default")));
    }
}
