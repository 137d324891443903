using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using PhotoInsightCore.Helper;
using PhotoInsightCore.Interfaces;

namespace PhotoInsightCore
{
    /// <summary>
    /// The JPEG thumbnails of the indexed photos, one file a photo, kept under the maximum size by
    /// removing the oldest first.
    /// </summary>
    public class ThumbnailCache : IThumbnailCache
    {
        private readonly string folder;
        private readonly int size;
        private int maxCachSizeInMb = int.MaxValue / (1024 * 1024);

        /// <param name="folder">null for the Thumbnails folder under the program path</param>
        /// <param name="size">the longest side in pixels, null for 256</param>
        public ThumbnailCache(string folder, int? size)
        {
            this.folder = folder ?? Path.Combine(FolderHelper.GetProgramPath(), "Thumbnails");
            this.size = size ?? 256;
            Directory.CreateDirectory(this.folder);
        }

        public int MaxCachSizeInMb
        {
            get { return maxCachSizeInMb; }
            set
            {
                maxCachSizeInMb = value;
                Trim();
            }
        }

        public void Make(string path)
        {
            using (var image = Image.FromFile(path))
            {
                var scale = Math.Min(1.0, (double)size / Math.Max(image.Width, image.Height));
                using (var thumbnail = new Bitmap(image, Math.Max(1, (int)(image.Width * scale)), Math.Max(1, (int)(image.Height * scale))))
                {
                    thumbnail.Save(GetPath(path), ImageFormat.Jpeg);
                }
            }

            Trim();
        }

        public void Remove(string path)
        {
            File.Delete(GetPath(path));
        }

        public void Clear()
        {
            foreach (var file in Directory.GetFiles(folder))
            {
                File.Delete(file);
            }
        }

        private string GetPath(string photo)
        {
            using (var md5 = MD5.Create())
            {
                return Path.Combine(folder, string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(photo)).Select(x => x.ToString("x2"))) + ".jpg");
            }
        }

        private void Trim()
        {
            var files = new DirectoryInfo(folder).GetFiles().OrderBy(x => x.LastWriteTimeUtc).ToList();
            var total = files.Sum(x => x.Length);
            foreach (var file in files.TakeWhile(x => total > (long)maxCachSizeInMb * 1024 * 1024))
            {
                total -= file.Length;
                file.Delete();
            }
        }
    }

    public class ExifExporter : IExifExporter
    {
    }
}
