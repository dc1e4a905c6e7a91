/*
 * Tests the husbandry taming features in a hosted world. Each test builds a Host, sets a husbandry
 * level or a config entry, and spawns a boar. It then advances world time with Host.Run and checks
 * the remaining taming time, hunger, hostility toward the player or tamed state. The Feed helper
 * lets the boar's own AI eat a nearby raspberry, so taming has begun before any check. The cheat
 * tests set the static CyribexMischief.WorldAllowsCheats before turning the cheat setting on.
 */
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Shepherd.Tests.Runtime;

/// <summary>Issue #7: taming speed and levels, fed longer, calm, and the instant-tame and no-hunger cheats.</summary>
public class TamingTests
{
    // A wild boar with a raspberry beside it; the game's AI finds and eats it on its first food search (10 s).
    private static Tameable Feed(Host host, Vector3 at)
    {
        Tameable boar = host.Spawn("Boar", at).GetComponent<Tameable>();
        host.Spawn("Raspberry", at + Vector3.right);
        // Eleven seconds covers the first 10 s food search with a second to spare, so the meal
        // lands at about the 10 s mark.
        Host.Run(11f);
        return boar;
    }

    [Fact]
    public void KeeperSpeedsTaming()
    {
        using var host = new Host();
        host.Husbandry(100f);
        Tameable boar = Feed(host, new Vector3(3f, 0f, 0f));
        Host.Run(9f);
        // Three 3 s steps since the meal, each doubled by "Taming Speed At 100" (100 %) at level 100.
        Assert.Equal(1800f - 3 * 3f * 2f, boar.GetRemainingTime());
        // Besides the timing, the host log must hold no error entry from the running patches.
        Assert.DoesNotContain("[Error", host.Log);
    }

    [Theory]
    [InlineData("Boar:10", 1800f)]
    [InlineData("Boar:ten", 1800f - 3 * 3f * 1.05f)]
    public void TamingLevelsHoldBackAKeeperBelowThem(string levels, float left)
    {
        using var host = new Host();
        // With "Boar:10" a level 5 keeper is below the boar's level, so the time stays at 1800.
        // With "Boar:ten" the expected 1800 − 3·3·1.05 = 1790.55 is the plain level 5 gain, so an
        // entry whose level is not a number holds nothing back.
        host.Setting<string>("5 - Taming", "Taming Levels").Value = levels;
        host.Husbandry(5f);
        Tameable boar = Feed(host, new Vector3(3f, 0f, 0f));
        Host.Run(9f);
        // Compared to three decimals because the 1.05 factor makes the float inexact.
        Assert.Equal(left, boar.GetRemainingTime(), 3);
    }

    [Theory]
    [InlineData(3f, true)]
    [InlineData(40f, false)]
    public void KeeperNearbyKeepsAMealLonger(float distance, bool fed)
    {
        using var host = new Host();
        host.Husbandry(100f);
        Tameable boar = Feed(host, new Vector3(distance, 0f, 0f));
        // The game keeps a boar fed 30 s; "Fed Duration At 100" (50 %) adds 15 s for a keeper within Keeper Range (30 m).
        Host.Run(40f);
        // About 41 s have passed since the meal. At 3 m the keeper is in range and the 45 s meal
        // still holds; at 40 m the game's 30 s has run out.
        Assert.Equal(fed, !boar.IsHungry());
    }

    [Fact]
    public void CalmUntilProvoked()
    {
        using var host = new Host();
        host.Husbandry(50f);
        Tameable boar = Feed(host, new Vector3(3f, 0f, 0f));
        Host.Run(3f);
        Character creature = boar.GetComponent<Character>();
        // At level 50 a boar whose taming has started is no enemy of the player.
        Assert.False(BaseAI.IsEnemy(creature, host.Player));

        var hit = new HitData { m_damage = 1f };
        hit.SetAttacker(host.Player);
        // A hit with the player as attacker provokes it, so calm no longer applies.
        creature.Damage(hit);
        Assert.True(BaseAI.IsEnemy(creature, host.Player));

        // Moving net time 61 s past the hit lets the provocation wear off and calm return.
        host.World.Net.m_netTime += 61.0;
        Assert.False(BaseAI.IsEnemy(creature, host.Player));
    }

    [Theory]
    [InlineData(49f, 50f, true)]
    [InlineData(100f, 50f, false)]
    public void CalmNeedsCalmLevelAndTamingStarted(float level, float calmLevel, bool started)
    {
        using var host = new Host();
        host.Setting<float>("5 - Taming", "Calm Level").Value = calmLevel;
        host.Husbandry(level);
        // Each case misses one condition: level 49 is fed but below the calm level of 50, and
        // level 100 is never fed, so taming has not started.
        Tameable boar = started ? Feed(host, new Vector3(3f, 0f, 0f)) : host.Spawn("Boar", new Vector3(3f, 0f, 0f)).GetComponent<Tameable>();
        Host.Run(3f);
        Assert.True(BaseAI.IsEnemy(boar.GetComponent<Character>(), host.Player));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void InstantTameOnlyWhereCheatsAllowed(bool allowed)
    {
        using var host = new Host();
        // The static flag is set before the cheat setting so the check sees this test's value.
        CyribexMischief.WorldAllowsCheats = allowed;
        host.Setting<bool>("12 - Cheats", "Instant Tame").Value = true;
        Tameable boar = Feed(host, new Vector3(3f, 0f, 0f));
        // The meal from Feed tames the boar outright only when the world allows cheats.
        Assert.Equal(allowed, boar.IsTamed());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void NoHungerOnlyWhereCheatsAllowed(bool allowed)
    {
        using var host = new Host();
        CyribexMischief.WorldAllowsCheats = allowed;
        host.Setting<bool>("12 - Cheats", "No Hunger").Value = true;
        Tameable boar = host.Spawn("Boar", new Vector3(3f, 0f, 0f)).GetComponent<Tameable>();
        // Tamed directly without a meal, so the boar would be hungry unless the cheat keeps it
        // fed.
        boar.GetComponent<Character>().SetTamed(true);
        Host.Run(1f);
        Assert.Equal(!allowed, boar.IsHungry());
    }
}
