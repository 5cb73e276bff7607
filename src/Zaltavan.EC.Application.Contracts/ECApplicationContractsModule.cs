/*
 * ABP module of the contracts layer; it only declares its dependency on the domain module.
 */
using Volo.Abp.Modularity;

namespace Zaltavan.EC
{
    [DependsOn(typeof(ECDomainModule))]
    public class ECApplicationContractsModule : AbpModule
    {
    }
}
