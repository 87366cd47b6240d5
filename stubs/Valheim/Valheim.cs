// Stand-in for the Valheim classes that DeepTip touches (ZInput, UITooltip, TextsDialog,
// Localization, GuiScaler, Utils): they behave as the plugin expects the game to, from the input,
// texts and words that the host gives. Not Valheim. Methods that DeepTip patches are NoInlining.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>Answers from the input state the host sets for the frame.</summary>
public class ZInput
{
    public static ZInput instance;
    public static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
    public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
    public static readonly HashSet<KeyCode> Released = new HashSet<KeyCode>();
    public static float Scroll;

    public static Vector2 pointerPosition => Engine.Pointer;
    /// <summary>
    /// Gamepad and touch always read as inactive in this stub, unlike Valheim, where ZInput reports
    /// whether those inputs are in use.
    /// </summary>
    public static bool IsExclusiveGamepadActive() => false;
    public static bool IsTouchActive() => false;
    public static float GetMouseScrollWheel() => Scroll;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Pressed.Contains(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key, bool logWarning = true) => Held.Contains(key);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Released.Contains(key);
    /// <summary>
    /// This method and the two button methods below always give false in this stub, for any name.
    /// In Valheim, ZInput reports the state of the keys or gamepad buttons bound to that name.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => false;
}

/// <summary>The game's hover tooltip: one shared tooltip object, filled on hover, shown beside the
/// pointer after a delay, hidden when the pointer leaves.</summary>
public class UITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public static UITooltip m_current;
    public static GameObject m_tooltip;
    public GameObject m_tooltipPrefab;
    public string m_text = "";
    public string m_topic = "";
    public float m_showTimer;

    public void OnPointerEnter(PointerEventData eventData) => OnHoverStart(gameObject);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHoverStart(GameObject go)
    {
        m_current = this;
        if (m_tooltip == null)
            m_tooltip = Instantiate(m_tooltipPrefab, go.GetComponentInParent<Canvas>().rootCanvas.transform);
        UpdateTextElements();
        m_tooltip.SetActive(false);
        m_showTimer = 0f;
    }

    /// <summary>The game changes the text; a shown tooltip follows.</summary>
    public void Set(string topic, string text)
    {
        m_topic = topic;
        m_text = text;
        if (m_current == this) UpdateTextElements();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextElements()
    {
        if (m_tooltip == null) return;
        var topic = Utils.FindChild(m_tooltip.transform, "Topic")?.GetComponent<TMP_Text>();
        var text = Utils.FindChild(m_tooltip.transform, "Text")?.GetComponent<TMP_Text>();
        if (topic != null) topic.text = Localization.instance?.Localize(m_topic) ?? m_topic;
        if (text != null) text.text = Localization.instance?.Localize(m_text) ?? m_text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (m_current != this || m_tooltip == null) return;
        m_showTimer += Time.deltaTime;
        if (m_showTimer < 0.5f) return;
        m_tooltip.SetActive(true);
        m_tooltip.transform.position = ZInput.pointerPosition + new Vector2(16f, -16f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerExit(PointerEventData eventData) => HideTooltip();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HideTooltip()
    {
        if (m_tooltip != null) m_tooltip.SetActive(false);
        m_current = null;
    }
}

/// <summary>The Compendium.</summary>
public class TextsDialog : MonoBehaviour
{
    public class TextInfo
    {
        public string m_topic;
        public string m_text;
        public TextInfo(string topic, string text) { m_topic = topic; m_text = text; }
    }

    public List<TextInfo> m_texts = new List<TextInfo>();
    public TMP_Text m_textArea;
    public TMP_Text m_textAreaTopic;
    /// <summary>The game's texts that the player knows, given by the host.</summary>
    public readonly List<TextInfo> m_knownTexts = new List<TextInfo>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextsList()
    {
        m_texts.Clear();
        m_texts.AddRange(m_knownTexts);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(TextInfo text)
    {
        m_textAreaTopic.text = Localization.instance?.Localize(text.m_topic) ?? text.m_topic;
        m_textArea.text = Localization.instance?.Localize(text.m_text) ?? text.m_text;
    }
}

/// <summary>Replaces $word tokens by the current language's words that the host gives.</summary>
public class Localization
{
    public static Localization instance;
    string language = "English";
    readonly Dictionary<string, Dictionary<string, string>> words = new Dictionary<string, Dictionary<string, string>>();

    public string GetSelectedLanguage() => language;
    public void SetLanguage(string name) => language = name;

    public void AddWord(string token, string text)
    {
        if (!words.TryGetValue(language, out var current)) words[language] = current = new Dictionary<string, string>();
        current[token.TrimStart('$')] = text;
    }

    public string Localize(string text)
    {
        if (text == null || !words.TryGetValue(language, out var current)) return text;
        return Regex.Replace(text, @"\$(\w+)", m => current.TryGetValue(m.Groups[1].Value, out var w) ? w : m.Value);
    }
}

public class GuiScaler : MonoBehaviour
{
    public CanvasScaler m_canvasScaler;
}

public static class Utils
{
    /// <summary>A descendant by name, depth first.</summary>
    public static Transform FindChild(Transform parent, string name)
    {
        foreach (var child in parent.children)
        {
            if (child.name == name) return child;
            var found = FindChild(child, name);
            if (found != null) return found;
        }
        return null;
    }
}
