using HarmonyLib;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

/// <summary>
/// Husbandry experience earned on the peer that owns a creature, for a player who may sit on
/// another peer. The credit travels as a routed RPC to the player's current peer, which raises
/// the skill of its own local player.
/// </summary>
public static class HusbandryCredit
{
    public const string RpcName = "shepherd.husbandry_credit";

    /// <summary>Sent as its number, so members are only ever appended.</summary>
    public enum Kind
    {
        Butchering,
        Petting,
        Honey
    }

    static ZRoutedRpc registeredOn;

    /// <summary>Registers the receiver once per network session; later calls in the same session do nothing.</summary>
    public static void Register()
    {
        var rpc = ZRoutedRpc.instance;
        if (rpc == null || ReferenceEquals(rpc, registeredOn)) return;
        rpc.Register<int, string>(RpcName, (sender, kind, prefab) =>
            NativeHusbandry.Run("husbandry credit", () => Receive(kind, prefab)));
        registeredOn = rpc;
    }

    /// <summary>Credits the player with the experience for one event on a creature of that prefab.</summary>
    public static void Send(long playerId, Kind kind, string prefab)
    {
        if (!HusbandrySkill.Active || playerId == 0L) return;
        long peer = PlayerIds.PeerOf(playerId);
        // An offline player gets nothing; the local player is credited here without a round trip.
        if (peer == 0L) return;
        if (peer == ZNet.GetUID())
            Grant(kind, prefab);
        else
            ZRoutedRpc.instance?.InvokeRoutedRPC(peer, RpcName, (int)kind, prefab ?? "");
    }

    static void Receive(int kind, string prefab)
    {
        if (!HusbandrySkill.Active || kind < (int)Kind.Butchering || kind > (int)Kind.Honey) return;
        Grant((Kind)kind, prefab);
    }

    static void Grant(Kind kind, string prefab)
    {
        float rate = kind == Kind.Butchering ? HusbandryExperienceSettings.Butchering.Value
            : kind == Kind.Petting ? HusbandryExperienceSettings.Petting.Value
            : HusbandryExperienceSettings.Honey.Value;
        HusbandryXp.RaiseForCreature(Player.m_localPlayer, rate, prefab);
    }

    /// <summary>Each world brings a new routed RPC instance, which needs the receiver again.</summary>
    [HarmonyPatch(typeof(ZNet), "Awake")]
    static class NetworkAwake
    {
        [HarmonyPostfix]
        static void Postfix() => NativeHusbandry.Run("husbandry credit registration", Register);
    }
}
