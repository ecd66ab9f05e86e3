using System.Diagnostics;

namespace System.Threading
{
    public static class Delay
    {
        const int TEN_THOUSAND_TICKS = 10000; // Number of 100-nanosecond units per millisecond.
        const int MIN_DELAY_MS = 100;
        /// <summary>
        /// Size of TimerCapabilities: two uint fields, 4 + 4 bytes.
        /// </summary>
        const int EIGHT_BYTES = 8;
        /// <summary>
        /// Threshold of 5 * 10000 = 50000 100-ns ticks, 5 ms, compared against the time a 1 ms wait took.
        /// </summary>
        const int SLOW = 5 * TEN_THOUSAND_TICKS;
        const int WAIT_ONE = 1;

        const int INACTIVE = 0;
        const int INVALID = 0;
        const int ACTIVE = 1;

        /// <summary>
        /// Starts at 0, so the first Configure ends a period of 0 before beginning the real one.
        /// </summary>
        static uint _previous = 0;
        static int _run = INACTIVE;
        static int _previous_nt = 0;
        /// <summary>
        /// Stays ACTIVE until the worker loop has exited, so a restart cannot queue a second loop
        /// while the old one is still finishing.
        /// </summary>
        static int _stopping = INACTIVE;
        static volatile int _active = INVALID;

        static readonly object _lock = new object();
        static readonly Stopwatch _watch = new Stopwatch();
        static readonly AsyncBlocker _blocker = new AsyncBlocker();

        static Delay()
        {
            lock (_lock)
            {
                // The exchange leaves _active ACTIVE, so a repeated entry returns before
                // configuring again.
                if (Interlocked.Exchange(ref _active, ACTIVE) == ACTIVE)
                {
                    // Already configured.
                    return;
                }
            }

            // Configure once per process for lifetime.
            Configure();

            // Default rate for lazy/auto configure, when called from a single thread.
            StartLifeTimeService();
        }

        public static void Wait(uint delayMs) => NativeMethods.Sleep(delayMs);

        public static void StartLifeTimeService(uint delayMs = 500)
        {
            if (_blocker.Start())
            {
                // A worker from an earlier start may still be draining its last wait; in that case
                // the blocker taken above is handed back.
                if (_stopping == INACTIVE)
                {
                    Interlocked.Exchange(ref _run, ACTIVE);
                    Interlocked.Exchange(ref _stopping, ACTIVE);

                    // Values below 100 ms are raised to 100, so the loop never spins faster than
                    // that.
                    if (delayMs < MIN_DELAY_MS)
                    {
                        // Minimum delay between checks.
                        delayMs = MIN_DELAY_MS;
                    }

                    // The purpose of the StartLifeTimeService service, is to mark the clock as active and defrost it when hibernating.
                    // Both of these prevent the clock resolution from dropping back to a coarser value.
                    ThreadPool.UnsafeQueueUserWorkItem((o) =>
                    {
                        while (_run == ACTIVE)
                        {
                            _watch.Restart();

                            // Minimum sleeping time of 1ms sets the clock resolution to the maximum capability for the app.
                            Wait(WAIT_ONE);

                            _watch.Stop();

                            // Checking ticks detects hibernation.
                            // Use small sleep time to detect master clockstate and correct on change - subsequent tests will shortcut to inactive as quick as possible.
                            if (_watch.Elapsed.Ticks > SLOW)
                            {
                                // If elapsed ticks exceed the threshold, system is slow.
                                Configure();
                            }

                            // StopLifeTimeService only clears _run, so the loop can take up to
                            // this wait plus 1 ms to notice and exit.
                            Wait(delayMs);
                        }

                        Interlocked.Exchange(ref _stopping, INACTIVE);
                    }, null);

                    return;
                }

                // Reached when the start was refused because a previous loop is still stopping.
                _blocker.ReleaseWhenTaken();
            }
        }

        public static void StopLifeTimeService()
        {
            if (_blocker.Stop())
            {
                // The loop checks _run once per pass, and _stopping returns to INACTIVE only after
                // it leaves.
                Interlocked.Exchange(ref _run, INACTIVE);
            }
        }

        internal static void Configure()
        {
            // Get current device driver interval range
            TimerCapabilities caps = new TimerCapabilities();

            NativeMethods.timeGetDevCaps(ref caps, EIGHT_BYTES);

            // If a period is available, change to the highest common granularity possible.
            if (caps.PeriodMinimum != 0)
            {
                // End previous period before starting new period.
                NativeMethods.timeEndPeriod(_previous);
                // Stored so the next Configure can end exactly this period before requesting a new
                // one.
                _previous = caps.PeriodMinimum;
                NativeMethods.timeBeginPeriod(caps.PeriodMinimum);
            }

            // Attempt granular sleeps.
            NativeMethods.NtQueryTimerResolution(out int min, out int max, out int avg);

            // GO FASTER
            if (max > 0 && max < (caps.PeriodMinimum * TEN_THOUSAND_TICKS)) // Only request the kernel resolution when it is finer than the multimedia timer minimum.
            {
                int ignore; // Current resolution is stored in this.

                // Release previous resolution request.
                NativeMethods.NtSetTimerResolution(_previous_nt, false, out ignore);
                // Remember new resolution request.
                _previous_nt = max;
                // Request new smaller resolution time - No reason to request greater than kernel allowance.
                NativeMethods.NtSetTimerResolution(max, true, out ignore);
            }
        }
    }
}
