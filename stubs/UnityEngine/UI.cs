// Stand-in for Unity's UI assemblies (UnityEngine.UI, EventSystems, Events, TextMeshPro): plain objects that keep
// their state so what a window shows can be read; nothing is drawn or laid out.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void RemoveListener(UnityAction call) => m_listeners.Remove(call);
        public void RemoveAllListeners() => m_listeners.Clear();

        public void Invoke()
        {
            foreach (var listener in m_listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        private static readonly List<EventSystem> s_systems = new List<EventSystem>();

        // The first enabled event system, as in Unity; null when none is enabled.
        public static EventSystem current
        {
            get => s_systems.Count > 0 ? s_systems[0] : null;
            // A system that is not enabled is still moved to the front and becomes current, unlike
            // Unity, which logs an error and leaves the list as it is.
            set
            {
                if (value == null) return;
                s_systems.Remove(value);
                s_systems.Insert(0, value);
            }
        }

        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// Only stores the object, unlike Unity, which also sends deselect and select events to the
        /// old and new objects.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        private void OnEnable() => s_systems.Add(this);

        private void OnDisable() => s_systems.Remove(this);
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        public Mode mode { get; set; }

        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    public class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public bool richText { get; set; } = true;
        public TMP_FontAsset font { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
