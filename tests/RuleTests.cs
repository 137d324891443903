/*
 * Builds a `Database` under a temporary program path with a fake detector that reports one folder
 * as a disconnected removable disk. It checks that cleanup keeps that disk's missing photos until
 * a full update, and checks how the thumbnail cache trims by size. The program path is global, so
 * it is switched for construction and always restored to the shared fixture's root. `Photos` reads
 * the LiteDB file directly, in collection order.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using LiteDB;
using PhotoInsightCore;
using PhotoInsightCore.db;
using PhotoInsightCore.Disk;
using PhotoInsightCore.Features.FileFormat;
using PhotoInsightCore.Helper;
using Xunit;
using static PhotoInsight.Tests.ServiceFixture;
using Settings = PhotoInsightCore.Properties.Settings;

namespace PhotoInsight.Tests
{
    /// <summary>
    /// The test joins the `service` collection, so it shares the one started `ServiceFixture`.
    /// </summary>
    [Collection("service")]
    public class RuleTests
    {
        private readonly ServiceFixture service;

        public RuleTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void CleanupKeepsThePhotosOfADisconnectedDiskUntilAFullUpdate()
        {
            var root = NewFolder();
            var disk = Picture(Path.Combine(root, "disk"), "a.jpg");
            var fixedDisk = Picture(Path.Combine(root, "fixed"), "b.jpg");
            // The trailing slash makes `StartsWith` match only paths inside the disk folder. For
            // example, `root/disk/a.jpg` matches and `root/diskx/a.jpg` does not.
            var detector = new Detector { Disk = Path.GetDirectoryName(disk) + "/" };
            Database database;
            // The override is restored in `finally`, so later tests see the fixture root even if
            // the constructor throws.
            FolderHelper.OverrideProgramPath(root);
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "Database"));
                database = new Database(new DatabaseLoader(new[] { new InitialUpgrader() }), new ThumbnailCache(Path.Combine(root, "Thumbnails"), null), detector, new IFileFormat[] { new JpegFormat() }, new ExifExporter());
            }
            finally
            {
                FolderHelper.OverrideProgramPath(service.Root);
            }

            using (database)
            {
                // `IncludedFiles` is a global setting, so it is cleared again in `finally`.
                Settings.Default.IncludedFiles = new StringCollection { disk, fixedDisk };
                try
                {
                    database.Update(DatabaseOperation.Differential);
                    File.Delete(disk);
                    // `a.jpg` is gone, but its disk reports as disconnected, so `Cleanup` must
                    // keep both rows.
                    database.Update(DatabaseOperation.Cleanup);
                    Assert.Equal(new[] { disk, fixedDisk }, Photos(root));

                    // Thumbnails are backdated by one second so that any rewrite during the full
                    // update shows as a later write time.
                    var before = DateTime.UtcNow.AddSeconds(-1);
                    foreach (var thumbnail in Directory.GetFiles(Path.Combine(root, "Thumbnails")))
                    {
                        File.SetLastWriteTimeUtc(thumbnail, before);
                    }

                    database.ScheduleFullUpdate();
                    // After `ScheduleFullUpdate`, `FullCleanup` drops the missing photo. The one
                    // remaining thumbnail must have been rewritten.
                    database.Update(DatabaseOperation.FullCleanup);
                    Assert.Equal(new[] { fixedDisk }, Photos(root));
                    Assert.True(File.GetLastWriteTimeUtc(Directory.GetFiles(Path.Combine(root, "Thumbnails")).Single()) > before);
                }
                finally
                {
                    Settings.Default.IncludedFiles = new StringCollection();
                }
            }
        }

        [Fact]
        public void CacheSizeTrimsTheOldestThumbnailsFirst()
        {
            var folder = NewFolder();
            var files = Enumerable.Range(0, 3).Select(x => Path.Combine(folder, x + ".jpg")).ToArray();
            foreach (var file in files)
            {
                File.WriteAllBytes(file, new byte[400 * 1024]);
                // The write times are index 0 at +3 min, 1 at +2 min and 2 at +1 min, so `2.jpg`
                // is the oldest. Three files of 400 KB make 1200 KB, which is over 1 MB (1024 KB).
                // Removing the oldest leaves 800 KB.
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(files.Length - Array.IndexOf(files, file)));
            }

            new ThumbnailCache(folder, null).MaxCachSizeInMb = 1;
            // The file names are sorted so that they compare against `0.jpg` and `1.jpg` in order.
            Assert.Equal(files.Take(2), Directory.GetFiles(folder).OrderBy(x => x));
        }

        private static string[] Photos(string root)
        {
            // `Connection=shared` lets the file be opened while the test's `Database` still has it
            // open.
            using (var database = new LiteDatabase($"Filename={Path.Combine(root, "Database", "PhotoInsight.db")};Connection=shared"))
            {
                return database.GetCollection<Photo>(Database.PhotoCollection).FindAll().Select(x => x.Path).ToArray();
            }
        }

        private class Detector : IRemovableDiskDetector
        {
            public string Disk;

            public void Start() { }

            public string GetDisk(string path) => path.StartsWith(Disk) ? Disk : null;

            /// <summary>
            /// Every disk reports as not connected, so any path under `Disk` is treated as
            /// belonging to a disconnected disk.
            /// </summary>
            public bool IsConnected(string disk) => false;
        }
    }
}
