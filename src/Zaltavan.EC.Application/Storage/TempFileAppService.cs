/*
 * Reads temporary files back from a distributed byte cache, using the FileDto's token as the cache
 * key and its name and type as metadata. One method returns the bytes inside a DTO and the other
 * wraps them in a stream.
 */
using Volo.Abp.BlobStoring;
using Microsoft.AspNetCore.Authorization;
using System.IO;
using System.Threading.Tasks;
using Volo.Abp.Content;
using Volo.Abp.Auditing;
using Zaltavan.EC.Localization;
using Microsoft.Extensions.Localization;
using Zaltavan.EC.Shared;
using Volo.Abp.Caching;
using Volo.Abp.Domain.Entities;

namespace Zaltavan.EC.Storage
{
    public class TempFileAppService : ECAppService, ITempFileAppService
    {
        private readonly IDistributedCache<byte[]> _cache;

        public TempFileAppService(
            IDistributedCache<byte[]> cache
            )
        {
            _cache = cache;
            
        }

        public async Task<FileDownloadDto> GetFileWithBytesAsync(FileDto file)
        {
            // On a cache miss, such as an unknown token, this yields null and the DTO is returned
            // with null Content.
            var fileBytes = await _cache.GetAsync(file.FileToken);

            return new FileDownloadDto()
            {
                FileName = file.FileName,
                MimeType = file.FileType,
                Content = fileBytes,
            };

        }

        public async Task<RemoteStreamContent> GetFileWithStreamAsync(FileDto file)
        {           
            // Unlike the bytes method, a miss here throws EntityNotFoundException naming the token
            // instead of returning empty content.
            return new RemoteStreamContent(new MemoryStream(await _cache.GetAsync(file.FileToken) ?? throw new EntityNotFoundException(typeof(FileDto), file.FileToken)), file.FileName, file.FileType);

        }

    }
}
