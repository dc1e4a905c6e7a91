using System;

namespace ZalraRia.Shepherd.Husbandry
{
    /// <summary>A snapshot of one tame's herd record. The taming time is at least one, and a
    /// finished taming has no taming left.</summary>
    public readonly struct HerdSnapshot
    {
        public HerdSnapshot(float tamingLeft, float tamingTime, bool tamed, long lastFed, int births)
        {
            // A taming time below one becomes one, which keeps BeingTamed comparisons away from
            // zero or negative times.
            TamingTime = Math.Max(1f, tamingTime);
            Tamed = tamed;
            // Once tamed, the remaining time is forced to zero, so BeingTamed is false whatever
            // value was passed in.
            TamingLeft = tamed ? 0f : tamingLeft;
            LastFed = lastFed;
            Births = births;
        }

        public float TamingLeft { get; }
        public float TamingTime { get; }
        public bool Tamed { get; }
        public long LastFed { get; }
        public int Births { get; }

        /// <summary>A tame whose taming has started but not finished.</summary>
        public bool BeingTamed => !Tamed && TamingLeft < TamingTime;
    }

    /// <summary>Experience rates for husbandry. Rates are never negative; discovery is at
    /// least one.</summary>
    public readonly struct ExperienceRates
    {
        public ExperienceRates(double taming, double tamed, double discovery,
            double feeding, double birth)
        {
            Taming = Math.Max(0d, taming);
            Tamed = Math.Max(0d, tamed);
            // Discovery has a floor of one, while the other rates have a floor of zero.
            Discovery = Math.Max(1d, discovery);
            Feeding = Math.Max(0d, feeding);
            Birth = Math.Max(0d, birth);
        }

        public double Taming { get; }

        public double Tamed { get; }

        public double Discovery { get; }

        public double Feeding { get; }

        public double Birth { get; }
    }
}
