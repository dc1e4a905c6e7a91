using System;
using HarmonyLib;
using ZalraRia.Shepherd.Breeding;
using ZalraRia.Shepherd.Husbandry;
using ZalraRia.Shepherd.Runtime.Breeding;
using ZalraRia.Shepherd.Runtime.Companions;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

/// <summary>
/// Petting a tame makes it content for Content Duration. The petting client asks the owner over
/// the pet RPC; the owner checks the petter's reach, writes the content time and credits the
/// petter's Husbandry when the animal was not content yet.
/// </summary>
public static class Petting
{
    public static void RegisterOn(ZNetView view)
    {
        var tameable = view != null ? view.GetComponent<Tameable>() : null;
        if (tameable == null) return;
        NativeHusbandry.RegisterPet(view, sender => NativeHusbandry.Run("petting", () => Receive(tameable, sender)));
    }

    static void Receive(Tameable tameable, long sender)
    {
        var view = tameable != null ? tameable.m_nview : null;
        float duration = HusbandryBreedingSettings.ContentDuration.Value;
        if (!NativeHusbandry.Active || duration <= 0f || view == null || !view.IsValid() || !view.IsOwner()
            || !tameable.IsTamed() || !NativeHusbandry.ValidPetter(tameable, sender))
            return;
        // Petting again only renews the time, so experience comes once per content run.
        bool wasContent = NativeHusbandry.IsContent(view);
        double now = Herd.Now.Ticks / (double)TimeSpan.TicksPerSecond;
        BreedingStore.SetContentUntil(new ZdoKeyStore(view.GetZDO()), now + duration);
        if (!wasContent)
        {
            var petter = PlayerOf(sender);
            if (petter != null)
                HusbandryCredit.Send(petter.GetPlayerID(), HusbandryCredit.Kind.Petting, Herd.PrefabName(tameable));
        }
    }

    /// <summary>The player whose character the peer owns; null when none is loaded here.</summary>
    internal static Player PlayerOf(long peer)
    {
        foreach (var player in Player.GetAllPlayers())
        {
            var view = player != null ? player.GetComponent<ZNetView>() : null;
            if (view != null && view.IsValid() && view.GetZDO().GetOwner() == peer) return player;
        }
        return null;
    }

    static void Ask(Tameable tameable)
    {
        var view = tameable.m_nview;
        // A natively commandable tame answers the interaction with a command, not a pet.
        if (view == null || !view.IsValid() || !tameable.IsTamed()
            || !FollowRules.PetsForContent(FollowCommand.NativelyCommandable(tameable)))
            return;
        view.InvokeRPC(Keys.RpcPet);
    }

    [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
    static class Pet
    {
        [HarmonyPostfix]
        static void Postfix(Tameable __instance, Humanoid user, bool hold, bool alt, bool __result)
        {
            // Only the local player's plain, completed interaction counts; alt renames.
            if (!__result || hold || alt || user == null || user != Player.m_localPlayer || !NativeHusbandry.Active) return;
            NativeHusbandry.Run("pet", () => Ask(__instance));
        }
    }
}
