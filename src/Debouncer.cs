using System;
using System.Threading.Tasks;
using System.Threading;

namespace OutlookAddIn1
{
    /// <summary>
    /// Runs an action only after a quiet interval; each new call cancels the one still pending.
    /// </summary>
    class Debouncer
    {
        CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Starting a year in the past means the first call always gets the full interval.
        /// </summary>
        DateTime timerStarted { get; set; } = DateTime.UtcNow.AddYears(-1);

        public void Throttle(int interval, Action<object> action, object param = null)
        {
            // Cancelling the old source makes its pending Task.Delay throw, which the catch
            // swallows, so that action is skipped.
            cts.Cancel();
            cts = new CancellationTokenSource();
            var token = cts.Token;

            var oldTimerStarted = timerStarted;
            timerStarted = DateTime.UtcNow;
            //If we are within the interval, we need to shorten the new interval by the amount elapsed
            //since the last class was triggered
            if (timerStarted.Subtract(oldTimerStarted).TotalMilliseconds < interval)
                interval -= (int)timerStarted.Subtract(oldTimerStarted).TotalMilliseconds;
            // The action runs on a thread-pool thread, not the caller's thread, so UI work inside
            // it must be marshalled back.
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(interval, token);
                    action.Invoke(param);
                }
                catch (TaskCanceledException) { }
            });
        }
    }
}
