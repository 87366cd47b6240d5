/*
 * Lets other mods add and remove glossaries, mark UI elements, open and close windows, render
 * markup and supply live values. Calls that need windows check Plugin.HasUi first and do nothing
 * or return false when it is unset. Live values are provider functions stored by name, and ValueOf
 * calls them when they are needed. The internal Raise methods let the rest of the plugin fire the
 * four public events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DeepTip.Core;
using DeepTip.UI;
using TMPro;
using UnityEngine;

namespace DeepTip;

/// <summary>
/// Public entry points for other mods: glossaries, marked elements, windows and live values.
/// </summary>
public static class Api
{
    public const string Guid = Plugin.Guid;
    public const int Version = 1;

    public static string Locale => Glossary.Locale;

    public static event Action Changed;
    public static event Action<string> Opened;
    public static event Action<string> Closed;
    public static event Action<string> Pinned;

    /// <summary>
    /// Keys are compared ordinally, so "Hp" and "hp" are two separate values. Calling SetValue
    /// again with the same name replaces the earlier provider.
    /// </summary>
    private static readonly Dictionary<string, Func<string>> values = new(StringComparer.Ordinal);

    /// <summary>
    /// Returns true whenever Glossary.Add and the loop over its warnings throw nothing, even if
    /// warnings were logged. Any exception from either is logged as invalid JSON and gives false.
    /// </summary>
    public static bool Register(string owner, string json, string locale = null)
    {
        try
        {
            foreach (var warning in Glossary.Add(owner, json, locale, Glossary.Api, null))
                Plugin.Log.LogWarning(owner + ": " + warning);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError(owner + ": glossary is not valid JSON: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Counts the files that Loader.Load accepted and returns 0 for a missing folder. Subfolders
    /// are not searched, and names are sorted case-insensitively so the load order is stable. For
    /// example, a valid a.json and an invalid B.json give 1.
    /// </summary>
    public static int RegisterFolder(string owner, string folder)
    {
        if (!Directory.Exists(folder)) return 0;
        return Directory.GetFiles(folder, "*.json")
            .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
            .Count(f => Loader.Load(owner, File.ReadAllText(f), Path.GetFileName(f), Glossary.Api));
    }

    public static void Unregister(string owner) => Glossary.Remove(owner);

    /// <summary>
    /// An anchor that is already on the element is reused, so marking the element again overwrites
    /// its key, sides and delay. Null sides are stored as an empty string.
    /// </summary>
    public static void Mark(GameObject element, string key, string sides = null, float delay = -1f)
    {
        if (element == null) return;
        var anchor = element.GetComponent<DeepTipAnchor>() ?? element.AddComponent<DeepTipAnchor>();
        anchor.Key = key;
        anchor.Sides = sides ?? "";
        anchor.Delay = delay;
    }

    public static void Unmark(GameObject element)
    {
        var anchor = element != null ? element.GetComponent<DeepTipAnchor>() : null;
        // Unity's Object.Destroy removes the component at the end of the current frame, not
        // immediately.
        if (anchor != null) UnityEngine.Object.Destroy(anchor);
    }

    public static bool Open(string key, RectTransform anchor, bool pinned = false)
    {
        if (!Plugin.HasUi || anchor == null) return false;
        // Reports success only when Manager.Open returned a window.
        return Manager.Open(key, new ElementAnchor(anchor), null, pinned, null) != null;
    }

    public static void CloseAll()
    {
        if (Plugin.HasUi) Manager.CloseAll();
    }

    public static string Render(string markup) => Markup.ToTmp(markup, null, Theme.Style);

    /// <summary>
    /// Linking follows the user's AutoLink setting at the time of the call.
    /// </summary>
    public static string Link(string tmpText) =>
        AutoLink.Process(tmpText, Settings.AutoLinkTerms.Value, Theme.Style, null);

    public static void AttachLinks(TMP_Text text)
    {
        if (Plugin.HasUi) Manager.AttachPage(text);
    }

    public static void SetValue(string name, Func<string> provider) => values[name] = provider;

    public static void RemoveValue(string name) => values.Remove(name);

    public static void Refresh()
    {
        if (Plugin.HasUi) Manager.RefreshAll();
    }

    public static bool Has(string key) => Glossary.Has(key);

    public static string Title(string key)
    {
        if (!Glossary.TryGet(key, out var entry, out _)) return null;
        return entry.Title;
    }

    public static string Short(string key)
    {
        if (!Glossary.TryGet(key, out var entry, out _)) return null;
        // Falls back to the title when the entry has no short text. An unknown key gives null.
        return entry.Short ?? entry.Title;
    }

    internal static string ValueOf(string name, string key)
    {
        // An unknown name gives null. A provider that throws is reported once per name through the
        // "value:" warning key and also yields null.
        if (!values.TryGetValue(name, out var provider)) return null;
        try
        {
            return provider();
        }
        catch (Exception ex)
        {
            Manager.WarnOnce("value:" + name, "Live value {" + name + "} failed: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The null-conditional invoke makes raising an event with no subscribers a no-op.
    /// </summary>
    internal static void RaiseChanged() => Changed?.Invoke();
    internal static void RaiseOpened(string key) => Opened?.Invoke(key);
    internal static void RaiseClosed(string key) => Closed?.Invoke(key);
    internal static void RaisePinned(string key) => Pinned?.Invoke(key);
}
