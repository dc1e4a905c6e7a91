using HarmonyLib;
using UnityEngine;
using ZalraRia.Shepherd.Yield;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

/// <summary>
/// Tames following a player form that player's pack: they deal more and take less damage by the
/// leader's share of Pack Damage and Pack Toughness At 100. Summons are never pack members.
/// </summary>
public static class PackLeader
{
    /// <summary>A summoned creature, which the game unsummons when its owner walks away.</summary>
    public static bool IsSummon(Tameable tameable) => tameable != null && tameable.m_unsummonDistance > 0f;

    /// <summary>The player a tamed, non-summoned creature follows; null otherwise.</summary>
    static Player Leader(Character creature)
    {
        if (creature == null || creature.IsPlayer() || !creature.IsTamed()) return null;
        var tameable = creature.GetComponent<Tameable>();
        var ai = creature.GetComponent<MonsterAI>();
        if (tameable == null || IsSummon(tameable) || ai == null) return null;
        GameObject target = ai.GetFollowTarget();
        return target != null ? target.GetComponent<Player>() : null;
    }

    static void Scale(Character victim, HitData hit)
    {
        if (!HusbandrySkill.Active || hit == null) return;
        var attacking = Leader(hit.GetAttacker());
        if (attacking != null)
            hit.ApplyModifier((float)YieldMath.PackDealt(
                HusbandrySkill.Share(HusbandryCompanionSettings.PackDamage.Value, HusbandrySkill.Of(attacking))));
        var defending = Leader(victim);
        if (defending != null)
            hit.ApplyModifier((float)YieldMath.PackTaken(
                HusbandrySkill.Share(HusbandryCompanionSettings.PackToughness.Value, HusbandrySkill.Of(defending))));
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    static class Hit
    {
        [HarmonyPrefix]
        static void Prefix(Character __instance, HitData hit) =>
            NativeHusbandry.Run("pack leader", () => Scale(__instance, hit));
    }
}
