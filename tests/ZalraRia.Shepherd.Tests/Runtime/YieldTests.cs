/*
 * Tests butchering yield, hive honey production, extra honey on harvest and produce from fed
 * tames, each in its own Host. Helpers spawn boars and hives, kill with a 1000 damage hit, count
 * dropped items by prefab name, and read husbandry experience from the skill accumulator. Jump
 * moves ZNet's net time forward and then runs the world, so the hive's next update sees the
 * elapsed time. One test loads a stub plugin under the OpenKeep id to check that honey production
 * steps aside, and unloads it in a finally block so later tests run without it.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ShepherdPlugin = ZalraRia.Shepherd.Runtime.Plugin;

namespace ZalraRia.Shepherd.Tests.Runtime;

/// <summary>Issue 10: butchering yield, honey production and extra honey, animal produce.</summary>
public class YieldTests
{
    // ---- butchering

    [Fact]
    public void ButcheringOwnTameDropsMoreByLevelAndCreditsTheKiller()
    {
        using var host = new Host();
        Host.Run(1);
        host.Setting<float>("8 - Yield", "Butcher Yield At 100").Value = 200f;
        host.Husbandry(50); // 200% at 100, at level 50: twice the drops
        Character boar = Boar(host, tamed: true);
        Kill(boar, host.Player);
        // The game's single scrap is doubled to two, while the trophy stays at one.
        Assert.Equal(2, Count("LeatherScraps"));
        Assert.Equal(1, Count("TrophyBoar"));
        // The host log is passed as the failure message, so a missing credit shows what was
        // logged.
        Assert.True(Experience(host) > 0f, host.Log);
    }

    [Fact]
    public void WildKillKeepsTheGameDropsAndCreditsNothing()
    {
        using var host = new Host();
        Host.Run(1);
        host.Setting<float>("8 - Yield", "Butcher Yield At 100").Value = 200f;
        host.Husbandry(50);
        Kill(Boar(host, tamed: false), host.Player);
        // A wild kill keeps the game's one scrap despite the 200 % setting and level 50.
        Assert.Equal(1, Count("LeatherScraps"));
        Assert.Equal(0f, Experience(host));
    }

    // ---- honey production

    [Fact]
    public void HiveMakesHoneyAtTheHoneyPerDayRate()
    {
        using var host = new Host();
        host.Setting<float>("8 - Yield", "Honey Per Day").Value = 18f; // 100 s a honey on an 1800 s day
        Beehive hive = Hive(host);
        Host.Run(2);
        // The 250 s jumped plus Jump's 10 s run is 260 s: two honey at 100 s each, with 60 s over.
        Jump(250f);
        Assert.Equal(2, hive.GetHoneyLevel()); // the game's 1200 s would give none
        // The rate is applied without rewriting the hive's own m_secPerUnit, which keeps the
        // game's value.
        Assert.Equal(1200f, hive.m_secPerUnit);
        Jump(45f); // the 60 s left over are kept across updates
        // 60 s carried over plus 45 s jumped and 10 s run is 115 s, enough for one more honey.
        Assert.Equal(3, hive.GetHoneyLevel());
    }

    [Fact]
    public void HoneyPerPlayerOnlineCountsThePlayers()
    {
        using var host = new Host();
        host.Setting<bool>("8 - Yield", "Honey Per Player Online").Value = true;
        host.Spawn("Player", new Vector3(20f, 0f, 0f)); // a second player: 900 s a honey
        Beehive hive = Hive(host);
        Host.Run(2);
        // 1000 s jumped plus 10 s run passes one 900 s interval but not two.
        Jump(1000f);
        Assert.Equal(1, hive.GetHoneyLevel());
    }

    [Fact]
    public void HoneyProductionStepsAsideForOpenKeep()
    {
        using var host = new Host();
        // Loading the stub registers the OpenKeep plugin id that honey production checks for.
        Chainloader.Load(typeof(OpenKeep));
        try
        {
            host.Setting<float>("8 - Yield", "Honey Per Day").Value = 18f;
            Beehive hive = Hive(host);
            Host.Run(2);
            Jump(250f);
            // With production stepped aside the game's 1200 s rate applies, and 260 s yields no
            // honey.
            Assert.Equal(0, hive.GetHoneyLevel());
            Assert.Contains(CyribexStepAside.Reports, r => r.Module == "honey_production");
        }
        finally
        {
            // Unloaded in finally so the stub stays out of later tests even when an assert fails.
            Chainloader.Unload("milkyteam.openkeep");
        }
    }

    // ---- extra honey

    [Fact]
    public void HarvestGivesExtraHoneyByLevel()
    {
        using var host = new Host();
        host.Setting<float>("8 - Yield", "Extra Honey At 100").Value = 100f;
        host.Husbandry(100);
        Beehive hive = FullHive(host);
        Assert.True(hive.Interact(host.Player, false, false));
        // A full hive's four honey, plus 100 % extra at level 100, gives eight.
        Assert.Equal(8, Count("Honey"));
        // The harvest empties the hive.
        Assert.Equal(0, hive.GetHoneyLevel());
    }

    [Fact]
    public void HarvestAtLevelZeroGivesNoExtraButCredits()
    {
        using var host = new Host();
        host.Setting<float>("8 - Yield", "Extra Honey At 100").Value = 100f;
        Beehive hive = FullHive(host);
        Assert.True(hive.Interact(host.Player, false, false));
        // At level zero the extra is zero, so only the hive's four honey drop, yet experience is
        // still credited.
        Assert.Equal(4, Count("Honey"));
        Assert.True(Experience(host) > 0f, host.Log);
    }

    // ---- produce

    [Fact]
    public void FedTameProducesEveryInterval()
    {
        using var host = new Host();
        // A fixed seed keeps the random rolls the same on every run.
        Random.InitState(7);
        Tameable boar = ProducingBoar(host);
        Feed(host, boar);
        Host.Run(85f); // the first check starts the clock, the roll comes 60 s later
        Assert.Equal(1, Count("LeatherScraps"));
        Host.Run(120f);
        // 120 s more passes two further 60 s intervals, each a sure roll, so three scraps in
        // total.
        Assert.Equal(3, Count("LeatherScraps"));
        Assert.Equal(0, Count("TrophyBoar")); // trophies are never produce
    }

    [Fact]
    public void HungryTameWaitsAndProducesRightAfterItsMeal()
    {
        using var host = new Host();
        Tameable boar = ProducingBoar(host);
        Host.Run(85f);
        // Unfed, the boar rolls nothing over 85 s even though intervals have elapsed.
        Assert.Equal(0, Count("LeatherScraps"));
        Feed(host, boar);
        Host.Run(10f);
        // The roll comes within 10 s of the meal, since the interval already ran out while the
        // boar was hungry.
        Assert.Equal(1, Count("LeatherScraps"));
    }

    [Fact]
    public void TameWithoutAKeeperInRangeProducesNothing()
    {
        using var host = new Host();
        Tameable boar = ProducingBoar(host);
        // 500 m away puts the boar far outside any keeper's range.
        boar.transform.position = new Vector3(500f, 0f, 0f);
        Feed(host, boar);
        Host.Run(75f);
        Assert.Equal(0, Count("LeatherScraps"));
    }

    // ---- helpers

    [BepInPlugin("milkyteam.openkeep", "OpenKeep", "1.0.0")]
    private sealed class OpenKeep : BaseUnityPlugin { }

    /// <summary>A boar; the host world's boar drops one leather scrap and its trophy.</summary>
    private static Character Boar(Host host, bool tamed)
    {
        Character boar = host.Spawn("Boar", new Vector3(2f, 0f, 0f)).GetComponent<Character>();
        boar.SetTamed(tamed);
        return boar;
    }

    private static void Kill(Character creature, Character attacker)
    {
        var hit = new HitData { m_damage = 1000f };
        hit.SetAttacker(attacker);
        creature.Damage(hit);
        // Unity's overloaded == reports a destroyed object as null, so the kill must have finished
        // and dropped its loot.
        Assert.True(creature == null);
    }

    /// <summary>A tame boar with a keeper at level 100 near and a sure roll every 60 s.</summary>
    private static Tameable ProducingBoar(Host host)
    {
        Host.Run(1);
        host.Husbandry(100);
        host.Setting<float>("8 - Yield", "Produce Chance At 100").Value = 100f;
        host.Setting<float>("8 - Yield", "Produce Interval").Value = 60f;
        GameObject boar = host.Spawn("Boar", new Vector3(2f, 0f, 0f));
        boar.GetComponent<Character>().SetTamed(true);
        Tameable tameable = boar.GetComponent<Tameable>();
        // A 1000 s fed duration keeps the boar fed through the 205 s of the longest produce test.
        tameable.m_fedDuration = 1000f;
        return tameable;
    }

    /// <summary>
    /// Calls the meal handler directly, skipping the AI's food search and its 10 s wait.
    /// </summary>
    private static void Feed(Host host, Tameable tameable) =>
        tameable.OnConsumedItem(host.World.Scene.GetPrefab("Raspberry").GetComponent<ItemDrop>());

    private static Beehive Hive(Host host) => host.Spawn("Beehive", new Vector3(3f, 0f, 0f)).GetComponent<Beehive>();

    /// <summary>A hive filled to its four honey at the game's own rate.</summary>
    private static Beehive FullHive(Host host)
    {
        Beehive hive = Hive(host);
        Host.Run(2);
        // 5000 s jumped plus 10 s run passes four of the game's 1200 s intervals.
        Jump(5000f);
        Assert.Equal(4, hive.GetHoneyLevel());
        return hive;
    }

    /// <summary>Moves world time ahead, then runs past the hive's next update.</summary>
    private static void Jump(float seconds)
    {
        ZNet.instance.m_netTime += seconds;
        Host.Run(10f);
    }

    /// <summary>
    /// Sums stack sizes across every drop in the scene, so a stack of several counts in full.
    /// </summary>
    private static int Count(string item) => Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
        .Where(drop => Utils.GetPrefabName(drop.gameObject) == item).Sum(drop => drop.m_itemData.m_stack);

    /// <summary>Husbandry experience gathered towards the player's next level.</summary>
    private static float Experience(Host host) =>
        host.Player.GetSkills().m_skillData.GetValueOrDefault(ShepherdPlugin.Husbandry.Type)?.m_accumulator ?? 0f;
}
