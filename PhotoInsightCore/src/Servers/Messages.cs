using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PhotoInsightCore.Servers
{
    public class ServiceStatus
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum Operation { IocLoading, DatabaseLoading, DatabaseUpgrading, DatabaseUpgraded, Started }

        public Operation Op { get; set; }
    }

    public class DatabaseSettings
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum Operation
        {
            StartDiscovery, StopDiscovery, ChangeMaximumCacheSize, RemoveExcludedFolder, RemoveIncludedFile, RemoveExcludedFile,
            RemoveIncludedFolder, RemoveNetworkShare, RemoveAllThumbnails, AddExcludedFolder, AddIncludedFolder, AddNetworkShare,
            AddEverythingExec, AddIncludedFile, ToggleNetworkShare, ToggleIndexNetworkShares, ToggleRecursiveIndexing, GenerateThumbnails
        }

        public Operation Op { get; set; }
        public List<string> IncludedFolders { get; set; } = new List<string>();
        public int MaximumCacheSizeInMb { get; set; }
    }

    public class LicenseMessage
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public enum Operation { LicenseAccepted, LicenseDiscarded }

        public Operation Op { get; set; }
    }
}
