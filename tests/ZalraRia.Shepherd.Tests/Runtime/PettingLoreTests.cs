/*
 * Exercises petting, contentment, hover lore and herd callouts for tamed boars against a simulated
 * game host. Each test builds a fresh Host through Start, which stops the player from earning
 * experience so the Husbandry level a test sets stays fixed. It then spawns a boar with Tame and
 * advances time with Host.Run. Behaviour is driven either through Interact or by invoking routed
 * RPC handlers directly with a chosen sender uid. Contentment is read back from the creature's ZDO
 * as a deadline in world milliseconds and compared against WorldMs, which is taken from the same
 * ZNet clock.
 */
using System;
using UnityEngine;
using Xunit;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

namespace ZalraRia.Shepherd.Tests.Runtime;

/// <summary>Issue 8: petting and contentment, lore on hover, herd callouts.</summary>
public class PettingLoreTests
{
    /// <summary>A host whose player earns no experience, so the levels set stay as they are.</summary>
    private static Host Start()
    {
        var host = new Host();
        // A multiplier of 0 scales every experience award to nothing, so the level each test sets
        // with Husbandry is the level the code under test sees for the whole test.
        host.Setting<float>("10 - Experience", "Experience Multiplier").Value = 0f;
        return host;
    }

    private static Tameable Tame(Host host, Vector3 at)
    {
        Tameable tame = host.Spawn("Boar", at).GetComponent<Tameable>();
        // A spawned boar is wild; marking its Character tamed makes it eligible for petting,
        // breeding and the tamed-only lore lines without running the taming timer.
        tame.GetComponent<Character>().SetTamed(true);
        return tame;
    }

    /// <summary>
    /// Reads 0 when the key was never written, which the refusal tests take to mean the boar was
    /// never made content.
    /// </summary>
    private static long ContentUntil(Component creature) =>
        creature.GetComponent<ZNetView>().GetZDO().GetLong("shepherd.content_until");

    /// <summary>
    /// Converts the network clock's DateTime ticks to whole milliseconds, the unit the content
    /// deadline is stored in; ten minutes is 600 000 ms.
    /// </summary>
    private static long WorldMs => ZNet.instance.GetTime().Ticks / TimeSpan.TicksPerMillisecond;

    // ---- petting --------------------------------------------------------

    [Fact]
    public void PettingMakesTheTameContentAndShowsInItsLore()
    {
        using var host = Start();
        host.Husbandry(10f);
        Tameable tame = Tame(host, new Vector3(2f, 0f, 0f));
        // One simulated second lets the spawned objects finish starting before the test interacts
        // with them.
        Host.Run(1f);

        Assert.True(tame.Interact(host.Player, false, false));

        // The deadline is now plus ten minutes (600 000 ms), matching the "10m left" lore line;
        // the 100 ms tolerance absorbs the clock being read after Interact returned.
        Assert.Equal(WorldMs + 600_000L, ContentUntil(tame), 100L);
        Assert.Contains("\nContent: 10m left", tame.GetHoverText());
    }

    [Fact]
    public void PettingOutOfReachIsRefused()
    {
        using var host = Start();
        // Reach is 5 m plus the boar's radius of 0.5 m.
        Tameable tame = Tame(host, new Vector3(5.6f, 0f, 0f));
        Host.Run(1f);

        // Interact still reports the input as handled when the pet is refused, so the refusal
        // shows only in the deadline staying at 0.
        Assert.True(tame.Interact(host.Player, false, false));

        Assert.Equal(0L, ContentUntil(tame));
    }

    [Fact]
    public void APetFromAPeerThatOwnsNoPlayerIsRefused()
    {
        using var host = Start();
        Tameable tame = Tame(host, new Vector3(2f, 0f, 0f));
        Host.Run(1f);
        // The pet RPC as it arrives from another peer (uid 7), which owns no player here.
        RoutedMethodBase pet = tame.m_nview.m_functions[Keys.RpcPet.GetStableHashCode()];

        pet.Invoke(7L, new object[0]);
        Assert.Equal(0L, ContentUntil(tame));
        // The local peer's own uid owns the host player standing 2 m away, so the same call is
        // accepted and writes a deadline.
        pet.Invoke(ZNet.GetUID(), new object[0]);
        Assert.NotEqual(0L, ContentUntil(tame));
    }

    [Fact]
    public void ContentDurationZeroTurnsContentmentOff()
    {
        using var host = Start();
        // A duration of 0 switches contentment off entirely; no deadline is written at all, not
        // even one equal to now.
        host.Setting<float>("6 - Breeding", "Content Duration").Value = 0f;
        Tameable tame = Tame(host, new Vector3(2f, 0f, 0f));
        Host.Run(1f);

        tame.Interact(host.Player, false, false);

        Assert.Equal(0L, ContentUntil(tame));
    }

    [Fact]
    public void AContentMotherIsDueSooner()
    {
        using var host = Start();
        Procreation content = Tame(host, new Vector3(2f, 0f, 0f)).GetComponent<Procreation>();
        Procreation plain = Tame(host, new Vector3(-2f, 0f, 0f)).GetComponent<Procreation>();
        Host.Run(1f);
        content.GetComponent<Tameable>().Interact(host.Player, false, false);
        // Ten seconds of pregnancy at keeper level 0; Content Breeding Bonus 25% makes it 8.
        long nineSecondsAgo = ZNet.instance.GetTime().Ticks - 9 * TimeSpan.TicksPerSecond;
        // Both mothers are backdated by the same nine seconds. The content mother's 8 s term has
        // passed, so she gives birth and her births counter reaches 1. The plain mother's 10 s
        // term has not, so she stays pregnant.
        foreach (Procreation mother in new[] { content, plain })
        {
            // s_pregnant holds the tick at which pregnancy began, so writing a past tick is how
            // elapsed pregnancy time is faked.
            mother.m_nview.GetZDO().Set(ZDOVars.s_pregnant, nineSecondsAgo);
            mother.Procreate();
        }

        Assert.Equal(1, content.m_nview.GetZDO().GetInt("shepherd.births"));
        Assert.True(plain.IsPregnant());
    }

    // ---- lore -----------------------------------------------------------

    [Fact]
    public void LoreShowsEveryLineInFullAndTheFirstInCompact()
    {
        using var host = Start();
        host.Husbandry(10f);
        Tameable tame = Tame(host, new Vector3(2f, 0f, 0f));
        Host.Run(1f);
        // Feeding a raspberry starts the Fed timer, petting starts the content timer and
        // MakePregnant starts a pregnancy, so each state gets its own lore line.
        tame.OnConsumedItem(host.Spawn("Raspberry", tame.transform.position).GetComponent<ItemDrop>());
        tame.Interact(host.Player, false, false);
        tame.GetComponent<Procreation>().MakePregnant();

        // Fed 30 s, plus the Fed Duration share at level 10; a 10 s pregnancy paced by level and content.
        string lore = tame.GetHoverText();
        Assert.Contains("[Alt E] Rename\nFed: 32s left\nContent: 10m left\nPregnant: due in 8s\n<color", lore);
        Assert.EndsWith("</color>\nGeneration 0", lore);

        // Compact detail keeps only the first state line; after the extra simulated second the Fed
        // countdown reads 31s.
        host.Setting<LoreDetail>("4 - Husbandry", "Lore Detail").Value = LoreDetail.Compact;
        Host.Run(1f);
        Assert.EndsWith("[Alt E] Rename\nFed: 31s left", tame.GetHoverText());
    }

    [Fact]
    public void LoreShowsGrowingLineageAndHatching()
    {
        using var host = Start();
        host.Husbandry(10f);
        Procreation mother = Tame(host, new Vector3(2f, 0f, 0f)).GetComponent<Procreation>();
        // Builds an egg prefab at runtime: a ZNetView, an ItemDrop named Egg for the hover title,
        // and an EggGrow that grows into the piglet prefab. It is parented under the world's
        // prefab root.
        GameObject eggPrefab = new GameObject("BoarEgg");
        eggPrefab.transform.SetParent(host.World.Prefabs.transform, false);
        eggPrefab.AddComponent<ZNetView>();
        eggPrefab.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "Egg";
        eggPrefab.AddComponent<EggGrow>().m_grownPrefab = host.World.Scene.GetPrefab("Boar_piggy");
        ItemDrop egg = UnityEngine.Object.Instantiate(eggPrefab, new Vector3(0f, 0f, 2f), Quaternion.identity).GetComponent<ItemDrop>();
        Host.Run(1f);
        mother.m_nview.GetZDO().Set(ZDOVars.s_pregnant, 1L); // pregnant since long ago: due
        mother.Procreate();
        Host.Run(5f);

        // The piglet is matched by name prefix because Unity appends a suffix such as (Clone) to
        // instantiated objects.
        Tameable young = Array.Find(UnityEngine.Object.FindObjectsOfType<Tameable>(), t => t.name.StartsWith("Boar_piggy"));
        // Growing and hatching take 60 s, paced by Growth Speed At 100 at level 10.
        Assert.EndsWith("\nGrowing up: 53s left\nGeneration 1\nParents: Boar and unknown", young.GetHoverText());
        Assert.Equal("Egg\nHatching: 57s left", egg.GetHoverText());
    }

    [Fact]
    public void LoreShowsTamingProgressOrItsLevelGate()
    {
        using var host = Start();
        host.Husbandry(10f);
        Tameable wild = host.Spawn("Boar", new Vector3(2f, 0f, 0f)).GetComponent<Tameable>();
        Host.Run(1f);
        wild.OnConsumedItem(host.Spawn("Raspberry", wild.transform.position).GetComponent<ItemDrop>());
        // Overwrites the remaining taming time so the Taming line starts from a known value.
        wild.m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, 1200f);

        // 1200 s left at a Taming Speed share of 10% = 1091 s.
        Assert.EndsWith("\nTaming: 19m left\nFed: 32s left", wild.GetHoverText());
        // A boar entry of 50 puts taming above the player's level 10, so the progress line gives
        // way to the level gate message.
        host.Setting<string>("5 - Taming", "Taming Levels").Value = "Boar:50";
        Host.Run(1f);
        Assert.Contains("\nTaming needs Husbandry 50\n", wild.GetHoverText());
    }

    [Fact]
    public void LoreWaitsForTheAnimalLoreLevel()
    {
        using var host = Start();
        // At 9.9 the player is just below the lore threshold, so only the base hover text shows;
        // raising the level to 10 reveals the lore.
        host.Husbandry(9.9f);
        Tameable tame = Tame(host, new Vector3(2f, 0f, 0f));
        Host.Run(1f);
        tame.Interact(host.Player, false, false);

        Assert.EndsWith("[Alt E] Rename", tame.GetHoverText());
        host.Husbandry(10f);
        Assert.Contains("Content: 10m left", tame.GetHoverText());
        // A threshold of 101 is above the highest level set here (100), so the lore is hidden
        // again even at full skill.
        host.Setting<float>("4 - Husbandry", "Animal Lore Level").Value = 101f;
        host.Husbandry(100f);
        Assert.EndsWith("[Alt E] Rename", tame.GetHoverText());
    }

    // ---- callouts -------------------------------------------------------

    private static DamageText Screen()
    {
        // A camera and a DamageText are needed so callout texts shown in the world are recorded in
        // m_worldTexts for the assertions.
        new GameObject("Main Camera").AddComponent<Camera>();
        return new GameObject("_DamageText").AddComponent<DamageText>();
    }

    [Fact]
    public void TwinsShowTheirCalloutToThePlayerNearby()
    {
        using var host = Start();
        DamageText screen = Screen();
        // A twins setting of 100 at skill 100 makes the single Procreate call produce twins, which
        // raises the twins callout.
        host.Setting<float>("6 - Breeding", "Twins At 100").Value = 100f;
        host.Husbandry(100f);
        Procreation mother = Tame(host, new Vector3(2f, 0f, 0f)).GetComponent<Procreation>();
        Host.Run(1f);
        mother.m_nview.GetZDO().Set(ZDOVars.s_pregnant, 1L);

        mother.Procreate();

        Assert.Equal(new[] { "Twins are born!" }, screen.m_worldTexts);
    }

    [Fact]
    public void CalloutsShowOnlyWhenOnFromTheOwnerOfAKnownKindInRange()
    {
        using var host = Start();
        DamageText screen = Screen();
        Tameable tame = Tame(host, new Vector3(2f, 0f, 0f));
        Host.Run(1f);
        // The callout handler is fetched from the view's function table by its hashed RPC name, so
        // it can be called with any sender uid and kind code.
        RoutedMethodBase callout = tame.m_nview.m_functions[HerdCallout.RpcName.GetStableHashCode()];
        long owner = ZNet.GetUID();

        // All four of the calls that follow are dropped. Kind 3 is not shown, uid 7 is not the
        // owner, 45 m is out of range, and the last call comes with callouts switched off.
        callout.Invoke(owner, new object[] { 3 });
        callout.Invoke(7L, new object[] { 1 });
        tame.transform.position = new Vector3(45f, 0f, 0f);
        callout.Invoke(owner, new object[] { 1 });
        tame.transform.position = new Vector3(2f, 0f, 0f);
        host.Setting<bool>("4 - Husbandry", "Show Callouts").Value = false;
        callout.Invoke(owner, new object[] { 1 });
        Assert.Empty(screen.m_worldTexts);

        host.Setting<bool>("4 - Husbandry", "Show Callouts").Value = true;
        callout.Invoke(owner, new object[] { 1 });
        // Only once callouts are back on does the owner's kind 1 call appear, with the strong-one
        // message.
        Assert.Equal(new[] { "A strong one is born!" }, screen.m_worldTexts);
    }
}
