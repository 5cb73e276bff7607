using System;

namespace Zaltavan.EC.Shared
{
    /// <summary>
    /// A generated file held in the temp-file cache under FileToken.
    /// </summary>
    public class FileDto
    {
        public string FileName { get; set; } = null!;

        public string FileType { get; set; } = null!;

        public string FileToken { get; set; } = null!;

        public FileDto()
        {
        }

        public FileDto(string fileName, string fileType)
        {
            FileName = fileName;
            FileType = fileType;
            FileToken = Guid.NewGuid().ToString("N");
        }
    }
}
