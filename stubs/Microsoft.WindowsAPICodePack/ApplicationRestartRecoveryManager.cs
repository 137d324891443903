// Stand-in for the Windows API Code Pack's application recovery, a Windows service: registering
// hooks the domain's unhandled exceptions and calls the callback with the registered state, as
// Windows does when the process crashes.
using System;

namespace Microsoft.WindowsAPICodePack.ApplicationServices
{
    public delegate int RecoveryCallback(object state);

    public class RecoveryData
    {
        public RecoveryData(RecoveryCallback callback, object state)
        {
            Callback = callback;
            State = state;
        }

        public RecoveryCallback Callback { get; }
        public object State { get; }
    }

    public class RecoverySettings
    {
        public RecoverySettings(RecoveryData data, uint interval)
        {
            RecoveryData = data;
            PingInterval = interval;
        }

        public RecoveryData RecoveryData { get; }
        public uint PingInterval { get; }
    }

    public static class ApplicationRestartRecoveryManager
    {
        public static void RegisterForApplicationRecovery(RecoverySettings settings)
        {
            AppDomain.CurrentDomain.UnhandledException += (s, e) => settings.RecoveryData.Callback(settings.RecoveryData.State);
        }

        /// <summary>
        /// True when the user cancelled the recovery; nobody can here.
        /// </summary>
        public static bool ApplicationRecoveryInProgress()
        {
            return false;
        }

        public static void ApplicationRecoveryFinished(bool success)
        {
        }
    }
}
