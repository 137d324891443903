/*
 * Runs the installer window, which talks to the setup engine only through the shared Messenger
 * singleton. Detection picks the start tab, progress messages move the bar, and Apply sends a plan
 * and waits for one result. Handlers may arrive off the UI thread, so each one goes through
 * Dispatcher.Invoke. The installed flag, set by Apply's result handler, tells Exit_Click whether
 * to start the app.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using BootstrapperCore.Languages;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace PhotoInsightInstaller
{
    public partial class MainView : Window
    {
        private bool installed;

        public MainView()
        {
            InitializeComponent();
            // The default destination is the Program Files folder joined with the product name.
            Destination.Text = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Program.ProductName);
            Messenger.Instance.Register<DetectedMessage>(x => Dispatcher.Invoke(() => OnDetected(x.State)));
            Messenger.Instance.Register<ProgressMessage>(x => Dispatcher.Invoke(() => Progress.Value = x.Percentage));
        }

        /// <summary>
        /// The cast throws unless DataContext implements ILocalization.
        /// </summary>
        private ILocalization Localization => (ILocalization)DataContext;

        /// <summary>
        /// Any state other than NotInstalled or Installed selects DoNothingTab.
        /// </summary>
        private void OnDetected(InstallationState state)
        {
            (state == InstallationState.NotInstalled ? InstallTab : state == InstallationState.Installed ? UninstallTab : DoNothingTab).IsSelected = true;
        }

        /// <summary>
        /// The engine's outcome shows on CloseTab with the texts of the action that ran.
        /// </summary>
        private void Apply(LaunchAction action, string completed, string failed)
        {
            // It is assigned null first so the lambda can refer to itself and unregister.
            Action<AppliedMessage> applied = null;
            applied = x => Dispatcher.Invoke(() =>
            {
                // Without this, the handler would stay registered and run again on the result of a
                // later Apply.
                Messenger.Instance.Unregister(applied);
                // A successful uninstall leaves this false, so Exit never launches a removed app.
                installed = x.Succeeded && action == LaunchAction.Install;
                Result.Text = x.Succeeded ? completed : failed;
                CloseTab.IsSelected = true;
            });
            // Registration comes before Send so the result of this plan reaches the handler.
            Messenger.Instance.Register(applied);
            Messenger.Instance.Send(new PlanMessage { Action = action, Destination = Destination.Text, DesktopShortcut = CreatShortcut.IsChecked == true });
        }

        private void BrowserFolder_Click(object sender, RoutedEventArgs e)
        {
            // The file dialog picks the folder that holds the name typed in it.
            var dialog = new OpenFileDialog { ValidateNames = false, CheckFileExists = false, FileName = Program.ProductName, InitialDirectory = Destination.Text };
            if (dialog.ShowDialog(this) == true)
            {
                // With D:\Tools open and the default name, FileName is D:\Tools\PhotoInsight and
                // Destination becomes D:\Tools.
                Destination.Text = Path.GetDirectoryName(dialog.FileName);
            }
        }

        private void Install_Click(object sender, RoutedEventArgs e)
        {
            Apply(LaunchAction.Install, Localization.InstallationCompleted, Localization.InstallationFailed);
        }

        private void Uninstall_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(this, Localization.UninstallConfirmationMessage, Localization.Title, MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                Apply(LaunchAction.Uninstall, Localization.UninstallationCompleted, Localization.UninstallationFailed);
            }
        }

        /// <summary>
        /// Shared by the Exit buttons on DoNothingTab and CloseTab.
        /// After a successful install with Launch checked, PhotoInsight starts from the destination
        /// first.
        /// </summary>
        private void Exit_Click(object sender, RoutedEventArgs e)
        {
            if (installed && Launch.IsChecked == true)
            {
                Process.Start(Path.Combine(Destination.Text, Program.ProductName + ".exe"));
            }

            Close();
        }
    }
}
