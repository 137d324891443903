/*
 * Registers the service with Windows at install time. The install utility finds this class through
 * RunInstaller(true), and the constructor supplies a LocalSystem process installer and an
 * automatically starting service installer.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace PhotoInsightService
{
    [RunInstaller(true)]
    public class PhotoInsightInstaller : Installer
    {
        public PhotoInsightInstaller()
        {
            var serviceProcessInstaller = new ServiceProcessInstaller();
            var serviceInstaller = new ServiceInstaller();

            //# Service Account Information
            serviceProcessInstaller.Account = ServiceAccount.LocalSystem;

            //# Service Information
            serviceInstaller.ServiceName = Properties.Settings.Default.ServiceName;
            serviceInstaller.DisplayName = Properties.Settings.Default.ServiceDisplayName;
            serviceInstaller.Description = "PhotoInsight discovery service";
            serviceInstaller.StartType = ServiceStartMode.Automatic;

            // The install utility creates the service from both entries in Installers: the process
            // account from the first, and the name and start mode from the second.
            Installers.Add(serviceProcessInstaller);
            Installers.Add(serviceInstaller);
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
        }
    }
}
