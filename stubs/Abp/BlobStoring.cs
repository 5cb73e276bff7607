// Stand-in for ABP's blob storing (Volo.Abp.BlobStoring): TempFileAppService imports the namespace and uses nothing from it.
using Volo.Abp.Modularity;

namespace Volo.Abp.BlobStoring
{
    public class AbpBlobStoringModule : AbpModule
    {
    }
}
