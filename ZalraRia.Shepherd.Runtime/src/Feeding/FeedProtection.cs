using HarmonyLib;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Feeding;

/// Keep feeding from tearing down the feed box it feeds from. Wild animals are
/// stupid, and a creature wandering in without having been tamed will happily
/// hit the building that is offering it food.
///
/// This blocks damage from any attacker that the feeding code would have fed,
/// rather than only the animal it is feeding right this instant.
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Damage), [typeof(long), typeof(HitData)])]
internal static class FeedProtection
{
    /// <summary>
    /// Returning false skips the game's damage handling, so a protected hit is dropped whole. If
    /// the check throws, the fallback of false lets the damage through and the failure is only
    /// reported.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(WearNTear __instance, HitData hit) =>
        NativeFeeding.Run("feed container protection",
            call => Protects(call.Item1, call.Item2),
            (__instance, hit), false) == false;

    private static bool Protects(WearNTear wear, HitData hit)
    {
        // Only the owner of the piece's network view decides. Other peers fall through to the
        // game's normal handling.
        if (!NativeFeeding.FeedingActive || !ShepherdSettings.ProtectContainers.Value ||
            wear == null || hit is null ||
            wear.m_nview == null || !wear.m_nview.IsValid() || !wear.m_nview.IsOwner())
        {
            return false;
        }

        var attacker = hit.GetAttacker();
        if (attacker == null || attacker.IsPlayer() || attacker.IsDead()) return false;

        // Only animals that feeding would feed: tameable or young, with something they eat and not
        // excluded by the settings.
        var ai = attacker.GetComponent<MonsterAI>();
        // An animal counts here when it is tameable or young feeding supports it, eats at least
        // one item, and is not on the disallowed list.
        if (ai == null || ai.m_tamable == null && !YoungFeeding.Supports(ai) ||
            ai.m_consumeItems is not { Count: > 0 } ||
            NativeFeeding.AnimalDisallowed(Herd.PrefabName(attacker)))
        {
            return false;
        }

        // Wild animals count only when wild feeding is on. Tamed animals, and ones partway through
        // taming, always count.
        if (!attacker.IsTamed() && !Herd.IsBeingTamed(ai.m_tamable) &&
            !ShepherdSettings.FeedWild.Value) return false;

        foreach (var container in wear.GetComponentsInChildren<Container>(true))
        {
            // Child containers under another network view belong to a different piece, so they
            // cannot vouch for this one.
            if (container.m_nview != wear.m_nview || !FeedSources.IsUsable(container)) continue;
            if (TroughPieces.IsTrough(container) ||
                ShepherdSettings.ContainerFeeding.Value && FeedSources.IsFeedContainer(container))
            {
                return true;
            }
        }
        return false;
    }
}
