/*
 * Marker type for the localization resource named EC.
 */
using Volo.Abp.Localization;

namespace Zaltavan.EC.Localization
{
    [LocalizationResourceName("EC")]
    public class ECResource
    {
    }
}
