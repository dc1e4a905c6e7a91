using System;

namespace ZalraRia.Shepherd.Yield
{
    /// <summary>One produce step and the time of the next one.</summary>
    public readonly struct ProduceTick
    {
        public ProduceTick(ProduceStep step, long nextMs)
        {
            Step = step;
            NextMs = nextMs;
        }

        public ProduceStep Step { get; }

        /// <summary>The time of the next roll, in milliseconds.</summary>
        public long NextMs { get; }
    }

    public static class ProduceClock
    {
        /// <summary>One Update pass. A missing stamp, or one further ahead than one interval,
        /// restarts the wait; a due stamp rolls when the chance is positive. The interval is at
        /// least one second.</summary>
        public static ProduceTick Step(long nowMs, long nextMs, double intervalSeconds, double chance)
        {
            // The interval is in milliseconds with a one second floor. For example, 0.2 seconds
            // becomes 1000 ms.
            long interval = (long)Math.Max(1000d, intervalSeconds * 1000);
            // A stamp more than one interval in the future, such as one left over from a longer
            // interval or a clock jump, is treated as missing.
            if (nextMs == 0 || nextMs - nowMs > interval) return new ProduceTick(ProduceStep.Start, nowMs + interval);
            // With a zero chance the stamp stays where it is, so a later positive chance rolls at
            // once.
            if (nowMs < nextMs || chance <= 0) return new ProduceTick(ProduceStep.Wait, nextMs);
            // After a roll the next stamp counts from now, not from the old stamp, so missed
            // intervals are not made up.
            return new ProduceTick(ProduceStep.Roll, nowMs + interval);
        }
    }
}
