// Stand-in for the Crucible UI kit: plain objects building the Unity stand-in's GameObjects, keeping labels,
// values and click handlers so a test can read what a window shows and press its buttons. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ZalraRia.Cyribex.Crucible.UI
{
    /// <summary>The kit's canvas: a root object with a front layer, and its fonts. Empty while UI is not allowed.</summary>
    public static class KitCanvas
    {
        private static GameObject root;
        private static RectTransform front;
        private static TMP_FontAsset font, heading;

        public static Transform Front
        {
            get
            {
                if (!CyribexHeadless.AllowsUi) return null;
                if (root == null || front == null)
                {
                    root = new GameObject("Crucible.KitCanvas", typeof(RectTransform));
                    UnityEngine.Object.DontDestroyOnLoad(root);
                    front = Kit.Rect("Front", root.transform, Vector2.zero, Vector2.zero);
                    front.anchorMin = Vector2.zero; front.anchorMax = Vector2.one;
                }
                return front;
            }
        }

        public static TMP_FontAsset Font => CyribexHeadless.AllowsUi ? (font != null ? font : font = new TMP_FontAsset { name = "Crucible Body" }) : null;
        public static TMP_FontAsset Heading => CyribexHeadless.AllowsUi ? (heading != null ? heading : heading = new TMP_FontAsset { name = "Crucible Heading" }) : null;
    }

    internal static class Kit
    {
        /// <summary>A child rect anchored at the parent's top left, placed at pos with the given size.</summary>
        internal static RectTransform Rect(string name, Transform parent, Vector2 pos, Vector2 size)
        {
            var rect = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            if (parent != null) { rect.gameObject.layer = parent.gameObject.layer; rect.SetParent(parent, false); }
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = pos;
            rect.sizeDelta = size;
            return rect;
        }

        internal static TMP_Text Text(string name, Transform parent, string text, Vector2 pos, Vector2 size, float fontSize)
        {
            TMP_Text label = Rect(name, parent, pos, size).gameObject.AddComponent<TextMeshProUGUI>();
            label.text = text ?? "";
            label.fontSize = fontSize;
            label.font = KitCanvas.Font;
            return label;
        }
    }

    public sealed class KitWindow
    {
        private static readonly List<KitWindow> windows = new List<KitWindow>();
        private readonly Dictionary<(int, int), Button> focus = new Dictionary<(int, int), Button>();

        private KitWindow(RectTransform panel) { Panel = panel; }

        public RectTransform Panel { get; private set; }
        public bool IsOpen => Panel != null && Panel.gameObject.activeSelf;
        internal static bool AnyOpen => windows.Any(w => w.IsOpen);

        /// <summary>A closed window on the front layer; null while UI is not allowed.</summary>
        public static KitWindow Create(string name, Vector2 size)
        {
            Transform front = KitCanvas.Front;
            if (front == null) return null;
            RectTransform panel = Kit.Rect(name, front, Vector2.zero, size);
            panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
            panel.gameObject.SetActive(false);
            var window = new KitWindow(panel);
            windows.Add(window);
            return window;
        }

        /// <summary>Shows the window on top; on a gamepad the first focusable button gets the selection.</summary>
        public void Open()
        {
            if (Panel == null) return;
            Panel.gameObject.SetActive(true);
            Panel.SetAsLastSibling();
            Button first = focus.OrderBy(p => p.Key.Item2).ThenBy(p => p.Key.Item1).Select(p => p.Value).FirstOrDefault(b => b != null);
            if (CyribexInput.GamepadActive && first != null && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(first.gameObject);
        }

        public void Close()
        {
            if (Panel != null) Panel.gameObject.SetActive(false);
        }

        public void Destroy()
        {
            if (Panel != null) UnityEngine.Object.Destroy(Panel.gameObject);
            Panel = null;
            focus.Clear();
            windows.Remove(this);
        }

        /// <summary>Places a button in the window's gamepad focus grid.</summary>
        public void Focusable(Button button, int column, int row) => focus[(column, row)] = button;

        public Button FocusAt(int column, int row) => focus.TryGetValue((column, row), out Button b) ? b : null;
    }

    public sealed class KitAlmanacDialog
    {
        private readonly RectTransform panel;

        private KitAlmanacDialog(RectTransform panel, TMP_Text title, TMP_Text body) { this.panel = panel; Title = title; Body = body; }

        /// <summary>The open almanac dialog, or null.</summary>
        public static KitAlmanacDialog Active { get; private set; }

        public TMP_Text Title { get; }
        public TMP_Text Body { get; }

        public static TMP_Text Label(RectTransform parent, string name, string text, Vector2 pos, Vector2 size, float fontSize) =>
            Kit.Text(name, parent, text, pos, size, fontSize);

        /// <summary>Opens a dialog with a title and a body, replacing any open one; null while UI is not allowed.</summary>
        public static KitAlmanacDialog Show(string title, string body)
        {
            Active?.Close();
            Transform front = KitCanvas.Front;
            if (front == null) return null;
            RectTransform panel = Kit.Rect("Crucible.Almanac", front, Vector2.zero, new Vector2(600f, 400f));
            Active = new KitAlmanacDialog(panel, Label(panel, "Title", title, new Vector2(20f, -15f), new Vector2(560f, 34f), 23f),
                Label(panel, "Body", body, new Vector2(20f, -60f), new Vector2(560f, 320f), 15f));
            return Active;
        }

        public void Close()
        {
            if (panel != null) UnityEngine.Object.Destroy(panel.gameObject);
            if (Active == this) Active = null;
        }
    }

    public static class KitButton
    {
        /// <summary>A button with a "Label" text child; clicking it runs onClick.</summary>
        public static Button Create(RectTransform parent, string name, string label, Action onClick, Vector2 pos, Vector2 size)
        {
            RectTransform rect = Kit.Rect(name, parent, pos, size);
            rect.gameObject.AddComponent<Image>();
            Button button = rect.gameObject.AddComponent<Button>();
            Kit.Text("Label", rect, label, Vector2.zero, size, 16f);
            if (onClick != null) button.onClick.AddListener(() => onClick());
            return button;
        }
    }

    public static class GameButtons
    {
        /// <summary>Sets the button's label text.</summary>
        public static void Caption(GameObject button, string text)
        {
            TMP_Text label = button != null ? button.GetComponentInChildren<TMP_Text>(true) : null;
            if (label != null) label.text = text ?? "";
        }
    }

    /// <summary>A tooltip kept on its target object.</summary>
    public sealed class KitTooltip : MonoBehaviour
    {
        public string Title { get; private set; } = "";
        public string Body { get; private set; } = "";

        public static void Set(GameObject target, string title, string body)
        {
            if (target == null) return;
            KitTooltip tip = target.GetComponent<KitTooltip>();
            if (tip == null) tip = target.AddComponent<KitTooltip>();
            tip.Title = title ?? "";
            tip.Body = body ?? "";
        }
    }

    /// <summary>Rows of a stat sheet: sections and label/value pairs.</summary>
    public sealed class KitSheet
    {
        public sealed class Row
        {
            internal Row(string label, string value, bool section) { Label = label; Value = value; IsSection = section; }
            public string Label { get; }
            public string Value { get; }
            public bool IsSection { get; }
        }

        private readonly List<Row> rows = new List<Row>();
        public IReadOnlyList<Row> Rows => rows;

        public void Add(string label, string value) => rows.Add(new Row(label ?? "", value ?? "", false));
        public void Section(string title) => rows.Add(new Row(title ?? "", "", true));
    }

    public sealed class KitStatSheet
    {
        private int key;
        private bool dirty = true;

        private KitStatSheet(RectTransform area) { Area = area; }

        public RectTransform Area { get; }
        /// <summary>What the sheet shows now.</summary>
        public KitSheet Sheet { get; private set; } = new KitSheet();

        public static KitStatSheet Create(RectTransform parent, string name, Vector2 pos, Vector2 size) =>
            new KitStatSheet(Kit.Rect(name, parent, pos, size));

        /// <summary>Refills the sheet when the key changed or after Invalidate, and rebuilds its rows.</summary>
        public void Refresh(int key, Action<KitSheet> fill)
        {
            if (!dirty && key == this.key) return;
            this.key = key;
            dirty = false;
            var sheet = new KitSheet();
            fill?.Invoke(sheet);
            Sheet = sheet;
            if (Area == null) return;
            foreach (Transform child in Area) UnityEngine.Object.Destroy(child.gameObject);
            float width = Area.sizeDelta.x, y = 0f;
            foreach (KitSheet.Row row in sheet.Rows)
            {
                RectTransform line = Kit.Rect(row.IsSection ? "Section" : "Row", Area, new Vector2(0f, y), new Vector2(width, 26f));
                Kit.Text("Label", line, row.Label, Vector2.zero, new Vector2(row.IsSection ? width : width * 0.45f, 26f), row.IsSection ? 17f : 14f);
                if (!row.IsSection) Kit.Text("Value", line, row.Value, new Vector2(width * 0.45f, 0f), new Vector2(width * 0.55f, 26f), 14f);
                y -= 26f;
            }
        }

        public void Invalidate() => dirty = true;
    }

    public enum KitForgedArt { EmptyBoar }

    public sealed class KitEmptyState
    {
        internal KitEmptyState(RectTransform root, KitForgedArt art, TMP_Text title, TMP_Text hint)
        { Root = root; Art = art; Title = title; Hint = hint; }

        public RectTransform Root { get; }
        public KitForgedArt Art { get; }
        public TMP_Text Title { get; }
        public TMP_Text Hint { get; }

        public void Words(string title, string hint)
        {
            if (Title != null) Title.text = title ?? "";
            if (Hint != null) Hint.text = hint ?? "";
        }

        public void Show(bool visible)
        {
            if (Root != null) Root.gameObject.SetActive(visible);
        }
    }

    public static class KitForged
    {
        /// <summary>An empty-state block: the art (size square) above a title and a hint.</summary>
        public static KitEmptyState EmptyState(RectTransform parent, string name, KitForgedArt art, string title, string hint, float size)
        {
            RectTransform root = Kit.Rect(name, parent, Vector2.zero, parent != null ? parent.sizeDelta : new Vector2(size, size));
            Kit.Rect("Art", root, Vector2.zero, new Vector2(size, size)).gameObject.AddComponent<Image>();
            return new KitEmptyState(root, art, Kit.Text("Title", root, title, new Vector2(0f, -size - 10f), new Vector2(root.sizeDelta.x, 30f), 19f),
                Kit.Text("Hint", root, hint, new Vector2(0f, -size - 45f), new Vector2(root.sizeDelta.x, 40f), 14f));
        }
    }

    public static class KitPanel
    {
        /// <summary>A panel under the parent; stretch fills the parent instead of taking the size. Null without parent or UI.</summary>
        public static RectTransform Create(Transform parent, string name, Vector2 size, bool stretch)
        {
            if (parent == null || !CyribexHeadless.AllowsUi) return null;
            RectTransform panel = Kit.Rect(name, parent, Vector2.zero, size);
            panel.gameObject.AddComponent<Image>();
            if (stretch) { panel.anchorMin = Vector2.zero; panel.anchorMax = Vector2.one; panel.sizeDelta = Vector2.zero; }
            return panel;
        }
    }

    public enum KitGlyph { Herd }

    public sealed class KitIconButton
    {
        private readonly Image image;

        private KitIconButton(Button button, Image image, KitGlyph glyph) { Button = button; this.image = image; Glyph = glyph; }

        public Button Button { get; }
        public KitGlyph Glyph { get; }
        public Sprite Sprite => image != null ? image.sprite : null;
        public bool PreserveAspect { get; private set; }

        /// <summary>A square icon button showing the glyph until a sprite is set; null without parent or UI.</summary>
        public static KitIconButton Create(RectTransform parent, string name, KitGlyph glyph, Vector2 pos, float size)
        {
            if (parent == null || !CyribexHeadless.AllowsUi) return null;
            RectTransform rect = Kit.Rect(name, parent, pos, new Vector2(size, size));
            Image image = rect.gameObject.AddComponent<Image>();
            return new KitIconButton(rect.gameObject.AddComponent<Button>(), image, glyph);
        }

        public void SetSprite(Sprite sprite, bool preserveAspect)
        {
            if (image != null) image.sprite = sprite;
            PreserveAspect = preserveAspect;
        }

        public void Tooltip(string title, string body)
        {
            if (Button != null) KitTooltip.Set(Button.gameObject, title, body);
        }
    }
}
