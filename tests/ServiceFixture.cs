/*
 * Starts `PhotoInsightService` once for every test in the `service` collection, after pointing the
 * program path at a new temporary root and resetting the settings. A background thread collects
 * each body posted to the status listener, in arrival order. Tests read the database, thumbnails
 * and `Statuses` through this fixture. The static helpers are shared by all test classes. Test
 * parallelization is disabled for the whole assembly, so global settings and program-path
 * overrides from different tests never interleave.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using LiteDB;
using PhotoInsightCore.db;
using PhotoInsightCore.Helper;
using Xunit;
using ServiceSettings = PhotoInsightService.Properties.Settings;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PhotoInsight.Tests
{
    /// <summary>
    /// The service started once, as its host starts it, under a temporary program path, with a
    /// status listener on the app's port and a timer period of one second.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        /// <summary>
        /// `Root` is created during field initialization, before the constructor body uses it.
        /// </summary>
        public readonly string Root = NewFolder();
        public readonly List<string> Statuses = new List<string>();
        private readonly HttpListener listener = new HttpListener();
        private readonly Host service = new Host();

        public ServiceFixture()
        {
            // The path override and the settings reset happen before `Start`, so the service
            // writes under `Root` and begins from default settings on a first run with a
            // one-second period.
            FolderHelper.OverrideProgramPath(Root);
            PhotoInsightCore.Properties.Settings.Default.Reset();
            ServiceSettings.Default.IsFirstTime = true;
            ServiceSettings.Default["UpdatePeriod"] = 1;
            listener.Prefixes.Add("http://127.0.0.1:31418/");
            listener.Start();
            // This is a background thread, so it does not keep the process alive.
            // `HttpListenerException` is swallowed, for example when `Close` ends a pending
            // `GetContext`; the loop then exits because `IsListening` is false.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        var context = listener.GetContext();
                        Statuses.Add(new StreamReader(context.Request.InputStream).ReadToEnd());
                        context.Response.Close();
                    }
                    catch (HttpListenerException) { }
                }
            }) { IsBackground = true }.Start();
            // The service starts only after the listener is running, so its first status post has
            // a receiver.
            service.Start();
        }

        public string DatabasePath => Path.Combine(Root, "Database", "PhotoInsight.db");

        public string[] Thumbnails => Directory.GetFiles(Path.Combine(Root, "Thumbnails"));

        public string[] Photos()
        {
            using (var database = new LiteDatabase($"Filename={DatabasePath};Connection=shared"))
            {
                return database.GetCollection<Photo>(Database.PhotoCollection).FindAll().Select(x => x.Path).OrderBy(x => x).ToArray();
            }
        }

        public string Thumbnail(string photo)
        {
            using (var md5 = MD5.Create())
            {
                // The expected name is the lowercase hex MD5 of the photo path's UTF-8 bytes,
                // which is 16 bytes giving 32 characters, followed by `.jpg`.
                return Path.Combine(Root, "Thumbnails", string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(photo)).Select(x => x.ToString("x2"))) + ".jpg");
            }
        }

        public static string NewFolder()
        {
            // The `N` format gives 32 hex digits with no hyphens, so each call returns a new,
            // distinct folder.
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pi-" + Guid.NewGuid().ToString("N"))).FullName;
        }

        /// <summary>
        /// Writes a small picture in the format that the extension names.
        /// </summary>
        public static string Picture(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            using (var bitmap = new Bitmap(40, 30))
            {
                // Only `.png` names get PNG data. Every other extension, `.ico` included, gets
                // JPEG bytes.
                bitmap.Save(path, name.EndsWith(".png") ? ImageFormat.Png : ImageFormat.Jpeg);
            }

            return path;
        }

        public static string Post(int port, string json)
        {
            using (var client = new WebClient())
            {
                // `UploadString` sends the JSON as a POST and returns the response body.
                return client.UploadString($"http://127.0.0.1:{port}/", json);
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            // The condition is polled every 200 ms. The test fails with "timed out" once 30 s
            // pass.
            var end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            // The service stops while the listener is still open; the listener is closed
            // afterwards.
            service.Stop();
            listener.Close();
        }

        /// <summary>
        /// `Host` exposes the service's protected `OnStart` and `OnStop`. `new` hides the base
        /// `Stop`.
        /// </summary>
        private class Host : global::PhotoInsightService.PhotoInsightService
        {
            public void Start() => OnStart(new string[0]);
            public new void Stop() => OnStop();
        }
    }

    /// <summary>
    /// This binds the `service` collection name to one shared `ServiceFixture` instance.
    /// </summary>
    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
