/*
 * Declares DeepTip's BepInEx config entries in six numbered sections: general, timing, windows,
 * keys, lexicon and colors. Bind must run before any field is read, because every field stays null
 * until then. Plugin.Awake calls it first, ahead of loading glossaries. Float settings carry an
 * AcceptableValueRange that bounds the values BepInEx accepts. The side lists are comma-separated
 * strings that Sides turns into arrays through Placement.ParseSides.
 */
using BepInEx.Configuration;
using DeepTip.Core;
using UnityEngine;

namespace DeepTip;

internal static class Settings
{
    /// <summary>
    /// Plugin closes every window when this value changes.
    /// </summary>
    internal static ConfigEntry<bool> Enabled;
    internal static ConfigEntry<bool> ValheimTooltips;
    internal static ConfigEntry<bool> AutoLinkTerms;
    internal static ConfigEntry<float> Delay;
    internal static ConfigEntry<float> LinkDelay;
    internal static ConfigEntry<float> CloseDelay;
    internal static ConfigEntry<float> LockAfter;
    internal static ConfigEntry<bool> CloseButtons;
    internal static ConfigEntry<bool> PinButton;
    internal static ConfigEntry<bool> Hints;
    internal static ConfigEntry<bool> ClickInsidePins;
    internal static ConfigEntry<float> MaxWidth;
    internal static ConfigEntry<float> Opacity;
    internal static ConfigEntry<string> RootSides;
    internal static ConfigEntry<string> TooltipSides;
    internal static ConfigEntry<string> ChildSides;
    internal static ConfigEntry<KeyboardShortcut> OpenKey;
    internal static ConfigEntry<KeyboardShortcut> CloseAllKey;
    internal static ConfigEntry<bool> Lexicon;
    internal static ConfigEntry<bool> LexiconFirst;
    internal static ConfigEntry<Color> LinkColor;
    internal static ConfigEntry<Color> PinnedColor;

    /// <summary>
    /// The section names carry number prefixes, which set the order of the sections in the config
    /// file.
    /// </summary>
    internal static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("1 - General", "Enabled", true,
            "DeepTip windows on. Off: Valheim's tooltips behave as without the mod.");
        ValheimTooltips = config.Bind("1 - General", "ValheimTooltips", true,
            "Valheim's own tooltips (inventory, crafting, skills ...) become DeepTip windows: they open next to the element instead of following the mouse, you can move into them, and highlighted terms open further windows.");
        AutoLinkTerms = config.Bind("1 - General", "AutoLink", true,
            "Highlight known terms in tooltip texts of Valheim and other mods automatically (first occurrence per window).");

        // Every timing value is in seconds. The ranges keep each value non-negative and bounded.
        Delay = config.Bind("2 - Timing", "Delay", 0.5f, new ConfigDescription(
            "Seconds the mouse rests on an element before its window opens (Valheim: 0.5).",
            new AcceptableValueRange<float>(0f, 5f)));
        LinkDelay = config.Bind("2 - Timing", "LinkDelay", 0.08f, new ConfigDescription(
            "Seconds on a highlighted term before its preview opens.",
            new AcceptableValueRange<float>(0f, 2f)));
        CloseDelay = config.Bind("2 - Timing", "CloseDelay", 0.3f, new ConfigDescription(
            "Grace in seconds before an unpinned window closes once the mouse left it (longer while the mouse moves towards it).",
            new AcceptableValueRange<float>(0f, 3f)));
        // The default of 0 disables the timer lock.
        LockAfter = config.Bind("2 - Timing", "LockAfter", 0f, new ConfigDescription(
            "Timer lock: seconds resting inside an unpinned window pin it (a bar shows the progress). 0 = off.",
            new AcceptableValueRange<float>(0f, 10f)));

        CloseButtons = config.Bind("3 - Windows", "CloseButton", true, "X button in every window.");
        PinButton = config.Bind("3 - Windows", "PinButton", true, "Pin button in every window.");
        Hints = config.Bind("3 - Windows", "Hints", true, "Hint line \"Click to pin · Esc closes\" in unpinned windows.");
        ClickInsidePins = config.Bind("3 - Windows", "ClickInsidePins", true, "A click anywhere inside an unpinned window pins it.");
        // The range from 200 to 900 keeps windows from becoming too narrow or too wide.
        MaxWidth = config.Bind("3 - Windows", "MaxWidth", 420f, new ConfigDescription(
            "Largest window width (GUI units).",
            new AcceptableValueRange<float>(200f, 900f)));
        // The opacity is a fraction from 0 to 1 and affects only windows opened after a change.
        Opacity = config.Bind("3 - Windows", "Opacity", 0.9f, new ConfigDescription(
            "Extra cover behind the text of DeepTip's own windows: 0 = Valheim's see-through tooltip look, 1 = solid. Applies to windows opened afterwards.",
            new AcceptableValueRange<float>(0f, 1f)));
        // The three side lists use the same comma-separated form, and the earlier sides are
        // preferred.
        RootSides = config.Bind("3 - Windows", "RootSides", "bottom,top,right,left",
            "Sides of a marked element where its window may open, in order of preference.");
        TooltipSides = config.Bind("3 - Windows", "TooltipSides", "right,left,bottom,top",
            "Sides for Valheim's own tooltips (inventory slots, recipes ...).");
        ChildSides = config.Bind("3 - Windows", "ChildSides", "left,right,top,bottom",
            "Sides of the previous window where a term's window may open (never covering it).");

        OpenKey = config.Bind("4 - Keys", "Open", new KeyboardShortcut(KeyCode.F1),
            "Opens the window of the element under the mouse, pinned.");
        // Escape is the main key and LeftShift the modifier. Plain Esc is left for closing the
        // newest window.
        CloseAllKey = config.Bind("4 - Keys", "CloseAll", new KeyboardShortcut(KeyCode.Escape, KeyCode.LeftShift),
            "Closes every window (holding Esc does the same). Esc alone closes the newest window.");

        Lexicon = config.Bind("5 - Lexicon", "Enabled", true, "A searchable page with every entry in Valheim's Compendium.");
        LexiconFirst = config.Bind("5 - Lexicon", "First", true, "The lexicon is the first page of the Compendium (off: the last).");

        // Links and pinned frames start with the same color but can be changed separately.
        LinkColor = config.Bind("6 - Colors", "Link", new Color(0.965f, 0.769f, 0.325f), "Color of highlighted terms.");
        PinnedColor = config.Bind("6 - Colors", "Pinned", new Color(0.965f, 0.769f, 0.325f), "Frame color of pinned windows.");
    }

    /// <summary>
    /// Reads the current value on each call, so edits made while the game runs are picked up. The
    /// fallback is handed to Placement.ParseSides.
    /// </summary>
    internal static string[] Sides(ConfigEntry<string> entry, string[] fallback) =>
        Placement.ParseSides(entry.Value, fallback);
}
