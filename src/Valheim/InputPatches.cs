using System.Collections.Generic;
using System.Reflection;
using DeepTip.UI;
using HarmonyLib;
using UnityEngine;

namespace DeepTip.Valheim;

/// <summary>
/// Esc closes the newest DeepTip window before the game sees the key; while the lexicon's
/// search field is being typed in, no key reaches the game.
/// </summary>
[HarmonyPatch(typeof(ZInput), "GetKeyDown", new[] { typeof(KeyCode), typeof(bool) })]
internal static class EscapePatch
{
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(KeyCode key, ref bool __result)
    {
        // Reading marks the patch's own call into GetKeyDown, which must reach the real method.
        if (Manager.Reading) return true;
        // While the search field has focus, every key reads as not pressed to the game.
        if (Lexicon.Typing)
        {
            __result = false;
            return false;
        }
        // Only Escape is taken over. With no window open Manager.Escape passes the press on, unless
        // Shift+Esc closed them all in this frame.
        if (key != KeyCode.Escape || !Manager.Active) return true;

        bool pressed;
        Manager.Reading = true;
        try
        {
            // The game's own input read, with Reading set so this prefix lets the call through
            // instead of recursing.
            pressed = ZInput.GetKeyDown(KeyCode.Escape, true);
        }
        finally
        {
            Manager.Reading = false;
        }
        // The game sees Esc only when it was pressed and no window took it.
        __result = pressed && !Manager.Escape();
        return false;
    }
}

[HarmonyPatch]
internal static class TypingPatch
{
    /// <summary>
    /// Methods missing from this game build are skipped instead of failing the whole patch class.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        var methods = new[]
        {
            AccessTools.Method(typeof(ZInput), "GetKey", new[] { typeof(KeyCode), typeof(bool) }),
            AccessTools.Method(typeof(ZInput), "GetKeyUp", new[] { typeof(KeyCode), typeof(bool) }),
            AccessTools.Method(typeof(ZInput), "GetButtonDown", new[] { typeof(string) }),
            AccessTools.Method(typeof(ZInput), "GetButtonUp", new[] { typeof(string) }),
            AccessTools.Method(typeof(ZInput), "GetButton", new[] { typeof(string) }),
        };
        foreach (var method in methods)
            if (method != null) yield return method;
    }

    private static bool Prefix(ref bool __result)
    {
        // Reading lets DeepTip's own input reads through while typing.
        if (Lexicon.Typing && !Manager.Reading)
        {
            __result = false;
            return false;
        }
        return true;
    }
}
