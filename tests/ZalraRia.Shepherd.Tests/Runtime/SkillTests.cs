/*
 * Covers the Husbandry skill: its registration and icon in the Crucible skill registry, its
 * release when the plugin unloads, and how experience is earned. Experience comes from taming,
 * first sightings of a species, feeding, births, petting and credits routed from peers. Progress
 * is read from the player's skill data. Species already seen are kept in the player's custom data
 * as a comma-separated list.
 */
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using ShepherdPlugin = ZalraRia.Shepherd.Runtime.Plugin;

namespace ZalraRia.Shepherd.Tests.Runtime;

/// <summary>Issue 9: the Husbandry skill and how it is earned.</summary>
public class SkillTests
{
    private const string SpeciesSeen = "shepherd.species_seen";

    /// <summary>
    /// A new Skill reads level 0 and accumulator 0, so a player who has earned nothing reads as
    /// zero instead of failing the lookup.
    /// </summary>
    private static Skills.Skill Husbandry(Host host) =>
        host.Player.GetSkills().m_skillData.TryGetValue(ShepherdPlugin.Husbandry.Type, out Skills.Skill skill) ? skill : new Skills.Skill();

    private static Tameable Tame(Host host, Vector3 at)
    {
        Tameable tame = host.Spawn("Boar", at).GetComponent<Tameable>();
        tame.GetComponent<Character>().SetTamed(true);
        return tame;
    }

    // ---- the skill ------------------------------------------------------

    [Fact]
    public void HusbandryIsRegisteredWithItsIconAndReleasedAtShutdown()
    {
        using var host = new Host();
        CyribexSkill skill = ShepherdPlugin.Husbandry;
        Assert.Contains(skill, CyribexSkills.Registered);
        Assert.Equal("cyribex_husbandry", skill.Definition.Identity);
        Sprite icon = skill.Icon;
        Assert.Equal("shepherd_husbandry", icon.name);
        Assert.Equal(64, icon.texture.width);

        // Shepherd alone shuts down; Crucible stays.
        Chainloader.Unload(ShepherdPlugin.Guid);
        Assert.Null(ShepherdPlugin.Husbandry);
        Assert.DoesNotContain(skill, CyribexSkills.Registered);
        // Unity's overloaded == reports a destroyed object as null, so this shows the icon sprite
        // was destroyed at unload.
        Assert.True(icon == null);
    }

    [Fact]
    public void AHeadlessHusbandryHasNoIcon()
    {
        // IsHeadless is static, so the finally block resets it for other tests. In headless mode
        // the plugin still becomes Ready but makes no icon.
        CyribexHeadless.IsHeadless = true;
        try
        {
            using var host = new Host();
            Assert.True(ShepherdPlugin.Ready, host.Log);
            Assert.Null(ShepherdPlugin.Husbandry.Icon);
        }
        finally { CyribexHeadless.IsHeadless = false; }
    }

    // ---- earning it -----------------------------------------------------

    [Fact]
    public void TamingABoarNearThePlayerEarnsHusbandry()
    {
        using var host = new Host();
        Tameable boar = host.Spawn("Boar", new Vector3(3f, 0f, 0f)).GetComponent<Tameable>();
        // A short taming time and a long fed duration let the boar be tamed within the 45 s run by
        // eating the raspberry dropped a metre away.
        boar.m_tamingTime = 30f;
        boar.m_fedDuration = 600f;
        host.Spawn("Raspberry", new Vector3(4f, 0f, 0f));

        Host.Run(45f);

        Assert.True(boar.IsTamed());
        // 10 for taming it, 10 when tamed and 20 for a first Boar: level 10 needs 32.5 in all.
        Assert.InRange(Husbandry(host).m_level, 10f, 11f);
        Assert.Equal("Boar", host.Player.m_customData[SpeciesSeen]);
    }

    [Fact]
    public void ExperienceMultiplierZeroTurnsExperienceOff()
    {
        using var host = new Host();
        host.Setting<float>("10 - Experience", "Experience Multiplier").Value = 0f;
        Tame(host, new Vector3(3f, 0f, 0f));

        Host.Run(2f);

        Assert.Equal("Boar", host.Player.m_customData[SpeciesSeen]);
        Assert.Equal(0f, Husbandry(host).m_level);
        Assert.Equal(0f, Husbandry(host).m_accumulator);
    }

    [Fact]
    public void AFirstSpeciesCountsOnceAndItsLevelOpensTheLore()
    {
        using var host = new Host();
        host.Husbandry(9f);
        Tameable first = Tame(host, new Vector3(3f, 0f, 0f));
        Assert.DoesNotContain("Love:", first.GetHoverText());

        Host.Run(2f);
        // 20 experience from level 9: 5.5 + 6 + 6.5 to level 12, 2 left over.
        Assert.Equal(12f, Husbandry(host).m_level);
        Assert.Equal(2f, Husbandry(host).m_accumulator, 3);
        // Level 12 is past the lore threshold of 10, so the Love line now appears.
        Assert.Contains("\nLove: 0/4", first.GetHoverText());

        // A second boar is a species already seen, so no further bonus is paid and the accumulator
        // stays at 2.
        Tame(host, new Vector3(-3f, 0f, 0f));
        Host.Run(2f);
        Assert.Equal(2f, Husbandry(host).m_accumulator, 3);
    }

    [Fact]
    public void MealsAndBirthsEarnHusbandryWithinKeeperRangeOnly()
    {
        using var host = new Host();
        host.Husbandry(50f);
        // Twins are switched off and both kinds are pre-marked as seen, so only feeding and birth
        // awards reach the totals.
        host.Setting<float>("6 - Breeding", "Twins At 100").Value = 0f;
        host.Player.m_customData[SpeciesSeen] = "Boar,Boar_piggy";
        Tameable near = Tame(host, new Vector3(3f, 0f, 0f));
        // At 31 m this boar is outside keeper range; it still eats and gives birth but earns its
        // keeper nothing.
        Tameable far = Tame(host, new Vector3(31f, 0f, 0f));
        Host.Run(2f);

        foreach (Tameable boar in new[] { near, far })
        {
            boar.OnConsumedItem(host.Spawn("Raspberry", boar.transform.position).GetComponent<ItemDrop>());
            boar.m_nview.GetZDO().Set(ZDOVars.s_pregnant, 1L); // pregnant since long ago: due
            boar.GetComponent<Procreation>().Procreate();
        }
        Host.Run(2f);

        // Feeding 0.5 and a birth 3, for the near boar only.
        Assert.Equal(1, far.m_nview.GetZDO().GetInt("shepherd.births"));
        Assert.Equal(50f, Husbandry(host).m_level);
        Assert.Equal(3.5f, Husbandry(host).m_accumulator, 3);
    }

    [Fact]
    public void PettingCreditsItsOwnPetterOncePerContentRun()
    {
        using var host = new Host();
        host.Player.m_customData[SpeciesSeen] = "Boar";
        Tameable boar = Tame(host, new Vector3(2f, 0f, 0f));
        Player other = host.Spawn("Player", new Vector3(0f, 0f, 2f)).GetComponent<Player>();
        other.SetPlayerID(2002, "Guest");
        // Peer 2 owns the guest's ZDO, so a pet arriving from sender 2 is matched to the guest,
        // not the host player.
        other.m_nview.GetZDO().SetOwner(2L);
        Host.Run(1f);
        RoutedMethodBase pet = boar.m_nview.m_functions[Keys.RpcPet.GetStableHashCode()];

        // The guest's credit goes to the guest's own peer, not to this one.
        pet.Invoke(2L, new object[0]);
        Assert.Equal(0f, Husbandry(host).m_accumulator);
        // Clearing the guest's content run lets the host player's pet start a fresh one.
        boar.m_nview.GetZDO().Set("shepherd.content_until", 0L);

        Assert.True(boar.Interact(host.Player, false, false));
        Assert.Equal(0.5f, Husbandry(host).m_accumulator, 3);
        // Petting again while the boar is still content earns nothing, so credit is paid once per
        // content run.
        boar.Interact(host.Player, false, false);
        Assert.Equal(0.5f, Husbandry(host).m_accumulator, 3);
    }

    [Fact]
    public void ACreditFromAnotherPeerRaisesTheLocalPlayerForKnownKindsOnly()
    {
        using var host = new Host();
        host.Husbandry(50f);
        Host.Run(1f);

        // Before Boar has a Taming Levels entry, the credit is ignored.
        ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), HusbandryCredit.RpcName, 3, "Boar");
        Assert.Equal(0f, Husbandry(host).m_accumulator);
        // Honey: 0.5 times the tier of "Boar:50" (3).
        host.Setting<string>("5 - Taming", "Taming Levels").Value = "Boar:50";
        ZRoutedRpc.instance.InvokeRoutedRPC(ZNet.GetUID(), HusbandryCredit.RpcName, (int)HusbandryCredit.Kind.Honey, "Boar");
        Assert.Equal(1.5f, Husbandry(host).m_accumulator, 3);
    }
}
