// Stand-in for the game's assembly (assembly_valheim): build pieces, wear, doors, beehives and wards.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A buildable object; its creator is kept in the ZDO.</summary>
public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Furniture }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
    }

    public string m_name = "";
    public string m_description = "";
    public PieceCategory m_category;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public Sprite m_icon;
    public Requirement[] m_resources = new Requirement[0];
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponentInParent<ZNetView>();

    public long GetCreator() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_creator) : 0L;

    public void SetCreator(long uid)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_creator, uid);
    }

    public bool IsPlacedByPlayer() => GetCreator() != 0L;
}

/// <summary>The pieces a tool can build and those currently offered to a player.</summary>
public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
    public List<Piece> m_availablePieces = new List<Piece>();
    public List<List<Piece>> m_availablePiecesByCategory = new List<List<Piece>>();

    /// <summary>
    /// Offers each enabled piece the player knows (by recipe name or by knowing all its materials);
    /// with hideUnavailable only those it can build now (noPlacementCost skips that check).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAvailable(HashSet<string> knownRecipies, Player player, bool hideUnavailable, bool noPlacementCost)
    {
        m_availablePieces.Clear();
        foreach (List<Piece> group in m_availablePiecesByCategory) group.Clear();
        foreach (GameObject prefab in m_pieces)
        {
            Piece piece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || !piece.m_enabled) continue;
            bool known = (knownRecipies != null && knownRecipies.Contains(piece.m_name))
                || (player != null && player.HaveRequirements(piece, Player.RequirementMode.IsKnown));
            if (!known) continue;
            if (hideUnavailable && !noPlacementCost && (player == null || !player.HaveRequirements(piece, Player.RequirementMode.CanBuild))) continue;
            m_availablePieces.Add(piece);
            int category = (int)piece.m_category;
            while (m_availablePiecesByCategory.Count <= category) m_availablePiecesByCategory.Add(new List<Piece>());
            m_availablePiecesByCategory[category].Add(piece);
        }
    }
}

public class CraftingStation : MonoBehaviour { }

public class CookingStation : MonoBehaviour
{
    public class ItemConversion { public ItemDrop m_from; }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
}

public class TombStone : MonoBehaviour { }

public class Ship : MonoBehaviour
{
    public Rigidbody m_body;

    private void Awake() => m_body = GetComponent<Rigidbody>();
}

/// <summary>Structure health in the ZDO; damage arrives as an RPC and destroys the piece at zero.</summary>
public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone }

    public float m_health = 100f;
    public MaterialType m_materialType;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    /// <summary>
    /// This stub subtracts the hit's total damage as it stands, where the game's WearNTear first
    /// applies its damage modifiers to the hit.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview == null || !m_nview.IsOwner() || hit == null) return;
        float health = GetHealth() - hit.GetTotalDamage();
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f) m_nview.Destroy();
    }
}

/// <summary>Open or closed, kept in the ZDO.</summary>
public class Door : MonoBehaviour
{
    public string m_name = "door";
    public ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    private bool IsOpen() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ZDOVars.s_state) != 0;

    /// <summary>
    /// In this stub any peer opens or closes the door by writing the state straight into the ZDO,
    /// with no key check, where the game's Door checks a key item when one is set and changes its
    /// state through an RPC.
    /// </summary>
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || m_nview == null || !m_nview.IsValid()) return false;
        m_nview.GetZDO().Set(ZDOVars.s_state, IsOpen() ? 0 : 1);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
        => Localization.instance.Localize(m_name + "\n[E] " + (IsOpen() ? "Close" : "Open"));
}

/// <summary>
/// Makes honey by world time: the elapsed seconds add to the product in the ZDO; product above m_secPerUnit
/// becomes one honey per m_secPerUnit (up to m_maxHoney) and starts again from zero; interacting takes the
/// honey out as drops.
/// </summary>
public class Beehive : MonoBehaviour
{
    public string m_name = "Beehive";
    public float m_secPerUnit = 10f;
    public int m_maxHoney = 4;
    public float m_updateInterval = 10f;
    public ItemDrop m_honeyItem;
    public Transform m_spawnPoint;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.Register("RPC_Extract", RPC_Extract);
        InvokeRepeating(nameof(UpdateBees), 1f, m_updateInterval);
    }

    /// <summary>
    /// This stub adds elapsed time with no biome or cover check, where the game's Beehive makes
    /// honey only in its set biome and with enough free space around it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBees()
    {
        if (m_nview == null || !m_nview.IsOwner() || ZNet.instance == null) return;
        ZDO zdo = m_nview.GetZDO();
        long now = ZNet.NowTicks;
        long last = zdo.GetLong(ZDOVars.s_lastTime);
        float elapsed = last == 0L ? 0f : Mathf.Max(0f, (float)new TimeSpan(now - last).TotalSeconds);
        zdo.Set(ZDOVars.s_lastTime, now);
        float product = zdo.GetFloat(ZDOVars.s_product) + elapsed;
        if (product > m_secPerUnit)
        {
            IncreaseLevel((int)(product / m_secPerUnit));
            product = 0f;
        }
        zdo.Set(ZDOVars.s_product, product);
    }

    public int GetHoneyLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level) : 0;

    private void IncreaseLevel(int units)
        => m_nview.GetZDO().Set(ZDOVars.s_level, Mathf.Clamp(GetHoneyLevel() + units, 0, m_maxHoney));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || !m_nview.IsValid()) return false;
        if (GetHoneyLevel() <= 0)
        {
            (character as Player)?.Message(MessageHud.MessageType.Center, Localization.instance.Localize(m_name) + " is empty");
            return false;
        }
        m_nview.InvokeRPC("RPC_Extract");
        return true;
    }

    /// <summary>On the owner: drops the stored honey as items and empties the hive.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Extract(long caller)
    {
        int count = GetHoneyLevel();
        if (!m_nview.IsOwner() || count <= 0 || m_honeyItem == null) return;
        m_nview.GetZDO().Set(ZDOVars.s_level, 0);
        Vector3 spot = m_spawnPoint != null ? m_spawnPoint.position : transform.position + Vector3.up;
        for (int i = 0; i < count; i++)
        {
            Vector3 offset = new Vector3(UnityEngine.Random.Range(-0.3f, 0.3f), 0f, UnityEngine.Random.Range(-0.3f, 0.3f));
            UnityEngine.Object.Instantiate(m_honeyItem.gameObject, spot + offset, Quaternion.identity);
        }
    }
}

/// <summary>A ward: an enabled area whose creator and permitted players have access.</summary>
public class PrivateArea : MonoBehaviour
{
    public static List<PrivateArea> m_allAreas = new List<PrivateArea>();

    public float m_radius = 10f;
    public Piece m_piece;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() => m_allAreas.Remove(this);

    private bool Valid => m_nview != null && m_nview.IsValid();

    public bool IsEnabled() => Valid && m_nview.GetZDO().GetBool(ZDOVars.s_enabled);

    public void SetEnabled(bool enabled)
    {
        if (Valid) m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
    }

    public bool IsInside(Vector3 point, float radius) => Utils.DistanceXZ(transform.position, point) < m_radius + radius;

    public bool IsPermitted(long playerID)
    {
        if (!Valid) return false;
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_permitted);
        for (int i = 0; i < count; i++)
            if (zdo.GetLong("pu_id" + i) == playerID) return true;
        return false;
    }

    public void AddPermitted(long playerID)
    {
        if (!Valid || IsPermitted(playerID)) return;
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_permitted);
        zdo.Set("pu_id" + count, playerID);
        zdo.Set(ZDOVars.s_permitted, count + 1);
    }
}
