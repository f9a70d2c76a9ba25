using System;

namespace WeltaNor.Toolkit
{
    /// <summary>
    /// HiResStopwatch
    /// Safe wrapper around the System.Diagnostics.Stopwatch class
    /// Uses units of microseconds
    /// </summary>
    public class HiResStopwatch: System.Diagnostics.Stopwatch
    {
        /// <summary>
        /// At a Frequency of 10 MHz this is 0.1 us per tick, so 12,345 ticks read as 1,234 us after
        /// the cast truncates.
        /// </summary>
        readonly double _usPerTick =
            1000000.0 / Frequency;

        public HiResStopwatch()
        {
            // Fail at construction rather than report microseconds from a coarse counter.
            if (!System.Diagnostics.Stopwatch.IsHighResolution) {
                throw new Exception("High-resolution counter is not available");
            }
        }

        /// <summary>
        /// Elapsed time (in microseconds)
        /// </summary>
        public long ElapsedMicroSeconds {
            get {
                return (long) (ElapsedTicks * _usPerTick);
            }
        }
    }
}
