// Stand-in for ABP's remote stream content (Volo.Abp.Content).
using System.IO;

namespace Volo.Abp.Content
{
    public interface IRemoteStreamContent
    {
        string? FileName { get; }
        string ContentType { get; }
        long? ContentLength { get; }
        Stream GetStream();
    }

    public class RemoteStreamContent : IRemoteStreamContent
    {
        private readonly Stream _stream;

        /// <summary>
        /// disposeStream is ignored and nothing disposes the stream here, unlike ABP's disposable
        /// content.
        /// </summary>
        public RemoteStreamContent(Stream stream, string? fileName = null, string? contentType = null, long? readOnlyLength = null, bool disposeStream = true)
        {
            _stream = stream;
            FileName = fileName;
            ContentType = contentType ?? "application/octet-stream";
            ContentLength = readOnlyLength ?? (stream.CanSeek ? stream.Length - stream.Position : null);
        }

        public string? FileName { get; }
        public string ContentType { get; }
        public long? ContentLength { get; }
        public Stream GetStream() => _stream;
    }
}
