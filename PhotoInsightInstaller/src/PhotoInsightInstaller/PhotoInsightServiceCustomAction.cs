/*
 * Stops the background service and unregisters it while the product is being uninstalled, and
 * offers helpers that force-terminate processes by name. The MSI calls UnInstallService as an
 * elevated action, which reads the install folder and passes it to UninstallService.
 * UninstallService first kills every running process with the service's name, then runs the
 * installed service executable with "--uninstall" and waits for it to exit.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using WixSharp;

namespace PhotoInsightInstaller
{
    public class PhotoInsightServiceCustomAction
    {
        private const string PhotoInsightService = "PhotoInsightService";
        public const string PhotoInsightServiceExe = "PhotoInsightService.exe";
        public const string EverythingProcess = "Everything";

        [CustomAction]
        public static ActionResult UnInstallService(Session session)
        {
            // Reads INSTALLDIR from CustomActionData because a deferred elevated action cannot
            // read ordinary session properties. HandleErrors turns the bool result into the
            // ActionResult the installer checks.
            return session.HandleErrors(() => UninstallService(session.CustomActionData["INSTALLDIR"].TrimEnd('\\')));
        }

        private static bool UninstallService(string installPath)
        {
            try
            {
                // The user might have closed PhotoInsight but not the service
                if (!string.IsNullOrEmpty(installPath))
                {
                    // Every process with this name is killed, whichever folder it runs from.
                    TryKillProcess(PhotoInsightService);

                    var service = Path.Combine(installPath, PhotoInsightServiceExe);

                    if (System.IO.File.Exists(service))
                    {
                        // Standard error is redirected but never read. The only outcome used is
                        // that the process ran to exit.
                        var process = new Process()
                        {
                            StartInfo = new ProcessStartInfo(service, "--uninstall")
                            {
                                Verb = "runas",
                                UseShellExecute = false,
                                RedirectStandardError = true
                            }
                        };
                        process.Start();
                        process.WaitForExit();
                    }
                }

                // Also returns true when the path is empty or the executable is missing, so in
                // those cases uninstall goes on.
                return true;
            }
            catch { }

            return false;
        }

        public static bool TryKillProcess(string processName)
        {
            try
            {
                var processes = Process.GetProcessesByName(processName);

                foreach (var p in processes)
                {
                    var processStartInfo = new ProcessStartInfo("taskkill", string.Format(" /F /PID {0}", p.Id))
                    {
                        Verb = "runas"
                    };
                    Process.Start(processStartInfo).WaitForExit();
                }

                return true;
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Kills the one matching process located in processPath, then re-checks. Processes whose
        /// module path cannot be read are skipped. processPath must have no trailing backslash, and
        /// the comparison is case-sensitive.
        /// </summary>
        public static bool TryKillProcess(string processName, string processPath, int retries)
        {
            // Make sure we are not killing any other process from a different application
            var toKill = Process.GetProcessesByName(processName).Where(x =>
            {
                try
                {
                    return (Path.GetDirectoryName(x.MainModule.FileName).TrimEnd('\\') == processPath);
                }
                catch { return false; }
            }).SingleOrDefault();

            // Returns true once no match remains. With retries 2 and a process that keeps running,
            // it kills, recurses with 1, kills, recurses with 0, and returns false.
            if (toKill == null || retries == 0) return toKill == null;

            toKill.Kill();
            return TryKillProcess(processName, processPath, retries - 1);
        }
    }
}
