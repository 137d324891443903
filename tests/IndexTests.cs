/*
 * Integration tests that drive the running PhotoInsight service over its local HTTP ports and
 * watch its index and thumbnail cache through ServiceFixture. Each test gets a fresh folder with
 * two pictures, a third in a subfolder and one non-picture file, includes it through port 31419,
 * and waits until every picture is indexed. The checks poll with WaitFor because the service
 * indexes on its own timing. The tests share one service through the service collection, so xUnit
 * runs them one after another.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using PhotoInsightCore.Disk;
using Xunit;
using static PhotoInsight.Tests.ServiceFixture;
using CoreSettings = PhotoInsightCore.Properties.Settings;

namespace PhotoInsight.Tests
{
    /// <summary>
    /// The jobs of the running service, each posted to its servers as the PhotoInsight app posts
    /// them.
    /// </summary>
    [Collection("service")]
    public class IndexTests
    {
        private readonly ServiceFixture service;
        private readonly string folder = NewFolder();
        private readonly string[] pictures;

        public IndexTests(ServiceFixture service)
        {
            this.service = service;
            // The text file checks that only pictures are indexed, since the first test expects
            // exactly the three pictures under the folder.
            File.WriteAllText(Path.Combine(folder, "notes.txt"), "not a picture");
            pictures = new[] { Picture(folder, "a.jpg"), Picture(folder, "b.png"), Picture(Path.Combine(folder, "sub"), "c.jpg") };
            Settings("AddIncludedFolder", folder);
            WaitFor(() => pictures.All(Indexed));
        }

        private static void Settings(string op, params string[] paths)
        {
            // For example, Settings("AddIncludedFolder", "/tmp/x") posts
            // {"Op":"AddIncludedFolder","IncludedFolders":["/tmp/x"]}. Every op, including the
            // file, share and exclusion ops, sends its paths in IncludedFolders, and with no paths
            // the list is empty.
            Post(31419, $"{{\"Op\":\"{op}\",\"IncludedFolders\":[{string.Join(",", paths.Select(x => $"\"{x}\""))}]}}");
        }

        private bool Indexed(string path) => service.Photos().Contains(path);

        [Fact]
        public void AddIncludedFolderIndexesItsPicturesWithThumbnails()
        {
            // Assert.Equal compares sequences element by element, so Photos must list these paths
            // in the same order as OrderBy here.
            Assert.Equal(pictures.OrderBy(x => x), service.Photos().Where(x => x.StartsWith(folder)));
            Assert.All(pictures, x => Assert.True(File.Exists(service.Thumbnail(x))));
            Assert.Contains(folder, CoreSettings.Default.IncludedFolders.Cast<string>());
        }

        [Fact]
        public void TimerIndexesAPictureCopiedLater()
        {
            var late = Picture(folder, "late.jpg");
            WaitFor(() => Indexed(late));
        }

        [Fact]
        public void ExclusionsDropAndRemovingThemBringsBack()
        {
            Settings("AddExcludedFolder", Path.GetDirectoryName(pictures[2]));
            WaitFor(() => !Indexed(pictures[2]));
            Settings("RemoveExcludedFolder", Path.GetDirectoryName(pictures[2]));
            WaitFor(() => Indexed(pictures[2]));

            // The excluded file is written straight into the shared settings. Adding an unrelated
            // empty excluded folder afterwards is what the test expects to make the service apply
            // the exclusions, so the file drops out.
            CoreSettings.Default.ExcludedFiles = new StringCollection { pictures[0] };
            Settings("AddExcludedFolder", NewFolder());
            WaitFor(() => !Indexed(pictures[0]));
            Settings("RemoveExcludedFile", pictures[0]);
            WaitFor(() => Indexed(pictures[0]));
        }

        [Fact]
        public void IncludedFilesAndFoldersComeAndGo()
        {
            var outside = Picture(NewFolder(), "d.jpg");
            Settings("AddIncludedFile", outside);
            WaitFor(() => Indexed(outside));
            Settings("RemoveIncludedFile", outside);
            WaitFor(() => !Indexed(outside));

            Settings("RemoveIncludedFolder", folder);
            WaitFor(() => !pictures.Any(Indexed));
            Assert.DoesNotContain(pictures, x => File.Exists(service.Thumbnail(x)));
        }

        [Fact]
        public void NetworkSharesAreIndexedAndDropped()
        {
            var share = NewFolder();
            var picture = Picture(share, "e.jpg");
            Settings("AddNetworkShare", share);
            WaitFor(() => Indexed(picture));
            Settings("RemoveNetworkShare", share);
            WaitFor(() => !Indexed(picture));
        }

        [Fact]
        public void ShareReachableAgainIsReindexed()
        {
            var share = NewFolder();
            var reindexed = new ManualResetEventSlim();
            new EverythingDiskManagement().NetworkShareReindexed += x => { if (x == share) reindexed.Set(); };
            Settings("AddNetworkShare", share);
            Directory.Move(share, share + ".off");
            // Eleven seconds with the share moved away must not raise the event, and once the
            // share is back the event must fire within fifteen seconds.
            Thread.Sleep(11000);
            Assert.False(reindexed.IsSet);
            Directory.Move(share + ".off", share);
            Assert.True(reindexed.Wait(15000));
            Settings("RemoveNetworkShare", share);
        }

        [Fact]
        public void ChangeMaximumCacheSizeTrimsAndStoresIt()
        {
            // A limit of 0 MB must empty the cache at once, without polling. The second post
            // restores 500 so later tests keep their thumbnails.
            Post(31419, "{\"Op\":\"ChangeMaximumCacheSize\",\"MaximumCacheSizeInMb\":0}");
            Assert.Empty(service.Thumbnails);
            Assert.Equal(0, CoreSettings.Default.MaximumCachSizeInMb);
            Post(31419, "{\"Op\":\"ChangeMaximumCacheSize\",\"MaximumCacheSizeInMb\":500}");
        }

        [Theory]
        [InlineData(31419, "{\"Op\":\"RemoveAllThumbnails\"}")]
        [InlineData(31420, "{\"Op\":\"LicenseAccepted\"}")]
        public void FullUpdateMakesEveryThumbnailAnew(int port, string message)
        {
            var before = DateTime.UtcNow;
            // The pause keeps thumbnails written before the call at least a second older than
            // before, so only thumbnails rewritten by the update pass the check.
            Thread.Sleep(1100);
            Post(port, message);
            WaitFor(() => pictures.All(x => File.Exists(service.Thumbnail(x)) && File.GetLastWriteTimeUtc(service.Thumbnail(x)) > before));
        }

        [Fact]
        public void StopDiscoveryStopsTheTimerPasses()
        {
            Settings("StopDiscovery");
            // The first pause lets a pass that may already be under way finish, so it cannot pick
            // up the late picture. Three more seconds without indexing then show the passes have
            // stopped.
            Thread.Sleep(1500);
            var late = Picture(folder, "late.jpg");
            Thread.Sleep(3000);
            Assert.False(Indexed(late));
            Settings("StartDiscovery");
            WaitFor(() => Indexed(late));
        }

        [Fact]
        public void MistakesAreAnsweredAndTheServiceGoesOn()
        {
            // A body that is not JSON must be answered with 400 Bad Request, which reaches the
            // test as a WebException carrying the response. AddNetworkShare with no path must not
            // stop the service either, which port 31421 then reports as Started.
            var error = Assert.Throws<WebException>(() => Post(31419, "not json"));
            Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)error.Response).StatusCode);
            Settings("AddNetworkShare");
            Assert.Contains("Started", Post(31421, ""));
        }
    }
}
