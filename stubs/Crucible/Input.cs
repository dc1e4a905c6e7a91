// Stand-in for the Crucible framework: input state set by a host or test, the gamepad map and the frame pump.
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace ZalraRia.Cyribex.Crucible
{
    public enum InputContext { Gameplay, Menu, World, ShepherdSurface }

    public enum PadButton
    {
        Apply, Back, Alternate, Special, LeftBumper, RightBumper, LeftTrigger, RightTrigger,
        Start, Select, LeftStick, RightStick, DPadUp, DPadDown, DPadLeft, DPadRight
    }

    public static class GamepadMap
    {
        private static readonly Dictionary<string, PadButton> aliases = new Dictionary<string, PadButton>(StringComparer.OrdinalIgnoreCase)
        {
            ["A"] = PadButton.Apply, ["B"] = PadButton.Back, ["X"] = PadButton.Alternate, ["Y"] = PadButton.Special,
            ["LB"] = PadButton.LeftBumper, ["RB"] = PadButton.RightBumper, ["LT"] = PadButton.LeftTrigger,
            ["RT"] = PadButton.RightTrigger, ["L3"] = PadButton.LeftStick, ["R3"] = PadButton.RightStick,
            ["Up"] = PadButton.DPadUp, ["Down"] = PadButton.DPadDown, ["Left"] = PadButton.DPadLeft, ["Right"] = PadButton.DPadRight
        };

        /// <summary>Reads a button by its name ("Apply", "LeftBumper") or short name ("A", "LB").</summary>
        public static bool TryParse(string text, out PadButton button)
        {
            button = default;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();
            if (aliases.TryGetValue(text, out button)) return true;
            foreach (PadButton value in Enum.GetValues(typeof(PadButton)))
                if (string.Equals(value.ToString(), text, StringComparison.OrdinalIgnoreCase)) { button = value; return true; }
            return false;
        }
    }

    /// <summary>
    /// Input as the framework reports it. The state comes from the host or test: Press/Release keys and pad
    /// buttons between frames; a press is "down" during the next frame only (cleared after LateUpdate).
    /// </summary>
    public static class CyribexInput
    {
        private static readonly HashSet<KeyCode> keysHeld = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        private static readonly HashSet<PadButton> padHeld = new HashSet<PadButton>();
        private static readonly HashSet<PadButton> padDown = new HashSet<PadButton>();

        /// <summary>True while the last input came from a gamepad; settable by a host or test.</summary>
        public static bool GamepadActive { get; set; }
        /// <summary>True while a text field has the keyboard; settable by a host or test.</summary>
        public static bool Typing { get; set; }

        public static bool ShiftHeld => keysHeld.Contains(KeyCode.LeftShift) || keysHeld.Contains(KeyCode.RightShift);

        public static void Press(KeyCode key)
        {
            if (keysHeld.Add(key)) keysDown.Add(key);
            GamepadActive = false;
            CrucibleFramePump.Ensure();
        }

        public static void Release(KeyCode key) { keysHeld.Remove(key); keysDown.Remove(key); }

        public static void PressPad(PadButton button)
        {
            if (padHeld.Add(button)) padDown.Add(button);
            GamepadActive = true;
            CrucibleFramePump.Ensure();
        }

        public static void ReleasePad(PadButton button) { padHeld.Remove(button); padDown.Remove(button); }

        /// <summary>Releases everything and leaves keyboard mode, not typing.</summary>
        public static void Clear()
        {
            keysHeld.Clear(); keysDown.Clear(); padHeld.Clear(); padDown.Clear();
            GamepadActive = false; Typing = false;
        }

        /// <summary>
        /// Whether input meant for the context may be read: never while typing; gameplay and world input
        /// not while the game menu or a kit window is open.
        /// </summary>
        public static bool Allows(InputContext context)
        {
            if (Typing) return false;
            if (context == InputContext.Gameplay || context == InputContext.World)
                return !global::Menu.IsVisible() && !UI.KitWindow.AnyOpen;
            return true;
        }

        /// <summary>The shortcut's main key went down this frame with its modifiers held, in an allowed context.</summary>
        public static bool Pressed(ConfigEntry<KeyboardShortcut> shortcut, InputContext context)
        {
            if (shortcut == null || !Allows(context)) return false;
            KeyboardShortcut value = shortcut.Value;
            if (value.MainKey == KeyCode.None || !keysDown.Contains(value.MainKey)) return false;
            foreach (KeyCode modifier in value.Modifiers)
                if (!keysHeld.Contains(modifier)) return false;
            return true;
        }

        public static bool PadHeld(PadButton button) => GamepadActive && padHeld.Contains(button);
        public static bool PadDown(PadButton button) => GamepadActive && padDown.Contains(button);
        /// <summary>Takes the press so later readers this frame don't act on it again.</summary>
        public static void PadConsume(PadButton button) => padDown.Remove(button);

        internal static void EndFrame() { keysDown.Clear(); padDown.Clear(); }
    }

    /// <summary>Hidden behaviour: re-polls pending operations, publishes skill levels and ends input's "down" state.</summary>
    public sealed class CrucibleFramePump : MonoBehaviour
    {
        private static CrucibleFramePump instance;

        internal static void Ensure()
        {
            if (instance != null) return;
            var host = new GameObject("Crucible.FramePump");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<CrucibleFramePump>();
        }

        private void Update()
        {
            Dispatcher.PollAll();
            CyribexSkills.Publish();
        }

        private void LateUpdate() => CyribexInput.EndFrame();
    }
}
