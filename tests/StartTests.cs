/*
 * Checks startup of the shared service: the exact status sequence, the upgraded database version,
 * the default included folder and the status answer on a second port. It also checks that
 * `DatabaseLoader` runs only upgraders newer than the file, in ascending order and once, and that
 * `TryInitAccess` reports only the shares it cannot list. Overrides of the program path and the
 * share settings are always restored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LiteDB;
using PhotoInsightCore.db;
using PhotoInsightCore.Extensions;
using PhotoInsightCore.Helper;
using PhotoInsightCore.Interfaces;
using Xunit;
using CoreSettings = PhotoInsightCore.Properties.Settings;

namespace PhotoInsight.Tests
{
    [Collection("service")]
    public class StartTests
    {
        private readonly ServiceFixture service;

        public StartTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public void StartReportsEachStageAndUpgradesTheNewDatabase()
        {
            // Each stage must arrive as `{"Op":"Name"}` in this exact order. `Statuses` holds
            // everything posted since the fixture started, so no other posts may arrive.
            Assert.Equal(new[] { "IocLoading", "DatabaseLoading", "DatabaseUpgrading", "DatabaseUpgraded", "Started" }.Select(x => $"{{\"Op\":\"{x}\"}}"), service.Statuses);
            using (var database = new LiteDatabase($"Filename={service.DatabasePath};Connection=shared"))
            {
                Assert.Equal(1, database.UserVersion);
            }

            Assert.Equal(new[] { Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) }, CoreSettings.Default.IncludedFolders.Cast<string>());
            Assert.Contains("Started", ServiceFixture.Post(31421, ""));
        }

        [Fact]
        public void LoaderRunsOnlyTheUpgradersAboveTheFileVersion()
        {
            var root = ServiceFixture.NewFolder();
            var ran = new List<int>();
            // The upgraders are given out of order. With the file preset to version 1, only 2 and
            // 3 may run, and in ascending order. The second `Load` must run none, so `ran` stays
            // `[2, 3]` and `UpgradeStarted` fires once.
            var loader = new DatabaseLoader(new[] { 2, 1, 3 }.Select(x => new Upgrader(x, ran)));
            var started = 0;
            loader.UpgradeStarted += () => started++;
            FolderHelper.OverrideProgramPath(root);
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "Database"));
                // `GetPath` serves as the connection string, so the preset version lands in the
                // file the loader opens.
                using (var database = new LiteDatabase(loader.GetPath()))
                {
                    database.UserVersion = 1;
                }

                loader.Load().Dispose();
                loader.Load().Dispose();
            }
            finally
            {
                FolderHelper.OverrideProgramPath(service.Root);
            }

            Assert.Equal(new[] { 2, 3 }, ran);
            Assert.Equal(1, started);
        }

        [Fact]
        public void TryInitAccessNamesTheSharesItCannotList()
        {
            var missing = Path.Combine(service.Root, "missing");
            // `Root` exists and `missing` does not, so only `missing` should come back as invalid.
            CoreSettings.Default.NetworkShares = new System.Collections.Specialized.StringCollection { service.Root, missing };
            try
            {
                Assert.False(DirectoryHelper.TryInitAccess(out var invalids));
                Assert.Equal(new[] { missing }, invalids);
            }
            finally
            {
                CoreSettings.Default.NetworkShares = new System.Collections.Specialized.StringCollection();
            }
        }

        private class Upgrader : IDatabaseUpgrader
        {
            private readonly List<int> ran;

            public Upgrader(int version, List<int> ran)
            {
                Version = version;
                this.ran = ran;
            }

            public int Version { get; }

            /// <summary>
            /// Each upgrade only records its version, so `ran` shows which upgraders ran and in
            /// what order.
            /// </summary>
            public void Upgrade(LiteDatabase database) => ran.Add(Version);
        }
    }
}
