/*
 * Finds the highest husbandry skill level among living players near a point and turns it into a
 * percentage share. Share returns 0 when the skill is inactive.
 */
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry
{
    /// <summary>Proximity policy for husbandry aids; levels are local presentation predictions.</summary>
    public static class Keeper
    {
        public static float BestLevel(Vector3 position, float range)
        {
            // Stays 0 when no living player is within range.
            float best = 0f;
            // Comparing squared lengths avoids a square root. For example, range 10 gives a limit
            // of 100, and a player offset by (8,0,6) has a squared length of exactly 100, which is
            // not greater than the limit, so that player is counted.
            float limit = range * range;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player == null || player.IsDead())
                {
                    continue;
                }

                if ((player.transform.position - position).sqrMagnitude > limit)
                {
                    continue;
                }

                best = Mathf.Max(best, HusbandrySkill.Of(player));
            }
            return best;
        }

        public static float BestLevel(Vector3 position) => BestLevel(position, HusbandrySettings.KeeperRange.Value);

        public static float Share(float percentAt100, Vector3 position)
        {
            return HusbandrySkill.Active ? HusbandrySkill.Share(percentAt100, BestLevel(position)) : 0f;
        }
    }
}
