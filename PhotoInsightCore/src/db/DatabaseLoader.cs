/*
 * Opens the LiteDB database file named in the settings and brings it up to the newest schema.
 * DatabaseLoader runs each injected IDatabaseUpgrader whose Version is above the file's
 * UserVersion, lowest first, and stores each version as soon as its upgrade returns.
 * DatabaseValidator checks a file by loading it once and disposing it. InitialUpgrader supplies
 * version 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteDB;
using NLog;
using PhotoInsightCore.Helper;
using PhotoInsightCore.Interfaces;
using Settings = PhotoInsightCore.Properties.Settings;

namespace PhotoInsightCore.db
{
    public class DatabaseLoader
    {
        private readonly IEnumerable<IDatabaseUpgrader> upgraders;

        public DatabaseLoader(IEnumerable<IDatabaseUpgrader> upgraders)
        {
            this.upgraders = upgraders;
        }

        public event Action UpgradeStarted;

        public string GetPath()
        {
            return FolderHelper.GetDatabasePath(Settings.Default.DatabaseName);
        }

        /// <summary>
        /// Opens the file and runs, in order, the upgraders above its version.
        /// </summary>
        public LiteDatabase Load()
        {
            var database = new LiteDatabase($"Filename={GetPath()};Connection=shared");
            // For example, a file at UserVersion 0 with only InitialUpgrader registered has one
            // pending upgrader, while a file at 1 has none and raises no event. Two upgraders with
            // the same version would both run.
            var pending = upgraders.Where(x => x.Version > database.UserVersion).OrderBy(x => x.Version).ToList();
            if (pending.Any())
            {
                UpgradeStarted?.Invoke();
            }

            foreach (var upgrader in pending)
            {
                upgrader.Upgrade(database);
                // The version is stored after each step, so if an upgrader throws, the file keeps
                // the last version that finished and a later Load starts again at the one that
                // threw.
                database.UserVersion = upgrader.Version;
            }

            return database;
        }
    }

    public static class DatabaseValidator
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static bool IsValid(DatabaseLoader loader)
        {
            try
            {
                // Load may run pending upgraders, so checking an outdated file also upgrades it.
                // Any exception, whether from opening or from upgrading, makes the file count as
                // invalid.
                loader.Load().Dispose();
                return true;
            }
            catch (Exception e)
            {
                Logger.Error(e, "Invalid database " + loader.GetPath());
                return false;
            }
        }
    }

    /// <summary>
    /// Gives a new database file its first schema version: the photo collection, indexed by folder.
    /// </summary>
    public class InitialUpgrader : IDatabaseUpgrader
    {
        public int Version => 1;

        public void Upgrade(LiteDatabase database)
        {
            database.GetCollection<Photo>(Database.PhotoCollection).EnsureIndex(x => x.Folder);
        }
    }
}
