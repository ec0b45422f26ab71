using Volo.Abp;
using Volo.Abp.Modularity;

namespace Jalrinix.SparePart.InStoreAndOutStores;

/// <summary>The event types that this module publishes on the distributed event bus.</summary>
[DependsOn(typeof(AbpDddApplicationContractsModule))]
public class SparePartApplicationEventBusSharedModule : AbpModule
{
}
