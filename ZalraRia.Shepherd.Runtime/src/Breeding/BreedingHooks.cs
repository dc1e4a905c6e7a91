/*
 * Hooks Valheim's breeding through Harmony patches on Procreation.Procreate,
 * Procreation.MakePregnant, Character.Awake, ItemDrop.Awake, Growup.GrowUpdate and
 * EggGrow.GrowUpdate. Before Procreate runs on an owned tame parent, the prefix can skip it for a
 * moving pen or herd limit. Otherwise it temporarily rewrites pregnancy duration, chance, herd
 * maximum and check ranges, and when a birth is due it plans the newborn and arms a claim slot
 * under the offspring prefab name. The Awake postfixes put the matching spawn into the static
 * claimed field, so this relies on the native call spawning inside the patched method; the postfix
 * then stamps the newborn and the finalizer restores every field. GrowUpdate works the same way:
 * its prefix paces growth and arms a carry of lineage and traits, the postfix applies it to the
 * grown spawn, and the finalizer clears it. All of this shares static state and so expects one
 * patched call at a time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Breeding;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using ZalraRia.Shepherd.Runtime.Integration;

namespace ZalraRia.Shepherd.Runtime.Breeding;

/// <summary>
/// Hooks around Valheim's procreation, conception, growing up and hatching:
/// pacing and herd limits on the owner, twins, lineage and trait inheritance
/// carried from parent to newborn and from juvenile to adult.
/// </summary>
public static class BreedingHooks
{
    /// <summary>
    /// Adapts Unity's global random generator to IBreedingRandom, so the birth planner, twin roll
    /// and better-offspring roll all draw from UnityEngine.Random; Range keeps Unity's exclusive
    /// upper bound for integers.
    /// </summary>
    private sealed class UnityDice : IBreedingRandom
    {
        public double Value() => UnityEngine.Random.value;
        public int Range(int minInclusive, int maxExclusive) => UnityEngine.Random.Range(minInclusive, maxExclusive);
    }

    /// <summary>
    /// ZDO key of an animal's instance token: Token ensures it for mothers and candidates, and
    /// FinishCarry writes the lineage token under it so the grown animal keeps the juvenile's
    /// identity.
    /// </summary>
    private static readonly string InstanceKey = "shepherd.instance";
    /// <summary>
    /// A single shared instance, since the adapter holds no state of its own.
    /// </summary>
    private static readonly IBreedingRandom Dice = new UnityDice();
    // Pending and non-stacking: the newborn's Awake claims it on the owner.
    private static readonly ClaimSlot<BirthPlan> Births = new ClaimSlot<BirthPlan>();
    /// <summary>
    /// Slot for the juvenile-to-adult or egg-to-hatchling carry; BeginGrow and BeginHatch arm it,
    /// and EndCarry empties it after every GrowUpdate, used or not.
    /// </summary>
    private static readonly ClaimSlot<OffspringCarry> Carries = new ClaimSlot<OffspringCarry>();
    /// <summary>
    /// The object claimed while a slot was armed. After takes it for births and FinishCarry for
    /// carries; the Procreate finalizer and EndCarry both null it, so a spawn from one call is
    /// never stamped in a later one.
    /// </summary>
    private static GameObject claimed;
    /// <summary>
    /// The carry record claimed together with claimed; FinishCarry needs both to be set.
    /// </summary>
    private static OffspringCarry claimedCarry;
    /// <summary>
    /// Whether inheritance was active when the carry was armed; FinishCarry writes traits only if
    /// it is active then and still active at spawn.
    /// </summary>
    private static bool carryInheritance;
    /// <summary>
    /// Grown prefab name the carry was armed under; Notice maps an alternate grown prefab back to
    /// this name before claiming.
    /// </summary>
    private static string carryPrimary = "";
    /// <summary>
    /// Alternate grown prefab names for the armed carry, compared ordinally; filled after ArmCarry,
    /// which clears the set.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> carryAlternates
        = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Starts a session clean: no armed plan, parked carry or claimed spawn
    /// survives into the next one.
    /// </summary>
    public static void Clear()
    {
        Births.Clear();
        Carries.Clear();
        claimed = null;
        claimedCarry = null;
        carryAlternates.Clear();
    }

    /// <summary>
    /// Only the owner of a valid view writes ZDO data here; a null view counts as not owned.
    /// </summary>
    private static bool Owned(ZNetView view)
    {
        return view != null && view.IsValid() && view.IsOwner();
    }

    /// <summary>
    /// Stricter than Tended: breeding must also be active. The Procreate prefix uses Tended, so
    /// pens, herd limits and pacing still apply while it is inactive, whereas sire capture needs
    /// Breeds.
    /// </summary>
    private static bool Breeds(Procreation parent)
    {
        return NativeBreeding.Active && Tended(parent);
    }

    /// <summary>Mod installed, view valid and owned, Tameable present and tame.</summary>
    private static bool Tended(Procreation parent)
    {
        return NativeBreeding.Installed && Owned(parent.m_nview) && parent.m_tameable != null && parent.m_tameable.IsTamed();
    }

    // ---- Procreate -----------------------------------------------------

    private sealed class Call
    {
        /// <summary>
        /// Original and applied pace fields; when Paced, the finalizer writes Original back onto
        /// the parent.
        /// </summary>
        public PacedCall Pace;
        /// <summary>
        /// Scope from LivestockPens.EnterCount; the finalizer disposes it, or Begin does if
        /// planning throws.
        /// </summary>
        public IDisposable PenScope;
        /// <summary>
        /// m_maxCreatures before any change. The finalizer restores it after the pace originals, so
        /// it overrides the herd maximum that BeginCore set last.
        /// </summary>
        public int OriginalMax;
        /// <summary>
        /// Birth means a plan was armed for this call; DeferBirth makes the prefix skip the native
        /// call so the due pregnancy is not consumed.
        /// </summary>
        public bool Birth;
        public bool DeferBirth;
        /// <summary>
        /// WasTwin: this pregnancy is the twin conceived after the previous birth. Twins: the roll
        /// asks for a further twin after this birth.
        /// </summary>
        public bool WasTwin;
        public bool Twins;
        public BirthPlan Plan;
        public bool OwnInheritance;
        /// <summary>
        /// Stars records whether offspring stars were allowed; ExternalStar is the handle from
        /// EcrOffspringStar.Begin that must reach EcrOffspringStar.End.
        /// </summary>
        public bool Stars;
        public bool ExternalStar;
        /// <summary>
        /// Set by ApplySeason with the pre-season ranges that the finalizer puts back.
        /// </summary>
        public bool RestoreRanges;
        public float PartnerRange;
        public float TotalRange;
    }

    // Priority.First: runs early; the finalizer is unconditional, so none of our
    // state can leak to the next birth.
    [HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
    private static class Procreate
    {
        /// <summary>
        /// Returning false skips the native Procreate, but Harmony still runs the postfix and
        /// finalizer, which do nothing beyond clearing state when __state is null.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Procreation __instance, out Call __state)
        {
            Procreation parent = __instance;
            __state = null;
            // Untamed or unowned parents run vanilla, and __state stays null.
            if (!Tended(parent))
            {
                return true;
            }
            // A moving pen or a herd limit holds the call before anything is changed, so there is
            // nothing to restore.
            if (NativeBreeding.Run("moving pen", p => LivestockPens.HoldsMoving(p), parent)) return false;
            if (NativeBreeding.Run("herd limit", p => HerdHooks.Holds(p), parent)) return false;
            __state = NativeBreeding.Run("breeding call", p => Begin(p), parent, null);
            // The native call runs unless BeginCore deferred a due birth while the wildblood side
            // was not ready; the paced fields are still restored by the finalizer.
            return __state == null || !__state.DeferBirth;
        }

        [HarmonyPostfix]
        private static void Postfix(Procreation __instance, Call __state)
        {
            if (__state != null)
            {
                // The parent and state travel as a tuple because Run passes a single argument.
                NativeBreeding.Run("birth", birth => After(birth.Item1, birth.Item2), (__instance, __state));
            }
        }

        [HarmonyFinalizer]
        private static void Finalizer(Procreation __instance, Call __state)
        {
            try
            {
                // Restores in a fixed order: pace originals, then season ranges, then OriginalMax.
                // The nested finally blocks still end the external star and drop the armed plan if
                // a restore throws.
                if (__state != null && __state.Pace != null && __state.Pace.Paced)
                {
                    PaceFields o = __state.Pace.Original;
                    __instance.m_pregnancyDuration = (float)o.PregnancyDuration;
                    __instance.m_pregnancyChance = (float)o.PregnancyChance;
                    __instance.m_maxCreatures = o.MaxCreatures;
                }
                if (__state != null && __state.RestoreRanges)
                {
                    __instance.m_partnerCheckRange = __state.PartnerRange;
                    __instance.m_totalCheckRange = __state.TotalRange;
                }
                if (__state != null)
                {
                    // The herd limit override never outlives its call.
                    __instance.m_maxCreatures = __state.OriginalMax;
                    __state.PenScope?.Dispose();
                }
            }
            finally
            {
                try
                {
                    if (__state != null) EcrOffspringStar.End(__instance, __state.ExternalStar);
                }
                finally
                {
                    // A plan the native call never consumed dies here, on success and
                    // throw alike.
                    Births.Clear();
                    claimed = null;
                }
            }
        }
    }

    /// <summary>Resolve the growth and season scope, decide the birth if due, then delegate.</summary>
    private static Call Begin(Procreation parent)
    {
        // Snapshots the five fields BeginCore may change. If it throws, no Call reaches the
        // finalizer, so this catch must restore them and dispose the pen scope itself.
        float duration = parent.m_pregnancyDuration;
        float chance = parent.m_pregnancyChance;
        int max = parent.m_maxCreatures;
        float partnerRange = parent.m_partnerCheckRange;
        float totalRange = parent.m_totalCheckRange;
        IDisposable scope = LivestockPens.EnterCount(parent);
        try
        {
            Call c = BeginCore(parent);
            c.PenScope = scope;
            c.OriginalMax = max;
            return c;
        }
        catch
        {
            parent.m_pregnancyDuration = duration;
            parent.m_pregnancyChance = chance;
            parent.m_maxCreatures = max;
            parent.m_partnerCheckRange = partnerRange;
            parent.m_totalCheckRange = totalRange;
            scope.Dispose();
            throw;
        }
    }

    private static Call BeginCore(Procreation parent)
    {
        Call c = new Call();
        // Husbandry reads as 0 when husbandry is off, and the pace factor is 1 when pacing is off.
        float husbandry = NativeHusbandry.Active ? Keeper.BestLevel(parent.transform.position) : 0f;
        double pace = !NativeBreeding.PaceActive ? 1d : BreedingPace.SpeedFactor(
            HusbandryBreedingSettings.BreedingSpeed.Value, husbandry, NativeHusbandry.IsContent(parent.m_nview),
            HusbandryBreedingSettings.ContentBonus.Value);
        // extraMax feeds the pace result, but the herd maximum written afterwards replaces
        // m_maxCreatures even when the call was paced.
        int extraMax = HerdHooks.ExtraMax(parent, husbandry);
        int maxCreatures = HerdHooks.Maximum(parent, husbandry);
        c.Pace = BreedingPace.Apply(new PaceFields(parent.m_pregnancyDuration, parent.m_pregnancyChance,
            parent.m_maxCreatures), pace, extraMax);
        if (c.Pace.Paced)
        {
            parent.m_pregnancyDuration = (float)c.Pace.Fields.PregnancyDuration;
            parent.m_pregnancyChance = (float)c.Pace.Fields.PregnancyChance;
            parent.m_maxCreatures = c.Pace.Fields.MaxCreatures;
        }
        parent.m_maxCreatures = maxCreatures;
        // Runs after pacing, so the season edit starts from the paced duration and chance.
        ApplySeason(parent, c);
        // When no birth is due, only pacing, limits and the season overlay apply, and the native
        // call runs as usual.
        if (!NativeBreeding.Active || !parent.IsPregnant() || !parent.IsDue() || parent.m_offspring == null)
        {
            return c;
        }
        if (!WildbloodBreedingReadiness.Ready())
        {
            c.DeferBirth = true;
            return c;
        }

        ZdoKeyStore stored = new ZdoKeyStore(parent.m_nview.GetZDO());
        // Runs before the pending sire is read for the birth input below.
        LegacyBreeding.Sire(parent);
        c.Birth = true;
        c.OwnInheritance = NativeBreeding.InheritanceActive;
        c.WasTwin = BreedingStore.IsTwin(stored);
        c.Twins = NativeHusbandry.Active && TwinRules.RollTwin(c.WasTwin,
            HusbandryBreedingSettings.Twins.Value, husbandry, Dice);

        // A fresh token per birth identifies the newborn; its stable hash is also passed to trait
        // inheritance.
        var token = InstanceToken.New().Value;
        global::Character mother = parent.m_character;
        // Mother level defaults to 1 without a character, the day to 0 without EnvMan, and a
        // missing pending sire passes through as read.
        BirthInput input = new BirthInput(token, MotherRecord(parent), NameOf(mother),
            mother != null ? mother.GetLevel() : 1, BreedingStore.ReadPendingSire(stored),
            parent.m_minOffspringLevel, husbandry, EnvMan.instance != null ? EnvMan.instance.GetDay() : 0,
            BreederName(parent.transform.position), ShepherdSettings.RecordLineage.Value, "");
        bool stars = WildbloodOffspringStars.Allow();
        c.Stars = stars;
        BirthPlan plan = BirthPlanner.Plan(input,
            c.OwnInheritance ? NativeBreeding.Inheritance(stars)
                : new InheritanceSettings(InheritanceMode.Vanilla, 0, 10, 0d, 0d, true), Dice);
        TraitsConsumer traits = WildbloodTraitsCapability.Current;
        c.Plan = c.OwnInheritance
            ? traits.Inherit(plan, traits.Read(mother, BreedingStore.GetTraits(stored)), input.Sire?.Traits ?? "",
                global::StringExtensionMethods.GetStableHashCode(input.Token),
                ShepherdSettings.MutationChance.Value)
            : plan;
        // Without own inheritance, the better-offspring roll goes to the external star.
        if (!c.OwnInheritance & stars && NativeHusbandry.Active
            && HusbandryShare.Rolls(HusbandryBreedingSettings.BetterOffspring.Value, husbandry, Dice))
        {
            c.ExternalStar = EcrOffspringStar.Begin(parent);
        }
        // A failed Arm would leave the external star open, because Begin's catch only restores
        // fields and the pen scope.
        try
        {
            // Armed under the offspring prefab name; Notice claims it when an object with that
            // prefab name wakes.
            Births.Arm(c.Plan, parent.m_offspring.name);
        }
        catch
        {
            EcrOffspringStar.End(parent, c.ExternalStar);
            throw;
        }
        return c;
    }

    /// <summary>Overlays the season lengths without persisting them, and only when the season actually says something.</summary>
    private static void ApplySeason(Procreation parent, Call c)
    {
        // The edit is computed from the current values, which may already be paced.
        SeasonEdit edit = SeasonBreeding.Edit(parent.m_pregnancyDuration, parent.m_pregnancyChance,
            parent.m_partnerCheckRange, parent.m_totalCheckRange,
            ShepherdSeasons.Breeding(ShepherdSettings.SeasonalBreeding.Value));
        if (!edit.Changed)
        {
            return;
        }
        // When pacing changed nothing, a PacedCall whose Original is the current fields is made so
        // the finalizer removes the season overlay. Its MaxCreatures is already the herd maximum,
        // which does no harm because OriginalMax is restored after it.
        if (c.Pace == null || !c.Pace.Paced)
        {
            c.Pace = new PacedCall(true, new PaceFields(parent.m_pregnancyDuration, parent.m_pregnancyChance,
                parent.m_maxCreatures), new PaceFields(parent.m_pregnancyDuration, parent.m_pregnancyChance,
                parent.m_maxCreatures));
        }
        // The ranges are captured before they are overwritten; the finalizer puts them back.
        c.RestoreRanges = true;
        c.PartnerRange = parent.m_partnerCheckRange;
        c.TotalRange = parent.m_totalCheckRange;
        parent.m_pregnancyDuration = (float)edit.Duration;
        parent.m_pregnancyChance = (float)edit.Chance;
        parent.m_partnerCheckRange = (float)edit.PartnerRange;
        parent.m_totalCheckRange = (float)edit.TotalRange;
    }

    private static void After(Procreation parent, Call call)
    {
        // Only a birth we armed, still owned, and no longer pregnant: the native
        // call spawned.
        if (!call.Birth || call.Plan == null || !Owned(parent.m_nview) || parent.IsPregnant())
        {
            return;
        }
        global::ZDO zdo = parent.m_nview.GetZDO();
        ZdoKeyStore stored = new ZdoKeyStore(zdo);
        // Counts births on the mother's ZDO.
        zdo.Set("shepherd.births", zdo.GetInt("shepherd.births", 0) + 1);
        // Taken and nulled so the spawn cannot be reused by a carry or a later birth.
        GameObject created = claimed;
        claimed = null;
        if (created != null)
        {
            OffspringStamp.Apply(created, call.Plan, call.WasTwin, call.OwnInheritance && NativeBreeding.InheritanceActive,
                call.Stars);
        }
        // After a twin birth the flag and sire are cleared. After a normal birth without a twin
        // roll the sire is cleared. When a twin is rolled, the sire stays for ConceiveTwin, so
        // both twins share it.
        if (call.WasTwin)
        {
            BreedingStore.SetIsTwin(stored, false);
            BreedingStore.WritePendingSire(stored, null);
        }
        else if (!call.Twins)
        {
            BreedingStore.WritePendingSire(stored, null);
        }
        if (call.Twins)
        {
            ConceiveTwin(parent, stored);
        }
        if (created != null)
        {
            // The callout's strong-offspring flag comes from the plan under own inheritance, or
            // otherwise from whether the external star was added.
            HerdCallout.Send(parent,
                call.OwnInheritance ? call.Plan.Inheritance.StrongOffspring : EcrOffspringStar.Added(parent, call.ExternalStar), call.Twins);
        }
        NativeBreeding.Verbose("birth: " + global::Utils.GetPrefabName(parent.gameObject) +
            " level " + call.Plan.Level + (call.Twins ? ", twin due" : ""));
    }

    private static void ConceiveTwin(Procreation parent, IKeyStore store)
    {
        // Read before MakePregnant because the Conception postfix fires inside it and, with the
        // twin flag not yet set, captures a fresh sire. Writing the saved sire back afterwards
        // undoes that.
        SireRecord sire = BreedingStore.ReadPendingSire(store);
        parent.MakePregnant();
        double offset = BreedingPace.TwinStartOffset(parent.m_pregnancyDuration,
            ShepherdSettings.TwinDelay.Value);
        // Replaces the conception time MakePregnant stored with one from the twin offset, so the
        // twin's due time follows TwinDelay and not the moment of this call.
        parent.m_nview.GetZDO().Set(ZDOVars.s_pregnant, Herd.TicksIn(offset));
        BreedingStore.WritePendingSire(store, sire);
        BreedingStore.SetIsTwin(store, true);
    }

    // ---- MakePregnant --------------------------------------------------

    [HarmonyPatch(typeof(Procreation), nameof(Procreation.MakePregnant))]
    private static class Conception
    {
        [HarmonyPostfix]
        private static void Postfix(Procreation __instance)
        {
            if (Breeds(__instance))
            {
                // Runs only for tame, owned parents while breeding is active.
                NativeBreeding.Run("sire capture", p => CaptureSire(p), __instance);
            }
        }
    }

    internal static void CaptureSire(Procreation parent)
    {
        if (!Owned(parent.m_nview))
        {
            return;
        }
        global::ZDO zdo = parent.m_nview.GetZDO();
        // The name passed to SireCapture comes from the separate partner prefab, else the parent's
        // own prefab, else the scene prefab looked up from the ZDO's prefab hash.
        GameObject asset = parent.m_seperatePartner != null ? parent.m_seperatePartner
            : parent.m_myPrefab != null ? parent.m_myPrefab
            : ZNetScene.instance?.GetPrefab(zdo.GetPrefab());
        if (asset == null)
        {
            return;
        }
        ZdoKeyStore stored = new ZdoKeyStore(parent.m_nview.GetZDO());
        // A twin pregnancy keeps the sire that ConceiveTwin restored.
        if (BreedingStore.IsTwin(stored))
        {
            return;
        }
        Vector3 origin = parent.transform.position;
        List<PartnerCandidate> pool = new List<PartnerCandidate>();
        TraitsConsumer traits = NativeBreeding.InheritanceActive
            ? WildbloodTraitsCapability.Current : new TraitsConsumer(null);
        // Every valid character within partner range enters the pool, including the mother herself
        // and untamed ones. Characters without Procreation count as ready, and SireCapture.Choose
        // does the filtering.
        foreach (global::Character o in global::Character.GetAllCharacters())
        {
            if (o == null || o.m_nview == null || !o.m_nview.IsValid())
            {
                continue;
            }
            float d = Vector3.Distance(origin, o.transform.position);
            if (d > parent.m_partnerCheckRange)
            {
                continue;
            }
            Procreation p = o.GetComponent<Procreation>();
            global::ZDO z = o.m_nview.GetZDO();
            pool.Add(new PartnerCandidate(Token(o.m_nview), NameOf(o), global::Utils.GetPrefabName(o.gameObject), o.GetLevel(),
                z.GetInt("shepherd.gen", 0), traits.Read(o, z.GetString("shepherd.traits", "")), d,
                o.gameObject == parent.gameObject, o.IsTamed(), p == null || p.ReadyForProcreation()));
        }
        if (Owned(parent.m_nview) && ReferenceEquals(zdo, parent.m_nview.GetZDO()))
        {
            // Written only while still the owner of the same ZDO.
            BreedingStore.WritePendingSire(stored, SireCapture.Choose(asset.name, parent.m_partnerCheckRange, pool));
        }
    }

    // ---- Awake claims the owner's next spawn ---------------------------

    /// <summary>
    /// Claims a freshly woken object for the armed birth plan, or for the armed
    /// carry when its prefab is the grown prefab or one of its alternates.
    /// </summary>
    private static void Notice(GameObject woke)
    {
        // The birth slot is tried first; a birth claim sets only claimed, while a carry claim also
        // sets claimedCarry for FinishCarry.
        string prefab = global::Utils.GetPrefabName(woke);
        if (Births.Claim(prefab) != null)
        {
            claimed = woke;
            return;
        }
        // Alternates are mapped to the primary name only while a carry is armed, so one slot
        // matches any grown variant.
        if (Carries.Armed && carryAlternates.Contains(prefab))
        {
            prefab = carryPrimary;
        }
        OffspringCarry carry = Carries.Claim(prefab);
        if (carry != null)
        {
            claimed = woke;
            claimedCarry = carry;
        }
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
    private static class CharacterAwake
    {
        [HarmonyPostfix]
        private static void Postfix(Character __instance)
        {
            // Checked only while a slot is armed, so ordinary spawns skip Notice.
            if (Births.Armed || Carries.Armed)
            {
                NativeBreeding.Run("newborn claim", Notice, __instance.gameObject);
            }
        }
    }

    [HarmonyPatch(typeof(ItemDrop), nameof(ItemDrop.Awake))]
    private static class ItemAwake
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop __instance)
        {
            // An offspring spawned as an item (an egg) is claimed the same way.
            if (Births.Armed)
            {
                NativeBreeding.Run("egg claim", Notice, __instance.gameObject);
            }
        }
    }

    [HarmonyPatch(typeof(Growup), nameof(Growup.GrowUpdate))]
    private static class Young
    {
        // Grow time may end up negative (instant growth), so the restore state is
        // explicit rather than a sign check.
        [HarmonyPrefix]
        private static void Prefix(Growup __instance, out float __state)
        {
            // -1 means there is nothing to restore, and the finalizer tests for it.
            __state = -1f;
            if (!NativeBreeding.GrowthActive || !Owned(__instance.m_nview))
            {
                return;
            }
            __state = NativeBreeding.Run("growing up", young => BeginGrow(young), __instance, __instance.m_growTime);
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            // Applies a claimed carry; the finalizer's EndCarry then discards it whether or not it
            // was used.
            NativeBreeding.Run("grown", FinishCarry);
        }

        [HarmonyFinalizer]
        private static void Finalizer(Growup __instance, float __state)
        {
            if (__state >= 0f)
            {
                __instance.m_growTime = __state;
            }
            EndCarry();
        }
    }

    [HarmonyPatch(typeof(EggGrow), nameof(EggGrow.GrowUpdate))]
    private static class Egg
    {
        [HarmonyPrefix]
        private static void Prefix(EggGrow __instance, out float __state)
        {
            __state = -1f;
            if (!NativeBreeding.GrowthActive || !Owned(__instance.m_nview))
            {
                return;
            }
            __state = NativeBreeding.Run("hatching", egg => BeginHatch(egg), __instance, __instance.m_growTime);
        }

        [HarmonyPostfix]
        private static void Postfix()
        {
            NativeBreeding.Run("hatched", FinishCarry);
        }

        [HarmonyFinalizer]
        private static void Finalizer(EggGrow __instance, float __state)
        {
            if (__state >= 0f)
            {
                __instance.m_growTime = __state;
            }
            EndCarry();
        }
    }

    /// <summary>Pace and husbandry for GrowUpdate; returns the grow time to restore, or negative for none.</summary>
    private static float BeginGrow(Growup young)
    {
        // Instant growth forces a grow time of -1 and keeps the original for the finalizer.
        // Otherwise only tamed young are paced, and only when the factor exceeds 1.
        float restored = -1f;
        global::Character character = young.GetComponent<global::Character>();
        if (ShepherdSettings.InstantGrowth.Value)
        {
            if (young.m_growTime >= 0f)
            {
                restored = young.m_growTime;
                young.m_growTime = -1f;
            }
        }
        else if (NativeBreeding.PaceActive && character != null && character.IsTamed())
        {
            double factor = BreedingPace.GrowthFactor(HusbandryBreedingSettings.GrowthSpeed.Value,
                Keeper.BestLevel(young.transform.position));
            if (factor > 1.0)
            {
                restored = young.m_growTime;
                young.m_growTime = (float)BreedingPace.ScaledTime(young.m_growTime, factor);
            }
        }
        // The carry is armed only when GrowsNow says this update, with the possibly shortened grow
        // time, completes growth; other updates arm nothing.
        if (young.m_baseAI == null || young.m_grownPrefab == null
            || !Carry.GrowsNow(young.m_baseAI.GetTimeSinceSpawned().TotalSeconds, young.m_growTime))
        {
            return restored;
        }

        // Growth completes in this update: arm a carry only when there is something to carry.
        ZdoKeyStore stored = new ZdoKeyStore(young.m_nview.GetZDO());
        LineageRecord lineage = BreedingStore.ReadLineage(stored);
        TraitsConsumer traits = NativeBreeding.InheritanceActive
            ? WildbloodTraitsCapability.Current : new TraitsConsumer(null);
        string current = traits.Read(character, BreedingStore.GetTraits(stored));
        // Nothing to carry: no lineage, traits unavailable and no stored traits.
        if (lineage == null && !traits.Available && current.Length == 0)
        {
            return restored;
        }
        ArmCarry(new OffspringCarry(lineage == null ? null : Carry.GrowUp(lineage), current), young.m_grownPrefab.name);
        // Alternates are added after ArmCarry because ArmCarry clears the set.
        if (young.m_altGrownPrefabs != null)
        {
            foreach (Growup.GrownEntry alternate in young.m_altGrownPrefabs)
            {
                if (alternate != null && alternate.m_prefab != null)
                {
                    carryAlternates.Add(alternate.m_prefab.name);
                }
            }
        }
        return restored;
    }

    /// <summary>The hatch half of GrowUpdate, with its egg duration and traits; same contract as BeginGrow.</summary>
    private static float BeginHatch(EggGrow egg)
    {
        float restored = -1f;
        // Pacing here does not check tameness, since an egg has no Character.
        LegacyBreeding.Egg(egg);
        if (ShepherdSettings.InstantGrowth.Value)
        {
            if (egg.m_growTime >= 0f)
            {
                restored = egg.m_growTime;
                egg.m_growTime = -1f;
            }
        }
        else if (NativeBreeding.PaceActive)
        {
            double factor = BreedingPace.GrowthFactor(HusbandryBreedingSettings.GrowthSpeed.Value,
                Keeper.BestLevel(egg.transform.position));
            if (factor > 1.0)
            {
                restored = egg.m_growTime;
                egg.m_growTime = (float)BreedingPace.ScaledTime(egg.m_growTime, factor);
            }
        }
        ItemDrop item = egg.m_item;
        if (item == null || egg.m_grownPrefab == null)
        {
            return restored;
        }
        TraitsConsumer traits = NativeBreeding.InheritanceActive
            ? WildbloodTraitsCapability.Current : new TraitsConsumer(null);
        // An egg carrying a shepherd.egg record hatches from the decoded record under a new token.
        // Otherwise, when traits are available, the item's own trait data is read with no lineage.
        if (item.m_itemData.m_customData.TryGetValue("shepherd.egg", out string blob))
        {
            if (EggCodec.TryDecode(blob, out EggRecord record) && record != null)
            {
                ArmCarry(traits.Hatch(record, InstanceToken.New().Value), egg.m_grownPrefab.name);
            }
        }
        else if (traits.Available)
        {
            ArmCarry(new OffspringCarry(null, traits.Read(item.m_itemData, "")), egg.m_grownPrefab.name);
        }
        return restored;
    }

    /// <summary>
    /// Records the inheritance state and primary prefab at arm time and drops any earlier
    /// alternates.
    /// </summary>
    private static void ArmCarry(OffspringCarry record, string prefab)
    {
        Carries.Arm(record, prefab);
        carryInheritance = NativeBreeding.InheritanceActive;
        carryPrimary = prefab;
        carryAlternates.Clear();
    }

    private static void FinishCarry()
    {
        GameObject created = claimed;
        OffspringCarry record = claimedCarry;
        // Only a spawn claimed together with its carry, and still owned, is written to.
        if (created == null || record == null)
        {
            return;
        }
        global::Character c = created.GetComponent<global::Character>();
        if (c == null || !Owned(c.m_nview))
        {
            return;
        }
        ZdoKeyStore stored = new ZdoKeyStore(c.m_nview.GetZDO());
        if (record.Lineage != null)
        {
            // The adult takes over the lineage token as its instance token, along with the lineage
            // itself.
            stored.Set(InstanceKey, record.Lineage.Token);
            BreedingStore.WriteLineage(stored, record.Lineage);
        }
        if (carryInheritance && NativeBreeding.InheritanceActive)
        {
            BreedingStore.SetTraits(stored, record.Traits);
            WildbloodTraitsCapability.Current.Apply(c, record.Traits);
        }
    }

    private static void EndCarry()
    {
        // Also clears claimed, so a carry claim never leaks into the next Procreate.
        Carries.Clear();
        carryInheritance = false;
        carryAlternates.Clear();
        claimed = null;
        claimedCarry = null;
    }

    // ---- Record and name reads -----------------------------------------

    private static LineageRecord MotherRecord(Procreation parent)
    {
        // Stored lineage is used when present; otherwise a wild lineage is built from the instance
        // token, and null is returned when no token can be had.
        ZdoKeyStore stored = new ZdoKeyStore(parent.m_nview.GetZDO());
        LineageRecord known = BreedingStore.ReadLineage(stored);
        if (known != null)
        {
            return known;
        }
        string token = Token(parent.m_nview);
        return token.Length > 0 ? Lineage.Wild(token) : null;
    }

    private static string Token(ZNetView view)
    {
        try
        {
            // Any exception becomes "", so a failed identity lookup leaves the animal without a
            // token and does not abort the birth or the sire capture.
            return CyribexInstanceIdentity.Ensure(view, InstanceKey, false).Token?.Value ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    private static string NameOf(global::Character character)
    {
        if (character == null)
        {
            return "";
        }
        Tameable tamed = character.GetComponent<Tameable>();
        // A tame animal's custom text name wins over the character's m_name.
        string text = tamed != null ? tamed.GetText() : "";
        return !string.IsNullOrEmpty(text) ? text : character.m_name;
    }

    /// <summary>The highest-husbandry living player within keeper range; "" when none or husbandry is off.</summary>
    private static string BreederName(UnityEngine.Vector3 position)
    {
        if (!NativeHusbandry.Active)
        {
            return "";
        }
        Player best = null;
        // Starting at -1 lets a player with skill 0 qualify; with strict >, the first player found
        // keeps a tie.
        float bestSkill = -1f;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null || player.IsDead())
            {
                continue;
            }
            float range = HusbandrySettings.KeeperRange.Value;
            // Compares squared distances against the squared keeper range, so no square root is
            // taken.
            if ((player.transform.position - position).sqrMagnitude > range * range)
            {
                continue;
            }
            float skill = HusbandrySkill.Of(player);
            if (skill > bestSkill)
            {
                best = player;
                bestSkill = skill;
            }
        }
        return best != null ? best.GetPlayerName() : "";
    }
}
