// The host's part, and no more: what the game and BepInEx do before and around the plug-in, played on the stand-ins
// under stubs/. It loads Crucible and Shepherd through the BepInEx chain loader, then builds a small world (a server,
// the prefabs the plug-in looks up, the local player) so that the game's Awake calls reach Shepherd's patches.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using ZalraRia.Cyribex.Crucible;
using ShepherdPlugin = ZalraRia.Shepherd.Runtime.Plugin;

namespace ShepherdExample;

/// <summary>
/// Holds what Build creates, so the caller can reach the server, scene, item database and local
/// player after Start. Build sets each property once.
/// </summary>
public sealed class HostWorld
{
    public GameObject Prefabs { get; private set; }
    public ZNet Net { get; private set; }
    public ZNetScene Scene { get; private set; }
    public ObjectDB Database { get; private set; }
    public Player Player { get; private set; }

    /// <summary>Loads Crucible and Shepherd as BepInEx does at game start, writing settings under configPath.</summary>
    public static HostWorld Start(string configPath)
    {
        // This is set before either plug-in loads, so the settings files they create land under
        // configPath. Build runs only after both loads, so the plug-ins are in place when the
        // scene and database wake.
        Paths.ConfigPath = configPath;
        Chainloader.Load(typeof(CrucibleHost));
        Chainloader.Load(typeof(ShepherdPlugin));
        var world = new HostWorld();
        world.Build();
        return world;
    }

    /// <summary>Unloads the plug-ins (OnDestroy runs) and clears the world.</summary>
    public void Stop()
    {
        // Unloads in the reverse order of Start, Shepherd before Crucible.
        Chainloader.Unload(ShepherdPlugin.Guid);
        Chainloader.Unload("com.cyribex.crucible");
        FrameLoop.Reset();
        // The local player is static. Without this reset, a later Start would still see this
        // world's player until its own Build ran.
        Player.m_localPlayer = null;
    }

    private void Build()
    {
        // Prefabs live under an inactive holder so they never wake, as the game's assets don't.
        Prefabs = new GameObject("_Prefabs");
        Prefabs.SetActive(false);
        Net = new GameObject("_ZNet").AddComponent<ZNet>();
        new GameObject("_EnvMan").AddComponent<EnvMan>();
        new GameObject("_Pathfinding").AddComponent<Pathfinding>();
        new GameObject("_InventoryGui").AddComponent<InventoryGui>();
        // The inventory window carries the grid an opened container fills.
        InventoryGui.instance.m_containerGrid = new GameObject("_ContainerGrid", typeof(RectTransform)).AddComponent<InventoryGrid>();

        ItemDrop wood = Item("Wood"), stone = Item("Stone"), resin = Item("Resin"), scraps = Item("LeatherScraps");
        ItemDrop raspberry = Item("Raspberry", ItemDrop.ItemData.ItemType.Consumable);
        ItemDrop trophy = Item("TrophyBoar", ItemDrop.ItemData.ItemType.Trophy);
        // The trophy gets one 64 by 64 sprite as its icon, cut from a blank texture of the same
        // size with the pivot at the corner.
        trophy.m_itemData.m_shared.m_icons = new[] { Sprite.Create(new Texture2D(64, 64), new Rect(0, 0, 64, 64), Vector2.zero) };
        ItemDrop hammer = Item("Hammer");
        // The hammer's build-piece table is a component on the hammer's own prefab.
        hammer.m_itemData.m_shared.m_buildPieces = hammer.gameObject.AddComponent<PieceTable>();
        ItemDrop hide = Item("TrollHide");
        var skin = new Material(Shader.Find("Standard")) { mainTexture = new Texture2D(64, 64) };
        hide.gameObject.AddComponent<MeshRenderer>().sharedMaterial = skin;

        GameObject boar = Creature("Boar", raspberry);
        GameObject piggy = Creature("Boar_piggy", raspberry);
        // Boar and Boar_piggy form a loop: the boar's Procreation yields Boar_piggy, and
        // Boar_piggy's Growup turns it back into the boar prefab.
        piggy.AddComponent<Growup>().m_grownPrefab = boar;
        Procreation procreation = boar.AddComponent<Procreation>();
        procreation.m_offspring = piggy;
        CharacterDrop drops = boar.AddComponent<CharacterDrop>();
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = scraps.gameObject });
        drops.m_drops.Add(new CharacterDrop.Drop { m_prefab = trophy.gameObject });
        // Hens lay eggs that hatch into chicks.
        ItemDrop egg = Item("ChickenEgg");
        GameObject hen = Creature("Hen", raspberry), chick = Creature("Chick", raspberry);
        chick.AddComponent<Growup>().m_grownPrefab = hen;
        egg.gameObject.AddComponent<EggGrow>().m_grownPrefab = chick;
        // Unlike the boar, the hen's offspring is an item. That item is the egg, whose EggGrow
        // yields the chick, whose Growup yields the hen.
        hen.AddComponent<Procreation>().m_offspring = egg.gameObject;

        GameObject player = Prefab("Player");
        player.AddComponent<Player>();

        ItemDrop honey = Item("Honey", ItemDrop.ItemData.ItemType.Consumable);
        GameObject beehive = Prefab("Beehive");
        beehive.AddComponent<Piece>();
        Beehive bees = beehive.AddComponent<Beehive>();
        bees.m_honeyItem = honey;
        bees.m_secPerUnit = 1200f;

        // Every prefab is added while the holder is still inactive, so the scene's Awake already
        // sees the full list. Creatures, pieces, the beehive and the player appear only here,
        // while items appear here and in the database.
        Scene = Wake<ZNetScene>("_ZNetScene", scene => scene.m_prefabs.AddRange(new[]
        {
            Chest("piece_chest_wood"), Chest("piece_chest_barrel"), Station("piece_workbench"), Station("piece_stonecutter"),
            Gate(), Timber("wood_pole", new Vector3(0.2f, 2f, 0.2f)), Timber("wood_beam", new Vector3(2f, 0.2f, 0.2f)),
            boar, piggy, player, wood.gameObject, stone.gameObject, resin.gameObject, scraps.gameObject,
            hen, chick, egg.gameObject,
            raspberry.gameObject, trophy.gameObject, hammer.gameObject, hide.gameObject, beehive, honey.gameObject
        }));
        Database = Wake<ObjectDB>("_ObjectDB", database => database.m_items.AddRange(new[]
        {
            wood.gameObject, stone.gameObject, resin.gameObject, scraps.gameObject, raspberry.gameObject,
            egg.gameObject,
            trophy.gameObject, hammer.gameObject, hide.gameObject, honey.gameObject
        }));
        // Unlike the prefab, the copy has no inactive parent, so it is active and wakes. The world
        // keeps this instance, not the prefab.
        Player = Object.Instantiate(player, Vector3.zero, Quaternion.identity).GetComponent<Player>();
        Player.SetPlayerID(1001, "Host");
    }

    /// <summary>
    /// Every networked prefab goes under the inactive holder with its local transform kept and gets
    /// a ZNetView.
    /// </summary>
    private GameObject Prefab(string name)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(Prefabs.transform, false);
        prefab.AddComponent<ZNetView>();
        return prefab;
    }

    private ItemDrop Item(string name, ItemDrop.ItemData.ItemType type = ItemDrop.ItemData.ItemType.Material)
    {
        ItemDrop item = Prefab(name).AddComponent<ItemDrop>();
        item.m_itemData.m_shared.m_name = name;
        item.m_itemData.m_shared.m_itemType = type;
        item.m_itemData.m_shared.m_maxStackSize = 50;
        // The drop prefab is the item's own object, so a dropped copy points back to this same
        // prefab.
        item.m_itemData.m_dropPrefab = item.gameObject;
        return item;
    }

    private GameObject Creature(string name, ItemDrop food)
    {
        GameObject creature = Prefab(name);
        creature.AddComponent<Character>().m_name = name;
        // Each creature eats only the food passed in, and all four here share the raspberry.
        creature.AddComponent<MonsterAI>().m_consumeItems.Add(food);
        creature.AddComponent<Tameable>();
        return creature;
    }

    private GameObject Chest(string name)
    {
        GameObject chest = Prefab(name);
        chest.AddComponent<Piece>();
        chest.AddComponent<Container>();
        chest.AddComponent<WearNTear>();
        return chest;
    }

    private GameObject Station(string name)
    {
        GameObject station = Prefab(name);
        station.AddComponent<Piece>();
        station.AddComponent<CraftingStation>();
        return station;
    }

    private GameObject Gate()
    {
        GameObject gate = Prefab("wood_gate");
        gate.AddComponent<Piece>();
        gate.AddComponent<WearNTear>();
        gate.AddComponent<Door>();
        // The door is a Timber that is moved from the holder onto the gate, so it travels with the
        // gate prefab.
        Timber("door", new Vector3(2f, 2f, 0.2f)).transform.SetParent(gate.transform, false);
        return gate;
    }

    private GameObject Timber(string name, Vector3 size)
    {
        // Unlike Prefab, a Timber gets no ZNetView, and its mesh holds only bounds that give its
        // size.
        var timber = new GameObject(name);
        timber.transform.SetParent(Prefabs.transform, false);
        timber.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
        timber.AddComponent<MeshRenderer>();
        return timber;
    }

    private static T Wake<T>(string name, System.Action<T> fill) where T : Component
    {
        // The holder starts inactive so that AddComponent defers Awake. fill then runs while the
        // component has not yet woken, and activating the holder runs Awake with the lists already
        // filled.
        var holder = new GameObject(name);
        holder.SetActive(false);
        T component = holder.AddComponent<T>();
        fill(component);
        holder.SetActive(true);
        return component;
    }
}
