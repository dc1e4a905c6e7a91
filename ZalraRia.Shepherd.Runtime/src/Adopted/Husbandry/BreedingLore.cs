/*
 * Builds the multi-line lore text shown for a tamed animal: a love-point or pregnancy line when it
 * can breed, any extra herd hook lines, then its generation and parents read from its ZDO.
 * LoreText supplies the shared pieces: Add joins lines while skipping empty ones, Duration turns
 * seconds into localized time text, and Literal escapes names before they are embedded. Visible
 * gates the lore on the local player's husbandry skill.
 */
using ZalraRia.Shepherd.Breeding;
using ZalraRia.Shepherd.Runtime.Breeding;
using ZalraRia.Shepherd.Runtime.Integration;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry
{
    /// <summary>
    /// Breeding and lineage lines shown for a tamed animal.
    /// </summary>
    public static class BreedingLore
    {
        public static string Lines(Tameable tameable)
        {
            // Untamed animals and ones without a character get an empty string, which Add treats
            // as no line.
            if (!tameable.IsTamed() || tameable.m_character == null) return "";

            ZDO zdo = tameable.m_nview.GetZDO();
            Procreation procreation = tameable.GetComponent<Procreation>();

            string line = "";
            if (procreation != null)
            {
                // The best keeper's level near the animal feeds the pregnancy speed factor below.
                float level = Keeper.BestLevel(tameable.transform.position);
                long pregnant = zdo.GetLong(ZDOVars.s_pregnant, 0);
                // Zero means not pregnant; any other value is a time passed to Herd.SecondsSince.
                if (pregnant == 0)
                {
                    line = ShepherdLocalization.Format("lore_love", zdo.GetInt(ZDOVars.s_lovePoints, 0),
                        procreation.m_requiredLovePoints);
                }
                else
                {
                    // With pacing inactive the speed stays 1, so the native pregnancy duration is
                    // used unchanged.
                    double speed = NativeBreeding.PaceActive
                        ? BreedingPace.SpeedFactor(
                            HusbandryBreedingSettings.BreedingSpeed.Value, level, NativeHusbandry.IsContent(procreation.m_nview),
                            HusbandryBreedingSettings.ContentBonus.Value) : 1d;
                    // Example: a duration of 600 at speed 2 gives 300 seconds; 100 seconds after
                    // the start, 200 remain, which Duration shows as 4 minutes.
                    double remaining = procreation.m_pregnancyDuration / speed - Herd.SecondsSince(pregnant);
                    line = remaining > 0
                        ? ShepherdLocalization.Format("lore_pregnant", LoreText.Duration(remaining))
                        : ShepherdLocalization.Text("lore_due");
                }

                // Hook lines are added only for animals that have a Procreation component.
                line = LoreText.Add(line, HerdHooks.Line(tameable));
            }

            // Lineage is read whether or not the animal can breed.
            LineageRecord record = BreedingStore.ReadLineage(new ZdoKeyStore(zdo));
            return LoreText.Add(line, LineageLines(record));
        }

        public static string LineageLines(LineageRecord record)
        {
            if (record == null) return "";
            string line = ShepherdLocalization.Format("lore_generation", record.Generation);
            // The parents line appears only when at least one name is non-empty; a missing name
            // shows the unknown text.
            if (record.MotherName.Length > 0 || record.SireName.Length > 0)
                line = LoreText.Add(line, ShepherdLocalization.Format("lore_parents", Name(record.MotherName),
                    Name(record.SireName)));
            return line;
        }

        /// <summary>
        /// Names are localized first, then passed through Literal so they cannot add markup or line
        /// breaks.
        /// </summary>
        private static string Name(string name) => string.IsNullOrEmpty(name)
            ? ShepherdLocalization.Text("lore_unknown")
            : LoreText.Literal(Localization.instance != null ? Localization.instance.Localize(name) : name);
    }

    public static class LoreText
    {
        /// <summary>
        /// The skill must be active, the UI allowed, and the local level must reach LoreLevel; a
        /// milestone above 100 is never reached.
        /// </summary>
        public static bool Visible =>
            HusbandrySkill.Active && Plugin.AllowsUi &&
            HusbandrySkill.Reaches(HusbandrySkill.Local(), HusbandrySettings.LoreLevel.Value);

        public static string Duration(double seconds)
        {
            // NaN or infinite input yields an empty string, so Add drops the line.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds)) return "";
            // Under a minute rounds up with a minimum of 1, so 0.2 seconds shows as 1.
            if (seconds < 60) return ShepherdLocalization.Format("time_seconds",
                Mathf.Max(1, Mathf.CeilToInt((float)seconds)));
            int minutes = Mathf.CeilToInt((float)(seconds / 60));
            // Example: 7500 seconds is 125 minutes, shown as 2 hours 5 minutes.
            return minutes >= 60
                ? ShepherdLocalization.Format("time_hours_minutes", minutes / 60, minutes % 60)
                : ShepherdLocalization.Format("time_minutes", minutes);
        }

        public static string Add(string text, string line)
        {
            if (string.IsNullOrEmpty(line)) return text;
            // An empty text avoids a leading newline.
            return string.IsNullOrEmpty(text) ? line : text + "\n" + line;
        }

        /// <summary>Must not be able to open a tag. Pieces are capped before
        /// they are embedded.</summary>
        public static string Literal(string text)
        {
            text = (text ?? "").Replace('<', '‹').Replace('>', '›').Replace('\n', ' ').Replace('\r', ' ');
            // Names longer than 160 characters are truncated.
            return text.Length <= 160 ? text : text.Substring(0, 160);
        }
    }
}
