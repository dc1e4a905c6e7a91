// Stand-in for the Crucible framework: skill definitions mapped from GrindstoneSkills names and skills added to the game.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    public sealed class SkillDefinition
    {
        internal SkillDefinition(string sourceSkill, string productId, string name, string description, string identity)
        {
            SourceSkill = sourceSkill; ProductId = productId; Name = name; Description = description;
            Identity = identity; PublishKey = identity + "_level";
        }

        public string SourceSkill { get; }
        public string ProductId { get; }
        public string Name { get; }
        public string Description { get; }
        /// <summary>The skill's own name, e.g. "cyribex_husbandry".</summary>
        public string Identity { get; }
        /// <summary>The key the level is published under, e.g. "cyribex_husbandry_level".</summary>
        public string PublishKey { get; }
    }

    /// <summary>Maps a GrindstoneSkills skill ("grindstone_x") onto the framework's own ("cyribex_x").</summary>
    public static class GrindstoneSkillsMap
    {
        private const string SourcePrefix = "grindstone_";

        public static SkillDefinition Definition(string sourceSkill, string productId, string name, string description)
        {
            if (sourceSkill == null || !sourceSkill.StartsWith(SourcePrefix, StringComparison.Ordinal) ||
                sourceSkill.Length == SourcePrefix.Length)
                throw new ArgumentException("Not a GrindstoneSkills skill name: " + sourceSkill, nameof(sourceSkill));
            string identity = "cyribex_" + sourceSkill.Substring(SourcePrefix.Length).ToLowerInvariant();
            return new SkillDefinition(sourceSkill, productId, name, description, identity);
        }
    }

    public sealed class CyribexSkill : IDisposable
    {
        private readonly Func<Sprite> icon;

        internal CyribexSkill(SkillDefinition definition, global::Skills.SkillType type, Func<Sprite> icon)
        { Definition = definition; Type = type; this.icon = icon; }

        public SkillDefinition Definition { get; }
        public global::Skills.SkillType Type { get; }
        public bool IsDisposed { get; private set; }
        public Sprite Icon => icon?.Invoke();

        /// <summary>The local player's level in this skill, 0 without a local player.</summary>
        public float Local()
        {
            global::Player player = global::Player.m_localPlayer;
            return player != null ? Of(player) : 0f;
        }

        public float Of(global::Player player)
        {
            if (player == null || IsDisposed) return 0f;
            // Another peer's player: the level its owner published on the player's ZDO.
            ZNetView view = player.m_nview;
            if (view != null && view.IsValid() && !view.IsOwner()) return view.GetZDO().GetFloat(Definition.PublishKey, 0f);
            global::Skills skills = player.GetSkills();
            return skills != null ? skills.GetSkillLevel(Type) : 0f;
        }

        public void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            CyribexSkills.Remove(this);
        }
    }

    public static class CyribexSkills
    {
        private static readonly Dictionary<string, CyribexSkill> skills = new Dictionary<string, CyribexSkill>(StringComparer.Ordinal);

        public static IReadOnlyCollection<CyribexSkill> Registered => skills.Values;

        /// <summary>Adds the skill under a game skill type derived stably from its identity (FNV-1a, above the game's own).</summary>
        public static CyribexSkill Register(SkillDefinition definition, Func<Sprite> icon)
        {
            if (definition == null) throw new ArgumentNullException(nameof(definition));
            if (skills.ContainsKey(definition.Identity)) throw new InvalidOperationException("Skill already registered: " + definition.Identity);
            uint hash = 2166136261;
            foreach (char c in definition.Identity) { hash ^= c; hash *= 16777619; }
            var type = (global::Skills.SkillType)(1000 + (int)(hash % 1000000000u));
            var skill = new CyribexSkill(definition, type, icon);
            skills.Add(definition.Identity, skill);
            CrucibleFramePump.Ensure();
            return skill;
        }

        /// <summary>Each frame: the local player's levels go onto its ZDO under each skill's publish key.</summary>
        internal static void Publish()
        {
            global::Player local = global::Player.m_localPlayer;
            if (skills.Count == 0 || local == null || local.m_nview == null || !local.m_nview.IsValid() || !local.m_nview.IsOwner()) return;
            ZDO zdo = local.m_nview.GetZDO();
            foreach (CyribexSkill skill in skills.Values)
            {
                float level = skill.Of(local);
                if (zdo.GetFloat(skill.Definition.PublishKey, -1f) != level) zdo.Set(skill.Definition.PublishKey, level);
            }
        }

        internal static void Remove(CyribexSkill skill)
        {
            if (skills.TryGetValue(skill.Definition.Identity, out var live) && live == skill) skills.Remove(skill.Definition.Identity);
        }

        internal static void Reset()
        {
            foreach (var skill in new List<CyribexSkill>(skills.Values)) skill.Dispose();
            skills.Clear();
        }
    }
}
