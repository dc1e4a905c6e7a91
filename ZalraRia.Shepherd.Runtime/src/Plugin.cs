/*
 * Registers the Shepherd product with Crucible, then initializes its livestock subsystems and
 * drives their per-frame ticks. Awake throws if Crucible is not ready. It registers a product
 * handle that several capabilities receive, initializes each subsystem in a fixed order, and only
 * then sets Ready and runs one immediate pass of most lifecycles. Update does nothing until Ready
 * is true, then runs every tick through a labelled Run call. Any startup exception, and OnDestroy,
 * lead to Shutdown, which clears Ready first and tears the subsystems down before disposing the
 * registration last.
 */
using BepInEx;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.OriginalArt;
using ZalraRia.Shepherd.Runtime.Feeding;
using ZalraRia.Shepherd.Runtime.Skills;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using System;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using ZalraRia.Shepherd.Runtime.Breeding;
using ZalraRia.Shepherd.Runtime.Companions;
using ZalraRia.Shepherd.Runtime.Integration;
using ZalraRia.Shepherd.Runtime.Pens;
using ZalraRia.Shepherd.Runtime.UI;
using CruciblePlugin = ZalraRia.Cyribex.Crucible.Plugin;

namespace ZalraRia.Shepherd.Runtime;

[BepInPlugin(Guid, Name, Version)]
[BepInDependency("com.cyribex.crucible", "0.3.32")]
[BepInDependency("com.cyribex.crucible.ui", "0.3.21")]
[BepInDependency(Jotunn.Main.ModGuid, "2.30.2")]
[NetworkCompatibility(
    CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Serves both as the BepInEx plugin id and as the product id handed to Crucible in Awake.
    /// </summary>
    public const string Guid = "com.cyribex.shepherd";
    public const string Name = "Shepherd";
    /// <summary>
    /// Parsed with new Version(Version) in Awake, so it must stay a dotted numeric string; any
    /// other form throws there and rejects initialization.
    /// </summary>
    public const string Version = "0.1.21";
    public const string Family = "Hearth";

    /// <summary>
    /// Gates Update; it becomes true only after every Initialize call has returned.
    /// </summary>
    public static bool Ready { get; private set; }
    public static bool AllowsUi { get; private set; }
    /// <summary>
    /// Public mirror of the private husbandry field, set right after the skill registers and
    /// cleared before that skill is disposed.
    /// </summary>
    public static CyribexSkill Husbandry { get; private set; }

    private ProductRegistration registration;
    private CyribexSkill husbandry;
    private CyribexLog log;
    private Integration.ShepherdImport sourceImport;

    private void Awake()
    {
        // Created before the try so the catch block can still report a failure.
        log = CyribexLog.For(Logger, Name);
        try
        {
            // A failure here reaches the catch while the other fields are still null, which is why
            // Shutdown uses null-conditional disposal.
            if (!CruciblePlugin.IsReady)
            {
                throw new InvalidOperationException(
                    "Required Crucible is not ready");
            }
            // The returned handle is passed to the capability, pen, feed-mark and command
            // registrations below, so it has to exist before any of them run.
            registration = CruciblePlugin.Services.Register(new ProductMetadata(
                Guid,
                Name,
                new Version(Version),
                new Version(0, 1),
                new Version(0, 1),
                MultiplayerPolicy.HostRuntimeRequired,
                Family));
            AllowsUi = CyribexHeadless.AllowsUi;
            ContainerRoleCapability.Register(registration);
            BreedingActivityCapability.Register(registration);
            LivestockPens.Register(registration);
            ShepherdLocalization.Initialize(Info.Metadata, Logger);
            husbandry = Skills.HusbandrySkill.Register();
            Husbandry = husbandry;
            NativeHusbandry.Initialize(Config, log);
            ShepherdSeasons.Initialize(Config);
            ShepherdSources.Initialize();
            sourceImport = new Integration.ShepherdImport(Config, log);
            NativeFeeding.Initialize(log);
            ContainerFeedMark.Initialize(registration);
            NativeBreeding.Initialize(log);
            NativeCheats.Initialize();
            BreedingCommands.Initialize(registration);
            FollowCommand.Initialize();
            // The lambdas read the settings only when LandPenPieces invokes them, not once at
            // startup.
            LandPenPieces.Initialize(
                () => ShepherdSettings.LandPenCapacity.Value,
                () => ShepherdSettings.LandPenRecipe.Value);
            TroughHeader.Initialize();
            // Ready is set before the first ticks so the state they observe matches what Update
            // will see; HerdWatch, HerdBook, localization, trough header and land pen get no tick
            // here and first run in Update.
            Ready = true;
            NativeHusbandry.Tick();
            ShepherdSources.Tick();
            NativeFeeding.Tick();
            ContainerFeedMark.Tick();
            NativeBreeding.Tick();
            NativeCheats.Tick();
            BreedingCommands.Tick();
            FollowCommand.Tick();
            log.Info("Shepherd registered; Husbandry taming and petting, " +
                "troughs, owner-routed feeding and breeding core available.");
        }
        catch (Exception exception)
        {
            // Undoes whatever registrations succeeded before the throw; the exception is logged
            // and not rethrown, so the plugin stays loaded with Ready false and Update idle.
            Shutdown();
            log.Error("Shepherd initialization rejected: " +
                exception.GetType().Name + ": " + exception.Message);
        }
    }

    private void OnDestroy()
    {
        Shutdown();
    }

    private void Update()
    {
        if (!Ready)
        {
            return;
        }
        // Each step runs through its subsystem's Run with a label naming it; seasons tick ahead of
        // every other lifecycle in each frame.
        NativeHusbandry.Run("season facts", ShepherdSeasons.Tick);
        NativeHusbandry.Run("Husbandry lifecycle", NativeHusbandry.Tick);
        NativeHusbandry.Run("source compatibility", ShepherdSources.Tick);
        NativeFeeding.Run("Feeding lifecycle", NativeFeeding.Tick);
        NativeFeeding.Run("container feed marking", ContainerFeedMark.Tick);
        NativeBreeding.Run("Breeding lifecycle", NativeBreeding.Tick);
        NativeBreeding.Run("cheat lifecycle", NativeCheats.Tick);
        NativeBreeding.Run("breeding commands", BreedingCommands.Tick);
        NativeHusbandry.Run(
            "Follow Command lifecycle", FollowCommand.Tick);
        NativeHusbandry.Run("herd watch", HerdWatch.Tick);
        NativeHusbandry.Run("localization", ShepherdLocalization.Tick);
        NativeHusbandry.Run("herd book", HerdBook.Tick);
        NativeHusbandry.Run("trough header", TroughHeader.Tick);
        NativeHusbandry.Run("land pen", LandPenPieces.Tick);
    }

    private void Shutdown()
    {
        // Cleared first so Update stops running ticks while the subsystems below are being torn
        // down.
        Ready = false;
        ShepherdSeasons.Shutdown();
        HerdBook.Shutdown();
        TroughHeader.Shutdown();
        LandPenPieces.Shutdown();
        FollowCommand.Shutdown();
        BreedingCommands.Shutdown();
        NativeCheats.Shutdown();
        NativeBreeding.Shutdown();
        LivestockPens.Clear();
        ContainerFeedMark.Shutdown();
        NativeFeeding.Shutdown();
        // Destroys the cached model templates and dressed materials and unloads the embedded art
        // bundle.
        OriginalItemArt.Shutdown();
        // Nulled after disposal so a second Shutdown, such as OnDestroy after a failed Awake, does
        // not dispose it again.
        sourceImport?.Dispose();
        sourceImport = null;
        ShepherdSources.Shutdown();
        NativeHusbandry.Shutdown();
        HerdWatch.Clear();
        ShepherdLocalization.Shutdown();
        // The public property is cleared before the skill is disposed, so nothing reached through
        // it still points to a disposed skill.
        Husbandry = null;
        husbandry?.Dispose();
        husbandry = null;
        Skills.HusbandrySkill.ShutdownIcon();
        // Disposed last, after every piece that received this handle during Awake has been shut
        // down.
        registration?.Dispose();
        registration = null;
    }
}
