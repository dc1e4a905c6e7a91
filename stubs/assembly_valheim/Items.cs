// Stand-in for the game's assembly (assembly_valheim): items, inventories, containers and the item database.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

/// <summary>An item lying in the world; its data is saved in its ZDO.</summary>
public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, Trophy }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public float m_food;
            public int m_maxStackSize = 1;
            public Sprite[] m_icons = new Sprite[0];
            public PieceTable m_buildPieces;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public Vector2i m_gridPos;
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public Sprite GetIcon()
        {
            Sprite[] icons = m_shared.m_icons;
            return icons != null && icons.Length > 0 ? icons[Mathf.Clamp(m_variant, 0, icons.Length - 1)] : null;
        }
    }

    internal static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    public ItemData m_itemData = new ItemData();
    public ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        // Each instance owns its data; the shared part stays shared with the prefab.
        m_itemData = m_itemData.Clone();
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject));
        s_instances.Add(this);
        Load();
    }

    private void OnDestroy() => s_instances.Remove(this);

    private void Load()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        m_itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, m_itemData.m_stack);
        m_itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, m_itemData.m_quality);
        string data = zdo.GetString(ZDOVars.s_data, "");
        if (data.Length == 0) return;
        var package = new ZPackage(data);
        m_itemData.m_customData.Clear();
        for (int i = package.ReadInt(); i > 0; i--)
        {
            string key = package.ReadString();
            m_itemData.m_customData[key] = package.ReadString();
        }
    }

    /// <summary>
    /// ItemDrop.Save keeps only the stack, quality and custom data in the ZDO. The game's ItemDrop
    /// also stores durability, variant and crafter there.
    /// </summary>
    public void Save()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_stack, m_itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, m_itemData.m_quality);
        var package = new ZPackage();
        package.Write(m_itemData.m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_itemData.m_customData)
        {
            package.Write(pair.Key);
            package.Write(pair.Value);
        }
        zdo.Set(ZDOVars.s_data, package.GetBase64());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_itemData.m_shared.m_name + (m_itemData.m_stack > 1 ? " x" + m_itemData.m_stack : "");
        return Localization.instance.Localize(text);
    }

    public void SetQuality(int quality)
    {
        m_itemData.m_quality = quality;
        Save();
    }

    // Takes one off the stack; the last one destroys the drop.
    internal void RemoveOne()
    {
        if (m_itemData.m_stack > 1)
        {
            m_itemData.m_stack--;
            Save();
        }
        else if (m_nview != null) m_nview.Destroy();
        else UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>A grid of item stacks.</summary>
public class Inventory
{
    public string m_name;
    public Sprite m_bkg;
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Action m_onChanged;

    public Inventory(string name, Sprite bkg, int width, int height)
    {
        m_name = name;
        m_bkg = bkg;
        m_width = width;
        m_height = height;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int NrOfItems() => m_inventory.Count;

    public ItemDrop.ItemData GetItemAt(int x, int y)
        => m_inventory.Find(i => i.m_gridPos.x == x && i.m_gridPos.y == y);

    private static bool Same(ItemDrop.ItemData a, ItemDrop.ItemData b)
        => a.m_shared.m_name == b.m_shared.m_name && a.m_quality == b.m_quality;

    private static int MaxStack(ItemDrop.ItemData item) => Math.Max(1, item.m_shared.m_maxStackSize);

    private bool EmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (GetItemAt(x, y) == null)
                {
                    slot = new Vector2i(x, y);
                    return true;
                }
        slot = default(Vector2i);
        return false;
    }

    /// <summary>Whether the stack fits: room on equal stacks plus empty slots.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1)
    {
        if (stack <= 0) stack = item.m_stack;
        int max = MaxStack(item);
        int room = (m_width * m_height - m_inventory.Count) * max;
        foreach (ItemDrop.ItemData held in m_inventory)
            if (Same(held, item)) room += Math.Max(0, max - held.m_stack);
        return room >= stack;
    }

    /// <summary>Tops up equal stacks, then fills empty slots; false (nothing added) when it does not fit.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item)
    {
        if (item == null || !CanAddItem(item, item.m_stack)) return false;
        int left = item.m_stack;
        int max = MaxStack(item);
        foreach (ItemDrop.ItemData held in m_inventory)
        {
            if (left <= 0) break;
            if (!Same(held, item)) continue;
            int moved = Math.Min(left, max - held.m_stack);
            if (moved <= 0) continue;
            held.m_stack += moved;
            left -= moved;
        }
        while (left > 0 && EmptySlot(out Vector2i slot))
        {
            ItemDrop.ItemData placed = item.Clone();
            placed.m_stack = Math.Min(left, max);
            placed.m_gridPos = slot;
            m_inventory.Add(placed);
            left -= placed.m_stack;
        }
        Changed();
        return true;
    }

    /// <summary>Puts `amount` of the item at a slot: a new stack there or on an equal stack.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool skipValidPositionCheck)
    {
        if (item == null || amount <= 0) return false;
        if (!skipValidPositionCheck && (x < 0 || y < 0 || x >= m_width || y >= m_height)) return false;
        int max = MaxStack(item);
        ItemDrop.ItemData held = GetItemAt(x, y);
        bool all;
        if (held == null)
        {
            held = item.Clone();
            held.m_stack = Math.Min(amount, max);
            held.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(held);
            all = held.m_stack == amount;
        }
        else if (Same(held, item))
        {
            int moved = Math.Min(amount, max - held.m_stack);
            held.m_stack += Math.Max(0, moved);
            all = moved == amount;
        }
        else return false;
        Changed();
        return all;
    }

    public bool RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        bool removed = false;
        foreach (ItemDrop.ItemData held in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (held.m_shared.m_name != name || (itemQuality >= 0 && held.m_quality != itemQuality)) continue;
            int taken = Math.Min(amount, held.m_stack);
            held.m_stack -= taken;
            amount -= taken;
            removed = true;
            if (held.m_stack <= 0) m_inventory.Remove(held);
        }
        if (removed) Changed();
        return removed;
    }

    public int CountItems(string name, int quality = -1)
    {
        int count = 0;
        foreach (ItemDrop.ItemData held in m_inventory)
            if (held.m_shared.m_name == name && (quality < 0 || held.m_quality == quality)) count += held.m_stack;
        return count;
    }

    /// <summary>
    /// Items in this stub carry no world level, so matchWorldLevel has no effect here, nor does
    /// worldLevelBased in RemoveItem. In the game both arguments take the items' world level into
    /// account.
    /// </summary>
    public bool HaveItem(string name, bool matchWorldLevel = true) => CountItems(name) > 0;

    /// <summary>
    /// Each item is written as prefab name, stack, x, y, quality and custom data. There is no
    /// leading version number and no durability, variant or crafter field, so this is not the
    /// game's inventory save format and only this stub's Load reads it back.
    /// </summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            GameObject prefab = item.m_dropPrefab != null ? item.m_dropPrefab
                : ObjectDB.instance != null ? ObjectDB.instance.m_items.Find(i => i != null
                    && i.GetComponent<ItemDrop>()?.m_itemData.m_shared == item.m_shared) : null;
            pkg.Write(prefab != null ? Utils.GetPrefabName(prefab) : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_gridPos.x);
            pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_customData.Count);
            foreach (KeyValuePair<string, string> pair in item.m_customData)
            {
                pkg.Write(pair.Key);
                pkg.Write(pair.Value);
            }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg) => Load(pkg, true);

    /// <summary>Reads what Save wrote; items are looked up by prefab name in the ObjectDB.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg, bool clear)
    {
        if (clear) m_inventory.Clear();
        for (int count = pkg.ReadInt(); count > 0; count--)
        {
            string prefabName = pkg.ReadString();
            int stack = pkg.ReadInt();
            int x = pkg.ReadInt();
            int y = pkg.ReadInt();
            int quality = pkg.ReadInt();
            var custom = new Dictionary<string, string>();
            for (int n = pkg.ReadInt(); n > 0; n--)
            {
                string key = pkg.ReadString();
                custom[key] = pkg.ReadString();
            }
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null) continue;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_quality = quality;
            item.m_customData = custom;
            AddItem(item, stack, x, y, true);
        }
        Changed();
    }

    private void Changed() => m_onChanged?.Invoke();
}

/// <summary>A chest: an inventory saved in its ZDO, opened in the InventoryGui.</summary>
public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Public }

    public string m_name = "Container";
    public int m_width = 4;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public ZNetView m_nview;
    public Piece m_piece;
    public Inventory m_inventory;
    private bool m_loading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        m_piece = GetComponentInParent<Piece>();
        m_inventory = new Inventory(m_name, null, m_width, m_height);
        m_inventory.m_onChanged = OnContainerChanged;
        if (m_nview == null || !m_nview.IsValid()) return;
        string items = m_nview.GetZDO().GetString(ZDOVars.s_items, "");
        if (items.Length == 0) return;
        m_loading = true;
        try { m_inventory.Load(new ZPackage(items)); }
        finally { m_loading = false; }
    }

    private void OnContainerChanged()
    {
        if (m_loading || m_nview == null || !m_nview.IsOwner()) return;
        var pkg = new ZPackage();
        m_inventory.Save(pkg);
        m_nview.GetZDO().Set(ZDOVars.s_items, pkg.GetBase64());
    }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Public opens for all; private only for the piece's creator.</summary>
    public bool CheckAccess(long playerID)
        => m_privacy == PrivacySetting.Public || (m_piece != null && m_piece.GetCreator() == playerID);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !(character is Player player)) return false;
        if (!CheckAccess(player.GetPlayerID()))
        {
            player.Message(MessageHud.MessageType.Center, "You may not open this.");
            return true;
        }
        if (InventoryGui.instance != null) InventoryGui.instance.Show(this);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name + (m_inventory != null && m_inventory.NrOfItems() == 0 ? " ( empty )" : "") + "\n[E] Open";
        return Localization.instance.Localize(text);
    }
}

/// <summary>The item prefabs by name.</summary>
public class ObjectDB : MonoBehaviour
{
    private static ObjectDB s_instance;
    public List<GameObject> m_items = new List<GameObject>();

    public static ObjectDB instance => s_instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
        => m_items.Find(item => item != null && item.name.GetStableHashCode() == hash);
}
