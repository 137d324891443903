using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LiteDB;
using NLog;
using PhotoInsightCore.Disk;
using PhotoInsightCore.Features.FileFormat;
using PhotoInsightCore.Interfaces;
using Settings = PhotoInsightCore.Properties.Settings;

namespace PhotoInsightCore.db
{
    public enum DatabaseOperation { Differential, Cleanup, FullCleanup }

    public class Photo
    {
        [BsonId]
        public string Path { get; set; }
        public string Folder { get; set; }
        public long Size { get; set; }
        public long LastWriteTime { get; set; }
        /// <summary>
        /// The removable disk that holds the file, null for a fixed disk or a share.
        /// </summary>
        public string Disk { get; set; }
    }

    /// <summary>
    /// The photo index: one document a photo file of the included folders, shares and files.
    /// </summary>
    public class Database : IDisposable
    {
        public const string PhotoCollection = "photos";
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly LiteDatabase database;
        private readonly ILiteCollection<Photo> photos;
        private readonly IThumbnailCache thumbnailCache;
        private readonly IRemovableDiskDetector removableDiskDetector;
        private readonly HashSet<string> extensions;
        private bool fullUpdateScheduled;

        public Database(DatabaseLoader loader, IThumbnailCache thumbnailCache, IRemovableDiskDetector removableDiskDetector, IEnumerable<IFileFormat> formats, IExifExporter exifExporter)
        {
            database = loader.Load();
            photos = database.GetCollection<Photo>(PhotoCollection);
            this.thumbnailCache = thumbnailCache;
            this.removableDiskDetector = removableDiskDetector;
            extensions = new HashSet<string>(formats.SelectMany(x => x.Extensions), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The next full cleanup first drops every entry and thumbnail, so all is indexed anew.
        /// </summary>
        public void ScheduleFullUpdate()
        {
            fullUpdateScheduled = true;
        }

        public void Update(DatabaseOperation operation)
        {
            if (operation == DatabaseOperation.FullCleanup && fullUpdateScheduled)
            {
                fullUpdateScheduled = false;
                photos.DeleteAll();
                thumbnailCache.Clear();
            }

            if (operation != DatabaseOperation.Differential)
            {
                Cleanup();
            }

            if (operation != DatabaseOperation.Cleanup)
            {
                var settings = Settings.Default;
                Index(Roots(settings).SelectMany(Walk)
                    .Concat(settings.IncludedFiles.Cast<string>().Where(File.Exists)));
            }
        }

        /// <summary>
        /// A differential pass over that folder alone.
        /// </summary>
        public void Update(string folder)
        {
            Index(Walk(folder));
        }

        private void Index(IEnumerable<string> files)
        {
            foreach (var path in files.Distinct().Where(IsCovered).ToList())
            {
                try
                {
                    var info = new FileInfo(path);
                    var photo = photos.FindById(path);
                    if (photo != null && photo.Size == info.Length && photo.LastWriteTime == info.LastWriteTimeUtc.Ticks)
                    {
                        continue;
                    }

                    thumbnailCache.Make(path);
                    photos.Upsert(new Photo { Path = path, Folder = info.DirectoryName, Size = info.Length, LastWriteTime = info.LastWriteTimeUtc.Ticks, Disk = removableDiskDetector.GetDisk(path) });
                }
                catch (Exception e)
                {
                    Logger.Error(e, "Could not index " + path);
                }
            }
        }

        /// <summary>
        /// Drops the entries whose file is gone or no longer covered by the settings. A photo on a
        /// removable disk that is not connected now stays.
        /// </summary>
        private void Cleanup()
        {
            foreach (var photo in photos.FindAll().ToList())
            {
                if (photo.Disk != null && !removableDiskDetector.IsConnected(photo.Disk))
                {
                    continue;
                }

                if (!File.Exists(photo.Path) || !IsCovered(photo.Path))
                {
                    photos.Delete(photo.Path);
                    thumbnailCache.Remove(photo.Path);
                }
            }
        }

        private bool IsCovered(string path)
        {
            var settings = Settings.Default;
            return extensions.Contains(Path.GetExtension(path))
                && !settings.ExcludedFiles.Contains(path) && !settings.ExcludedFolders.Cast<string>().Any(x => IsUnder(path, x))
                && (settings.IncludedFiles.Contains(path) || Roots(settings).Any(x => IsUnder(path, x)));
        }

        /// <summary>
        /// The folders whose pictures are indexed: the included folders and the network shares.
        /// </summary>
        private static IEnumerable<string> Roots(Settings settings)
        {
            return settings.IncludedFolders.Cast<string>().Concat(settings.NetworkShares.Cast<string>());
        }

        private static bool IsUnder(string path, string folder)
        {
            return path.StartsWith(folder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private static IEnumerable<string> Walk(string folder)
        {
            return Directory.Exists(folder) ? Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories) : Enumerable.Empty<string>();
        }

        public void Dispose()
        {
            database.Dispose();
        }
    }
}
