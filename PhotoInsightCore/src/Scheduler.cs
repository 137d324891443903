using System;
using System.Threading;

namespace PhotoInsightCore
{
    /// <summary>
    /// Calls the action every period while started.
    /// </summary>
    public class Scheduler : IDisposable
    {
        private readonly Timer timer;
        private readonly TimeSpan period;

        public Scheduler(Action action, int seconds)
        {
            period = TimeSpan.FromSeconds(seconds);
            timer = new Timer(_ => action());
        }

        public bool IsStarted { get; private set; }

        public void Start()
        {
            timer.Change(period, period);
            IsStarted = true;
        }

        public void Stop()
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
            IsStarted = false;
        }

        public void Dispose()
        {
            IsStarted = false;
            timer.Dispose();
        }
    }
}
