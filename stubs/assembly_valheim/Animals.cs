// Stand-in for the game's assembly (assembly_valheim): creature AI, taming, procreation and growing up, stepped by the frame loop.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Straight-line paths: this world has no navigation mesh.</summary>
public class Pathfinding : MonoBehaviour
{
    public enum AgentType { Humanoid }

    private static Pathfinding s_instance;
    public static Pathfinding instance => s_instance;

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public bool GetPath(Vector3 from, Vector3 to, List<Vector3> path, AgentType agentType, bool requireFullPath = false,
        bool cleanup = true, bool havePath = false)
    {
        if (path != null)
        {
            path.Clear();
            path.Add(from);
            path.Add(to);
        }
        // Always true here, with the path made of just the two end points; the game's pathfinder
        // can return false when no path is found, so HavePath never fails in this stub.
        return true;
    }
}

/// <summary>Moves its creature on the owner; movement is a straight walk at the character's speed.</summary>
public class BaseAI : MonoBehaviour
{
    public static List<BaseAI> BaseAIInstances = new List<BaseAI>();

    public ZNetView m_nview;
    public Character m_character;
    public ZSyncAnimation m_animator;
    public Tameable m_tamable;
    public Pathfinding.AgentType m_pathAgentType;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Awake()
    {
        BaseAIInstances.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_animator = GetComponent<ZSyncAnimation>();
        m_tamable = GetComponent<Tameable>();
        if (m_nview != null && m_nview.IsOwner() && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.NowTicks);
    }

    public virtual void OnDestroy() => BaseAIInstances.Remove(this);

    private void Update()
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        UpdateAI(Time.deltaTime);
    }

    public virtual void UpdateAI(float dt) { }

    public TimeSpan GetTimeSinceSpawned()
    {
        if (m_nview == null || !m_nview.IsValid()) return TimeSpan.Zero;
        long spawned = m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime);
        return spawned == 0L ? TimeSpan.Zero : new TimeSpan(ZNet.NowTicks - spawned);
    }

    public bool HavePath(Vector3 target)
        => Pathfinding.instance == null || Pathfinding.instance.GetPath(transform.position, target, null, m_pathAgentType);

    /// <summary>True once within `dist` (horizontally) of the point; otherwise takes one step towards it.</summary>
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 offset = point - transform.position;
        offset.y = 0f;
        if (offset.magnitude <= dist)
        {
            StopMoving();
            return true;
        }
        float speed = m_character != null ? (run ? m_character.m_runSpeed : m_character.m_speed) : 1f;
        float step = Mathf.Min(speed * dt, offset.magnitude);
        LookAt(point);
        // The position is set directly each step here; in the game the AI steers the character by
        // a move direction and the character's own movement carries it.
        transform.position = transform.position + offset.normalized * step;
        return false;
    }

    // Nothing in this world to avoid: the same straight walk.
    public bool MoveAndAvoid(float dt, Vector3 point, float dist, bool run) => MoveTo(dt, point, dist, run);

    /// <summary>
    /// Empty here; in the game this clears the character's movement so the creature halts, so
    /// MoveTo reports arrival without anything stopping.
    /// </summary>
    public void StopMoving() { }

    public void LookAt(Vector3 point)
    {
        Vector3 direction = point - transform.position;
        direction.y = 0f;
        if (direction.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(direction);
    }

    public bool IsLookingAt(Vector3 point, float minAngle)
    {
        Vector3 direction = point - transform.position;
        direction.y = 0f;
        Vector3 forward = transform.forward;
        forward.y = 0f;
        if (direction.sqrMagnitude < 1e-6f) return true;
        double cos = Vector3.Dot(forward.normalized, direction.normalized);
        return Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos))) * (180.0 / Math.PI) <= minAngle;
    }

    /// <summary>Two sides: players with tamed creatures, and wild creatures.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool aWild = !a.IsPlayer() && !a.IsTamed();
        bool bWild = !b.IsPlayer() && !b.IsTamed();
        // Only the player-or-tame split decides here; the game compares the characters' factions
        // instead.
        return aWild != bWild;
    }
}

/// <summary>Eats food drops it finds while hungry and follows its follow target.</summary>
public class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeRange = 2f;
    public float m_consumeSearchRange = 5f;
    public float m_consumeSearchInterval = 10f;
    public float m_consumeSearchTimer;
    public Action<ItemDrop> m_onConsumedItem;
    public ItemDrop m_consumeTarget;
    public GameObject m_follow;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Awake()
    {
        base.Awake();
    }

    public override void UpdateAI(float dt)
    {
        if (m_character != null && m_character.IsDead()) return;
        if (UpdateConsumeItem(m_character as Humanoid, dt)) return;
        if (m_follow != null)
        {
            float distance = Utils.DistanceXZ(transform.position, m_follow.transform.position);
            MoveTo(dt, m_follow.transform.position, 3f, distance > 10f);
            return;
        }
        StopMoving();
    }

    public void SetFollowTarget(GameObject go) => m_follow = go;
    public GameObject GetFollowTarget() => m_follow;

    /// <summary>
    /// Every search interval (timer reset to 0) a hungry creature picks the closest food drop in range;
    /// it then walks to it and eats one. True while busy with food.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            if (m_tamable != null && !m_tamable.IsHungry()) return false;
            m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (m_consumeTarget == null) return false;
        Vector3 food = m_consumeTarget.transform.position;
        if (!MoveTo(dt, food, m_consumeRange, false)) return true;
        LookAt(food);
        if (!IsLookingAt(food, 20f)) return true;
        ItemDrop eaten = m_consumeTarget;
        m_consumeTarget = null;
        m_onConsumedItem?.Invoke(eaten);
        if (m_animator != null) m_animator.SetTrigger("consume");
        eaten.RemoveOne();
        return true;
    }

    private ItemDrop FindClosestConsumableItem(float maxRange)
    {
        ItemDrop best = null;
        float bestDistance = maxRange;
        foreach (ItemDrop drop in ItemDrop.s_instances)
        {
            if (drop == null || !CanConsume(drop)) continue;
            float distance = Vector3.Distance(transform.position, drop.transform.position);
            if (distance > bestDistance) continue;
            best = drop;
            bestDistance = distance;
        }
        return best;
    }

    private bool CanConsume(ItemDrop drop)
        => m_consumeItems.Exists(food => food != null && food.m_itemData.m_shared.m_name == drop.m_itemData.m_shared.m_name);
}

/// <summary>Feeding and taming: a fed, untamed creature counts its taming time down until tame.</summary>
public class Tameable : MonoBehaviour
{
    // The tamed creature whose rename an alternate interact asked for; SetName answers it.
    public static Tameable m_renaming;

    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public bool m_commandable;
    public float m_tamingSpeedMultiplierRange = 60f;
    public float m_tamingUpdateInterval = 3f;
    // Above zero for a summoned creature (not used by this stand-in's steps).
    public float m_unsummonDistance;
    public ZNetView m_nview;
    public Character m_character;
    public MonsterAI m_monsterAI;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
        if (m_monsterAI != null) m_monsterAI.m_onConsumedItem += OnConsumedItem;
        if (m_nview != null && m_nview.IsValid()) InvokeRepeating(nameof(TamingUpdate), m_tamingUpdateInterval, m_tamingUpdateInterval);
    }

    private bool Valid => m_nview != null && m_nview.IsValid();

    private void TamingUpdate()
    {
        if (!Valid || !m_nview.IsOwner() || IsTamed() || IsHungry() || (m_character != null && m_character.IsDead())) return;
        DecreaseRemainingTime(m_tamingUpdateInterval);
    }

    /// <summary>One taming step; tames when the remaining time reaches zero.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DecreaseRemainingTime(float time)
    {
        if (!Valid) return;
        float left = Mathf.Max(0f, GetRemainingTime() - time);
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, left);
        if (left <= 0f) Tame();
    }

    public float GetRemainingTime() => Valid ? m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) : m_tamingTime;

    /// <summary>Hungry when never fed or the last feeding is more than m_fedDuration ago.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsHungry()
    {
        if (!Valid || ZNet.instance == null) return false;
        long last = m_nview.GetZDO().GetLong(ZDOVars.s_tameLastFeeding);
        if (last == 0L) return true;
        return (ZNet.NowTicks - last) / (double)TimeSpan.TicksPerSecond > m_fedDuration;
    }

    public void ResetFeedingTimer()
    {
        if (Valid && ZNet.instance != null) m_nview.GetZDO().Set(ZDOVars.s_tameLastFeeding, ZNet.NowTicks);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnConsumedItem(ItemDrop item)
    {
        if (!Valid || !m_nview.IsOwner()) return;
        ResetFeedingTimer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Tame()
    {
        if (!Valid || !m_nview.IsOwner() || m_character == null || IsTamed()) return;
        m_character.SetTamed(true);
    }

    public bool IsTamed() => m_character != null && m_character.IsTamed();

    // The name given to the creature ("" when none).
    public string GetText() => Valid ? m_nview.GetZDO().GetString(ZDOVars.s_tamedName, "") : "";

    public void SetName(string name)
    {
        if (Valid) m_nview.GetZDO().Set(ZDOVars.s_tamedName, name ?? "");
        if (m_renaming == this) m_renaming = null;
    }

    public string GetHoverName()
    {
        string given = IsTamed() ? GetText() : "";
        return given.Length > 0 ? given : m_character != null ? m_character.GetHoverName() : "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (!Valid) return "";
        string text = GetHoverName();
        string fed = IsHungry() ? "Hungry" : "Fed";
        if (IsTamed())
            text += " ( Tame, " + fed + " )\n[E] " + (m_commandable ? "Follow / Stay" : "Pet") + "\n[Alt E] Rename";
        else
        {
            int percent = (int)((1f - GetRemainingTime() / Mathf.Max(1e-3f, m_tamingTime)) * 100f);
            text += " ( Taming " + percent + "%, " + fed + " )";
        }
        return Localization.instance.Localize(text);
    }

    /// <summary>Tamed only: alternate asks for a rename; otherwise a commandable creature follows or stays, others are petted.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!Valid || hold || !IsTamed()) return false;
        if (alt)
        {
            m_renaming = this;
            return true;
        }
        if (m_commandable) Command(user);
        else (user as Player)?.Message(MessageHud.MessageType.Center, GetHoverName() + " is happy");
        return true;
    }

    public void Command(Humanoid user)
    {
        if (m_monsterAI == null || user == null) return;
        bool follows = m_monsterAI.GetFollowTarget() == user.gameObject;
        m_monsterAI.SetFollowTarget(follows ? null : user.gameObject);
        (user as Player)?.Message(MessageHud.MessageType.Center, GetHoverName() + (follows ? " stays" : " follows"));
    }
}

/// <summary>
/// Breeding on a timer: a tamed, fed creature with a partner near and room in the area gains love points
/// (unless the chance roll blocks it) and gets pregnant; when due it gives birth to its offspring.
/// </summary>
public class Procreation : MonoBehaviour
{
    public float m_updateInterval = 10f;
    public float m_totalCheckRange = 10f;
    public int m_maxCreatures = 4;
    public float m_partnerCheckRange = 3f;
    public float m_pregnancyChance = 0.5f;
    public float m_pregnancyDuration = 10f;
    public int m_requiredLovePoints = 4;
    public GameObject m_offspring;
    public int m_minOffspringLevel;
    public float m_spawnOffset = 2f;
    public GameObject m_seperatePartner;
    public ZNetView m_nview;
    public Character m_character;
    public Tameable m_tameable;
    public GameObject m_myPrefab;
    public GameObject m_offspringPrefab;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_tameable = GetComponent<Tameable>();
        if (m_nview != null && m_nview.IsValid()) InvokeRepeating(nameof(Procreate), m_updateInterval, m_updateInterval);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Procreate()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_character == null || !m_character.IsTamed()
            || ZNet.instance == null || ZNetScene.instance == null || m_offspring == null) return;
        if (m_offspringPrefab == null)
        {
            m_offspringPrefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(m_offspring));
            m_myPrefab = ZNetScene.instance.GetPrefab(m_nview.GetZDO().GetPrefab());
        }
        if (IsPregnant())
        {
            if (!IsDue()) return;
            ResetPregnancy();
            GiveBirth();
            return;
        }
        if (!ReadyForProcreation()) return;
        Vector3 center = transform.position;
        int count = SpawnSystem.GetNrOfInstances(m_myPrefab, center, m_totalCheckRange, false, false)
            + SpawnSystem.GetNrOfInstances(m_offspringPrefab, center, m_totalCheckRange, false, false);
        if (count >= m_maxCreatures || !HavePartner()) return;
        if (UnityEngine.Random.value < m_pregnancyChance) return;
        ZDO zdo = m_nview.GetZDO();
        int love = zdo.GetInt(ZDOVars.s_lovePoints) + 1;
        if (love >= m_requiredLovePoints)
        {
            zdo.Set(ZDOVars.s_lovePoints, 0);
            MakePregnant();
        }
        else zdo.Set(ZDOVars.s_lovePoints, love);
    }

    private bool HavePartner()
    {
        string partner = m_seperatePartner != null ? m_seperatePartner.name
            : m_myPrefab != null ? m_myPrefab.name : Utils.GetPrefabName(gameObject);
        foreach (Character other in Character.GetAllCharacters())
        {
            if (other == null || other == m_character || other.IsDead()) continue;
            if (Utils.GetPrefabName(other.gameObject) != partner) continue;
            if (Vector3.Distance(other.transform.position, transform.position) <= m_partnerCheckRange) return true;
        }
        return false;
    }

    private void GiveBirth()
    {
        GameObject prefab = m_offspringPrefab != null ? m_offspringPrefab : m_offspring;
        Vector3 spot = transform.position - transform.forward * m_spawnOffset;
        GameObject child = UnityEngine.Object.Instantiate(prefab, spot, transform.rotation);
        int level = Mathf.Max(m_minOffspringLevel, m_character.GetLevel());
        Character young = child.GetComponent<Character>();
        if (young != null)
        {
            young.SetTamed(true);
            young.SetLevel(level);
            return;
        }
        ItemDrop egg = child.GetComponent<ItemDrop>();
        if (egg != null) egg.SetQuality(level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MakePregnant()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_pregnant, ZNet.NowTicks);
    }

    public void ResetPregnancy()
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_pregnant, 0L);
    }

    public bool IsPregnant() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetLong(ZDOVars.s_pregnant) != 0L;

    public bool IsDue()
    {
        if (!IsPregnant()) return false;
        long start = m_nview.GetZDO().GetLong(ZDOVars.s_pregnant);
        return (ZNet.NowTicks - start) / (double)TimeSpan.TicksPerSecond > m_pregnancyDuration;
    }

    public bool ReadyForProcreation()
        => m_character != null && m_character.IsTamed() && !IsPregnant() && (m_tameable == null || !m_tameable.IsHungry());
}

/// <summary>A young creature replaced by its grown prefab once m_growTime has passed since it spawned.</summary>
public class Growup : MonoBehaviour
{
    public class GrownEntry
    {
        public GameObject m_prefab;
        public float m_weight = 1f;
    }

    public float m_growTime = 60f;
    public float m_updateInterval = 5f;
    public bool m_inheritTame = true;
    public GameObject m_grownPrefab;
    public List<GrownEntry> m_altGrownPrefabs;
    public BaseAI m_baseAI;
    public ZNetView m_nview;

    private void Awake()
    {
        m_baseAI = GetComponent<BaseAI>();
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) InvokeRepeating(nameof(GrowUpdate), m_updateInterval, m_updateInterval);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_baseAI == null) return;
        if (m_baseAI.GetTimeSinceSpawned().TotalSeconds <= m_growTime) return;
        GameObject prefab = GrownPrefab();
        if (prefab == null) return;
        Character young = GetComponent<Character>();
        GameObject grown = UnityEngine.Object.Instantiate(prefab, transform.position, transform.rotation);
        Character adult = grown.GetComponent<Character>();
        if (young != null && adult != null)
        {
            if (m_inheritTame) adult.SetTamed(young.IsTamed());
            adult.SetLevel(young.GetLevel());
        }
        m_nview.Destroy();
    }

    // One of the alternates by weight when there are any, else the grown prefab.
    private GameObject GrownPrefab()
    {
        if (m_altGrownPrefabs == null || m_altGrownPrefabs.Count == 0) return m_grownPrefab;
        float total = 0f;
        foreach (GrownEntry entry in m_altGrownPrefabs) total += entry != null ? Mathf.Max(0f, entry.m_weight) : 0f;
        float roll = UnityEngine.Random.value * total;
        foreach (GrownEntry entry in m_altGrownPrefabs)
        {
            if (entry == null) continue;
            roll -= Mathf.Max(0f, entry.m_weight);
            if (roll <= 0f && entry.m_prefab != null) return entry.m_prefab;
        }
        return m_grownPrefab;
    }
}

/// <summary>An egg lying alone (not stacked) in the world hatches m_grownPrefab after m_growTime.</summary>
public class EggGrow : MonoBehaviour
{
    public float m_growTime = 60f;
    public float m_updateInterval = 5f;
    public bool m_tamed = true;
    public GameObject m_grownPrefab;
    public ZNetView m_nview;
    public ItemDrop m_item;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_item = GetComponent<ItemDrop>();
        if (m_nview != null && m_nview.IsValid()) InvokeRepeating(nameof(GrowUpdate), m_updateInterval, m_updateInterval);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowUpdate()
    {
        if (m_nview == null || !m_nview.IsOwner() || m_item == null || m_grownPrefab == null) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_item.m_itemData.m_stack > 1)
        {
            zdo.Set(ZDOVars.s_growStart, 0f);
            return;
        }
        // The start is stored in world seconds.
        float now = (float)(ZNet.NowTicks / (double)TimeSpan.TicksPerSecond);
        float start = zdo.GetFloat(ZDOVars.s_growStart, 0f);
        if (start <= 0f)
        {
            start = now;
            zdo.Set(ZDOVars.s_growStart, start);
        }
        if (now - start <= m_growTime) return;
        GameObject hatched = UnityEngine.Object.Instantiate(m_grownPrefab, transform.position, transform.rotation);
        Character young = hatched.GetComponent<Character>();
        if (young != null)
        {
            young.SetTamed(m_tamed);
            young.SetLevel(m_item.m_itemData.m_quality);
        }
        m_nview.Destroy();
    }
}

public class SpawnSystem : MonoBehaviour
{
    /// <summary>
    /// Live instances of the prefab within maxRange of center: creatures (BaseAI) for a creature prefab,
    /// item drops otherwise. There are no spawn events here, so eventCreaturesOnly selects nothing extra;
    /// procreationOnly counts only creatures that can breed.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetNrOfInstances(GameObject prefab, Vector3 center, float maxRange, bool eventCreaturesOnly, bool procreationOnly)
    {
        if (prefab == null) return 0;
        string name = Utils.GetPrefabName(prefab);
        int count = 0;
        if (prefab.GetComponent<BaseAI>() != null)
        {
            foreach (BaseAI ai in BaseAI.BaseAIInstances)
            {
                if (ai == null || Utils.GetPrefabName(ai.gameObject) != name) continue;
                if (maxRange > 0f && Vector3.Distance(center, ai.transform.position) > maxRange) continue;
                if (procreationOnly && ai.GetComponent<Procreation>() == null) continue;
                count++;
            }
            return count;
        }
        if (procreationOnly) return 0;
        foreach (ItemDrop drop in ItemDrop.s_instances)
        {
            if (drop == null || Utils.GetPrefabName(drop.gameObject) != name) continue;
            if (maxRange > 0f && Vector3.Distance(center, drop.transform.position) > maxRange) continue;
            count++;
        }
        return count;
    }
}
