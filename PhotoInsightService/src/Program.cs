/*
 * Entry point. It runs as a Windows service, or, in an interactive session with an argument,
 * starts, installs, restarts or uninstalls that service, or runs it in-process with --listen. An
 * unrecognised argument returns without doing anything.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using NLog;

namespace PhotoInsightService
{
    internal static class Program
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private const string EverythingProcessName = "Everything";

        #region Service Entry Point

        private static void Main(string[] args)
        {
            // These handlers are attached before anything else, so a failure during argument
            // handling is also logged and sets the exit code.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;
            AppDomain.CurrentDomain.FirstChanceException += CurrentDomainOnFirstChanceException;

            var version = Assembly.GetExecutingAssembly().GetName().Version;

            // Arguments take effect only in an interactive session. Without one, or with no
            // arguments, the process hands control to the service control manager.
            if (Environment.UserInteractive && args.Length > 0)
            {
                switch (args[0])
                {
                    case "--start":
                        Logger.Info("Start PhotoInsight service v" + version.ToString(3));
                        using (var sc = new ServiceController(Properties.Settings.Default.ServiceName))
                        {
                            sc.Start();
                        }
                        break;
                    case "--install":
                        Logger.Info("Installing PhotoInsight service v" + version.ToString(3));
                        // InstallHelper runs this assembly's installer classes, including
                        // PhotoInsightInstaller, and the new service is then started.
                        ManagedInstallerClass.InstallHelper(new[] {Assembly.GetExecutingAssembly().Location});
                        using (var sc = new ServiceController(Properties.Settings.Default.ServiceName))
                        {
                            sc.Start();
                        }
                        break;
                    case "--restart":
                        Logger.Info("Restart PhotoInsight service v" + version.ToString(3));
                        using (var sc = new ServiceController(Properties.Settings.Default.ServiceName))
                        {
                            sc.Stop();
                            // Waits for Stopped because Start fails while the service is still
                            // stopping.
                            sc.WaitForStatus(ServiceControllerStatus.Stopped);
                            sc.Start();
                        }
                        break;
                    case "--uninstall":
                        // The matching process is killed before the service is removed.
                        KillEverythingProcess();
                        Logger.Info("Uninstall PhotoInsight service v" + version.ToString(3));
                        ManagedInstallerClass.InstallHelper(new[] {"/u", Assembly.GetExecutingAssembly().Location});
                        return;
                    case "--listen":
                        if (args.Length > 1)
                        {
                            // An optional second argument replaces the program path used by
                            // FolderHelper before the service is built.
                            PhotoInsightCore.Helper.FolderHelper.OverrideProgramPath(args[1]);
                        }

                        var service = new PhotoInsightService();
                        // Blocks inside Daemon for the life of the process.
                        service.Daemon();
                        break;
                    default:
                        return;
                }
            }
            else
            {
                Logger.Debug("Running PhotoInsight service");
                ServiceBase.Run(new PhotoInsightService());
            }
        }

        /// <summary>
        /// Compares folders, so only a process started from this executable's folder is killed.
        /// With no match, everything is null and nothing happens.
        /// </summary>
        private static void KillEverythingProcess()
        {
            var processes = Process.GetProcessesByName(EverythingProcessName);
            // SingleOrDefault throws if more than one matching process runs from this folder. A
            // process whose module cannot be read (another session or user, other bitness) is not ours.
            var everything = processes.SingleOrDefault(x =>
            {
                try
                {
                    return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) == Path.GetDirectoryName(x.MainModule.FileName);
                }
                catch (Win32Exception)
                {
                    return false;
                }
            });
            everything?.Kill();
        }

        private static void CurrentDomainOnFirstChanceException(object sender, System.Runtime.ExceptionServices.FirstChanceExceptionEventArgs e)
        {
        }

        private static void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // -1 signals an abnormal exit to whoever launched the process. The handler only logs
            // and does not prevent termination.
            Environment.ExitCode = -1;

            var ex = (Exception)e.ExceptionObject;
            Logger.Error(ex, "PhotoInsight service domain exception\n" + ex.StackTrace);
        }

        #endregion
    }
}
