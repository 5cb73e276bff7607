using System.Collections.Generic;
using System.Threading.Tasks;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Subscriptions.Exporting
{
    /// <summary>
    /// Writes the subscription list to an .xlsx file kept in the temp-file cache.
    /// </summary>
    public interface ISubscriptionExcelExporter
    {
        Task<FileDto> ExportToFile(List<SubscriptionWithNavigationPropertiesDto> subscriptions);
    }
}
