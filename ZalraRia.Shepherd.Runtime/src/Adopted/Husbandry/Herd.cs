using System;
using ZalraRia.Shepherd.Husbandry;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

/// <summary>World time and the facts Husbandry reads off a creature.</summary>
public static class Herd
{
    /// <summary>
    /// The shared world time, in the game's network ticks; stored times (pregnancy, feeding,
    /// content) are all measured on it. Without a network session it is the zero time.
    /// </summary>
    public static DateTime Now => ZNet.instance != null ? ZNet.instance.GetTime() : default;

    /// <summary>The world time that many seconds from now, in ticks; negative seconds lie in the past.</summary>
    public static long TicksIn(double seconds) => Now.Ticks + (long)(seconds * TimeSpan.TicksPerSecond);

    public static double SecondsSince(long ticks) => (Now.Ticks - ticks) / (double)TimeSpan.TicksPerSecond;

    /// <summary>The prefab name without the clone suffix; empty for a missing component.</summary>
    public static string PrefabName(Component component) =>
        component != null ? Utils.GetPrefabName(component.gameObject) : "";

    /// <summary>The creature's Tameable, or null when it cannot be tamed.</summary>
    public static Tameable TameableOf(Character character) =>
        character != null ? character.GetComponent<Tameable>() : null;

    /// <summary>Taming has started but not finished; false for a null tameable.</summary>
    public static bool IsBeingTamed(Tameable tameable) =>
        tameable != null && tameable.m_nview != null && tameable.m_nview.IsValid() && Snapshot(tameable).BeingTamed;

    /// <summary>The tame's herd record as stored on its ZDO. The view must be valid.</summary>
    public static HerdSnapshot Snapshot(Tameable tameable)
    {
        ZDO zdo = tameable.m_nview.GetZDO();
        return new HerdSnapshot(zdo.GetFloat(ZDOVars.s_tameTimeLeft, tameable.m_tamingTime), tameable.m_tamingTime,
            tameable.IsTamed(), zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L), zdo.GetInt("shepherd.births", 0));
    }

    /// <summary>
    /// The experience tier: 1, plus one for every 25 levels of Husbandry its Taming Levels entry
    /// asks for. Wolf:25 gives tier 2, Lox:50 tier 3; unlisted creatures are tier 1.
    /// </summary>
    public static float Tier(string prefab) => 1f + Mathf.Floor(Mathf.Max(0f, TamingLevels.Required(prefab)) / 25f);
}
