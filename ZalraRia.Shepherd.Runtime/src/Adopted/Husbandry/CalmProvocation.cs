using HarmonyLib;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

/// <summary>
/// A creature being tamed that a player hits stops being calm toward that player for Calm Break
/// Time. The owner records the last player who hit it and when.
/// </summary>
public static class CalmProvocation
{
    public static bool IsWary(Tameable tameable, Player player)
    {
        var view = tameable != null ? tameable.m_nview : null;
        if (player == null || view == null || !view.IsValid()) return false;
        var zdo = view.GetZDO();
        long at = zdo.GetLong(Keys.CalmBrokenAt, 0L);
        return at != 0L && zdo.GetLong(Keys.CalmBrokenBy, 0L) == player.GetPlayerID()
            && Herd.SecondsSince(at) < HusbandryTamingSettings.CalmBreakTime.Value;
    }

    static void Provoke(Character victim, HitData hit)
    {
        var tameable = Herd.TameableOf(victim);
        var view = victim != null ? victim.m_nview : null;
        if (!HusbandrySkill.Active || hit == null || tameable == null || view == null || !view.IsValid()
            || !view.IsOwner() || !Herd.IsBeingTamed(tameable) || !(hit.GetAttacker() is Player player))
            return;
        var zdo = view.GetZDO();
        zdo.Set(Keys.CalmBrokenBy, player.GetPlayerID());
        zdo.Set(Keys.CalmBrokenAt, Herd.Now.Ticks);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    static class Hit
    {
        [HarmonyPostfix]
        static void Postfix(Character __instance, HitData hit) =>
            NativeHusbandry.Run("calm provocation", () => Provoke(__instance, hit));
    }
}
