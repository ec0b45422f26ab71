using Volo.Abp;
using Volo.Abp.Modularity;

namespace Jalrinix.SparePart;

/// <summary>The workflow (approval) part of the module; the workflow server itself is outside (see stubs/).</summary>
[DependsOn(typeof(AbpDddApplicationContractsModule))]
public class SparePartAbpFlowableModule : AbpModule
{
}
