using System;
using LiteDB;
using PhotoInsightCore.db;
using PhotoInsightCore.Servers;

namespace PhotoInsightCore.Interfaces
{
    public interface IDatabase
    {
        bool IsUpdating { get; }
        void Update(DatabaseOperation operation);
        void Update(string folder);
        void ScheduleFullUpdate();
    }

    public interface IDatabaseUpgrader
    {
        int Version { get; }
        void Upgrade(LiteDatabase database);
    }

    public interface IThumbnailCache
    {
        int MaxCachSizeInMb { get; set; }
        void Make(string path);
        void Remove(string path);
        void Clear();
    }

    /// <summary>
    /// Handed to the database by the service; the database needs nothing of it.
    /// </summary>
    public interface IExifExporter
    {
    }

    public interface IServiceClient
    {
        void UpdateStatus(ServiceStatus.Operation op);
    }

    public interface IServer
    {
        void Start();
    }

    public interface IServiceServer : IServer
    {
    }

    public interface ISettingsServer : IServer
    {
        event Action<DatabaseSettings> DatabaseSettingsChanged;
        void ResetSettings();
        void Stop();
    }

    public interface ILicenseServer : IServer
    {
        event Action<LicenseMessage> LicenseChanged;
    }
}
