using HarmonyLib;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

/// <summary>
/// Marks the death of an owned tame as a butchering for as long as <c>Character.OnDeath</c> runs.
/// </summary>
public static class Butchering
{
    /// <summary>The butchering under way; restored to the outer one when OnDeath finishes.</summary>
    public static ButcherContext Open { get; private set; }

    static ButcherContext Begin(Character creature)
    {
        // Only the peer owning the creature's network view gets a context, so one peer scales the
        // drops and sends the credit; players and untamed creatures get null.
        if (!IsOwnedTame(creature)) return null;

        // A last hit from a non-player leaves Killer null; the context is still returned, but
        // drops are not scaled and no credit is sent.
        var killer = creature.m_lastHit != null ? creature.m_lastHit.GetAttacker() as Player : null;
        var butcher = new ButcherContext
        {
            Creature = creature,
            Prefab = Herd.PrefabName(creature),
            Killer = killer,
            KillerLevel = killer != null ? HusbandrySkill.Of(killer) : 0f
        };
        if (killer != null)
            HusbandryCredit.Send(killer.GetPlayerID(), HusbandryCredit.Kind.Butchering, butcher.Prefab);
        return butcher;
    }

    static bool IsOwnedTame(Character creature)
    {
        return creature != null && !creature.IsPlayer() && creature.m_nview != null
            && creature.m_nview.IsValid() && creature.m_nview.IsOwner() && creature.IsTamed();
    }

    [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
    static class Death
    {
        [HarmonyPrefix]
        static void Prefix(Character __instance, out ButcherContext __state)
        {
            // The outer context is kept so that a death raised inside another OnDeath hands it
            // back afterwards.
            __state = Open;
            // CharacterDrop.GenerateDropList runs inside OnDeath and reads the Open set here.
            Open = HusbandrySkill.Active
                ? NativeHusbandry.Run("butchering", Begin, __instance, null)
                : null;
        }

        /// <summary>Restores the outer butchering context, also when OnDeath throws.</summary>
        [HarmonyFinalizer]
        static void Finalizer(ButcherContext __state)
        {
            Open = __state;
        }
    }
}
