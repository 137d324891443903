/*
 * Starts the Burn setup UI on its own WPF dispatcher. Run picks French or English texts, wires the
 * engine's detect, plan, progress and apply events to Messenger messages, and shows the window. It
 * then asks the engine to detect and blocks in Dispatcher.Run until the window closes, after which
 * it quits the engine. The detection handlers share the state field, which is sent once when
 * DetectComplete arrives.
 */
using System;
using System.Globalization;
using System.Windows.Interop;
using System.Windows.Threading;
using BootstrapperCore.Languages;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using PhotoInsightInstaller;

[assembly: BootstrapperApplication(typeof(PhotoInsightBootstrapperApplication))]

namespace PhotoInsightInstaller
{
    /// <summary>
    /// The setup window's start under Burn. The engine's events reach the window through
    /// Messenger, and the window's requests come back the same way.
    /// </summary>
    public class PhotoInsightBootstrapperApplication : BootstrapperApplication
    {
        private InstallationState state = InstallationState.NotInstalled;
        private IntPtr window;

        protected override void Run()
        {
            var dispatcher = Dispatcher.CurrentDispatcher;
            // Any UI culture whose two-letter code is not fr, such as de, falls back to English.
            ILocalization localization = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? (ILocalization)new Localization_fr() : new Localization_en();
            var view = new MainView { DataContext = localization };
            view.Closed += (s, e) => dispatcher.InvokeShutdown();

            // A related bundle that Burn would downgrade means a newer version is installed. This
            // result wins over Installed, because the package check below only moves state up from
            // NotInstalled.
            DetectRelatedBundle += (s, e) => { if (e.Operation == RelatedOperation.Downgrade) state = InstallationState.MoreRecentInstalled; };
            DetectPackageComplete += (s, e) =>
            {
                if (e.PackageId.StartsWith(Program.InstallerBaseName) && e.State == PackageState.Present && state == InstallationState.NotInstalled)
                {
                    state = InstallationState.Installed;
                }
            };
            DetectComplete += (s, e) => Messenger.Instance.Send(new DetectedMessage { State = state });
            Messenger.Instance.Register<PlanMessage>(OnPlan);
            PlanComplete += (s, e) =>
            {
                // A negative status is a failed plan, so nothing is applied and the window is told
                // the action failed.
                if (e.Status >= 0) Engine.Apply(window);
                else Messenger.Instance.Send(new AppliedMessage { Succeeded = false });
            };
            Progress += (s, e) => Messenger.Instance.Send(new ProgressMessage { Percentage = e.OverallPercentage });
            ApplyComplete += (s, e) => Messenger.Instance.Send(new AppliedMessage { Succeeded = e.Status >= 0 });

            view.Show();
            // The handle exists only once the window has been shown. It is stored for
            // Engine.Apply, and plans can only come from the window after this point.
            window = new WindowInteropHelper(view).Handle;
            Engine.Detect();
            Dispatcher.Run();
            // Reached only after the window closes and InvokeShutdown ends the dispatcher loop.
            // Exit code 0 is passed whatever the apply returned.
            Engine.Quit(0);
        }

        /// <summary>
        /// The MSI's desktop shortcut is made only for DESKTOPSHORTCUT="yes".
        /// </summary>
        private void OnPlan(PlanMessage message)
        {
            // These are set before Engine.Plan, so the plan that follows reads the chosen folder
            // and the shortcut choice.
            Engine.StringVariables["Destination"] = message.Destination;
            Engine.StringVariables["DesktopShortcut"] = message.DesktopShortcut ? "yes" : "no";
            Engine.Plan(message.Action);
        }
    }
}
