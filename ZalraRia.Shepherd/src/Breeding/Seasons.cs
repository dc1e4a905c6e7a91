using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ZalraRia.Shepherd.Breeding
{
    /// <summary>A seasonal mating-rate reading: inactive when absent or unreadable, stopped at rate zero.</summary>
    public readonly struct SeasonBreedRate
    {
        public SeasonBreedRate(bool active, float rate)
        {
            // Absent, NaN, infinite or negative readings become inactive with a neutral rate of 1.
            if (!active || float.IsNaN(rate) || float.IsInfinity(rate) || rate < 0f)
            {
                Active = false; Rate = 1f; Stop = false; return;
            }
            Active = true;
            Stop = rate <= 0f;
            // Nonzero rates are clamped to 0.25..3, e.g. 0.1 becomes 0.25 and 5 becomes 3.
            if (Stop) Rate = 0f;
            else if (rate < SeasonBreeding.MinRate) Rate = SeasonBreeding.MinRate;
            else if (rate > SeasonBreeding.MaxRate) Rate = SeasonBreeding.MaxRate;
            else Rate = rate;
        }

        /// <summary>Whether a parseable reading contributed a rate at all.</summary>
        public bool Active { get; }
        /// <summary>1 when inactive; 0 when stopped; otherwise in 0.25..3.</summary>
        public float Rate { get; }
        /// <summary>The reading blocks mating outright.</summary>
        public bool Stop { get; }
    }

    /// <summary>A rate-edited copy of one species' mating fields.</summary>
    public readonly struct SeasonEdit
    {
        public SeasonEdit(bool changed, bool stop, double duration, double chance,
            double partnerRange, double totalRange)
        {
            Changed = changed; Stop = stop; Duration = duration; Chance = chance;
            PartnerRange = partnerRange; TotalRange = totalRange;
        }
        /// <summary>Whether the values differ from the input.</summary>
        public bool Changed { get; }
        /// <summary>Rate zero.</summary>
        public bool Stop { get; }
        public double Duration { get; }
        public double Chance { get; }
        public double PartnerRange { get; }
        /// <summary>Nonpositive values are left untouched.</summary>
        public double TotalRange { get; }
    }

    /// <summary>
    /// Pure decisions for the seasons facts snapshot: parsing the mating rate,
    /// scaling the mating window, and wrapping the carrier in an envelope
    /// scoped to the world id and session id. Unknown schemas and malformed
    /// values read as absent, never as a default rate.
    /// </summary>
    public static class SeasonBreeding
    {
        public const string Id = "cyribex.seasons.facts";
        /// <summary>The envelope's own protocol version.</summary>
        public static readonly Version Version = new Version(1, 0);
        public const float MinRate = 0.25f;
        public const float MaxRate = 3f;
        /// <summary>Longer input is rejected unparsed.</summary>
        public const int MaxLength = 8192;

        /// <summary>Null provider, throwing provider, or anything unparseable: absent, never a default rate.</summary>
        public static SeasonBreedRate Read(Func<string> provider)
        {
            try
            {
                SeasonBreedRate rate;
                // TryParse leaves rate inactive on failure, so any failure reads as absent.
                return provider != null && TryParse(provider(), out rate)
                    ? rate : new SeasonBreedRate();
            }
            catch (Exception) { return new SeasonBreedRate(); }
        }

        /// <summary>False on any malformed field; unknown keys are ignored.</summary>
        public static bool TryParse(string text, out SeasonBreedRate rate)
        {
            rate = new SeasonBreedRate();
            Dictionary<string, string> fields;
            float value;
            return Fields(text, out fields) && Ready(fields)
                && Number(fields, "breed", out value) && value >= 0f
                && (rate = new SeasonBreedRate(true, value)).Active;
        }

        /// <summary>
        /// Scales one mating window: duration by the inverse of the rate, the
        /// blocked chance and the partner range by the rate, the total range by
        /// the inverse, each clamped at its own edge. Rate 1 and absent input
        /// leave the fields untouched; rate 0 reports Stop with chance 1.
        /// </summary>
        public static SeasonEdit Edit(double duration, double chance,
            double partner, double total, SeasonBreedRate rate)
        {
            // Rate 1 changes nothing, so the fields are returned exactly as given.
            if (!rate.Active || rate.Rate == 1f)
                return new SeasonEdit(false, false, duration, chance, partner, total);
            if (rate.Stop)
                return new SeasonEdit(true, true, duration, 1, partner, total);
            // Example: duration 60 at rate 2 becomes 30; never shorter than 1 second.
            double d = duration > 0.0 ? Math.Max(1.0, duration / rate.Rate) : duration;
            // The blocked share scales with the rate: chance 0.8 at rate 2 blocks 0.4, so chance
            // becomes 0.6.
            double blocked = (1.0 - chance) * rate.Rate;
            if (blocked < 0.0) blocked = 0.0; else if (blocked > 1.0) blocked = 1.0;
            double p = partner * rate.Rate;
            // Example: total 10 at rate 2 becomes 5, never below 0.5.
            double t = total > 0.0 ? Math.Max(0.5, total / rate.Rate) : total;
            return new SeasonEdit(true, false, d, 1.0 - blocked, p, t);
        }

        /// <summary>The envelope's scoped prefix for the given ids.</summary>
        public static string Prefix(long worldId, string sessionId)
        {
            return "1|"
                + worldId.ToString(CultureInfo.InvariantCulture) + "|"
                + Convert.ToBase64String(Encoding.UTF8.GetBytes(sessionId ?? ""))
                + "|";
        }

        /// <summary>Builds one envelope around a facts snapshot, exactly as captured.</summary>
        public static string Wrap(long worldId, string sessionId, string facts)
        {
            return Prefix(worldId, sessionId) + facts;
        }

        /// <summary>
        /// The wrapped facts snapshot, or false for a carrier from any other world
        /// or session, or no carrier.
        /// </summary>
        public static bool TryUnwrap(string carrier, long worldId, string sessionId, out string facts)
        {
            facts = "";
            if (string.IsNullOrEmpty(carrier)) return false;
            string prefix = Prefix(worldId, sessionId);
            // An ordinal prefix match rejects a carrier from any other world or session.
            if (!carrier.StartsWith(prefix, StringComparison.Ordinal)) return false;
            facts = carrier.Substring(prefix.Length);
            return true;
        }

        private static bool Ready(Dictionary<string, string> fields)
        {
            int value;
            int season, day, length;
            // Effects must be exactly 1, season 0..3, and day within 0..length; otherwise the
            // reading is absent.
            return Integer(fields, "effects", out value) && value == 1
                && Integer(fields, "season", out season) && season >= 0 && season <= 3
                && Integer(fields, "day", out day) && Integer(fields, "length", out length)
                && length >= 1 && day >= 0 && day <= length;
        }
        private static bool Fields(string text, out Dictionary<string, string> fields)
        {
            fields = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(text) || text.Length > MaxLength) return false;
            foreach (string item in text.Split(';'))
            {
                int divider = item.IndexOf('=');
                // Items without a name before '=' are skipped, not rejected.
                if (divider <= 0) continue;
                string name = item.Substring(0, divider);
                if (name != "effects" && name != "season" && name != "day"
                    && name != "length" && name != "breed") continue;
                // A repeated known key makes the whole text malformed rather than picking one
                // value.
                if (fields.ContainsKey(name)) return false;
                fields.Add(name, item.Substring(divider + 1));
            }
            return true;
        }
        private static bool Integer(Dictionary<string, string> fields, string key, out int value)
        {
            value = 0;
            string text;
            return fields.TryGetValue(key, out text) && int.TryParse(
                text, System.Globalization.NumberStyles.Integer,
                CultureInfo.InvariantCulture, out value);
        }
        private static bool Number(Dictionary<string, string> fields, string key, out float value)
        {
            value = 0f;
            string text;
            return fields.TryGetValue(key, out text) && float.TryParse(
                text, System.Globalization.NumberStyles.Float, CultureInfo.InvariantCulture,
                out value) && !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
