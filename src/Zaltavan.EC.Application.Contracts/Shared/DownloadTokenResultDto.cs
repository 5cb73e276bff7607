/*
 * Wraps the export token returned by GetDownloadTokenAsync.
 */
namespace Zaltavan.EC.Shared
{
    public class DownloadTokenResultDto
    {
        public string Token { get; set; } = null!;
    }
}
