using System;
using DeepTip.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DeepTip.UI
{
    /// <summary>The screen geometry the gestures share: pointer, corners and
    /// links. Screen space is bottom-left; DeepTip.Core.Box is top-left, so
    /// every rect comes through here.</summary>
    internal static class Geo
    {
        /// <summary>Scratch buffer for four corners.</summary>
        static readonly Vector3[] Corners = new Vector3[4];

        internal static Vector2 Pointer => ZInput.pointerPosition;
        internal static float ScreenH => Screen.height;

        /// <summary>The camera a rect is expected under: null inside an overlay
        /// canvas, where screen points convert with a null camera.</summary>
        internal static Camera Cam(Component c)
        {
            var canvas = c.GetComponentInParent<Canvas>()?.rootCanvas;
            // An overlay canvas, or a rect under no canvas, needs a null camera for screen
            // conversion.
            return canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay
                ? null : canvas.worldCamera;
        }

        /// <summary>World corners, camera and flip; the single place DeepTip.Core.Box
        /// is built, so a flipped axis cannot drift between callers.</summary>
        internal static Box ScreenBox(RectTransform rt)
        {
            rt.GetWorldCorners(Corners);
            return FromWorld(Corners, Cam(rt));
        }

        /// <summary>A box from four world corners, in top-left screen space.</summary>
        internal static Box FromWorld(Vector3[] corners, Camera cam)
        {
            // Starting at the extremes, the min and max adopt the first real corner, whatever the
            // corners' order.
            float l = float.MaxValue, b = float.MaxValue, r = float.MinValue, t = float.MinValue;
            foreach (var c in corners)
            {
                var p = RectTransformUtility.WorldToScreenPoint(cam, c);
                l = Mathf.Min(l, p.x); r = Mathf.Max(r, p.x);
                b = Mathf.Min(b, p.y); t = Mathf.Max(t, p.y);
            }
            // Y flips to top-left: on a 1080-high screen, bottom-left y values 100 to 300 become
            // top 780 and bottom 980.
            return new Box(l, ScreenH - t, r, ScreenH - b);
        }

        internal static bool Contains(RectTransform rt, Vector2 screenPoint) =>
            rt != null && RectTransformUtility.RectangleContainsScreenPoint(rt, screenPoint, Cam(rt));

        /// <summary>The dt: link under a screen point of a TMP text, raycast over
        /// the text's own camera. Null when the pointer is elsewhere on the text.</summary>
        internal static string LinkAt(TMP_Text text, Vector2 screenPoint, out int index)
        {
            index = -1;
            if (text == null || !text.isActiveAndEnabled || text.textInfo == null || text.textInfo.linkCount == 0)
                return null;

            index = TMP_TextUtilities.FindIntersectingLink(text, screenPoint, Cam(text));
            // A hit outside the known links is treated as no link.
            if (index < 0 || index >= text.textInfo.linkCount) { index = -1; return null; }

            var id = text.textInfo.linkInfo[index].GetLinkID();
            // Only links with the dt: prefix are ours; "dt:valheim.stamina" yields
            // "valheim.stamina", and any other link gives null.
            return id.StartsWith(Markup.LinkPrefix, StringComparison.Ordinal) ? id.Substring(Markup.LinkPrefix.Length) : null;
        }

        /// <summary>The screen box around a link's visible glyphs; the whole
        /// text's box when none of them is visible.</summary>
        internal static Box LinkBox(TMP_Text text, int index)
        {
            var link = text.textInfo.linkInfo[index];
            float l = float.MaxValue, b = float.MaxValue, r = float.MinValue, t = float.MinValue;

            int i = link.linkTextfirstCharacterIndex;
            // The end is clamped to the character count so a link running past the parsed text
            // can't index beyond it.
            int end = Math.Min(i + link.linkTextLength, text.textInfo.characterCount);

            for (; i < end; i++)
            {
                var c = text.textInfo.characterInfo[i];
                if (!c.isVisible) continue;
                // Ascender and descender give the line's full height, so short glyphs still get a
                // box of line height.
                l = Mathf.Min(l, c.bottomLeft.x); b = Mathf.Min(b, c.descender);
                r = Mathf.Max(r, c.topRight.x); t = Mathf.Max(t, c.ascender);
            }
            // l still above r means no glyph was visible.
            if (l > r) return ScreenBox(text.rectTransform);

            var o = text.transform;
            Corners[0] = o.TransformPoint(new Vector3(l, b));
            Corners[1] = o.TransformPoint(new Vector3(l, t));
            Corners[2] = o.TransformPoint(new Vector3(r, t));
            Corners[3] = o.TransformPoint(new Vector3(r, b));
            return FromWorld(Corners, Cam(text));
        }
    }
}
