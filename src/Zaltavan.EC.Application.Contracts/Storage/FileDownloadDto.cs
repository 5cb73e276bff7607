namespace Zaltavan.EC.Storage
{
    /// <summary>A temp file's bytes (null when its token is unknown or has expired).</summary>
    public class FileDownloadDto
    {
        public string FileName { get; set; } = null!;

        public string MimeType { get; set; } = null!;

        public byte[]? Content { get; set; }
    }
}
