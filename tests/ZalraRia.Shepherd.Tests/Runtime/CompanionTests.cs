/*
 * Tests the follow command and the pack bonus for tames: a scan run shortly after spawn makes
 * ordinary tames commandable, leaves summons and tames that were already commandable as they are,
 * and takes back only what it changed when Husbandry is turned off or the plug-in unloads. Tames
 * that follow the player and are not summons count as pack, so they deal more damage and take
 * less. Hit measures damage as 10 minus the victim's remaining health after one 5-damage hit, so 5
 * means no change.
 */
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;
using ShepherdPlugin = ZalraRia.Shepherd.Runtime.Plugin;

namespace ZalraRia.Shepherd.Tests.Runtime;

/// <summary>Issue #11: the follow command and the pack leader.</summary>
public class CompanionTests
{
    // A tamed boar; summon and commandable are set on the prefab so the copy wakes with them, as the game's own do.
    private static Tameable Tame(Host host, Vector3 at, bool summon = false, bool commandable = false)
    {
        // The settings go on the scene's prefab because a spawned copy reads them when it wakes;
        // each test sets both, so no earlier value carries over.
        Tameable prefab = host.World.Scene.GetPrefab("Boar").GetComponent<Tameable>();
        // An unsummon distance above zero is what marks the boar as a summon.
        prefab.m_unsummonDistance = summon ? 50f : 0f;
        prefab.m_commandable = commandable;
        Tameable boar = host.Spawn("Boar", at).GetComponent<Tameable>();
        boar.GetComponent<Character>().SetTamed(true);
        return boar;
    }

    private static float Hit(Character attacker, Character victim)
    {
        var hit = new HitData { m_damage = 5f };
        hit.SetAttacker(attacker);
        victim.Damage(hit);
        return 10f - victim.GetHealth();
    }

    [Fact]
    public void TameFollowsOnCommand()
    {
        using var host = new Host();
        Tameable boar = Tame(host, new Vector3(3f, 0f, 0f));
        // The 0.2 s run lets the scan reach the new tame before its hover text is read.
        Host.Run(0.2f);
        Assert.Contains("[E] Follow / Stay", boar.GetHoverText());
        Assert.True(boar.Interact(host.Player, false, false));
        // Interacting toggles following, and the first interaction sets the player as the follow
        // target.
        Assert.Same(host.Player.gameObject, boar.m_monsterAI.GetFollowTarget());
        Host.Run(5f);
        Assert.True(Vector3.Distance(boar.transform.position, host.Player.transform.position) <= 3.01f);
    }

    [Fact]
    public void FollowLeavesSummonsAndNativeTamesAndRestoresOnlyItsOwn()
    {
        using var host = new Host();
        Tameable plain = Tame(host, new Vector3(3f, 0f, 0f));
        Tameable summon = Tame(host, new Vector3(4f, 0f, 0f), summon: true);
        Tameable native = Tame(host, new Vector3(5f, 0f, 0f), commandable: true);
        Host.Run(0.2f);
        // Only the plain tame is made commandable; the summon is skipped, and the tame that was
        // already commandable stays as it is.
        Assert.Equal((true, false, true), (plain.m_commandable, summon.m_commandable, native.m_commandable));

        host.Setting<bool>("1 - General", "Husbandry Enabled").Value = false;
        Host.Run(0.2f);
        // Turning Husbandry off undoes only the change the scan made, so the tame that was already
        // commandable keeps its flag.
        Assert.Equal((false, false, true), (plain.m_commandable, summon.m_commandable, native.m_commandable));

        // Turned on again, tames already awake are picked up by the scan.
        host.Setting<bool>("1 - General", "Husbandry Enabled").Value = true;
        Host.Run(0.2f);
        Assert.True(plain.m_commandable);

        // Shutting the plug-in down restores them as well.
        Chainloader.Unload(ShepherdPlugin.Guid);
        // Unloading the plug-in reverts the plain tame again and leaves the other tame
        // commandable.
        Assert.Equal((false, true), (plain.m_commandable, native.m_commandable));
    }

    [Fact]
    public void PackDealsMoreAndTakesLess()
    {
        using var host = new Host();
        host.Husbandry(100f);
        Tameable tame = Tame(host, new Vector3(3f, 0f, 0f));
        Character wild = host.Spawn("Boar", new Vector3(-3f, 0f, 0f)).GetComponent<Character>();
        Host.Run(0.2f);
        tame.Interact(host.Player, false, false);
        // "Pack Damage At 100" and "Pack Toughness At 100" are 20 % each.
        Assert.Equal(6f, Hit(tame.m_character, wild), 3);
        Assert.Equal(4f, Hit(wild, tame.m_character), 3);
        // The damage hooks must run without logging an error.
        Assert.DoesNotContain("[Error", host.Log);
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void OnlyFollowingTamesThatAreNoSummonsArePack(bool summon, bool follows)
    {
        using var host = new Host();
        host.Husbandry(100f);
        Tameable tame = Tame(host, new Vector3(3f, 0f, 0f), summon);
        Character wild = host.Spawn("Boar", new Vector3(-3f, 0f, 0f)).GetComponent<Character>();
        Host.Run(0.2f);
        if (follows) tame.m_monsterAI.SetFollowTarget(host.Player.gameObject);
        // A summon that follows and a tame that does not follow both hit for a plain 5 and take a
        // plain 5.
        Assert.Equal(5f, Hit(tame.m_character, wild), 3);
        Assert.Equal(5f, Hit(wild, tame.m_character), 3);
    }

    [Fact]
    public void PackToughnessStopsAtNinetyPercent()
    {
        using var host = new Host();
        host.Husbandry(100f);
        host.Setting<float>("9 - Companions", "Pack Toughness At 100").Value = 100f;
        Tameable tame = Tame(host, new Vector3(3f, 0f, 0f));
        Character wild = host.Spawn("Boar", new Vector3(-3f, 0f, 0f)).GetComponent<Character>();
        Host.Run(0.2f);
        tame.Interact(host.Player, false, false);
        // Toughness at 100 % is capped at 90 %, so a 5-damage hit leaves 0.5.
        Assert.Equal(0.5f, Hit(wild, tame.m_character), 3);
    }
}
