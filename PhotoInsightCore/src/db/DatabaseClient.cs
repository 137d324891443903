using System;
using System.Threading;
using PhotoInsightCore.Interfaces;

namespace PhotoInsightCore.db
{
    /// <summary>
    /// Runs the database's updates one at a time.
    /// </summary>
    public class DatabaseClient : IDatabase, IDisposable
    {
        private readonly Database database;
        private readonly object sync = new object();
        private int updates;

        public DatabaseClient(Database database)
        {
            this.database = database;
        }

        public bool IsUpdating => updates > 0;

        public void Update(DatabaseOperation operation)
        {
            Run(() => database.Update(operation));
        }

        public void Update(string folder)
        {
            Run(() => database.Update(folder));
        }

        public void ScheduleFullUpdate()
        {
            database.ScheduleFullUpdate();
        }

        private void Run(Action update)
        {
            Interlocked.Increment(ref updates);
            try
            {
                lock (sync)
                {
                    update();
                }
            }
            finally
            {
                Interlocked.Decrement(ref updates);
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                database.Dispose();
            }
        }
    }
}
