/*
 * Checks the buildable pieces the plugin adds: plank trough, stone trough and feed barrel
 * containers, the land pen, and a livestock pen service that other products resolve. Tests read
 * prefabs from the host's scene and database and compare recipes rendered by Recipe. They change
 * config entries and advance the host with Host.Run so the changes apply. Pens are reached through
 * a capability that resolves to a pair of delegates. The first registers a pen's bounds and
 * capacity for a view and returns a lease. The second finds the pen that contains a world point,
 * returning null when no pen does.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;

namespace ZalraRia.Shepherd.Tests.Runtime;

// Issue #12: the trough and feed-barrel pieces, the land pen piece, and livestock pens.
public class PieceTests
{
    /// <summary>
    /// Joins each requirement as item name and amount in declared order, for example "Wood:6,
    /// Resin:2", so recipe order matters to the comparisons.
    /// </summary>
    private static string Recipe(GameObject prefab) => string.Join(", ",
        prefab.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));

    [Fact]
    public void TroughsAreBuiltFromTheGamesPiecesAndOfferedOnTheHammer()
    {
        using var host = new Host();
        Host.Run(1);
        PieceTable hammer = host.World.Database.GetItemPrefab("Hammer").GetComponent<PieceTable>();
        // Each row pairs a prefab name with its expected recipe and the display name its container
        // hover text starts with.
        foreach (var (prefab, recipe, name) in new[]
        {
            ("shepherd_trough_plank", "Wood:6, Resin:2", "Plank Trough"),
            ("shepherd_trough_stone", "Stone:12, Wood:2", "Stone Trough"),
            ("shepherd_feed_barrel", "Wood:10, LeatherScraps:4", "Feed Barrel")
        })
        {
            GameObject piece = host.World.Scene.GetPrefab(prefab);
            Assert.Contains(piece, hammer.m_pieces);
            Assert.Equal(recipe, Recipe(piece));
            Assert.Equal(prefab + "_icon", piece.GetComponent<Piece>().m_icon.name);
            Assert.NotNull(piece.transform.Find("cyribex_original_model"));
            Container chest = host.Spawn(prefab, Vector3.zero).GetComponent<Container>();
            // A freshly spawned container holds nothing, so its hover text begins with the display
            // name and the empty marker.
            Assert.StartsWith(name + " ( empty )", chest.GetHoverText());
        }
        Assert.Equal(6, host.World.Scene.GetPrefab("shepherd_trough_plank").GetComponent<Container>().m_width);
        Assert.Equal(WearNTear.MaterialType.Stone, host.World.Scene.GetPrefab("shepherd_trough_stone").GetComponent<WearNTear>().m_materialType);
        // No warning may be logged while the pieces are built, offered and spawned.
        Assert.DoesNotContain("[Warning", host.Log);
    }

    private static void Give(Host host, string item, int count)
    {
        // Works on a clone of the prefab's item data so the stack count set here does not touch
        // the database item.
        ItemDrop.ItemData stack = host.World.Database.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone();
        stack.m_stack = count;
        host.Player.GetInventory().AddItem(stack);
    }

    [Fact]
    public void BelowTheBuildLevelTroughsCannotBePlacedNorOffered()
    {
        using var host = new Host();
        // A Build Level of 20 gates the troughs on Husbandry; wood and resin are handed over so
        // the skill is the only requirement left unmet.
        host.Setting<float>("3 - Troughs", "Build Level").Value = 20f;
        Give(host, "Wood", 10);
        Give(host, "Resin", 10);
        Piece plank = host.World.Scene.GetPrefab("shepherd_trough_plank").GetComponent<Piece>();
        PieceTable hammer = host.World.Database.GetItemPrefab("Hammer").GetComponent<PieceTable>();
        var known = new System.Collections.Generic.HashSet<string> { plank.m_name };

        host.Husbandry(19f);
        Assert.False(host.Player.HaveRequirements(plank, Player.RequirementMode.CanBuild));
        // UpdateAvailable rebuilds the hammer's available list from the known piece names, so the
        // plank trough is listed only when the player meets the level.
        hammer.UpdateAvailable(known, host.Player, true, false);
        Assert.DoesNotContain(plank, hammer.m_availablePieces);

        // Exactly 20 passes the gate, so the level check is inclusive.
        host.Husbandry(20f);
        Assert.True(host.Player.HaveRequirements(plank, Player.RequirementMode.CanBuild));
        hammer.UpdateAvailable(known, host.Player, true, false);
        Assert.Contains(plank, hammer.m_availablePieces);
    }

    [Fact]
    public void AChangedRecipeRebuildsOnlyItsPieceAndAnUnusableOneFallsBackToWood()
    {
        using var host = new Host();
        Host.Run(1);
        GameObject plank = host.World.Scene.GetPrefab("shepherd_trough_plank");
        GameObject stone = host.World.Scene.GetPrefab("shepherd_trough_stone");
        GameObject barrel = host.World.Scene.GetPrefab("shepherd_feed_barrel");
        Piece.Requirement[] stoneBefore = stone.GetComponent<Piece>().m_resources;

        // The plank recipe drops the unparseable "Resin:x" and the zero-amount "Wood:0", leaving
        // Stone:3. The barrel's only entry, Gold, is not used, and its recipe falls back to
        // Wood:10.
        host.Setting<string>("3 - Troughs", "Plank Trough Recipe").Value = "Stone:3, Resin:x, Wood:0";
        host.Setting<string>("3 - Troughs", "Feed Barrel Recipe").Value = "Gold:4";
        Host.Run(3);
        Assert.Equal("Stone:3", Recipe(plank));
        Assert.Equal("Wood:10", Recipe(barrel));
        // Assert.Same shows the stone trough's requirement array was kept, not rebuilt, because
        // its recipe did not change.
        Assert.Same(stoneBefore, stone.GetComponent<Piece>().m_resources);
    }

    private static Tuple<Func<ZNetView, Bounds, int, IDisposable>, Func<Vector3, Tuple<ZNetView, int, bool>>> Pens()
    {
        // Resolves version 1.0 of the cyribex.livestock.pens capability; the test fails at once if
        // it is not offered.
        Assert.True(Plugin.Services.Capabilities.TryResolve("cyribex.livestock.pens", new Version(1, 0),
            out Tuple<Func<ZNetView, Bounds, int, IDisposable>, Func<Vector3, Tuple<ZNetView, int, bool>>> pens));
        return pens;
    }

    [Fact]
    public void APlacedLandPenRegistersItsBoundsAndCapacity()
    {
        using var host = new Host();
        GameObject prefab = host.World.Scene.GetPrefab("shepherd_land_pen");
        Assert.Equal("Wood:30, Resin:4", Recipe(prefab));
        GameObject pen = host.Spawn("shepherd_land_pen", new Vector3(20f, 0f, 20f));
        Host.Run(1);
        var penOf = Pens().Item2;
        // The pen stands at (20, 0, 20). A point 3 m toward +z is inside its bounds but the point
        // 3 m toward −z is not, so the bounds extend forward from the pivot.
        Tuple<ZNetView, int, bool> inside = penOf(new Vector3(20f, 0.5f, 23f));
        Assert.Same(pen.GetComponent<ZNetView>(), inside?.Item1);
        Assert.Equal(12, inside.Item2);
        Assert.Null(penOf(new Vector3(20f, 0.5f, 17f)));
        Assert.Contains("Land Pen", pen.GetComponent<Door>().GetHoverText());
        Assert.Contains("Holds up to 12 animals", pen.GetComponent<Door>().GetHoverText());

        // Raising the capacity updates the registered pen and its door hover text after one tick,
        // without placing the pen again.
        host.Setting<int>("7 - Herd", "Land Pen Capacity").Value = 30;
        Host.Run(1);
        Assert.Equal(30, penOf(new Vector3(20f, 0.5f, 23f)).Item2);
        Assert.Contains("Holds up to 30 animals", pen.GetComponent<Door>().GetHoverText());
    }

    [Fact]
    public void ALandPenFollowsSessionAndScaleAndStandsDownWhileTheProductIsBlocked()
    {
        using var host = new Host();
        GameObject pen = host.Spawn("shepherd_land_pen", Vector3.zero);
        Host.Run(1);
        var penOf = Pens().Item2;
        // After the session restarts the pen is registered again, and doubling its scale doubles
        // its bounds, so a point 10 m along z now falls inside.
        ZalraRia.Cyribex.Crucible.Plugin.RestartSession();
        pen.transform.localScale = new Vector3(2f, 2f, 2f);
        Host.Run(1);
        Assert.Same(pen.GetComponent<ZNetView>(), penOf(new Vector3(0f, 1f, 10f))?.Item1);
        Assert.DoesNotContain("[Warning", host.Log);

        Give(host, "Wood", 30);
        Give(host, "Resin", 4);
        Piece piece = host.World.Scene.GetPrefab("shepherd_land_pen").GetComponent<Piece>();
        Assert.True(host.Player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        // While Shepherd is blocked, the pen drops out of lookups and the build check fails
        // despite the materials given. The capacity line also leaves the hover text.
        CyribexAuthority.Block(ZalraRia.Shepherd.Runtime.Plugin.Guid);
        Host.Run(1);
        Assert.Null(penOf(new Vector3(0f, 1f, 10f)));
        Assert.False(host.Player.HaveRequirements(piece, Player.RequirementMode.CanBuild));
        Assert.DoesNotContain("Holds up to", pen.GetComponent<Door>().GetHoverText());
        // The block is shared static state, so it is lifted before the test ends.
        CyribexAuthority.Unblock(ZalraRia.Shepherd.Runtime.Plugin.Guid);
    }

    [Fact]
    public void AnotherProductRegistersAMovingShipPenThatDropsOutWhenDestroyed()
    {
        using var host = new Host();
        var (register, penOf) = Pens();
        GameObject ship = new GameObject("Ship");
        ship.AddComponent<ZNetView>();
        ship.AddComponent<Rigidbody>().linearVelocity = new Vector3(3f, 0f, 0f);
        ship.AddComponent<Ship>();
        // The hold is 4 × 2 × 8 m centred at (0, 1, 0), so (1, 1, 3) lies inside it.
        var hold = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(4f, 2f, 8f));

        // A capacity of 1001 is rejected. A second registration for the same view is also rejected
        // while the first lease is held.
        Assert.Throws<ArgumentException>(() => register(ship.GetComponent<ZNetView>(), hold, 1001));
        IDisposable lease = register(ship.GetComponent<ZNetView>(), hold, 4);
        Assert.Throws<ArgumentException>(() => register(ship.GetComponent<ZNetView>(), hold, 4));
        // The lookup returns the ship's view, capacity 4, and true as its third item for this
        // ship, whose Rigidbody moves at 3 m/s.
        Assert.Equal(Tuple.Create(ship.GetComponent<ZNetView>(), 4, true), penOf(new Vector3(1f, 1f, 3f)));

        // Destroying the ship through the scene removes its pen from lookups while the lease is
        // still undisposed; disposing it afterwards must not throw.
        ZNetScene.instance.Destroy(ship);
        Assert.Null(penOf(new Vector3(1f, 1f, 3f)));
        lease.Dispose();
    }
}
