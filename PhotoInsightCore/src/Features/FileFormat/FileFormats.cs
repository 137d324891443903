using System.Collections.Generic;

namespace PhotoInsightCore.Features.FileFormat
{
    /// <summary>
    /// A picture format that System.Drawing reads, by the extensions of its files.
    /// </summary>
    public interface IFileFormat
    {
        IEnumerable<string> Extensions { get; }
    }

    public class JpegFormat : IFileFormat
    {
        public IEnumerable<string> Extensions => new[] { ".jpg", ".jpeg" };
    }

    public class PngFormat : IFileFormat
    {
        public IEnumerable<string> Extensions => new[] { ".png" };
    }

    public class GifFormat : IFileFormat
    {
        public IEnumerable<string> Extensions => new[] { ".gif" };
    }

    public class BmpFormat : IFileFormat
    {
        public IEnumerable<string> Extensions => new[] { ".bmp" };
    }

    public class TiffFormat : IFileFormat
    {
        public IEnumerable<string> Extensions => new[] { ".tif", ".tiff" };
    }
}
