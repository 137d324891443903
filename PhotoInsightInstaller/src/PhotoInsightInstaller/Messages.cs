using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace PhotoInsightInstaller
{
    public enum InstallationState { NotInstalled, Installed, MoreRecentInstalled }

    /// <summary>
    /// The engine has detected what is installed.
    /// </summary>
    public class DetectedMessage : IMessage
    {
        public InstallationState State { get; set; }
    }

    /// <summary>
    /// The window asks the engine to plan and apply an action.
    /// </summary>
    public class PlanMessage : IMessage
    {
        public LaunchAction Action { get; set; }
        public string Destination { get; set; }
        public bool DesktopShortcut { get; set; }
    }

    public class ProgressMessage : IMessage
    {
        public int Percentage { get; set; }
    }

    public class AppliedMessage : IMessage
    {
        public bool Succeeded { get; set; }
    }
}
