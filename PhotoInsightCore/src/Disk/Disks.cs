using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PhotoInsightCore.Extensions;
using Settings = PhotoInsightCore.Properties.Settings;

namespace PhotoInsightCore.Disk
{
    public interface IRemovableDiskDetector
    {
        void Start();
        /// <summary>
        /// The connected removable disk that holds the path, else null.
        /// </summary>
        string GetDisk(string path);
        bool IsConnected(string disk);
    }

    public interface IEverythingDiskManagement
    {
        event Action<string> NetworkShareReindexed;
    }

    public class RemovableDiskDetector : IRemovableDiskDetector
    {
        private readonly Scheduler scheduler;
        private volatile List<string> disks = new List<string>();

        public RemovableDiskDetector()
        {
            scheduler = new Scheduler(Refresh, 5);
        }

        public void Start()
        {
            Refresh();
            scheduler.Start();
        }

        public string GetDisk(string path)
        {
            return disks.FirstOrDefault(x => path.StartsWith(x, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsConnected(string disk)
        {
            return disks.Contains(disk);
        }

        private void Refresh()
        {
            disks = DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Removable && x.IsReady).Select(x => x.RootDirectory.FullName).ToList();
        }
    }

    /// <summary>
    /// Watches the network shares of the settings and raises NetworkShareReindexed for a share that
    /// is reachable again after being unreachable.
    /// </summary>
    public class EverythingDiskManagement : IEverythingDiskManagement
    {
        private readonly Scheduler scheduler;
        private readonly HashSet<string> unreachable = new HashSet<string>();

        public EverythingDiskManagement()
        {
            scheduler = new Scheduler(Check, 10);
            scheduler.Start();
        }

        public event Action<string> NetworkShareReindexed;

        private void Check()
        {
            foreach (var share in Settings.Default.NetworkShares.Cast<string>().ToList())
            {
                if (!DirectoryHelper.IsReachable(share))
                {
                    unreachable.Add(share);
                }
                else if (unreachable.Remove(share))
                {
                    NetworkShareReindexed?.Invoke(share);
                }
            }
        }
    }
}
