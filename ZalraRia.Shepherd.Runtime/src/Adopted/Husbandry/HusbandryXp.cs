using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry
{
    /// <summary>Tier-scaled skill XP with a configured, non-negative multiplier.</summary>
    public static class HusbandryXp
    {
        /// <summary>
        /// A negative setting acts as zero, which turns XP off.
        /// </summary>
        public static float Multiplier => Mathf.Max(0f, HusbandryExperienceSettings.Multiplier.Value);
        /// <summary>Raise XP for the local player only.</summary>
        public static void Raise(Player player, float amount)
        {
            if (player == null || player != Player.m_localPlayer || !HusbandrySkill.Active)
            {
                return;
            }

            float scaled = amount * Multiplier;
            // A zero result skips RaiseSkill entirely.
            if (scaled > 0f)
            {
                player.RaiseSkill(HusbandrySkill.Type, scaled);
            }
        }

        /// <summary>Per-tier XP for a husbanded creature, scaled by configuration.</summary>
        public static void RaiseForCreature(Player player, float perTier, string creaturePrefab)
        {
            // Negative perTier counts as zero. Example: perTier 2, tier 3, multiplier 1.5 gives 9
            // XP.
            Raise(player, Mathf.Max(0f, perTier) * Herd.Tier(creaturePrefab));
        }
    }
}
