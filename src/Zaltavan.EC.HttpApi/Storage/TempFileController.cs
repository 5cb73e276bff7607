/*
 * Offers two GET ways to fetch a temporary file described by a FileDto bound from the query
 * string: file-with-bytes returns the content inside a FileDownloadDto, while file-with-stream
 * returns a RemoteStreamContent that ABP sends as the raw response stream. Both forward unchanged
 * to ITempFileAppService.
 */
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using Volo.Abp.Application.Services;
using Volo.Abp.Content;
using Zaltavan.EC.Shared;

namespace Zaltavan.EC.Storage;

[Area("app")]
[Route("api/app/temp-files")]
public class TempFileController : ControllerBase, ITempFileAppService
{
    protected ITempFileAppService _tempFileAppService;

    public TempFileController(ITempFileAppService tempFileAppService)
    {
        _tempFileAppService = tempFileAppService;
    }

    [HttpGet]
    [Route("file-with-bytes")]
    public virtual Task<FileDownloadDto> GetFileWithBytesAsync([FromQuery] FileDto file)
    {
        return _tempFileAppService.GetFileWithBytesAsync(file);
    }

    [HttpGet]
    [Route("file-with-stream")]
    public virtual Task<RemoteStreamContent> GetFileWithStreamAsync([FromQuery] FileDto file)
    {
        return _tempFileAppService.GetFileWithStreamAsync(file);
    }
}
