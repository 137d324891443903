/*
 * Runs the indexing work either under the service control manager or as a console daemon. Start
 * brings components up in a fixed order: status reporting, the IoC container, the settings and
 * database upgrades, crash handlers, disk detection, the settings and license servers, and then
 * the database client with a periodic scheduler whose tick runs a differential update. Settings,
 * license and share-reindex events then start background database passes through
 * RunAsyncStartedIfNeeded. The scheduler, cache, database and settings server fields are assigned
 * in Start and are read by these handlers and by OnStop.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.WindowsAPICodePack.ApplicationServices;
using NLog;
using PhotoInsightCore;
using PhotoInsightCore.db;
using PhotoInsightCore.Interfaces;
using PhotoInsightCore.ioc;
using PhotoInsightCore.Servers;
using Database = PhotoInsightCore.db.Database;

namespace PhotoInsightService
{
    public class PhotoInsightService : ServiceBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Calls OnUpdate periodically. It is stopped and started by settings messages, by
        /// ScheduleFullUpdate and by RunAsyncStartedIfNeeded, and it is disposed in OnStop.
        /// </summary>
        private Scheduler scheduler;
        /// <summary>
        /// The same instance is handed to Database, so a ChangeMaximumCacheSize message changes the
        /// limit that the database's cache uses.
        /// </summary>
        private IThumbnailCache thumbnailCache;
        /// <summary>
        /// A DatabaseClient wrapping the Database; every update pass in this class goes through it.
        /// </summary>
        private IDatabase database;
        private PhotoInsightCore.Disk.IEverythingDiskManagement everythingDiskManagement;
        private ISettingsServer settingsServer;
        private ILicenseServer licenseServer;
        private IServiceClient serviceClient;

        /// <summary>
        /// AutoLog makes ServiceBase write start and stop entries to the event log. ServiceName is
        /// set from the same setting again in InitializeComponent.
        /// </summary>
        public PhotoInsightService()
        {
            ServiceName = Properties.Settings.Default.ServiceName;
            AutoLog = true;

            InitializeComponent();
        }

        /// <summary>
        /// The service control manager calls this and waits for it, so the service counts as
        /// running only after the whole startup in Start has returned.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            Start(Properties.Settings.Default.UpdatePeriod);
        }

        /// <summary>
        /// The order of these steps matters. The container must be initialized before any
        /// GetInstance call, settings are upgraded before the database path is read from them, and
        /// the database is validated and upgraded before Database opens it. Each phase is reported
        /// through serviceClient.UpdateStatus.
        /// </summary>
        private void Start(int updatePeriodInSeconds)
        {
            Logger.Warn("Startup");

            EventLog.Log = "Application";

            EverythingNet.Core.EverythingState.DateFormatOverride = "yyyyMMddTHH:mm:ss";

            // The client is created first so that every later phase can report its status through
            // it.
            serviceClient = new ServiceClient(31418);
            serviceClient.UpdateStatus(ServiceStatus.Operation.IocLoading);
            Logger.Warn("Service client started");
            IocMapping.Instance.Initialize();
            Logger.Warn("Ioc initialized");

            serviceClient.UpdateStatus(ServiceStatus.Operation.DatabaseLoading);

            UpgradeSettingsIfNeeded();
            Logger.Warn("Settings upgraded");

            CreateDataBaseFolderIfNeeded();
            Logger.Warn("Database folder created");

            // The loader receives every registered IDatabaseUpgrader. The handler is attached only
            // around validation, so only an upgrade started there is reported as
            // DatabaseUpgrading.
            var databaseLoader = new DatabaseLoader(IocMapping.Instance.Container.GetAllInstances<IDatabaseUpgrader>());
            databaseLoader.UpgradeStarted += OnDatabaseUpgrade;
            DatabaseValidator.IsValid(databaseLoader);
            databaseLoader.UpgradeStarted -= OnDatabaseUpgrade;

            Logger.Warn("Database upgraded");

            serviceClient.UpdateStatus(ServiceStatus.Operation.DatabaseUpgraded);

            RegisterEvents();
            Logger.Warn("Registered events");

            // Failing share credentials are only logged, and startup continues.
            if (!PhotoInsightCore.Extensions.DirectoryHelper.TryInitAccess(out var invalids))
            {
                Logger.Warn($"Credentials for the following network shares are invalid:\n{string.Join("\n\t", invalids)}");
            }

            // The detector is started before Database receives this same instance below.
            var removableDiskDetector = IocMapping.Instance.Container.GetInstance<PhotoInsightCore.Disk.IRemovableDiskDetector>();
            removableDiskDetector.Start();
            Logger.Warn("Disk detector started");

            // The instance is kept in a field so the reindex handler stays attached after Start
            // returns.
            everythingDiskManagement = IocMapping.Instance.Container.GetInstance<PhotoInsightCore.Disk.IEverythingDiskManagement>();
            everythingDiskManagement.NetworkShareReindexed += OnNetworkShareReindexed;

            // The handler is attached before Start, so messages the server raises after it starts
            // reach OnDatabaseSettingsChanged.
            settingsServer = IocMapping.Instance.Container.GetInstance<ISettingsServer>();
            settingsServer.DatabaseSettingsChanged += OnDatabaseSettingsChanged;
            settingsServer.Start();

            licenseServer = IocMapping.Instance.Container.GetInstance<ILicenseServer>();
            licenseServer.LicenseChanged += OnLicenseChanged;
            licenseServer.Start();
            Logger.Warn("License server started");

            // This runs after the settings server has started, because on a first run it calls
            // ResetSettings on that server.
            InitializeDefaultSettings();
            Logger.Warn("Default settings");

            var formats = IocMapping.Instance.Container.GetAllInstances<PhotoInsightCore.Features.FileFormat.IFileFormat>();
            thumbnailCache = new ThumbnailCache(null, null) { MaxCachSizeInMb = PhotoInsightCore.Properties.Settings.Default.MaximumCachSizeInMb };
            var exifExporter = IocMapping.Instance.Container.GetInstance<IExifExporter>();

            database = new DatabaseClient(new Database(databaseLoader, thumbnailCache, removableDiskDetector, formats, exifExporter));
            Logger.Warn("Database opened");

            // This runs after Database is constructed and applies shared access to the path the
            // loader reports.
            UpdateDatabasePrivilegeIfNeeded(databaseLoader.GetPath());
            Logger.Warn("Database privilege updated");

            // OnUpdate runs every updatePeriodInSeconds; with the default UpdatePeriod of 60 that is
            // once a minute.
            scheduler = new Scheduler(OnUpdate, updatePeriodInSeconds);
            scheduler.Start();
            Logger.Warn("Scheduler started");

            var serviceServer = IocMapping.Instance.Container.GetInstance<IServiceServer>();
            serviceServer.Start();

            serviceClient.UpdateStatus(ServiceStatus.Operation.Started);
        }

        /// <summary>
        /// UpgradeRequired is read from the core settings, but both settings classes are upgraded.
        /// Only the core flag is cleared and saved, and that is what makes later starts skip this
        /// block.
        /// </summary>
        private void UpgradeSettingsIfNeeded()
        {
            if (PhotoInsightCore.Properties.Settings.Default.UpgradeRequired)
            {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.Save();
                
                PhotoInsightCore.Properties.Settings.Default.Upgrade();
                PhotoInsightCore.Properties.Settings.Default.UpgradeRequired = false;
                PhotoInsightCore.Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Raised by the loader while it upgrades; it is subscribed only during validation in
        /// Start.
        /// </summary>
        private void OnDatabaseUpgrade()
        {
            serviceClient.UpdateStatus(ServiceStatus.Operation.DatabaseUpgrading);
        }

        /// <summary>
        /// Scheduler tick. A tick that arrives while a pass is running is skipped instead of
        /// starting another pass.
        /// </summary>
        private void OnUpdate()
        {
            if (!database.IsUpdating)
            {
                database.Update(DatabaseOperation.Differential);
            }
        }

        /// <summary>
        /// Removing an exclusion (folder or file) can bring new files in, so a differential pass
        /// runs. Removing an inclusion (folder or file) or a share only drops entries, so a cleanup
        /// runs. Adding
        /// folders changes the whole set, so a full cleanup runs.
        /// </summary>
        private void OnDatabaseSettingsChanged(DatabaseSettings args)
        {
            switch (args.Op)
            {
                // These two cases only pause or resume the periodic differential ticks.
                case DatabaseSettings.Operation.StartDiscovery:
                    scheduler.Start();
                    break;
                case DatabaseSettings.Operation.StopDiscovery:
                    scheduler.Stop();
                    break;
                case DatabaseSettings.Operation.ChangeMaximumCacheSize:
                    thumbnailCache.MaxCachSizeInMb = args.MaximumCacheSizeInMb;
                    break;
                case DatabaseSettings.Operation.RemoveExcludedFolder:
                case DatabaseSettings.Operation.RemoveExcludedFile:
                    RunAsyncStartedIfNeeded(() => database.Update(DatabaseOperation.Differential));
                    break;
                case DatabaseSettings.Operation.RemoveIncludedFile:
                case DatabaseSettings.Operation.RemoveIncludedFolder:
                case DatabaseSettings.Operation.RemoveNetworkShare:
                    RunAsyncStartedIfNeeded(() => database.Update(DatabaseOperation.Cleanup));
                    break;
                // The database is marked for a full update before the full cleanup pass runs.
                case DatabaseSettings.Operation.RemoveAllThumbnails:
                    database.ScheduleFullUpdate();
                    RunAsyncStartedIfNeeded(() => database.Update(DatabaseOperation.FullCleanup));
                    break;
                case DatabaseSettings.Operation.AddExcludedFolder:
                case DatabaseSettings.Operation.AddIncludedFolder:
                    RunAsyncStartedIfNeeded(() => database.Update(DatabaseOperation.FullCleanup));
                    break;
                case DatabaseSettings.Operation.AddNetworkShare:
                    // Only the first entry of IncludedFolders is updated. First runs inside the
                    // task, so an empty list makes the task fault, and OnUnobservedTaskException
                    // logs the error.
                    RunAsyncStartedIfNeeded(() => database.Update(args.IncludedFolders.First()));
                    break;
                // Takes the same path as an accepted or discarded license.
                case DatabaseSettings.Operation.AddEverythingExec:
                    ScheduleFullUpdate();
                    break;
                // These messages need no action from the service.
                case DatabaseSettings.Operation.AddIncludedFile:
                case DatabaseSettings.Operation.ToggleNetworkShare:
                case DatabaseSettings.Operation.ToggleIndexNetworkShares:
                case DatabaseSettings.Operation.ToggleRecursiveIndexing:
                case DatabaseSettings.Operation.GenerateThumbnails:
                    break;
            }
        }

        /// <summary>
        /// Used by --listen to run outside the service control manager. It runs the same startup
        /// and then loops forever, which keeps the process alive.
        /// </summary>
        internal void Daemon()
        {
            Start(Properties.Settings.Default.UpdatePeriod);

            while (true)
            {
                Thread.Sleep(300);
            }
        }

        /// <summary>
        /// Settings messages are stopped first, then periodic ticks, and then the database is
        /// released if it is disposable.
        /// </summary>
        protected override void OnStop()
        {
            Logger.Warn("Stop");
            settingsServer.Stop();
            scheduler.Dispose();
            (database as IDisposable)?.Dispose();
        }

        /// <summary>
        /// An accepted or discarded license triggers a full rebuild; other license operations are
        /// ignored.
        /// </summary>
        private void OnLicenseChanged(LicenseMessage message)
        {
            switch (message.Op)
            {
                case LicenseMessage.Operation.LicenseAccepted:
                case LicenseMessage.Operation.LicenseDiscarded:
                    ScheduleFullUpdate();
                    break;
            }
        }

        /// <summary>
        /// Inside the task the scheduler is stopped during the full pass. The finally block
        /// restarts it, also when the update throws.
        /// </summary>
        private void ScheduleFullUpdate()
        {
            RunAsyncStartedIfNeeded(() =>
            {
                try
                {
                    scheduler.Stop();
                    database.ScheduleFullUpdate();
                    database.Update(DatabaseOperation.FullCleanup);
                }
                finally
                {
                    scheduler.Start();
                }
            });
        }

        /// <summary>
        /// Does not wait for the task, so an exception from the lambda surfaces only through
        /// TaskScheduler.UnobservedTaskException, which RegisterEvents logs. It also starts the
        /// scheduler if discovery had been stopped.
        /// </summary>
        private void RunAsyncStartedIfNeeded(Action lambda)
        {
            Task.Run(lambda);
            if (!scheduler.IsStarted)
            {
                scheduler.Start();
            }
        }

        /// <summary>
        /// Sends unhandled exceptions and unobserved task exceptions to the logger. It registers
        /// PerformRecovery with Windows application recovery, which expects a recovery-in-progress
        /// ping within each 5000 ms interval.
        /// </summary>
        private void RegisterEvents()
        {
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
            
            var recoveryData = new RecoveryData(PerformRecovery, null);
            const uint RecoveryPingInterval = 5000;
            var recoverySettings = new RecoverySettings(recoveryData, RecoveryPingInterval);

            ApplicationRestartRecoveryManager.RegisterForApplicationRecovery(recoverySettings);
        }

        /// <summary>
        /// Windows calls this after a crash. The one-second timer pings well within the 5000 ms
        /// interval while the dump is written. With the null parameter registered in
        /// RegisterEvents, parameter as Exception is null, so a new "Perform Recovery" exception is
        /// logged; it was never thrown, so its StackTrace is null.
        /// </summary>
        private int PerformRecovery(object parameter)
        {
            // return non-zero to run recovery again, 0 to stop.
            System.Timers.Timer timer = null;
            try
            {
                ApplicationRestartRecoveryManager.ApplicationRecoveryInProgress();
                timer = new System.Timers.Timer(1000) { AutoReset = true };
                //ping once a second
                timer.Elapsed += (s, e) => { ApplicationRestartRecoveryManager.ApplicationRecoveryInProgress(); };
                timer.Start();
                
                Logger.Debug($"Recovery parameter: '{parameter}' of type {parameter?.GetType()}");

                PhotoInsightCore.Feedback.MiniDump.CreateMiniDump("PhotoInsightService_" + DateTime.Now.ToLongDateString() + ".dmp");
                HandleException(parameter as Exception ?? new Exception("Perform Recovery"));

                return 0; //recovery is complete, don't call the recovery function again
            }
            catch (Exception e)
            {
                HandleException(e);
                return 0; //recovery is complete, don't call the recovery function again
            }
            finally
            {
                // Disposing stops the pings, also when the dump or the logging throws.
                timer?.Dispose();
                // Notify Restart Manager that the application is finished with recovery procedure.
                ApplicationRestartRecoveryManager.ApplicationRecoveryFinished(true);
            }
        }

        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            HandleException((Exception) e.ExceptionObject);
        }

        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private void OnUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // SetObserved marks the exception as handled, so the runtime's unobserved-exception
            // policy does not escalate it. The exception is still logged.
            e.SetObserved();
            HandleException(e.Exception);
        }

        /// <summary>
        /// Logs the exception and uses the stack trace of its innermost exception as the message.
        /// </summary>
        private void HandleException(Exception e)
        {
            Logger.Error(e, GetStackTrace(e));
        }

        /// <summary>
        /// Follows InnerException down the chain. For A wrapping B wrapping C this returns C's
        /// stack trace, which is null if C was never thrown.
        /// </summary>
        private string GetStackTrace(Exception e)
        {
            return e.InnerException != null ? GetStackTrace(e.InnerException) : e.StackTrace;
        }

        /// <summary>
        /// On the first run, ResetSettings writes the defaults through the settings server. The
        /// user-scoped IsFirstTime flag is then cleared and saved so later starts skip this.
        /// </summary>
        private void InitializeDefaultSettings()
        {
            if (Properties.Settings.Default.IsFirstTime)
            {
                settingsServer.ResetSettings();
                
                Properties.Settings.Default.IsFirstTime = false;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Creates the hidden folder that holds the database file. A failure is wrapped with the
        /// directory name and propagates out of Start, which aborts startup.
        /// </summary>
        private void CreateDataBaseFolderIfNeeded()
        {
            var directory = System.IO.Path.GetDirectoryName(PhotoInsightCore.Helper.FolderHelper.GetDatabasePath(PhotoInsightCore.Properties.Settings.Default.DatabaseName));
            try
            {
                PhotoInsightCore.Helper.FolderHelper.CreateSharedFolders(directory, createHidden: true);
            }
            catch (Exception e)
            {
                throw new AggregateException("Could not create database folder: " + directory, e);
            }
        }

        private void UpdateDatabasePrivilegeIfNeeded(string path)
        {
            PhotoInsightCore.Helper.FolderHelper.CreateSharedFile(path);
        }

        /// <summary>
        /// Any reindexed share triggers a full cleanup pass over the whole database.
        /// </summary>
        private void OnNetworkShareReindexed(string uncPath)
        {
            RunAsyncStartedIfNeeded(() => database.Update(DatabaseOperation.FullCleanup));
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container; base.Dispose runs in every case.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Called from the constructor; it sets ServiceName again from the same setting.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = Properties.Settings.Default.ServiceName;
        }

        #endregion
    }
}
