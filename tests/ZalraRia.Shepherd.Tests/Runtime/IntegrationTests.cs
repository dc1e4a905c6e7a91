/*
 * Tests how Shepherd yields features to other installed mods and imports their settings. The first
 * namespace and the BepInPlugin classes supply plugin types with the GUIDs, config keys and rule
 * state that Shepherd looks for. Chainloader.Load and Unload add and remove these while the host
 * runs, and each test runs the host so the scan sees the change. The import tests write a foreign
 * config into host.ConfigPath to make a conversion offer, then check its preview report, Apply's
 * result, the backup file and the refusals. The last tests cover the published capabilities and a
 * piece's localized texts.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Breeding;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using ZalraRia.Shepherd.Runtime.Breeding;
using ZalraRia.Shepherd.Runtime.Feeding;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace EliteCreaturesReborn.Rules
{
    // The rule state Shepherd reads from the installed add-on by reflection.
    public static class RuleState { public static Rules Active { get; set; } }
    /// <summary>
    /// Breeding.Enabled starts true, and the test flips it to false to hand inheritance back.
    /// </summary>
    public class Rules { public BreedingRules Breeding = new BreedingRules(); }
    public class BreedingRules { public bool Enabled = true; }
}

namespace ZalraRia.Shepherd.Tests.Runtime
{
    /// <summary>
    /// This plugin has no config switch, so loading it always makes feeding step aside.
    /// </summary>
    [BepInPlugin("vapok.mods.AutoFeedRedux", "AutoFeedRedux", "1.0.0")]
    public class AutoFeedReduxAddOn : BaseUnityPlugin { }

    [BepInPlugin("com.GrindstoneSkills", "GrindstoneSkills", "1.0.0")]
    public class GrindstoneSkillsAddOn : BaseUnityPlugin
    {
        /// <summary>
        /// The switch is bound in Awake, and its default of true has the add-on claim both feeding
        /// and husbandry.
        /// </summary>
        private void Awake() => Config.Bind("23 - Husbandry", "Husbandry Enabled", true, "");
    }

    [BepInPlugin("gglasgow.elitecreaturesreborn", "Elite Creatures Reborn", "1.0.0")]
    public class EliteCreaturesAddOn : BaseUnityPlugin { }

    [BepInPlugin("milkyteam.openkeep", "OpenKeep", "1.0.0")]
    public class OpenKeepAddOn : BaseUnityPlugin
    {
        /// <summary>
        /// This switch decides whether the add-on claims containers.
        /// </summary>
        private void Awake() => Config.Bind("8. Homestead", "Pets Eat From Chests", true, "");
    }

    public class IntegrationTests
    {
        private static string[] Reports() =>
            CyribexStepAside.Reports.Select(r => r.Module + ":" + r.Source.Name).OrderBy(s => s, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Single throws unless exactly one registration has this id.
        /// </summary>
        private static ConversionRegistration Import(string id) => CyribexConversion.Registrations.Single(r => r.Id == id);

        private static string Write(Host host, string file, string text)
        {
            string path = Path.Combine(host.ConfigPath, file);
            File.WriteAllText(path, text);
            return path;
        }

        [Fact]
        public void InstalledAddOnsTakeFeedingAndHusbandryWithANoticeEachUntilGone()
        {
            using var host = new Host();
            Host.Run(1f);
            // Both native features run before any add-on is loaded.
            Assert.True(NativeFeeding.FeedingActive && NativeHusbandry.Active);
            Chainloader.Load(typeof(AutoFeedReduxAddOn));
            Chainloader.Load(typeof(GrindstoneSkillsAddOn));
            Host.Run(3f);
            // There is one report per module and source, so a single add-on can take two modules.
            Assert.Equal(new[] { "feeding:AutoFeedRedux", "feeding:GrindstoneSkills", "husbandry:GrindstoneSkills" }, Reports());
            string feeding = "Shepherd's feeding steps aside for another mod.", husbandry = "Shepherd's husbandry steps aside for another mod.";
            Assert.Equal(new[] { feeding, feeding, husbandry }, CyribexStepAside.Notices);
            // Each notice is also shown to the player, in the same order.
            Assert.Equal(CyribexStepAside.Notices, host.Player.m_messages);
            Assert.False(NativeFeeding.FeedingActive || NativeHusbandry.Active);

            // Unloading clears every report and brings both features back.
            Chainloader.Unload("vapok.mods.AutoFeedRedux");
            Chainloader.Unload("com.GrindstoneSkills");
            Host.Run(1f);
            Assert.Empty(CyribexStepAside.Reports);
            Assert.True(NativeFeeding.FeedingActive && NativeHusbandry.Active);
        }

        [Fact]
        public void AnAddOnWithItsSwitchOffLeavesItsFeature()
        {
            using var host = new Host();
            // The rule state is set before loading, so the add-on is seen with breeding enabled.
            EliteCreaturesReborn.Rules.RuleState.Active = new EliteCreaturesReborn.Rules.Rules();
            BaseUnityPlugin grindstone = Chainloader.Load(typeof(GrindstoneSkillsAddOn));
            BaseUnityPlugin keep = Chainloader.Load(typeof(OpenKeepAddOn));
            Chainloader.Load(typeof(EliteCreaturesAddOn));
            try
            {
                Host.Run(1f);
                Assert.Equal(new[] { "containers:OpenKeep", "feeding:GrindstoneSkills", "honey_production:OpenKeep",
                    "husbandry:GrindstoneSkills", "inheritance:Elite Creatures Reborn" }, Reports());
                Assert.False(NativeBreeding.InheritanceActive);

                // Binding the same section and key returns the existing entry, so setting its
                // Value turns the add-on's switch off.
                grindstone.Config.Bind("23 - Husbandry", "Husbandry Enabled", true, "").Value = false;
                keep.Config.Bind("8. Homestead", "Pets Eat From Chests", true, "").Value = false;
                EliteCreaturesReborn.Rules.RuleState.Active.Breeding.Enabled = false;
                Host.Run(1f);
                // Honey production stays claimed because no switch governs it here.
                Assert.Equal(new[] { "honey_production:OpenKeep" }, Reports());
                Assert.True(NativeBreeding.InheritanceActive && NativeHusbandry.Active && NativeFeeding.FeedingActive);
            }
            finally
            {
                // Unloading in finally keeps loaded plugins and rule state from leaking into other
                // tests if an assertion fails.
                foreach (string guid in new[] { "com.GrindstoneSkills", "milkyteam.openkeep", "gglasgow.elitecreaturesreborn" })
                    Chainloader.Unload(guid);
                EliteCreaturesReborn.Rules.RuleState.Active = null;
            }
        }

        [Fact]
        public void ImportPreviewsClampedValuesThenAppliesWithABackup()
        {
            using var host = new Host();
            Host.Run(0.5f);
            // Nothing is offered before a source file exists.
            Assert.Empty(CyribexConversion.Offered);
            // The source asks for a 500 m range and also holds a key with no mapping.
            Write(host, "vapok.mods.AutoFeedRedux.cfg",
                "[Synced Settings]\nFeed Range in Meters = 500\nEnable Auto Feeder = true\nRequire Move to Feed = false\nOther = 1\n");
            ConversionRegistration import = Assert.Single(CyribexConversion.Offered);
            Assert.Equal("shepherd.autofeedredux", import.Id);

            object preview = import.Preview();
            // Preview writes the report without changing settings. It shows the requested 500 and
            // the 50 that it is clamped to.
            string report = File.ReadAllText(Path.Combine(host.ConfigPath, "Cyribex", "shepherd", "import-autofeedredux.txt"));
            Assert.Contains("Set 2 - Feeding.Container Range = 500", report);
            Assert.Contains("2 - Feeding.Container Range = 50\n", report);
            Assert.Contains("Skip Synced Settings.Other: outside Shepherd mappings.", report);

            Assert.Equal("Imported 4 settings from AutoFeedRedux.", import.Apply(preview, null, true));
            // The applied range is the clamped 50, and the source is recorded under
            // Import.Imported Sources.
            Assert.Equal(50f, host.Setting<float>("2 - Feeding", "Container Range").Value);
            Assert.True(host.Setting<bool>("2 - Feeding", "Container Feeding").Value);
            Assert.False(host.Setting<bool>("2 - Feeding", "Require Move To Feed").Value);
            Assert.Equal("AutoFeedRedux", host.Setting<string>("Import", "Imported Sources").Value);
            // The backup keeps the previous range of 10, while the live config has 50.
            Assert.Contains("Container Range = 10", File.ReadAllText(Assert.Single(Directory.GetFiles(host.ConfigPath, "com.cyribex.shepherd.cfg.*.bak"))));
            Assert.Contains("Container Range = 50", File.ReadAllText(host.Config.ConfigFilePath));
            // Once applied, the offer is withdrawn.
            Assert.Empty(CyribexConversion.Offered);
        }

        [Fact]
        public void ApplyRefusesAChangedSourceSettingsOrSessionAndWithoutBackup()
        {
            using var host = new Host();
            Host.Run(0.5f);
            string source = Write(host, "vapok.mods.AutoFeedRedux.cfg", "[Synced Settings]\nFeed Range in Meters = 20\n");
            ConversionRegistration import = Import("shepherd.autofeedredux");
            var range = host.Setting<float>("2 - Feeding", "Container Range");

            // Takes a preview, makes one change, then requires Apply to throw
            // InvalidOperationException with the reason in its message.
            void Refused(Action change, bool backup, string why)
            {
                object preview = import.Preview();
                change();
                Assert.Contains(why, Assert.Throws<InvalidOperationException>(() => import.Apply(preview, null, backup)).Message);
            }
            // Editing the source, changing a setting and restarting the session each make the
            // preview stale. Passing false for backup is refused even without a change.
            Refused(() => File.AppendAllText(source, "# edited\n"), true, "changed");
            Refused(() => host.Setting<float>("2 - Feeding", "Trough Range").Value = 12f, true, "changed");
            Refused(CruciblePlugin.RestartSession, true, "changed");
            Refused(() => { }, false, "backup");
            // After every refusal nothing was written, no backup exists and the offer still
            // stands.
            Assert.Equal(10f, range.Value);
            Assert.Empty(Directory.GetFiles(host.ConfigPath, "*.bak"));
            Assert.Contains(import, CyribexConversion.Offered);
        }

        [Fact]
        public void AnInvalidSourceValueIsReportedNotWritten()
        {
            using var host = new Host();
            Host.Run(0.5f);
            Write(host, "vapok.mods.AutoFeedRedux.cfg", "[Synced Settings]\nEnable Auto Feeder = maybe\nFeed Range in Meters = 20\n");
            ConversionRegistration import = Import("shepherd.autofeedredux");
            object preview = import.Preview();
            Assert.Contains("'maybe' is not a Boolean.",
                File.ReadAllText(Path.Combine(host.ConfigPath, "Cyribex", "shepherd", "import-autofeedredux.txt")));
            // The bad boolean makes Apply throw, so even the valid range of 20 is not written.
            Assert.Throws<ArgumentException>(() => import.Apply(preview, null, true));
            Assert.Equal(10f, host.Setting<float>("2 - Feeding", "Container Range").Value);
        }

        [Fact]
        public void RulesFileImportSetsInheritanceAndMutation()
        {
            using var host = new Host();
            Host.Run(0.5f);
            var inheritance = host.Setting<InheritanceMode>("6 - Breeding", "Star Inheritance");
            inheritance.Value = InheritanceMode.Vanilla;
            // The rules file makes its own offer. An enabled breeding section leads to
            // BestParentUniform inheritance, and the mutation chance 40 carries over.
            Write(host, "creature_rules.yml", "breeding:\n  enabled: true\n  mutation chance: 40\nspawns:\n  - boar\n");
            ConversionRegistration import = Assert.Single(CyribexConversion.Offered);
            Assert.Equal("Imported 3 settings from Elite Creatures Reborn.", import.Apply(import.Preview(), null, true));
            Assert.Equal(InheritanceMode.BestParentUniform, inheritance.Value);
            Assert.Equal(40f, host.Setting<float>("6 - Breeding", "Mutation Chance").Value);
        }

        [Fact]
        public void CapabilitiesTellTroughRoleAndWhetherBreedingIsOn()
        {
            using var host = new Host();
            Host.Run(0.5f);
            var capabilities = CruciblePlugin.Services.Capabilities;
            // Capabilities are resolved by name and version 1.0 into typed delegates.
            Assert.True(capabilities.TryResolve("cyribex.containers.role", new Version(1, 0), out Func<object, string> role));
            Assert.True(capabilities.TryResolve("cyribex.husbandry.breeding", new Version(1, 0), out Func<bool> breeding));
            // A trough is a chest copy under the trough's prefab name, as TroughPieces builds it.
            Container chest = host.Spawn("piece_chest_wood", Vector3.zero).GetComponent<Container>();
            // The role is decided by the object's name: a plain chest gets null, one named as a
            // trough clone gets "feed", and a non-container gets null.
            Assert.Null(role(chest));
            chest.name = "shepherd_trough_plank(Clone)";
            Assert.Equal("feed", role(chest));
            Assert.Null(role("not a container"));
            Assert.True(breeding());
            // Breeding reads as off only after a host run.
            host.Setting<bool>("1 - General", "Breeding Enabled").Value = false;
            Host.Run(0.5f);
            Assert.False(breeding());
        }

        [Fact]
        public void ShownTextsComeFromTheCatalog()
        {
            using var host = new Host();
            Host.Run(1f);
            Piece pen = host.Spawn("shepherd_land_pen", Vector3.zero).GetComponent<Piece>();
            Assert.Equal("Land Pen", Localization.instance.Localize(pen.m_name));
            // The hover text comes from the catalog and includes the pen's capacity of 12.
            Assert.Equal("Land Pen\n[E] Open\nHolds up to 12 animals", pen.GetComponent<Door>().GetHoverText());
        }
    }
}
