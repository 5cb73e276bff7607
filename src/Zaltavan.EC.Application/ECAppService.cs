/*
 * Base class for application services that makes ECResource their default resource for localized
 * text.
 */
using Zaltavan.EC.Localization;
using Volo.Abp.Application.Services;

namespace Zaltavan.EC
{
    public abstract class ECAppService : ApplicationService
    {
        protected ECAppService()
        {
            LocalizationResource = typeof(ECResource);
        }
    }
}
