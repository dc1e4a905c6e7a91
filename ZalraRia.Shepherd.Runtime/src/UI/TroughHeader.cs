/*
 * Shows a header above the open container grid while native feeding is active and a usable trough
 * is open. The header gives the summed stock, the time since the trough's last meal, a herd book
 * button and a row of icons for the species the trough can feed. Tick drives the whole lifecycle:
 * it rebuilds the panel when the open container or grid changes, and otherwise calls Refresh about
 * once a second or when the language changes. Refresh rebuilds the species row only when its cache
 * keys change. A Harmony prefix on InventoryGrid.UpdateGamepad moves gamepad focus between the
 * grid and the book button, reading the same static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalraRia.Cyribex.Crucible;
using ZalraRia.Cyribex.Crucible.UI;
using ZalraRia.Shepherd.Runtime.Adopted.Husbandry;
using ZalraRia.Shepherd.Runtime.Feeding;
using ZalraRia.Shepherd.Runtime.Integration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Shepherd.Runtime.UI;

// The trough's native inventory header: species it feeds, stock and last meal. It is rebuilt
// only with its UI.
internal static class TroughHeader
{
    // The last meal's server-time ticks; 0 when there was none.
    internal const string LastFeed = "shepherd.last_feed_sent";
    /// <summary>
    /// Owns the UpdateGamepad patch; null while unpatched, so Shutdown can run more than once.
    /// </summary>
    static Harmony harmony;
    static RectTransform panel;
    static TMP_Text stock, last;
    static Button book;
    /// <summary>
    /// Together with source, identifies which open container the current panel was built for; any
    /// mismatch in Tick forces a rebuild.
    /// </summary>
    static InventoryGrid grid;
    static Container source;
    /// <summary>
    /// Unscaled time before which Tick skips Refresh unless the language has changed.
    /// </summary>
    static float next;
    /// <summary>
    /// Icon buttons in the species row; they are children of the panel.
    /// </summary>
    static readonly List<KitIconButton> species = new();
    /// <summary>
    /// Cache keys for the species row; an empty string never matches a real filter, so the first
    /// Refresh always rebuilds.
    /// </summary>
    static string speciesLanguage = "", speciesFilter = "", language = "";
    static ZNetScene speciesScene;
    static int prefabCount;

    static string Text(string key) => ShepherdLocalization.Text(key);

    // A catalog token is only a file key; this presents the game's own set in the user's tongue.
    static string Local(string token) =>
        LoreText.Literal(Localization.instance != null ? Localization.instance.Localize(token) : token);

    // Shown only while native feeding is active and a usable trough is open in the inventory.
    static bool Available =>
        Plugin.Ready && Plugin.AllowsUi && NativeFeeding.FeedingActive &&
        InventoryGui.IsVisible() && InventoryGui.instance != null &&
        InventoryGui.instance.m_currentContainer != null &&
        TroughPieces.IsTrough(InventoryGui.instance.m_currentContainer) &&
        FeedSources.IsUsable(InventoryGui.instance.m_currentContainer);

    /// <summary>
    /// Shutdown runs first so that calling Initialize again unpatches and destroys the old header
    /// instead of stacking a second patch.
    /// </summary>
    internal static void Initialize()
    {
        Shutdown();
        harmony = new Harmony("com.cyribex.shepherd.trough_header");
        harmony.CreateClassProcessor(typeof(GridInput)).Patch();
    }

    // Infrequent source/locale check; the header never edits the game's grid.
    internal static void Tick()
    {
        // Clear destroys the panel and resets every cache, so the next available frame builds a
        // fresh header.
        if (!Available) { Clear(); return; }

        InventoryGui gui = InventoryGui.instance;
        if (source != gui.m_currentContainer || grid != gui.m_containerGrid || panel == null)
        {
            Clear();
            source = gui.m_currentContainer;
            grid = gui.m_containerGrid;
            // source and grid are already recorded but panel stays null, so the rebuild condition
            // holds and the build is retried on the next Tick.
            if (grid == null || KitCanvas.Font == null) { return; }
            // For example, a 350-wide grid gives a 400-wide header, and a 900-wide grid gives a
            // 700-wide one.
            float width = Mathf.Clamp(((RectTransform)grid.transform).rect.width, 400f, 700f);
            panel = KitPanel.Create(grid.transform, "Shepherd_TroughHeader",
                new Vector2(width, 88f), false);
            if (panel == null) { return; }
            // The top-left anchor with a bottom-left pivot makes the panel extend upward from the
            // grid's top edge.
            panel.anchorMin = panel.anchorMax = new Vector2(0f, 1f);
            panel.pivot = Vector2.zero;
            // Above the native title bar, never over the slots.
            panel.anchoredPosition = new Vector2(0f, 18f);

            // The stock label is 190 narrower than the panel to leave room for the button, which
            // spans from width-175 to width-10.
            stock = KitAlmanacDialog.Label(panel, "Stock", "",
                new Vector2(10f, -6f), new Vector2(width - 190f, 24f), 14f);
            last = KitAlmanacDialog.Label(panel, "LastFeed", "",
                new Vector2(10f, -31f), new Vector2(width - 20f, 23f), 12f);
            // Rich text is off so localized and item names are shown literally and are not parsed
            // as tags.
            stock.richText = last.richText = false;

            book = KitButton.Create(panel, "HerdBook", "", OpenBook,
                new Vector2(width - 175f, -4f), new Vector2(165f, 30f));
            // Upward is the native grid's job; inside it the header is a leaf.
            Navigation navigation = book.navigation;
            // With automatic navigation off, focus leaves the button only through the GridInput
            // prefix.
            navigation.mode = Navigation.Mode.None;
            book.navigation = navigation;
            // Zero lets this same Tick refresh the new panel at once.
            next = 0f;
        }

        if (book != null) { book.interactable = HerdBook.Active; }

        // About once a second or on locale change; cached until the right moment.
        if (Time.unscaledTime < next && language == CyribexBlockedOptions.Language) { return; }
        next = Time.unscaledTime + 1f;
        language = CyribexBlockedOptions.Language;
        Refresh();
    }

    // The native pad clicks any focused selectable; the closed book does not.
    static void OpenBook()
    {
        if (!Available || !HerdBook.Active || CyribexInput.Typing || Menu.IsVisible()) { return; }
        HerdBook.Open();
    }

    static void Refresh()
    {
        if (source == null || !FeedSources.IsUsable(source) || panel == null || book == null) { return; }
        // Adds the stack counts of every item in the container, of whatever type.
        int food = source.GetInventory().GetAllItems().Sum(item => item.m_stack);
        stock.text = ShepherdLocalization.Format("trough_stock", food);
        long meal = source.m_nview.GetZDO().GetLong(LastFeed);
        // A meal 90 s in the past gives 90.0 and the text "1 minute"; a stored 0 gives -1, which
        // selects the no-meal text, as does any meal time later than Herd.Now.
        double ago = meal > 0 ? (Herd.Now.Ticks - meal) / (double)TimeSpan.TicksPerSecond : -1;
        last.text = ago >= 0
            ? ShepherdLocalization.Format("trough_last", Duration(ago))
            : Text("trough_no_meal");
        // The caption is set on every refresh so that a language change reaches it.
        GameButtons.Caption(book.gameObject, Text("book_title"));

        ZNetScene scene = ZNetScene.instance;
        if (scene == null) { return; }
        // Changed settings rebuild the cache.
        string filter = ShepherdSettings.DisallowFeed.Value + "\n" +
                        ShepherdSettings.DisallowAnimals.Value;
        // Reconcile only on scene, prefab-list, language or settings changes.
        if (speciesScene == scene && prefabCount == scene.m_prefabs.Count &&
            speciesLanguage == language && speciesFilter == filter) { return; }
        // The keys are stored before the rebuild, so a rebuild that stops partway is not retried
        // until a key changes again.
        speciesScene = scene;
        prefabCount = scene.m_prefabs.Count;
        speciesLanguage = language;
        speciesFilter = filter;

        // The old buttons are destroyed before new ones are made.
        foreach (KitIconButton old in species)
        {
            if (old.Button != null) { UnityEngine.Object.Destroy(old.Button.gameObject); }
        }
        species.Clear();

        // Tameable species with at least one allowed food, one representative per prefab name,
        // ordered by their localized display name.
        MonsterAI[] herd = scene.m_prefabs.Where(p => p != null)
            .Select(p => p.GetComponent<MonsterAI>())
            .Where(ai => ai != null && ai.GetComponent<Character>() != null &&
                         ai.GetComponent<Tameable>() != null && ai.m_consumeItems != null &&
                         !NativeFeeding.AnimalDisallowed(Utils.GetPrefabName(ai.gameObject)) &&
                         ai.m_consumeItems.Any(food =>
                             food != null &&
                             !NativeFeeding.FoodDisallowed(Utils.GetPrefabName(food.gameObject))))
            .GroupBy(ai => Utils.GetPrefabName(ai.gameObject))
            .Select(group => group.First())
            .OrderBy(ai => Local(ai.GetComponent<Character>().m_name), StringComparer.Ordinal)
            .ToArray();

        // The species' name and the distinct names of its allowed foods.
        string Details(MonsterAI ai)
        {
            // Foods are filtered in the same way as in the herd query, so the tooltip lists only
            // allowed foods, each name once.
            return Local(ai.GetComponent<Character>().m_name) + ": " +
                string.Join(", ", ai.m_consumeItems
                    .Where(food => food != null &&
                                   !NativeFeeding.FoodDisallowed(Utils.GetPrefabName(food.gameObject)))
                    .Select(food => Local(food.m_itemData.m_shared.m_name)).Distinct());
        }
        string tooltip = string.Join("\n", herd.Select(Details));
        // The panel tooltip is cut to 8192 characters.
        KitTooltip.Set(panel.gameObject, Text("trough_foods"),
            tooltip.Length <= 8192 ? tooltip : tooltip.Substring(0, 8192));

        // Fits 32-unit slots into the width minus margins: 400 gives 380/32 = 11, and 700 gives
        // 21, which is capped at 12; the result is never below 1.
        int visible = Math.Max(1, Math.Min(12, (int)((panel.rect.width - 20f) / 32f)));
        foreach (MonsterAI ai in herd.Take(visible))
        {
            // The position uses species.Count, not the loop index, so a skipped null button leaves
            // no gap.
            KitIconButton button = KitIconButton.Create(panel, "Species" + species.Count,
                KitGlyph.Herd, new Vector2(10f + species.Count * 32f, -57f), 26f);
            if (button == null) { continue; }
            CharacterDrop drop = ai.GetComponent<CharacterDrop>();
            // Takes the first drop whose item is a trophy.
            ItemDrop trophy = drop != null ? drop.m_drops
                .Select(entry => entry.m_prefab != null ? entry.m_prefab.GetComponent<ItemDrop>() : null)
                .FirstOrDefault(item => item != null && item.m_itemData.m_shared.m_itemType ==
                    ItemDrop.ItemData.ItemType.Trophy) : null;
            // Falls back to the first non-null food when the species drops no trophy; with
            // neither, the button keeps its default glyph.
            ItemDrop representative = trophy != null ? trophy : ai.m_consumeItems.FirstOrDefault(item => item != null);
            if (representative != null) { button.SetSprite(representative.m_itemData.GetIcon(), false); }
            button.Tooltip(Local(ai.GetComponent<Character>().m_name), Details(ai));
            // The complete derivation is this header's single native row tooltip; one tab stop
            // and one focus surface remain for the whole presentation header.
            button.Button.interactable = false;
            species.Add(button);
        }
    }

    static string Duration(double seconds)
    {
        // Negative seconds become 0 and large values are capped at int.MaxValue; 3725 s gives 1 h
        // and 62 % 60 = 2 min, and 125 s gives 2 min.
        int total = (int)Math.Min(int.MaxValue, Math.Max(0, seconds));
        if (total < 60) { return ShepherdLocalization.Format("time_seconds", total); }
        if (total < 3600)
        {
            return ShepherdLocalization.Format("time_minutes", total / 60);
        }
        return ShepherdLocalization.Format("time_hours_minutes", total / 3600, total / 60 % 60);
    }

    static void Clear()
    {
        // Clears the selection before the panel is destroyed, so the EventSystem is not left
        // holding a destroyed button.
        EventSystem current = EventSystem.current;
        if (current != null && panel != null && current.currentSelectedGameObject != null &&
            current.currentSelectedGameObject.transform.IsChildOf(panel))
        {
            current.SetSelectedGameObject(null);
        }
        if (panel != null) { UnityEngine.Object.Destroy(panel.gameObject); }
        panel = null;
        last = null;
        stock = null;
        book = null;
        grid = null;
        source = null;
        // Only the list is cleared; the buttons are destroyed with the panel.
        species.Clear();
        language = "";
        speciesScene = null;
        prefabCount = 0;
        speciesLanguage = speciesFilter = "";
    }

    internal static void Shutdown()
    {
        // Removes every patch made under this Harmony ID.
        harmony?.UnpatchSelf();
        harmony = null;
        Clear();
    }

    [HarmonyPatch(typeof(InventoryGrid), "UpdateGamepad")]
    private sealed class GridInput
    {
        // Joins the trough grid and the header for the gamepad: DOWN from the bottom row selects
        // the book button; UP from it returns to the selected slot; Apply activates it.
        [HarmonyPrefix]
        private static bool Prefix(InventoryGrid __instance)
        {
            // Returning true lets the native UpdateGamepad run unchanged; the prefix acts only on
            // this header's grid while its book button is usable under gamepad control.
            if (__instance != grid || !Available || book == null || !book.interactable ||
                !__instance.m_uiGroup.IsActive ||
                !CyribexInput.GamepadActive || ZInput.IsTouchActive() ||
                !CyribexInput.Allows(InputContext.ShepherdSurface) ||
                KitAlmanacDialog.Active != null) { return true; }
            EventSystem current = EventSystem.current;
            if (current == null) { return true; }

            // These are read once, before any reset, so both branches below see the same presses.
            bool down = ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown");
            bool up = ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp");
            // While the book is selected, every branch returns false, which skips the native
            // grid's gamepad handling for that frame.
            if (current.currentSelectedGameObject == book.gameObject)
            {
                if (CyribexInput.PadDown(PadButton.Apply))
                {
                    CyribexInput.PadConsume(PadButton.Apply);
                    book.onClick.Invoke();
                }
                else if (up)
                {
                    // Both the D-pad and stick presses are reset so they are not acted on again
                    // later.
                    ZInput.ResetButtonStatus("JoyDPadUp");
                    ZInput.ResetButtonStatus("JoyLStickUp");
                    // Returns focus to the slot the grid last had selected.
                    RectTransform target = __instance.GetGamepadSelectedElement();
                    if (target != null) { current.SetSelectedGameObject(target.gameObject); }
                }
                else if (down)
                {
                    ZInput.ResetButtonStatus("JoyDPadDown");
                    ZInput.ResetButtonStatus("JoyLStickDown");
                    // Passes DOWN from the book to the grid's lower-grid handler, with the grid's
                    // current selection position.
                    __instance.OnMoveToLowerInventoryGrid?.Invoke(__instance.SelectionGridPosition);
                }
                return false;
            }

            // Acts only on DOWN from the bottom row (y = m_height - 1) of a grid that can jump to
            // the next container.
            if (down && __instance.jumpToNextContainer &&
                __instance.m_selected.y == __instance.m_height - 1)
            {
                ZInput.ResetButtonStatus("JoyDPadDown");
                ZInput.ResetButtonStatus("JoyLStickDown");
                current.SetSelectedGameObject(book.gameObject);
                return false;
            }
            return true;
        }
    }
}
