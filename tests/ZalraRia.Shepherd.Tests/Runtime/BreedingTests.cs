using System;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Shepherd.Tests.Runtime;

/// <summary>Issue 15: breeding pace, births, growth and herd limits on tame boars.</summary>
public class BreedingTests
{
    // ---- helpers ----

    /// <summary>Two tame, fed boars side by side at x; the first one's Procreation.</summary>
    private static Procreation Pair(Host host, float x, float duration = 10f)
    {
        Procreation mother = null;
        foreach (float dx in new[] { 0f, 1f })
        {
            GameObject boar = host.Spawn("Boar", new Vector3(x + dx, 0f, 0f));
            boar.GetComponent<Tameable>().Tame();
            boar.GetComponent<Tameable>().ResetFeedingTimer();
            mother ??= boar.GetComponent<Procreation>();
        }
        mother.m_pregnancyDuration = duration;
        return mother;
    }

    private static int Count(Host host, string prefab) =>
        SpawnSystem.GetNrOfInstances(host.World.Scene.GetPrefab(prefab), Vector3.zero, 0f, false, false);

    private static int Love(Procreation parent) => parent.m_nview.GetZDO().GetInt(ZDOVars.s_lovePoints);

    // ---- pace ----

    [Fact]
    public void KeeperLevelShortensPregnancy()
    {
        using var host = new Host();
        host.Husbandry(100);
        host.Setting<float>("6 - Breeding", "Breeding Speed At 100").Value = 300f;
        Procreation near = Pair(host, 2f, 100f), far = Pair(host, 300f, 100f);
        near.MakePregnant();
        far.MakePregnant();
        Host.Run(35f);
        // Four times the pace: 25 s instead of 100 s, beside the keeper only.
        Assert.False(near.IsPregnant(), host.Log);
        Assert.True(far.IsPregnant());
        Assert.Equal(1, Count(host, "Boar_piggy"));
        Assert.Equal(100f, near.m_pregnancyDuration);
    }

    [Fact]
    public void ContentAnimalBreedsFaster()
    {
        using var host = new Host();
        host.Setting<float>("6 - Breeding", "Content Breeding Bonus").Value = 100f;
        Procreation petted = Pair(host, 2f, 30f), plain = Pair(host, -3f, 30f);
        FrameLoop.Step();
        Assert.True(petted.GetComponent<Tameable>().Interact(host.Player, false, false));
        petted.MakePregnant();
        plain.MakePregnant();
        Host.Run(25f);
        Assert.False(petted.IsPregnant(), host.Log);
        Assert.True(plain.IsPregnant());
    }

    // ---- seasons ----

    /// <summary>Another product offering a capability, as Solstice or Wildblood would.</summary>
    private static ProductRegistration Offer<T>(string id, T provider)
    {
        ProductRegistration other = ZalraRia.Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(
            "test.provider." + id, "Provider", new Version(1, 0), new Version(1, 0), new Version(1, 0),
            MultiplayerPolicy.HostRuntimeRequired, "Test"));
        other.AddCapability(id, new Version(1, 0), provider);
        return other;
    }

    [Theory]
    [InlineData("effects=1;season=3;day=2;length=10;breed=0", true, 0)]
    [InlineData("effects=1;season=3;day=2;length=10;breed=0", false, 2)]
    [InlineData("effects=1;season=7;day=2;length=10;breed=0", true, 2)]
    public void SeasonRateZeroStartsNoPregnancy(string facts, bool seasonal, int love)
    {
        using var host = new Host();
        using ProductRegistration solstice = Offer<Func<string>>("cyribex.seasons.facts", () => facts);
        host.Setting<bool>("6 - Breeding", "Seasonal Breeding").Value = seasonal;
        Procreation parent = Pair(host, 2f);
        parent.m_pregnancyChance = 0f;
        Host.Run(25f);
        // Winter's rate zero blocks every love point; off, or an unreadable season, keeps the game's pace.
        Assert.Equal(love, Love(parent));
        // The host publishes a readable season for its clients.
        Assert.Equal(facts.Contains("season=3"), host.Setting<string>("Seasons", "Effective Facts").Value.EndsWith(facts));
    }
}
