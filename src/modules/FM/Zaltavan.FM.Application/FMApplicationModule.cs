/*
 * Declares an ABP module for the finance application layer that configures nothing.
 */
using Volo.Abp.Modularity;

namespace Zaltavan.FM
{
    public class FMApplicationModule : AbpModule
    {
    }
}
