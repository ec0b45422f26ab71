/*
 * Application contracts module, initialized after the domain module and ABP's DDD application
 * contracts module that it depends on.
 */
using Volo.Abp;
using Volo.Abp.Modularity;

namespace Jalrinix.SparePart;

[DependsOn(typeof(SparePartDomainModule), typeof(AbpDddApplicationContractsModule))]
public class SparePartApplicationContractsModule : AbpModule
{
}
