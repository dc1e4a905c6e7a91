// Stand-in for the game's assembly (assembly_valheim): day clock, helpers, text lookup, input state and plain UI holders.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class Utils
{
    // "Boar(Clone)" and "Boar (Clone)" both name the prefab "Boar".
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone).TrimEnd() : name;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float x = v1.x - v0.x;
        float z = v1.z - v0.z;
        return Mathf.Sqrt(x * x + z * z);
    }

    public static Camera GetMainCamera() => UnityEngine.Object.FindObjectOfType<Camera>();
}

/// <summary>The day count from the world clock.</summary>
public class EnvMan : MonoBehaviour
{
    private static EnvMan s_instance;
    public long m_dayLengthSec = 1800L;

    public static EnvMan instance => s_instance;

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public int GetDay() => GetDay(ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0);
    public int GetDay(double time) => (int)(time / Math.Max(1L, m_dayLengthSec));
}

/// <summary>Replaces $tokens by their text from a settable table; unknown tokens stay as written.</summary>
public class Localization
{
    private static Localization s_instance;
    private static readonly Regex Token = new Regex(@"\$[A-Za-z0-9_]+");

    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public static Localization instance => s_instance ?? (s_instance = new Localization());

    // Key without the leading '$'.
    public void AddWord(string key, string text) => m_translations[key] = text;

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return Token.Replace(text, match => m_translations.TryGetValue(match.Value.Substring(1), out string word) ? word : match.Value);
    }

    public string GetBoundKeyString(string bindingName, bool emptyIfNotBound = false)
        => ZInput.m_bindings.TryGetValue(bindingName, out string key) ? key : emptyIfNotBound ? "" : bindingName;
}

/// <summary>
/// Input from a settable state. A button set down reads as down in the frame it was set and the next one
/// (so a frame step sees it), until ResetButtonStatus.
/// </summary>
public static class ZInput
{
    public static bool m_gamepadActive;
    public static bool m_touchActive;
    public static bool m_nonClassicFunctionality;
    // Button name -> the key label shown for it.
    public static readonly Dictionary<string, string> m_bindings = new Dictionary<string, string>();
    private static readonly HashSet<string> s_held = new HashSet<string>();
    private static readonly Dictionary<string, int> s_downFrame = new Dictionary<string, int>();

    public static void SetButton(string name, bool pressed)
    {
        if (pressed && !s_held.Contains(name)) s_downFrame[name] = Time.frameCount;
        if (pressed) s_held.Add(name);
        else
        {
            s_held.Remove(name);
            s_downFrame.Remove(name);
        }
    }

    public static bool GetButton(string name) => s_held.Contains(name);
    public static bool GetButtonDown(string name) => s_downFrame.TryGetValue(name, out int frame) && Time.frameCount - frame <= 1;
    public static void ResetButtonStatus(string name) => s_downFrame.Remove(name);
    public static bool IsGamepadActive() => m_gamepadActive;
    public static bool IsTouchActive() => m_touchActive;
    public static bool IsNonClassicFunctionality() => m_nonClassicFunctionality;
}

public class Hud : MonoBehaviour
{
    public static bool m_userHidden;
    public static bool IsUserHidden() => m_userHidden;
}

public class Menu : MonoBehaviour
{
    private static Menu s_instance;
    public bool m_open;

    public static Menu instance => s_instance;

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public static bool IsVisible() => s_instance != null && s_instance.m_open;
    public void Show() => m_open = true;
    public void OnClose() => m_open = false;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

/// <summary>Keeps the in-world texts it was asked to show.</summary>
public class DamageText : MonoBehaviour
{
    public enum TextType { Normal, Bonus }

    private static DamageText s_instance;
    public List<string> m_worldTexts = new List<string>();

    public static DamageText instance => s_instance;

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    /// <summary>
    /// This stub only records the text and ignores the type, position, distance and mySelf flag,
    /// where the game's DamageText shows the text floating in the world.
    /// </summary>
    public void AddInworldText(TextType type, Vector3 pos, float distance, string text, bool mySelf)
        => m_worldTexts.Add(text);
}

/// <summary>The inventory window: which container is open.</summary>
public class InventoryGui : MonoBehaviour
{
    private static InventoryGui s_instance;
    public Container m_currentContainer;
    public InventoryGrid m_containerGrid;
    public bool m_open;

    public static InventoryGui instance => s_instance;

    private void Awake() => s_instance = this;

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public static bool IsVisible() => s_instance != null && s_instance.m_open;

    public void Show(Container container)
    {
        m_currentContainer = container;
        m_open = true;
    }

    public void Hide()
    {
        m_currentContainer = null;
        m_open = false;
    }
}

public class UIGroupHandler : MonoBehaviour
{
    public bool IsActive { get; set; } = true;
}

/// <summary>A slot grid with a gamepad selection moved by the ZInput pad buttons.</summary>
public class InventoryGrid : MonoBehaviour
{
    public UIGroupHandler m_uiGroup;
    public int m_width = 8;
    public int m_height = 4;
    public Vector2i m_selected;
    public bool jumpToNextContainer;
    public Action<Vector2i> OnMoveToLowerInventoryGrid;
    // The slot elements, row by row (filled by whoever builds the grid).
    public List<RectTransform> m_elements = new List<RectTransform>();

    public Vector2i SelectionGridPosition => m_selected;

    private void Awake()
    {
        if (m_uiGroup == null) m_uiGroup = GetComponent<UIGroupHandler>() ?? gameObject.AddComponent<UIGroupHandler>();
    }

    private void Update()
    {
        if (ZInput.IsGamepadActive()) UpdateGamepad();
    }

    public RectTransform GetGamepadSelectedElement()
    {
        int index = m_selected.y * m_width + m_selected.x;
        return index >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGamepad()
    {
        if (m_uiGroup != null && !m_uiGroup.IsActive) return;
        if (ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown"))
        {
            if (m_selected.y < m_height - 1) m_selected.y++;
            else if (jumpToNextContainer)
            {
                ZInput.ResetButtonStatus("JoyDPadDown");
                ZInput.ResetButtonStatus("JoyLStickDown");
                OnMoveToLowerInventoryGrid?.Invoke(m_selected);
            }
        }
        if ((ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp")) && m_selected.y > 0) m_selected.y--;
        if ((ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft")) && m_selected.x > 0) m_selected.x--;
        if ((ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight")) && m_selected.x < m_width - 1) m_selected.x++;
    }
}
