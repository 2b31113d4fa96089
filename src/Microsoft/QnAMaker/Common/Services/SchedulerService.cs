using System;
using System.Threading;
using Microsoft.QnAMaker.Common.Interfaces;

namespace Microsoft.QnAMaker.Common.Services
{
    /// <summary>
    /// Runs an action at once and then every period; after the action returns false or throws
    /// (which is logged), the next run comes after the failure period instead.
    /// </summary>
    public class SchedulerService
    {
        private readonly BoolAction action;
        private readonly ITelemetryClient telemetryClient;
        private readonly TimeSpan period;
        private readonly TimeSpan failurePeriod;
        private readonly Timer timer;

        public SchedulerService(BoolAction action, ITelemetryClient telemetryClient, int periodInMinutes, int failurePeriodInMinutes)
        {
            this.action = action;
            this.telemetryClient = telemetryClient;
            this.period = TimeSpan.FromMinutes(periodInMinutes);
            this.failurePeriod = TimeSpan.FromMinutes(failurePeriodInMinutes);
            this.timer = new Timer(this.Run, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            this.timer.Change(TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }

        public delegate bool BoolAction();

        private void Run(object state)
        {
            bool succeeded = false;
            try
            {
                succeeded = this.action();
            }
            catch (Exception ex)
            {
                this.telemetryClient.TrackException(ex);
            }

            this.timer.Change(succeeded ? this.period : this.failurePeriod, Timeout.InfiniteTimeSpan);
        }
    }
}
