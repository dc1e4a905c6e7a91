/*
 * Drives the Host harness through breeding scenarios: it spawns tame, fed boars or hens, changes
 * Shepherd settings, runs simulated time, and then reads pregnancy state, love points, prefab
 * counts and the ZDO keys a birth writes. Offer registers a second product that exposes a
 * capability, which lets tests stand in for cross-product hooks such as season facts, offspring
 * star leave, readiness and trait handling. The waits are set to land between breeding checks,
 * which the inline comments place at 10-second steps, so a test's Run length decides which check a
 * birth or love point lands on. Love points are read with m_pregnancyChance at 0, so every check
 * that is not blocked adds one point and 25 s yields 2.
 */
using System;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Shepherd.Tests.Runtime;

/// <summary>Issue 15: breeding pace, births, growth and herd limits on tame boars.</summary>
public class BreedingTests
{
    // ---- helpers ----

    /// <summary>Tame, fed boars (two unless told) a metre apart from x on; the first one's Procreation.</summary>
    private static Procreation Pair(Host host, float x, float duration = 10f, int motherLevel = 1, int sireLevel = 1,
        string prefab = "Boar", int count = 2)
    {
        // The first boar spawned becomes the mother and takes motherLevel; ??= keeps that first
        // one, so every later boar takes sireLevel.
        Procreation mother = null;
        for (int dx = 0; dx < count; dx++)
        {
            // Boars stand one metre apart from x, so with x = 2 the sire is at x = 3, which is the
            // position later tests use to find it.
            GameObject boar = host.Spawn(prefab, new Vector3(x + dx, 0f, 0f));
            boar.GetComponent<Tameable>().Tame();
            // Each boar is tamed and has its feeding timer reset, so hunger plays no part and only
            // the settings under test decide whether breeding goes ahead.
            boar.GetComponent<Tameable>().ResetFeedingTimer();
            boar.GetComponent<Character>().SetLevel(mother == null ? motherLevel : sireLevel);
            mother ??= boar.GetComponent<Procreation>();
        }
        // Only the mother's pregnancy duration is set; the other boars keep the prefab's value.
        mother.m_pregnancyDuration = duration;
        return mother;
    }

    /// <summary>
    /// A radius of 0 counts instances across the whole scene, so a young animal far from the keeper
    /// is still counted.
    /// </summary>
    private static int Count(Host host, string prefab) =>
        SpawnSystem.GetNrOfInstances(host.World.Scene.GetPrefab(prefab), Vector3.zero, 0f, false, false);

    /// <summary>
    /// Returns the first character with that prefab name, or null when none exists yet.
    /// </summary>
    private static Character Newborn(string prefab = "Boar_piggy") =>
        Character.GetAllCharacters().Find(c => Utils.GetPrefabName(c.gameObject) == prefab);

    /// <summary>Wildblood's traits as a stand-in provider: kept under "wb" on the creature; eggs hold "enc:" + traits,
    /// and old ECR egg text decodes to its mask.</summary>
    private static ProductRegistration Traits() => Offer("cyribex.creatures.traits",
        Tuple.Create<Func<object, string>, Func<string, string, int, float, int, string>, Action<object, string>,
            Func<string, string>, Func<string, string>>(
            target => target is Component c ? Zdo(c).GetString("wb", "") : "",
            (mother, sire, level, mutation, seed) => mother + "+" + sire + "@" + mutation,
            (target, traits) => Zdo((Component)target).Set("wb", traits),
            traits => "enc:" + traits,
            text => text.StartsWith("enc:") ? text.Substring(4) : text.Contains(',') ? "mask" + text.Split(',')[1] : text));

    private static ZDO Zdo(Component component) => component.GetComponent<ZNetView>().GetZDO();

    /// <summary>
    /// Love points are read straight from the parent's ZDO, where the game's procreation keeps
    /// them.
    /// </summary>
    private static int Love(Procreation parent) => parent.m_nview.GetZDO().GetInt(ZDOVars.s_lovePoints);

    // ---- pace ----

    [Fact]
    public void KeeperLevelShortensPregnancy()
    {
        // Keeper at 100 with Breeding Speed At 100 of 300 % gives a pace of 1 + 3 = 4, so the near
        // pair is due at 25 s and the far pair at 300 m is not sped up.
        using var host = new Host();
        host.Husbandry(100);
        host.Setting<float>("6 - Breeding", "Breeding Speed At 100").Value = 300f;
        // Twins are turned off so the near pair yields exactly one piggy.
        host.Setting<float>("6 - Breeding", "Twins At 100").Value = 0f;
        Procreation near = Pair(host, 2f, 100f), far = Pair(host, 300f, 100f);
        near.MakePregnant();
        far.MakePregnant();
        Host.Run(35f);
        // Four times the pace: 25 s instead of 100 s, beside the keeper only.
        Assert.False(near.IsPregnant(), host.Log);
        Assert.True(far.IsPregnant());
        Assert.Equal(1, Count(host, "Boar_piggy"));
        // The faster pace leaves m_pregnancyDuration untouched, so the prefab value is never
        // rewritten.
        Assert.Equal(100f, near.m_pregnancyDuration);
    }

    [Fact]
    public void ContentAnimalBreedsFaster()
    {
        using var host = new Host();
        // A 100 % content bonus doubles the pace of a petted animal, so its 30 s pregnancy ends by
        // 25 s while the plain pair still needs 30 s.
        host.Setting<float>("6 - Breeding", "Content Breeding Bonus").Value = 100f;
        host.Setting<float>("6 - Breeding", "Twins At 100").Value = 0f;
        Procreation petted = Pair(host, 2f, 30f), plain = Pair(host, -3f, 30f);
        FrameLoop.Step();
        // Interacting with a tame as the player pets it, which is what makes it content.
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
        // The provider gets its own product id, built from the capability id, so several Offer
        // calls in one test do not clash; the test disposes the registration it returns.
        ProductRegistration other = ZalraRia.Cyribex.Crucible.Plugin.Services.Register(new ProductMetadata(
            "test.provider." + id, "Provider", new Version(1, 0), new Version(1, 0), new Version(1, 0),
            MultiplayerPolicy.HostRuntimeRequired, "Test"));
        other.AddCapability(id, new Version(1, 0), provider);
        return other;
    }

    /// <summary>
    /// Rows: winter with rate 0 and seasonal breeding on blocks both love points; the same facts
    /// with the switch off give 2; season 7 cannot be read, so the game's pace stays and 2 points
    /// come.
    /// </summary>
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
        // A pregnancy chance of 0 lets each check add a love point without ever skipping one.
        parent.m_pregnancyChance = 0f;
        Host.Run(25f);
        // Winter's rate zero blocks every love point; off, or an unreadable season, keeps the game's pace.
        Assert.Equal(love, Love(parent));
        // The host publishes a readable season for its clients.
        Assert.Equal(facts.Contains("season=3"), host.Setting<string>("Seasons", "Effective Facts").Value.EndsWith(facts));
    }

    [Fact]
    public void AClientReadsTheSeasonTheHostPublished()
    {
        // Switching the harness to client mode makes Shepherd read the season from the synced
        // setting instead of working it out itself; finally puts server mode back for later tests.
        ZNet.m_isServer = false;
        try
        {
            using var host = new Host();
            host.Setting<bool>("6 - Breeding", "Seasonal Breeding").Value = true;
            // Jotunn hands the host's published facts to the client, then raises its sync event.
            SessionSnapshot session = ZalraRia.Cyribex.Crucible.Plugin.Session;
            // The facts are wrapped with this session's world and session ids, in the form the
            // host publishes.
            host.Setting<string>("Seasons", "Effective Facts").Value = ZalraRia.Shepherd.Breeding.SeasonBreeding.Wrap(
                session.WorldId, session.SessionId, "effects=1;season=3;day=2;length=10;breed=0");
            var synced = new Jotunn.Utils.ConfigurationSynchronizationEventArgs();
            synced.UpdatedPluginGUIDs.Add(ZalraRia.Shepherd.Runtime.Plugin.Guid);
            // Raising the sync event for Shepherd's GUID is what makes the client read the setting
            // just written.
            Jotunn.Managers.SynchronizationManager.RaiseConfigurationSynchronized(synced);
            Procreation parent = Pair(host, 2f);
            parent.m_pregnancyChance = 0f;
            Host.Run(25f);
            // No love points means the client applied the winter rate of zero it received.
            Assert.Equal(0, Love(parent));
        }
        finally
        {
            ZNet.m_isServer = true;
        }
    }

    // ---- birth ----

    [Theory]
    [InlineData("ParentMean", 0f, 0f, true, 3)]
    [InlineData("ParentMean", 0f, 0f, false, 2)]
    [InlineData("ParentMean", 0f, 0f, false, 3, 3)]
    [InlineData("Vanilla", 100f, 0f, true, 3)]
    [InlineData("Vanilla", 0f, 100f, true, 3)]
    public void OffspringLevelFollowsStarInheritance(string mode, float birthStar, float keeper, bool allow, int level, int floor = 0)
    {
        // Parents are level 2 and 3. ParentMean with leave gives 3; without leave the mother's 2
        // stays unless the floor of 3 raises it; under Vanilla, a 100 % birth star or a keeper at
        // 100 with Better Offspring At 100 set to 100 adds one star to reach 3.
        using var host = new Host();
        host.Husbandry(keeper);
        host.Setting<ZalraRia.Shepherd.Breeding.InheritanceMode>("6 - Breeding", "Star Inheritance").Value =
            Enum.Parse<ZalraRia.Shepherd.Breeding.InheritanceMode>(mode);
        host.Setting<float>("6 - Breeding", "Birth Star Chance").Value = birthStar;
        host.Setting<float>("6 - Breeding", "Better Offspring At 100").Value = 100f;
        using ProductRegistration wildblood = Offer<Func<bool>>("cyribex.wildblood.offspring_stars", () => allow);
        Procreation mother = Pair(host, 2f, 10f, 2, 3);
        // The minimum offspring level is only raised in the third row; the default of 0 leaves the
        // level as computed.
        mother.m_minOffspringLevel = floor;
        mother.MakePregnant();
        Host.Run(25f);
        // Parents 2 and 3: their mean, or the mother's 2 plus a birth or husbandry star; without Wildblood's leave the
        // mother's, raised to the creature's minimum offspring level.
        Assert.Equal(level, Newborn().GetLevel());
        Assert.Contains("birth: Boar level " + level, host.Log);
    }

    [Fact]
    public void BirthWaitsUntilWildbloodIsReady()
    {
        using var host = new Host();
        // The provider reads the captured ready flag on every call, so setting it to true later
        // lets the held birth go ahead on the next check.
        bool ready = false;
        using ProductRegistration wildblood = Offer<Func<bool>>("cyribex.wildblood.breeding_ready", () => ready);
        Procreation mother = Pair(host, 2f);
        mother.MakePregnant();
        // The 10 s pregnancy is long due by 25 s, but the birth waits for as long as readiness
        // reports false.
        Host.Run(25f);
        Assert.True(mother.IsPregnant());
        Assert.Null(Newborn());
        ready = true;
        Host.Run(10f);
        Assert.NotNull(Newborn());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void NewbornRecordsItsLineage(bool record)
    {
        using var host = new Host();
        host.Setting<bool>("6 - Breeding", "Record Lineage").Value = record;
        Procreation mother = Pair(host, 2f);
        mother.MakePregnant();
        Host.Run(25f);
        // The lineage keys are written on the newborn's ZDO, and the instance id on the mother's
        // own ZDO.
        ZDO born = Zdo(Newborn()), dam = Zdo(mother);
        if (!record)
        {
            Assert.Equal("", born.GetString("shepherd.mother", ""));
            return;
        }
        // The default "x" on the sire side differs from the newborn's default "", so a missing key
        // on either side fails the check instead of matching empty to empty.
        Assert.NotEqual("", dam.GetString("shepherd.instance", ""));
        Assert.Equal(dam.GetString("shepherd.instance", ""), born.GetString("shepherd.mother", ""));
        Character sire = Character.GetAllCharacters().Find(c => c.transform.position.x == 3f);
        Assert.Equal(Zdo(sire).GetString("shepherd.instance", "x"), born.GetString("shepherd.sire", ""));
        // The parents carry no generation, so the first newborn is generation 1; the birth day
        // comes from EnvMan, and the breeder is the host player's name.
        Assert.Equal(1, born.GetInt("shepherd.gen", 0));
        Assert.Equal(EnvMan.instance.GetDay(), born.GetInt("shepherd.born", -1));
        Assert.Equal("Host", born.GetString("shepherd.breeder", ""));
        Assert.Equal("Boar", born.GetString("shepherd.mother_name", ""));
    }

    [Fact]
    public void TwinFollowsAfterTwinDelay()
    {
        using var host = new Host();
        host.Husbandry(100);
        // Twins At 100 of 100 % with the keeper at 100 makes a twin certain, arriving 15 s after
        // the first birth.
        host.Setting<float>("6 - Breeding", "Twins At 100").Value = 100f;
        host.Setting<float>("6 - Breeding", "Twin Delay").Value = 15f;
        Procreation mother = Pair(host, 2f, 40f);
        mother.MakePregnant();
        // Paced to 26.7 s: the first birth at the 30 s check, the twin 15 s later, at the 50 s check.
        Host.Run(42f);
        Assert.Equal(1, Count(host, "Boar_piggy"));
        Assert.True(mother.IsPregnant());
        Host.Run(13f);
        Assert.Equal(2, Count(host, "Boar_piggy"));
        Assert.False(mother.IsPregnant());
        // The twin is marked on its own ZDO; Growup picks out the young animals from the adult
        // boars.
        Assert.Contains(Character.GetAllCharacters(), c => c.GetComponent<Growup>() != null && Zdo(c).GetBool("shepherd.is_twin"));
    }

    [Fact]
    public void NewbornGetsTraitsFromProvider()
    {
        using var host = new Host();
        // The provider's blend joins mother, "+", sire, "@" and the mutation chance, so mother A,
        // sire B and 40 % give "A+B@40".
        host.Setting<float>("6 - Breeding", "Mutation Chance").Value = 40f;
        using ProductRegistration wildblood = Traits();
        Procreation mother = Pair(host, 2f);
        Zdo(mother).Set("wb", "A");
        Zdo(Character.GetAllCharacters().Find(c => c.transform.position.x == 3f)).Set("wb", "B");
        mother.MakePregnant();
        Host.Run(25f);
        Assert.Equal("A+B@40", Zdo(Newborn()).GetString("shepherd.traits", ""));
        // The traits are stored under Shepherd's key and are also handed back through the
        // provider's apply function, which writes them to "wb".
        Assert.Equal("A+B@40", Zdo(Newborn()).GetString("wb", ""));
    }

    [Fact]
    public void EggCarriesLineageToHatchling()
    {
        using var host = new Host();
        using ProductRegistration wildblood = Traits();
        Procreation hen = Pair(host, 2f, 10f, 1, 1, "Hen");
        // Only the hen is given traits; the rooster's "wb" is empty, which leaves nothing after
        // the "+" in the encoded egg text.
        Zdo(hen).Set("wb", "A");
        hen.MakePregnant();
        Host.Run(25f);
        ItemDrop egg = UnityEngine.Object.FindObjectsByType<EggGrow>(FindObjectsSortMode.None)[0].GetComponent<ItemDrop>();
        // The egg's custom data ends with the provider's "enc:" encoding of the blended traits,
        // with 100 as the mutation argument.
        Assert.EndsWith(";enc:A+@100", egg.m_itemData.m_customData["shepherd.egg"]);
        Assert.Null(Newborn("Chick"));
        // After 70 s more the egg has hatched, and the chick takes over the hen's instance id,
        // generation 1, and the traits decoded from the "enc:" text.
        Host.Run(70f);
        ZDO chick = Zdo(Newborn("Chick"));
        Assert.Equal(Zdo(hen).GetString("shepherd.instance", "x"), chick.GetString("shepherd.mother", ""));
        Assert.Equal(1, chick.GetInt("shepherd.gen", 0));
        Assert.Equal("A+@100", chick.GetString("shepherd.traits", ""));
    }

    [Fact]
    public void OldEcrEggImportedOnceOnHatching()
    {
        using var host = new Host();
        using ProductRegistration wildblood = Traits();
        ItemDrop egg = host.Spawn("ChickenEgg", new Vector3(2f, 0f, 0f)).GetComponent<ItemDrop>();
        // An "ecr_egg" entry holds comma-separated text; the provider's decoder turns "1,5,2" into
        // "mask" plus the second field, which is "mask5".
        egg.m_itemData.m_customData["ecr_egg"] = "1,5,2";
        egg.Save();
        Host.Run(6f);
        // The import marker is written on the first check, so the old entry is imported only once,
        // before hatching.
        Assert.Equal("1", egg.m_itemData.m_customData["shepherd.imported.ecr_egg"]);
        Host.Run(70f);
        Assert.Equal("mask5", Zdo(Newborn("Chick")).GetString("shepherd.traits", ""));
    }

    // ---- growth ----

    [Theory]
    [InlineData("Boar_piggy", "Boar")]
    [InlineData("ChickenEgg", "Chick")]
    public void KeeperLevelSpeedsGrowth(string young, string grown)
    {
        using var host = new Host();
        host.Husbandry(100);
        // Growth Speed At 100 of 300 % with the keeper at 100 quarters a 60 s growth to 15 s
        // beside the keeper; Run(27) also covers an egg, whose clock only starts at its first
        // check.
        host.Setting<float>("6 - Breeding", "Growth Speed At 100").Value = 300f;
        foreach (float x in new[] { 2f, 300f })
            host.Spawn(young, new Vector3(x, 0f, 0f)).GetComponent<Tameable>()?.Tame();
        // 60 s at four times the pace, beside the keeper only (an egg's clock starts at its first check).
        Host.Run(27f);
        Assert.Equal(1, Count(host, young));
        // The grown animal is the one at x = 2, which shows the young at 300 m is still growing.
        Assert.Equal(2f, Character.GetAllCharacters().Find(c => Utils.GetPrefabName(c.gameObject) == grown).transform.position.x);
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 1)]
    public void InstantGrowthCheat(bool cheats, int left)
    {
        using var host = new Host();
        // Instant Growth only takes effect when the world allows cheats; otherwise the piggy is
        // still there after 6 s.
        CyribexMischief.WorldAllowsCheats = cheats;
        host.Setting<bool>("12 - Cheats", "Instant Growth").Value = true;
        host.Spawn("Boar_piggy", new Vector3(2f, 0f, 0f)).GetComponent<Tameable>().Tame();
        Host.Run(6f);
        Assert.Equal(left, Count(host, "Boar_piggy"));
    }

    // ---- herd limits ----

    [Theory]
    [InlineData(0f, false, 0)]
    [InlineData(100f, false, 2)]
    [InlineData(0f, true, 2)]
    public void CrowdedHerdStopsBreeding(float keeper, bool unlimited, int love)
    {
        using var host = new Host();
        host.Husbandry(keeper);
        // Cheats are allowed in every row, so Unlimited Herd alone decides whether the cheat
        // applies.
        CyribexMischief.WorldAllowsCheats = true;
        host.Setting<bool>("12 - Cheats", "Unlimited Herd").Value = unlimited;
        Procreation parent = Pair(host, 2f, count: 5);
        parent.m_pregnancyChance = 0f;
        Host.Run(25f);
        // Five boars over the game's limit of four: room only from the keeper's Herd Size (4 at 100) or the cheat.
        Assert.Equal(love, Love(parent));
    }

    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public void StrictHerdLimitDelaysDueBirth(bool strict, bool waits)
    {
        using var host = new Host();
        host.Setting<bool>("7 - Herd", "Strict Herd Limit").Value = strict;
        // With Herd Size At 100 at 0, the keeper gives no extra room, so five boars stay over the
        // limit of four.
        host.Setting<float>("7 - Herd", "Herd Size At 100").Value = 0f;
        host.Setting<float>("6 - Breeding", "Twins At 100").Value = 0f;
        Procreation mother = Pair(host, 2f, count: 5);
        host.Husbandry(50);
        mother.MakePregnant();
        // Paced to 8 s, the birth is due at the 10 s check while five boars crowd a limit of four.
        Host.Run(25f);
        // Strict mode holds a due birth while the herd is crowded; without it the birth goes ahead
        // and one piggy appears.
        Assert.Equal(waits, mother.IsPregnant());
        Assert.Equal(waits ? 0 : 1, Count(host, "Boar_piggy"));
    }

    /// <summary>A pen registered through Shepherd's pens capability, as a ship or pen add-on does; x from -5 to 5.</summary>
    private static GameObject Pen(int capacity, float speed = 0f)
    {
        // The pen is a ship object, so its Rigidbody velocity is what the moving-ship rule reads.
        var ship = new GameObject("Karve");
        ship.AddComponent<Rigidbody>().linearVelocity = new Vector3(speed, 0f, 0f);
        ship.AddComponent<Ship>();
        ZNetView view = ship.AddComponent<ZNetView>();
        // The pens capability gives a register function (view, bounds, capacity) and a lookup by
        // position.
        Assert.True(ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve("cyribex.livestock.pens", new Version(1, 0),
            out Tuple<Func<ZNetView, Bounds, int, IDisposable>, Func<Vector3, Tuple<ZNetView, int, bool>>> pens));
        // Bounds of 10 by 4 by 10 centred at the origin cover x from -5 to 5.
        pens.Item1(view, new Bounds(Vector3.zero, new Vector3(10f, 4f, 10f)), capacity);
        return ship;
    }

    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 0)]
    public void PenModeCountsThePenAgainstItsCapacity(bool penMode, int love)
    {
        using var host = new Host();
        host.Setting<bool>("7 - Herd", "Pen Mode").Value = penMode;
        Pen(5);
        // Four boars in the pen (capacity 5), two more just outside it but in the game's 10 m range.
        Procreation parent = Pair(host, 1.5f, count: 6);
        parent.m_pregnancyChance = 0f;
        Host.Run(25f);
        Assert.Equal(love, Love(parent));
    }

    [Theory]
    [InlineData(3f, true, 0)]
    [InlineData(0f, true, 2)]
    [InlineData(3f, false, 2)]
    public void MovingShipPausesBreeding(float speed, bool pause, int love)
    {
        using var host = new Host();
        host.Setting<bool>("7 - Herd", "Pause Breeding On Moving Ships").Value = pause;
        // The pen has capacity 0 in every row; only the ship's speed and the pause switch decide
        // whether love points build up.
        Pen(0, speed);
        Procreation parent = Pair(host, 1f);
        parent.m_pregnancyChance = 0f;
        Host.Run(25f);
        Assert.Equal(love, Love(parent));
    }

    [Fact]
    public void BreedingCapabilityReportsActivity()
    {
        using var host = new Host();
        Assert.True(ZalraRia.Cyribex.Crucible.Plugin.Services.Capabilities.TryResolve("cyribex.husbandry.breeding",
            new Version(1, 0), out Func<bool> active));
        // The resolved function reads Breeding Enabled on each call, so turning it off afterwards
        // changes the answer.
        Assert.True(active());
        host.Setting<bool>("1 - General", "Breeding Enabled").Value = false;
        Assert.False(active());
    }
}
