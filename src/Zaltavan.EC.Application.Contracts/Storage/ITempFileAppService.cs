/*
 * Serves a cached temp file, found by a FileDto's token, either as a byte array or as a stream.
 */
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Storage
{
    public interface ITempFileAppService : IApplicationService
    {
        Task<FileDownloadDto> GetFileWithBytesAsync(FileDto file);

        Task<RemoteStreamContent> GetFileWithStreamAsync(FileDto file);
    }
}
