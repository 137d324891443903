using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using NLog;
using PhotoInsightCore.Interfaces;
using Settings = PhotoInsightCore.Properties.Settings;

namespace PhotoInsightCore.Servers
{
    /// <summary>
    /// Reports the service's stages to the PhotoInsight app. No listener there is logged, never
    /// thrown.
    /// </summary>
    public class ServiceClient : IServiceClient
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly int port;

        public ServiceClient(int port)
        {
            this.port = port;
        }

        /// <summary>
        /// The last status reported, which the service server answers with.
        /// </summary>
        public static ServiceStatus Current { get; private set; } = new ServiceStatus();

        public void UpdateStatus(ServiceStatus.Operation op)
        {
            Current = new ServiceStatus { Op = op };
            try
            {
                using (var client = new WebClient())
                {
                    client.UploadString($"http://127.0.0.1:{port}/", JsonConvert.SerializeObject(Current));
                }
            }
            catch (WebException e)
            {
                Logger.Warn($"No status listener on port {port}: {e.Message}");
            }
        }
    }

    public class ServiceServer : JsonServer<object>, IServiceServer
    {
        public ServiceServer() : base(31421) { }

        protected override object Handle(object message) => ServiceClient.Current;
    }

    public class LicenseServer : JsonServer<LicenseMessage>, ILicenseServer
    {
        public LicenseServer() : base(31420) { }

        public event Action<LicenseMessage> LicenseChanged;

        protected override object Handle(LicenseMessage message)
        {
            LicenseChanged?.Invoke(message);
            return message;
        }
    }

    public class SettingsServer : JsonServer<DatabaseSettings>, ISettingsServer
    {
        public SettingsServer() : base(31419) { }

        public event Action<DatabaseSettings> DatabaseSettingsChanged;

        /// <summary>
        /// An Add or Remove operation changes the stored list that its name ends with, as
        /// AddIncludedFolder changes IncludedFolders.
        /// </summary>
        protected override object Handle(DatabaseSettings message)
        {
            var name = message.Op.ToString();
            var add = name.StartsWith("Add");
            var list = add || name.StartsWith("Remove") ? Settings.Default.Properties[name.Substring(add ? 3 : 6) + "s"] : null;
            if (list != null)
            {
                // A new list replaces the stored one, so a pass that reads the old one is not disturbed.
                var paths = new StringCollection();
                paths.AddRange(((StringCollection)Settings.Default[list.Name]).Cast<string>().Except(message.IncludedFolders).ToArray());
                if (add) paths.AddRange(message.IncludedFolders.ToArray());
                Settings.Default[list.Name] = paths;
            }
            else if (message.Op == DatabaseSettings.Operation.ChangeMaximumCacheSize)
            {
                Settings.Default.MaximumCachSizeInMb = message.MaximumCacheSizeInMb;
            }

            Settings.Default.Save();
            DatabaseSettingsChanged?.Invoke(message);
            return message;
        }

        public void ResetSettings()
        {
            Settings.Default.IncludedFolders = new StringCollection { Environment.GetFolderPath(Environment.SpecialFolder.MyPictures) };
            Settings.Default.ExcludedFolders = new StringCollection();
            Settings.Default.IncludedFiles = new StringCollection();
            Settings.Default.ExcludedFiles = new StringCollection();
            Settings.Default.NetworkShares = new StringCollection();
            Settings.Default.Save();
        }
    }
}
