/*
 * Tests how animals find, walk to and eat from troughs and feed containers, how a trough serves a
 * take request, and how troughs guard their contents and health. A typical test puts Raspberries
 * into a placed piece with Holding, spawns a boar at the origin and runs the host for Round
 * seconds. A meal shows as exactly one berry leaving the inventory and the animal no longer
 * hungry. Settings in "2 - Feeding" are changed through host.Setting, often between runs, to show
 * that the next food search picks up the change.
 */
using UnityEngine;
using Xunit;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using ZalraRia.Shepherd.Take;

namespace ZalraRia.Shepherd.Tests.Runtime;

/// <summary>Issue 13: animals feeding from troughs and containers, food on troughs, feed protection.</summary>
public class FeedingTests
{
    /// <summary>
    /// This point is 6 m along x from the boar at the origin. It lies inside the default 10 m
    /// trough range, and inside a 6 m container range but not a 5 m one.
    /// </summary>
    private static readonly Vector3 At = new Vector3(6f, 0f, 0f);

    // A placed piece holding `count` of an item.
    private static Inventory Holding(Host host, GameObject piece, int count, string item = "Raspberry")
    {
        // AddItem must succeed, with the item name as the failure message, so a piece that refuses
        // the food fails the test at this point.
        Inventory inventory = piece.GetComponent<Container>().GetInventory();
        ItemDrop.ItemData food = host.World.Database.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone();
        food.m_stack = count;
        Assert.True(inventory.AddItem(food), item);
        return inventory;
    }

    /// <summary>
    /// Three Raspberries in a plank trough, so one meal leaves 2.
    /// </summary>
    private static Inventory Trough(Host host) => Holding(host, host.Spawn("shepherd_trough_plank", At), 3);

    // A player-built chest, as the hammer leaves it.
    private static GameObject Chest(Host host)
    {
        GameObject chest = host.Spawn("piece_chest_wood", At);
        // Setting the creator makes the chest player-built, which the container-feeding tests rely
        // on.
        chest.GetComponent<Piece>().SetCreator(host.Player.GetPlayerID());
        return chest;
    }

    private static GameObject Boar(Host host, bool tamed = true)
    {
        // The boar spawns at the origin and is tamed unless tamed is false.
        GameObject boar = host.Spawn("Boar", Vector3.zero);
        boar.GetComponent<Character>().SetTamed(tamed);
        return boar;
    }

    /// <summary>
    /// Fed is read from Tameable.IsHungry, so it only works on animals that have a Tameable.
    /// </summary>
    private static bool Fed(GameObject animal) => !animal.GetComponent<Tameable>().IsHungry();

    // The boar's search for food comes round every 10 s; one round and the walk fit in 15 s.
    private const float Round = 15f;

    // Issue 21: from these distances the walk must end inside the reach, not on its edge.
    [Theory]
    [InlineData(8f, 1.2f)]
    [InlineData(12f, 2.5f)]
    public void HungryTameWalksToTroughAndEatsOne(float far, float proximity)
    {
        using var host = new Host();
        // Move Proximity is how close to the trough's edge the walk has to end.
        host.Setting<float>("2 - Feeding", "Move Proximity").Value = proximity;
        host.Setting<float>("2 - Feeding", "Trough Range").Value = 15f;   // the default 10 m would not find one 12 m away
        Vector3 at = new Vector3(far, 0f, 0f);
        Inventory trough = Holding(host, host.Spawn("shepherd_trough_plank", at), 3);
        GameObject boar = Boar(host);
        // With far = 12 and proximity = 2.5, the check at the end allows up to 1.1 + 2.5 = 3.6 m
        // from the trough's centre.
        Host.Run(Round);
        // Exactly one berry is eaten in a round.
        Assert.Equal(2, trough.CountItems("Raspberry"));
        Assert.True(Fed(boar), host.Log);
        // It walked up to within Move Proximity of the trough's edge (0.6 + its radius 0.5).
        Assert.InRange(Utils.DistanceXZ(boar.transform.position, at), 0f, 1.1f + proximity);
        Assert.Contains("Boar ate one Raspberry", host.Log);
    }

    [Fact]
    public void WithoutRequireMoveTheTameEatsWhereItStands()
    {
        using var host = new Host();
        // Range is still checked, but the boar does not walk, so its x stays exactly 0 while the
        // trough 6 m away loses a berry.
        host.Setting<bool>("2 - Feeding", "Require Move To Feed").Value = false;
        Inventory trough = Trough(host);
        GameObject boar = Boar(host);
        Host.Run(Round);
        Assert.Equal(2, trough.CountItems("Raspberry"));
        Assert.Equal(0f, boar.transform.position.x);
    }

    [Fact]
    public void TroughOwnerAppliesATakeOnceAndRefusesWhenNotOwner()
    {
        using var host = new Host();
        GameObject piece = host.Spawn("shepherd_trough_plank", At);
        Inventory trough = Holding(host, piece, 3);
        ZNetView view = piece.GetComponent<ZNetView>();
        GameObject boar = Boar(host);
        // A 2 m range keeps the boar, 6 m away, from finding the trough, so only the RPCs below
        // can feed it.
        host.Setting<float>("2 - Feeding", "Trough Range").Value = 2f;   // the boar does not look for it itself
        ZDOID animal = boar.GetComponent<ZNetView>().GetZDO().m_uid;
        // The take is keyed by the animal's user id and counter 1, so sending the same encoded
        // string twice repeats one request id.
        string take = TakeCodec.Encode(new TakeRequest(new TakeRequestId(animal.UserID, 1), "Raspberry", new NetObjectId(animal.UserID, animal.ID)));

        long owner = view.GetZDO().GetOwner();
        // With the ZDO owned by another id, this instance is not the owner and refuses, leaving 3
        // berries.
        view.GetZDO().SetOwner(owner + 1);
        view.InvokeRPC("shepherd.take", take);
        Assert.Equal(3, trough.CountItems("Raspberry"));
        Assert.Contains("refused: NotOwner", host.Log);

        view.GetZDO().SetOwner(owner);
        // Two identical takes use up one berry: the repeated request id is applied only once.
        view.InvokeRPC("shepherd.take", take);
        view.InvokeRPC("shepherd.take", take);
        Assert.Equal(2, trough.CountItems("Raspberry"));
        Assert.True(Fed(boar), host.Log);
    }

    [Fact]
    public void AnUnreachableTroughIsGivenUp()
    {
        using var host = new Host();
        // After 5 s without reaching the trough the animal gives up.
        host.Setting<float>("2 - Feeding", "Give Up Seconds").Value = 5f;
        Inventory trough = Holding(host, host.Spawn("shepherd_trough_plank", new Vector3(10f, 0f, 0f)), 3);
        GameObject boar = Boar(host);
        // At 0.5 m/s the 10 m trough cannot be reached before the give-up time.
        boar.GetComponent<Character>().m_speed = 0.5f;
        Host.Run(19f);
        // Chosen at 10 s, it walked 5 s at 0.5 m/s and stopped, far from reach.
        Assert.InRange(boar.transform.position.x, 2f, 3f);
        Assert.Equal(3, trough.CountItems("Raspberry"));
    }

    [Fact]
    public void AWallThickerThanReachThroughWallsBlocksFeeding()
    {
        using var host = new Host();
        Inventory trough = Trough(host);
        // The wall is on the piece layer. Its centre is at x 4.75 and it is 1.5 m deep, so it
        // spans x 4.0 to 5.5, between the boar and the trough at 6.
        var wall = new GameObject("wall") { layer = LayerMask.NameToLayer("piece") };
        wall.transform.position = new Vector3(4.75f, 1f, 0f);
        wall.AddComponent<BoxCollider>().size = new Vector3(1.5f, 2f, 4f);
        GameObject boar = Boar(host);
        Host.Run(Round);
        Assert.Equal(3, trough.CountItems("Raspberry"));
        Assert.False(Fed(boar));

        // A reach of 2 m exceeds the wall's 1.5 m depth, so the next 10 s round feeds.
        host.Setting<float>("2 - Feeding", "Reach Through Walls").Value = 2f;
        Host.Run(10f);
        Assert.Equal(2, trough.CountItems("Raspberry"));
    }

    [Theory]
    [InlineData("Disallow Feed", "Raspberry")]
    [InlineData("Disallow Animals", " boar ,Deer")]
    public void DisallowedFoodOrAnimalsAreNeverFed(string key, string names)
    {
        using var host = new Host();
        // " boar ,Deer" still bars the Boar, so entries are matched after trimming and without
        // regard to case.
        host.Setting<string>("2 - Feeding", key).Value = names;
        Inventory trough = Trough(host);
        GameObject boar = Boar(host);
        Host.Run(Round);
        Assert.Equal(3, trough.CountItems("Raspberry"));
        Assert.False(Fed(boar));
    }

    [Fact]
    public void WildAnimalsEatOnlyWithFeedWildAnimals()
    {
        using var host = new Host();
        Inventory trough = Trough(host);
        // A wild boar is ignored while Feed Wild Animals is off.
        GameObject boar = Boar(host, tamed: false);
        Host.Run(Round);
        Assert.Equal(3, trough.CountItems("Raspberry"));

        // The setting is switched on mid-test, and the next round picks it up.
        host.Setting<bool>("2 - Feeding", "Feed Wild Animals").Value = true;
        Host.Run(10f);
        Assert.Equal(2, trough.CountItems("Raspberry"));
        Assert.True(Fed(boar));
    }

    [Fact]
    public void YoungAnimalsFeedToo()
    {
        using var host = new Host();
        // A young that cannot be tamed itself, as chicks are: it grows into a boar.
        var prefab = new GameObject("Chick");
        // Parenting the object under the world's prefabs lets it act as a prefab that is
        // instantiated below.
        prefab.transform.SetParent(host.World.Prefabs.transform, false);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<Character>();
        // Raspberry in m_consumeItems is what makes it food for this young.
        prefab.AddComponent<MonsterAI>().m_consumeItems.Add(host.World.Database.GetItemPrefab("Raspberry").GetComponent<ItemDrop>());
        Growup growup = prefab.AddComponent<Growup>();
        growup.m_grownPrefab = host.World.Scene.GetPrefab("Boar");
        // A 3600 s grow time keeps the chick from growing up during the test.
        growup.m_growTime = 3600f;
        Inventory trough = Trough(host);
        GameObject chick = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity);
        chick.GetComponent<Character>().SetTamed(true);
        Host.Run(Round);
        Assert.Equal(2, trough.CountItems("Raspberry"));
        // It has no Tameable, so the meal shows only as the shepherd.young_last_meal stamp.
        Assert.NotEqual(0L, chick.GetComponent<ZNetView>().GetZDO().GetLong("shepherd.young_last_meal"));
    }

    [Fact]
    public void ContainersFeedWhenContainerFeedingIsOnAndTheyAreNotDenied()
    {
        using var host = new Host();
        GameObject chest = Chest(host);
        Inventory food = Holding(host, chest, 3);
        GameObject boar = Boar(host);
        Host.Run(Round);
        // Container Feeding is off by default, so the chest is left alone.
        Assert.Equal(3, food.CountItems("Raspberry"));

        host.Setting<bool>("2 - Feeding", "Container Feeding").Value = true;
        // Once feeding is on, the deny flag still keeps this chest out.
        chest.GetComponent<ZNetView>().GetZDO().Set("shepherd.feed_deny", true);
        Host.Run(10f);
        Assert.Equal(3, food.CountItems("Raspberry"));

        chest.GetComponent<ZNetView>().GetZDO().Set("shepherd.feed_deny", false);
        Host.Run(10f);
        // With the flag cleared, the next round eats from the chest.
        Assert.Equal(2, food.CountItems("Raspberry"));
        Assert.True(Fed(boar));
    }

    [Fact]
    public void MarkedOnlySelectionFeedsFromMarkedContainersWithinContainerRange()
    {
        using var host = new Host();
        host.Setting<bool>("2 - Feeding", "Container Feeding").Value = true;
        host.Setting<ContainerSelection>("2 - Feeding", "Container Selection").Value = ContainerSelection.MarkedOnly;
        GameObject chest = Chest(host);
        Inventory food = Holding(host, chest, 3);
        GameObject boar = Boar(host);
        Host.Run(Round);
        Assert.Equal(3, food.CountItems("Raspberry"));

        // The chest is marked, but a 5 m range falls short of its 6 m distance.
        chest.GetComponent<ZNetView>().GetZDO().Set("shepherd.feed", true);
        host.Setting<float>("2 - Feeding", "Container Range").Value = 5f;
        Host.Run(10f);
        Assert.Equal(3, food.CountItems("Raspberry"));

        // A range of 6 m reaches the chest at At.
        host.Setting<float>("2 - Feeding", "Container Range").Value = 6f;
        Host.Run(10f);
        Assert.Equal(2, food.CountItems("Raspberry"));
        Assert.True(Fed(boar));
    }

    [Fact]
    public void TroughsTakeOnlyWhatAnimalsEat()
    {
        using var host = new Host();
        Inventory trough = Trough(host);
        ItemDrop.ItemData wood = host.World.Database.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
        // The trough refuses wood in both AddItem and CanAddItem and tells the player why, while a
        // chest takes the same item.
        Assert.False(trough.AddItem(wood));
        Assert.False(trough.CanAddItem(wood, 1));
        Assert.Equal(0, trough.CountItems("Wood"));
        Assert.NotEmpty(host.Player.m_messages);
        Assert.True(Chest(host).GetComponent<Container>().GetInventory().AddItem(wood));
    }

    [Fact]
    public void ATroughsStrawShowsTheFoodItHolds()
    {
        using var host = new Host();
        // The tiny mesh is given to the Raspberry prefab so that the trough's food visuals can be
        // recognised by reference.
        var berry = new Mesh { bounds = new Bounds(Vector3.zero, new Vector3(0.1f, 0.1f, 0.1f)) };
        GameObject raspberry = host.World.Database.GetItemPrefab("Raspberry");
        raspberry.AddComponent<MeshFilter>().sharedMesh = berry;
        raspberry.AddComponent<MeshRenderer>();
        GameObject trough = host.Spawn("shepherd_trough_plank", At);
        // The trough's art: its straw.
        var straw = new GameObject("straw");
        // The straw sits under the trough's cyribex_original_model child. Its bounds span y 0.3 to
        // 0.5 and give the surface the food is shown on.
        straw.transform.SetParent(trough.transform.Find("cyribex_original_model"), false);
        straw.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0f, 0.4f, 0f), new Vector3(1.6f, 0.2f, 0.6f)) };
        straw.AddComponent<MeshRenderer>();
        Holding(host, trough, 3);
        // Two seconds are given for the visuals to be built.
        Host.Run(2f);
        Transform shown = trough.transform.Find("Shepherd trough food visuals");
        Assert.NotNull(shown);
        Assert.Contains(shown.GetComponentsInChildren<MeshFilter>(), filter => filter.sharedMesh == berry);

        // Turning the setting off removes the visuals within one 0.2 s step and logs nothing about
        // them.
        host.Setting<bool>("2 - Feeding", "Show Food On Troughs").Value = false;
        Host.Run(0.2f);
        Assert.Null(trough.transform.Find("Shepherd trough food visuals"));
        Assert.DoesNotContain("trough food visual", host.Log);
    }

    [Fact]
    public void AnimalsCannotDamageTheirTroughsButOtherDamageLands()
    {
        using var host = new Host();
        GameObject trough = host.Spawn("shepherd_trough_plank", At);
        GameObject chest = Chest(host);
        Character boar = Boar(host).GetComponent<Character>();
        // Deals one 10-damage hit from the given attacker and returns the piece's health
        // afterwards.
        float Hit(GameObject piece, Character attacker)
        {
            var hit = new HitData { m_damage = 10f };
            hit.SetAttacker(attacker);
            WearNTear wear = piece.GetComponent<WearNTear>();
            wear.Damage(hit);
            return wear.GetHealth();
        }
        // The trough starts at 100 and the boar's hit is dropped.
        Assert.Equal(100f, Hit(trough, boar));
        Assert.Equal(90f, Hit(trough, host.Player));
        Assert.Equal(90f, Hit(chest, boar));   // not a feed container while Container Feeding is off

        host.Setting<bool>("2 - Feeding", "Protect Feed Containers").Value = false;
        // With protection off the boar's hit lands, so health goes from 90 to 80.
        Assert.Equal(80f, Hit(trough, boar));
    }
}
