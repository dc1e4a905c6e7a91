// Stand-in for the game's assembly (assembly_valheim): characters, players, skills, hits and death drops.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    /// <summary>
    /// A single number here; the game's HitData carries a set of damage types, and GetTotalDamage
    /// sums them.
    /// </summary>
    public float m_damage;
    public Vector3 m_point;
    public ZDOID m_attacker;

    public float GetTotalDamage() => m_damage;
    public void ApplyModifier(float multiplier) => m_damage *= multiplier;

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go != null ? go.GetComponent<Character>() : null;
    }

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null && attacker.m_nview != null && attacker.m_nview.IsValid()
            ? attacker.m_nview.GetZDO().m_uid : ZDOID.None;
    }
}

/// <summary>A living creature: level, tame flag, health and death kept in its ZDO.</summary>
public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public float m_health = 10f;
    public float m_speed = 2f;
    public float m_runSpeed = 5f;
    public float m_radius = 0.5f;
    public ZNetView m_nview;
    public HitData m_lastHit;
    public int m_level = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid())
        {
            m_level = m_nview.GetZDO().GetInt(ZDOVars.s_level, m_level);
            m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        }
        s_characters.Add(this);
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;

    private bool Valid => m_nview != null && m_nview.IsValid();

    public virtual bool IsPlayer() => false;
    public int GetLevel() => m_level;

    public void SetLevel(int level)
    {
        m_level = level;
        if (Valid) m_nview.GetZDO().Set(ZDOVars.s_level, level);
    }

    public bool IsTamed() => Valid && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);

    public void SetTamed(bool tamed)
    {
        if (Valid) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    public bool IsDead() => Valid && m_nview.GetZDO().GetBool(ZDOVars.s_dead);
    public float GetHealth() => Valid ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void SetHealth(float health)
    {
        if (Valid) m_nview.GetZDO().Set(ZDOVars.s_health, health);
    }

    public float GetRadius() => m_radius;
    public Vector3 GetTopPoint() => transform.position + Vector3.up * (m_radius * 2f);
    public string GetHoverName() => Localization.instance.Localize(m_name);

    public void Damage(HitData hit)
    {
        if (Valid) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    /// <summary>Takes the hit's damage on the owner; dies at zero health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (!Valid || !m_nview.IsOwner() || IsDead() || hit == null) return;
        m_lastHit = hit;
        // The hit's damage is taken in full here, with none of the resistances or modifiers the
        // game applies before lowering health.
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (GetHealth() <= 0f) OnDeath();
    }

    /// <summary>Marks the ZDO dead, drops the CharacterDrop loot and removes the object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (Valid)
        {
            if (!m_nview.IsOwner()) return;
            m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        }
        CharacterDrop drop = GetComponent<CharacterDrop>();
        if (drop != null) drop.OnDeath();
        if (m_nview != null) m_nview.Destroy();
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public class Humanoid : Character
{
    public EffectList m_consumeItemEffects = new EffectList();
    public Inventory m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;
}

/// <summary>A player: id and name in the ZDO, skills, known materials and the messages shown to it.</summary>
public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    private static readonly List<Player> s_players = new List<Player>();
    public static Player m_localPlayer;
    // Saved with the player's profile.
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();

    public Skills m_skills;
    public HashSet<string> m_knownMaterial;
    // The last 50 messages shown to this player, oldest first.
    public List<string> m_messages;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
        m_skills = new Skills();
        m_knownMaterial = new HashSet<string>();
        m_messages = new List<string>();
        s_players.Add(this);
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (zdo.GetLong(ZDOVars.s_playerID) == 0L) zdo.Set(ZDOVars.s_playerID, zdo.m_uid.UserID * 1000000L + zdo.m_uid.ID);
        // The first player this peer owns becomes the local player.
        if (m_localPlayer == null && m_nview.IsOwner()) m_localPlayer = this;
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;

    public void SetPlayerID(long playerID, string name)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_playerID, playerID);
        m_nview.GetZDO().Set(ZDOVars.s_playerName, name);
    }

    public long GetPlayerID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_playerID) : 0L;

    public string GetPlayerName()
        => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_playerName, m_name) : m_name;

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        // Only recorded here: nothing is shown on screen, and the type, amount and icon are
        // ignored.
        m_messages.Add(msg);
        if (m_messages.Count > 50) m_messages.RemoveAt(0);
    }

    public Skills GetSkills() => m_skills;
    public float GetSkillLevel(Skills.SkillType skill) => m_skills.GetSkillLevel(skill);
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);

    /// <summary>CanBuild: every resource in the inventory; CanAlmostBuild: some of each; IsKnown: every resource known.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        foreach (Piece.Requirement requirement in piece.m_resources)
        {
            if (requirement == null || requirement.m_resItem == null) continue;
            string name = requirement.m_resItem.m_itemData.m_shared.m_name;
            bool ok;
            switch (mode)
            {
                case RequirementMode.IsKnown: ok = m_knownMaterial.Contains(name); break;
                case RequirementMode.CanAlmostBuild: ok = m_inventory.HaveItem(name); break;
                default: ok = m_inventory.CountItems(name) >= requirement.m_amount; break;
            }
            if (!ok) return false;
        }
        return true;
    }
}

/// <summary>Skill levels: raising adds to an accumulator; a level is gained each time it passes the next threshold.</summary>
public class Skills
{
    // Any int is a valid skill type (new types are registered by casting a number).
    public enum SkillType { None = 0 }

    public class Skill
    {
        public float m_level;
        public float m_accumulator;
    }

    public const float MaxLevel = 100f;
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();

    private Skill Get(SkillType type)
    {
        if (!m_skillData.TryGetValue(type, out Skill skill)) m_skillData[type] = skill = new Skill();
        return skill;
    }

    public float GetSkillLevel(SkillType type) => m_skillData.TryGetValue(type, out Skill skill) ? skill.m_level : 0f;
    public float GetSkillFactor(SkillType type) => GetSkillLevel(type) / MaxLevel;

    // The accumulator needed for the next level.
    public static float Threshold(float level) => 1f + Mathf.Floor(level) * 0.5f;

    public void RaiseSkill(SkillType type, float factor = 1f)
    {
        if (type == SkillType.None || factor <= 0f) return;
        Skill skill = Get(type);
        skill.m_accumulator += factor;
        while (skill.m_level < MaxLevel && skill.m_accumulator >= Threshold(skill.m_level))
        {
            skill.m_accumulator -= Threshold(skill.m_level);
            skill.m_level = Mathf.Min(MaxLevel, Mathf.Floor(skill.m_level) + 1f);
        }
        if (skill.m_level >= MaxLevel) skill.m_accumulator = 0f;
    }

    public void SetSkillLevel(SkillType type, float level)
    {
        Skill skill = Get(type);
        skill.m_level = Mathf.Clamp(level, 0f, MaxLevel);
        skill.m_accumulator = 0f;
    }
}

/// <summary>The loot a creature drops on death.</summary>
public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
    }

    public List<Drop> m_drops = new List<Drop>();
    public Character m_character;

    private void Awake()
    {
        m_character = GetComponent<Character>();
    }

    /// <summary>Each drop by its chance, with an amount between its min and max.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        foreach (Drop drop in m_drops)
        {
            if (drop == null || drop.m_prefab == null || UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return list;
    }

    public void OnDeath() => DropItems(GenerateDropList(), transform.position + Vector3.up * 0.5f, 0.5f);

    /// <summary>Items spawn as stacks up to their stack size; other prefabs one per unit.</summary>
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (KeyValuePair<GameObject, int> drop in drops)
        {
            ItemDrop item = drop.Key.GetComponent<ItemDrop>();
            int left = drop.Value;
            while (left > 0)
            {
                Vector3 spot = centerPos + new Vector3(UnityEngine.Random.Range(-dropArea, dropArea), 0f, UnityEngine.Random.Range(-dropArea, dropArea));
                GameObject go = UnityEngine.Object.Instantiate(drop.Key, spot, Quaternion.identity);
                int amount = 1;
                ItemDrop placed = item != null ? go.GetComponent<ItemDrop>() : null;
                if (placed != null)
                {
                    amount = Math.Min(left, Math.Max(1, placed.m_itemData.m_shared.m_maxStackSize));
                    placed.m_itemData.m_stack = amount;
                    placed.Save();
                }
                left -= amount;
            }
        }
    }
}

/// <summary>Effect prefabs spawned at a point.</summary>
public class EffectList
{
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f,
        int variant = -1, ZDOID gamepadEffectsExclusiveToPlayer = default(ZDOID))
    {
        // The variant and gamepad arguments are ignored here, so every enabled effect is spawned
        // regardless of variant.
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(effect.m_prefab, basePos, baseRot);
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            go.transform.localScale = go.transform.localScale * scale;
            created.Add(go);
        }
        return created.ToArray();
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public string m_lastTrigger = "";
    /// <summary>
    /// Only the last trigger name is stored here; no animator is driven and nothing is synced to
    /// other peers.
    /// </summary>
    public void SetTrigger(string name) => m_lastTrigger = name;
}

public class VisEquipment : MonoBehaviour
{
    public int m_modelIndex;
    public int GetModelIndex() => m_modelIndex;
}
