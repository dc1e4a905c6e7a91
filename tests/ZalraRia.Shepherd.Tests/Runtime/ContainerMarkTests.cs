/*
 * Tests marking containers as animal feed sources with Shift+Use or the pad's alternate use, a
 * peer's mark request handled by the authority, and the header shown when a trough is opened. Each
 * test builds a Host and gets a player-built chest from Chest, which also turns Container Feeding
 * on. Input is driven through CyribexInput, and the checks read the ZDO keys shepherd.feed_deny
 * and shepherd.feed, the player's messages and the hover text. Every interaction is followed by a
 * host run so the networked change lands before anything is asserted. The remote case reaches a
 * non-public request type by reflection and sends it through the crucible's RequestClient under a
 * chosen sender id.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;

namespace ZalraRia.Shepherd.Tests.Runtime;

// Issue #14: marking containers as feed sources, and the trough header.
public class ContainerMarkTests
{
    /// <summary>
    /// Builds a chest that container feeding can consider. The creator is set to the host player so
    /// the chest counts as player-built, and the half-second run lets the spawn and the setting
    /// settle before hover text or Interact are read. The z argument moves a chest along z, as the
    /// warded case does.
    /// </summary>
    private static Container Chest(Host host, string prefab = "piece_chest_wood", float z = 0f)
    {
        host.Setting<bool>("2 - Feeding", "Container Feeding").Value = true;
        GameObject chest = host.Spawn(prefab, new Vector3(2f, 0f, z));
        chest.GetComponent<Piece>().SetCreator(host.Player.GetPlayerID());
        Host.Run(0.5f);
        return chest.GetComponent<Container>();
    }

    /// <summary>
    /// Interact must return true, meaning the press was handled. Shift is released before the run
    /// so that later interactions are plain uses.
    /// </summary>
    private static void ShiftUse(Host host, Container chest)
    {
        CyribexInput.Press(KeyCode.LeftShift);
        Assert.True(chest.Interact(host.Player, false, false));
        CyribexInput.Release(KeyCode.LeftShift);
        Host.Run(0.5f);
    }

    [Fact]
    public void ShiftUseDeniesAChestAndAgainUndoesIt()
    {
        using var host = new Host();
        Container chest = Chest(host);
        // The hint names the chest's current state, and an unmarked chest is open to animals by
        // default.
        Assert.Contains("[Shift + Use] Animals may eat from this.", chest.GetHoverText());

        ShiftUse(host, chest);
        Assert.True(chest.m_nview.GetZDO().GetBool("shepherd.feed_deny"));
        Assert.Equal("Animals leave this alone.", host.Player.m_messages.Last());
        Assert.Contains("[Shift + Use] Animals leave this alone.", chest.GetHoverText());
        // The marking press must not also open the chest's inventory.
        Assert.False(InventoryGui.IsVisible());

        // A second press toggles the deny flag back to false.
        ShiftUse(host, chest);
        Assert.False(chest.m_nview.GetZDO().GetBool("shepherd.feed_deny"));
        Assert.Equal("Animals may eat from this.", host.Player.m_messages.Last());
    }

    [Fact]
    public void InMarkedOnlyModeAGamepadAltUseMarksTheChest()
    {
        using var host = new Host();
        // In MarkedOnly mode an unmarked chest starts excluded, so the hint reads "leave this
        // alone" until the chest is marked.
        host.Setting<ContainerSelection>("2 - Feeding", "Container Selection").Value = ContainerSelection.MarkedOnly;
        Container chest = Chest(host);
        CyribexInput.GamepadActive = true;
        Assert.Contains("[JoyAltPlace + Use] Animals leave this alone.", chest.GetHoverText());

        // The third argument is the alternate-use flag. The second call comes before any host run,
        // while the first change is still unconfirmed.
        Assert.True(chest.Interact(host.Player, false, true));
        Assert.True(chest.Interact(host.Player, false, true));
        Host.Run(0.5f);
        Assert.True(chest.m_nview.GetZDO().GetBool("shepherd.feed"));
        Assert.False(chest.m_nview.GetZDO().GetBool("shepherd.feed_deny"));
        // The second press only answers with the waiting message and does not toggle back, so the
        // chest ends marked and not denied.
        Assert.Equal(new[] { "Still waiting for the last change.", "Animals may eat from this." }, host.Player.m_messages.TakeLast(2));
    }

    [Fact]
    public void IneligibleContainersOpenAsUsualAndShowNoHint()
    {
        using var host = new Host();
        Container loose = Chest(host);
        // Each chest below fails one rule: no creator, private privacy, a trough, and one near an
        // enabled ward whose creator id 999 is not the host player's.
        loose.GetComponent<Piece>().SetCreator(0L);
        Container locked = Chest(host);
        locked.m_privacy = Container.PrivacySetting.Private;
        Container trough = Chest(host, "shepherd_trough_plank");
        Container warded = Chest(host, z: -3f);
        var ward = new GameObject("guard_stone");
        // The ward stands 9 m along z from the warded chest, which sits at z = -3.
        ward.transform.position = new Vector3(2f, 0f, -12f);
        ward.AddComponent<ZNetView>();
        ward.AddComponent<Piece>().SetCreator(999L);
        ward.AddComponent<PrivateArea>().SetEnabled(true);
        foreach (Container chest in new[] { loose, locked, trough, warded })
        {
            Assert.DoesNotContain("+ Use]", chest.GetHoverText());
            ShiftUse(host, chest);
            // On an ineligible container Shift+Use falls through to the usual open.
            Assert.Same(chest, InventoryGui.instance.m_currentContainer);
            Assert.False(chest.m_nview.GetZDO().GetBool("shepherd.feed_deny"));
        }
        // None of the four presses gives the player a message.
        Assert.Empty(host.Player.m_messages);
    }

    // A mark request as a remote client's build sends it to the authority.
    private static string Remote(string sender, Container chest, bool deny)
    {
        // The request type is nested and non-public, so it is found by name and filled through its
        // private fields. Value is always set to true here.
        System.Type type = typeof(ShepherdSettings).Assembly.GetType("ZalraRia.Shepherd.Runtime.Feeding.ContainerFeedMark+Request");
        object request = System.Activator.CreateInstance(type, true);
        var fields = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
        type.GetField("Target", fields).SetValue(request, chest.m_nview.GetZDO().m_uid);
        type.GetField("Deny", fields).SetValue(request, deny);
        type.GetField("Value", fields).SetValue(request, true);
        // InvokeAsAsync is generic over the request and reply types, so it is closed over the
        // reflected type at run time. The sender string stands for the peer id.
        var task = (Task<OperationResult<string>>)typeof(RequestClient).GetMethod("InvokeAsAsync").MakeGenericMethod(type, typeof(string))
            .Invoke(ZalraRia.Cyribex.Crucible.Plugin.RequestClient, new[] { sender, "cyribex.shepherd.feed_mark", request, CancellationToken.None });
        // The reply arrives only while the host runs, so the host is advanced before Result is
        // read.
        Host.Run(0.2f);
        return task.Result.Reply;
    }

    [Fact]
    public void TheAuthorityRelaysAPeersMarkToTheOwnerAndRefusesBadRequests()
    {
        using var host = new Host();
        Container chest = Chest(host);
        // The guest player has id 2002 and is owned by peer 2. The peer entry's m_characterID
        // links peer 2 to the guest's ZDO.
        Player guest = Object.Instantiate(host.World.Scene.GetPrefab("Player"), new Vector3(2f, 0f, 3f), Quaternion.identity).GetComponent<Player>();
        guest.SetPlayerID(2002L, "Guest");
        guest.m_nview.GetZDO().SetOwner(2L);
        host.World.Net.m_peers.Add(new ZNetPeer { m_uid = 2L, m_rpc = new ZRpc(), m_characterID = guest.m_nview.GetZDO().m_uid });

        // A sender that names no connected peer is refused.
        Assert.Equal("refused", Remote("guest", chest, true));
        // Peer 2 is refused when it sends a request with Deny false.
        Assert.Equal("refused", Remote("2", chest, false));
        guest.m_nview.GetZDO().Set(ZDOVars.s_dead, true);
        // A peer whose character is dead is refused, and none of the refusals changes the flag.
        Assert.Equal("refused", Remote("2", chest, true));
        Assert.False(chest.m_nview.GetZDO().GetBool("shepherd.feed_deny"));

        guest.m_nview.GetZDO().Set(ZDOVars.s_dead, false);
        // Once the guest is alive again, the same deny request is applied and answered with "off".
        Assert.Equal("off", Remote("2", chest, true));
        Assert.True(chest.m_nview.GetZDO().GetBool("shepherd.feed_deny"));
    }

    [Fact]
    public void OpeningATroughShowsItsStockLastMealAndFoods()
    {
        using var host = new Host();
        Container trough = host.Spawn("shepherd_trough_plank", new Vector3(2f, 0f, 0f)).GetComponent<Container>();
        ItemDrop.ItemData food = host.World.Database.GetItemPrefab("Raspberry").GetComponent<ItemDrop>().m_itemData.Clone();
        food.m_stack = 5;
        trough.GetInventory().AddItem(food);
        Host.Run(1);
        // The last-feed stamp is written in ticks, 90 s before the network time. The header shows
        // those 90 s as "1m ago".
        trough.m_nview.GetZDO().Set("shepherd.last_feed_sent", host.World.Net.GetTime().Ticks - 90 * System.TimeSpan.TicksPerSecond);

        Assert.True(trough.Interact(host.Player, false, false));
        Host.Run(0.5f);
        // The header is placed as a child of the container grid, so it is looked up there by name.
        Transform header = InventoryGui.instance.m_containerGrid.transform.Find("Shepherd_TroughHeader");
        Assert.NotNull(header);
        Assert.Equal("Food: 5", header.Find("Stock").GetComponent<TMPro.TMP_Text>().text);
        Assert.Equal("Last meal: 1m ago", header.Find("LastFeed").GetComponent<TMPro.TMP_Text>().text);
        var foods = header.GetComponent<ZalraRia.Cyribex.Crucible.UI.KitTooltip>();
        Assert.Equal("Foods eaten here", foods.Title);
        // StartsWith leaves room for further lines. Each line pairs a species with the food it
        // eats, Raspberry being the only stock here.
        Assert.StartsWith("Boar: Raspberry\nBoar_piggy: Raspberry\nChick: Raspberry\nHen: Raspberry", foods.Body);

        InventoryGui.instance.Hide();
        Host.Run(0.5f);
        // Hiding the inventory removes the header.
        Assert.Null(InventoryGui.instance.m_containerGrid.transform.Find("Shepherd_TroughHeader"));
    }

    [Fact]
    public void OnAGamepadDownFromTheBottomRowReachesTheHeadersHerdBook()
    {
        using var host = new Host();
        // An EventSystem is needed so that UI selection can be read back.
        var events = new GameObject("_EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
        InventoryGrid grid = InventoryGui.instance.m_containerGrid;
        grid.jumpToNextContainer = true;
        // With a height of 1 the single row is the bottom row. The callback records any jump to a
        // lower grid in jumped, so null proves no jump took place.
        grid.m_height = 1;
        Vector2i? jumped = null;
        grid.OnMoveToLowerInventoryGrid = slot => jumped = slot;
        host.Spawn("shepherd_trough_stone", new Vector3(2f, 0f, 0f)).GetComponent<Container>().Interact(host.Player, false, false);
        Host.Run(0.5f);
        CyribexInput.GamepadActive = ZInput.m_gamepadActive = true;

        // Pressing down on the D-pad from the bottom row selects the header's HerdBook button
        // instead of jumping.
        ZInput.SetButton("JoyDPadDown", true);
        Host.Run(0.1f);
        ZInput.SetButton("JoyDPadDown", false);
        Assert.Equal("HerdBook", events.currentSelectedGameObject?.name);
        Assert.Null(jumped);

        // Pressing Apply on the selected button opens the herd book panel.
        CyribexInput.PressPad(PadButton.Apply);
        Host.Run(0.1f);
        Assert.True(ZalraRia.Cyribex.Crucible.UI.KitCanvas.Front.Find("Shepherd_HerdBook").gameObject.activeSelf);
        // ZInput.m_gamepadActive is static, so it is reset to keep it from reaching later tests.
        ZInput.m_gamepadActive = false;
    }
}
