using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ZalraRia.Shepherd.Husbandry;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

/// <summary>
/// Watches the tames within Keeper Range of the local player once a second and raises the local
/// player's Husbandry for what happened since the last look: taming progress, a finished taming,
/// a meal and a birth. The first tame of a species the player ever sees gives discovery
/// experience, remembered in the player's saved data. A tame seen for the first time, or again
/// after leaving range, is only recorded.
/// </summary>
public static class HerdWatch
{
    const float Interval = 1f;
    const string SeenKey = "shepherd.species_seen";
    static float next;
    static readonly Dictionary<ZDOID, HerdSnapshot> seen = new Dictionary<ZDOID, HerdSnapshot>();
    static readonly HashSet<ZDOID> present = new HashSet<ZDOID>();

    public static void Tick()
    {
        if (Time.unscaledTime < next) return;
        next = Time.unscaledTime + Interval;
        Player player = Player.m_localPlayer;
        if (!HusbandrySkill.Active || player == null || player.IsDead())
        {
            seen.Clear();
            return;
        }
        var rates = new ExperienceRates(HusbandryExperienceSettings.Taming.Value, HusbandryExperienceSettings.Tamed.Value,
            HusbandryExperienceSettings.Discovery.Value, HusbandryExperienceSettings.Feeding.Value,
            HusbandryExperienceSettings.Birth.Value);
        float range = HusbandrySettings.KeeperRange.Value;
        present.Clear();
        foreach (Character character in Character.GetAllCharacters())
        {
            Tameable tameable = Herd.TameableOf(character);
            if (tameable == null || character.IsDead() || tameable.m_nview == null || !tameable.m_nview.IsValid()
                || (character.transform.position - player.transform.position).sqrMagnitude > range * range)
                continue;
            HerdSnapshot now = Herd.Snapshot(tameable);
            // Wild creatures nobody has started taming are not part of any herd.
            if (!now.Tamed && !now.BeingTamed) continue;
            ZDOID id = tameable.m_nview.GetZDO().m_uid;
            string prefab = Herd.PrefabName(tameable);
            present.Add(id);
            if (now.Tamed) Discover(player, prefab, rates);
            if (seen.TryGetValue(id, out HerdSnapshot before)) Grant(player, prefab, before, now, rates);
            seen[id] = now;
        }
        foreach (ZDOID gone in seen.Keys.Where(id => !present.Contains(id)).ToList()) seen.Remove(gone);
    }

    static void Grant(Player player, string prefab, HerdSnapshot before, HerdSnapshot now, ExperienceRates rates)
    {
        // A finished taming has no time left, so the last stretch of progress counts too.
        if (!before.Tamed && before.TamingLeft > now.TamingLeft)
            HusbandryXp.RaiseForCreature(player, (float)(rates.Taming * (before.TamingLeft - now.TamingLeft) / now.TamingTime), prefab);
        if (!before.Tamed && now.Tamed) HusbandryXp.RaiseForCreature(player, (float)rates.Tamed, prefab);
        if (now.LastFed > before.LastFed) HusbandryXp.RaiseForCreature(player, (float)rates.Feeding, prefab);
        if (now.Births > before.Births)
            HusbandryXp.RaiseForCreature(player, (float)(rates.Birth * (now.Births - before.Births)), prefab);
    }

    static void Discover(Player player, string prefab, ExperienceRates rates)
    {
        player.m_customData.TryGetValue(SeenKey, out string list);
        var species = (list ?? "").Split(',');
        if (prefab.Length == 0 || species.Contains(prefab)) return;
        player.m_customData[SeenKey] = string.IsNullOrEmpty(list) ? prefab : list + "," + prefab;
        HusbandryXp.RaiseForCreature(player, (float)(rates.Tamed * rates.Discovery), prefab);
    }

    public static void Clear()
    {
        seen.Clear();
        present.Clear();
        next = 0f;
    }
}
