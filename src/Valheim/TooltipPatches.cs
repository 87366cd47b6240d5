using System;
using System.Linq;
using DeepTip.Core;
using DeepTip.UI;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace DeepTip.Valheim
{
    internal static class TooltipPatches
    {
        // While set, the game's own hover handling runs untouched.
        internal static bool Bypass;

        /// <summary>Where DeepTip draws tooltips at all. Off, the game's own
        /// tooltip is what shows, exactly as it would without the mod.</summary>
        internal static bool On => Manager.Active && Settings.ValheimTooltips.Value;
    }

    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnHoverStart))]
    internal static class TooltipHoverStartPatch
    {
        // Decide before other prefixes on the same method.
        [HarmonyPriority(Priority.First)]
        static bool Prefix(UITooltip __instance, GameObject go)
        {
            // Bypass lets our own code run the game's hover path without deferring or dropping
            // anything.
            if (!TooltipPatches.On || TooltipPatches.Bypass) return true;

            // A tooltip with neither text nor topic is never deferred.
            if ((__instance.m_text.Length > 0 || __instance.m_topic.Length > 0) && Manager.ShouldDefer(__instance))
            {
                // The deferred hover keeps its start time, so it can be timed from when the
                // pointer arrived.
                Manager.Deferred = (__instance, go, Time.unscaledTime);
                return false;
            }

            Manager.Deferred = null;

            // The pointer has moved on to a new tooltip: the one held goes,
            // unless it is pinned.
            var held = Manager.Adopted;
            // A pinned window survives the pointer moving to another icon.
            if (held != null && held.Source != __instance && !held.Pinned)
                Manager.DropAdopted();

            return true;
        }
    }

    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.LateUpdate))]
    internal static class TooltipLateUpdatePatch
    {
        // Replace the vanilla LateUpdate: after Settings.Delay the tooltip
        // appears (never from HoverStart, so a quick flick past an icon stays
        // silent) and then stays, adopted.
        [HarmonyPriority(Priority.First)]
        static bool Prefix(UITooltip __instance)
        {
            // Only the current tooltip is replaced; other instances keep the game's LateUpdate.
            if (!TooltipPatches.On || UITooltip.m_current != __instance) return true;

            var tt = UITooltip.m_tooltip;
            // Skipping the game's code here keeps it from acting on a missing tooltip object.
            if (tt == null) return false;

            if (!tt.activeSelf)
            {
                // Stop waiting if the pointer has already left the icon:
                // HoverStart only ran when it entered, so nothing hides a
                // tooltip that never got to appear.
                if (!Geo.Contains((RectTransform)__instance.transform, Geo.Pointer))
                {
                    UITooltip.HideTooltip();
                    return false;
                }

                // Unscaled time keeps the delay working while the game is paused or time-scaled.
                __instance.m_showTimer += Time.unscaledDeltaTime;

                if (__instance.m_showTimer >= Settings.Delay.Value)
                {
                    tt.SetActive(true);
                    Manager.Adopt(__instance, tt);
                }
            }
            else if (Manager.Adopted == null || Manager.Adopted.Source != __instance)
            {
                // A tooltip already visible but not yet ours, such as one shown by other code, is
                // adopted too.
                Manager.Adopt(__instance, tt);
            }

            return false;
        }
    }

    /// <summary>Re-place the adopted window after the others that position a
    /// tooltip this frame have run.</summary>
    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.LateUpdate))]
    [HarmonyAfter("modder.mods.epicloot")]
    internal static class TooltipPlacePatch
    {
        /// <summary>
        /// Running last, and after the named mod, our placement is the one that holds this frame.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        static void Postfix(UITooltip __instance)
        {
            if (TooltipPatches.On && UITooltip.m_current == __instance)
                Manager.KeepAdoptedPlaced();
        }
    }

    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnPointerExit))]
    internal static class TooltipPointerExitPatch
    {
        // Under ours, the pointer leaving does not run the vanilla handler.
        static bool Prefix() => !TooltipPatches.On;
    }

    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.UpdateTextElements))]
    internal static class TooltipTextPatch
    {
        // Let the adopted window pick up the tooltip's new text.
        static void Postfix()
        {
            if (TooltipPatches.On && UITooltip.m_tooltip != null)
                Manager.AdoptedTextChanged(UITooltip.m_tooltip);
        }
    }

    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.HideTooltip))]
    internal static class TooltipHidePatch
    {
        static void Postfix()
        {
            // A detach of our own is not the pointer leaving: keep the window up.
            if (!Manager.Detaching && Manager.Adopted != null) Manager.DropAdopted();
        }
    }
}
