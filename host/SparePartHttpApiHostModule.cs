using Jalrinix.SparePart.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.AspNetCore.Mvc;
using Volo.Abp.Modularity;

namespace Jalrinix.SparePart;

/// <summary>The start: the application and its database, served over HTTP.</summary>
[DependsOn(
    typeof(SparePartApplicationModule),
    typeof(SparePartEntityFrameworkCoreModule),
    typeof(AbpAspNetCoreMvcModule))]
public class SparePartHttpApiHostModule : AbpModule
{
    public override void OnPreApplicationInitialization(ApplicationInitializationContext context)
    {
        // The database is created before the modules start, so the workers that run at start find their tables.
        using var scope = context.ServiceProvider.CreateScope();
        scope.ServiceProvider.GetRequiredService<SparePartDbContext>().Database.EnsureCreated();
    }
}
