// Stand-in for TextMeshPro (TMPro): rich text with a plain monospace layout. Tags take no room (the
// inside of <noparse> is text), each character is 0.5 x fontSize wide, each line 1.2 x fontSize
// high, words wrap at the given or the rect's width. textInfo holds each character's box in the
// text's local space (from its pivot) and each <link="id">. Not TextMeshPro: only what DeepTip and
// the host example call.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate, Masking }

    public class TMP_FontAsset : UnityEngine.Object { }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public Vector3 bottomLeft, topRight;
        public float ascender, descender;
    }

    public struct TMP_LinkInfo
    {
        internal string id;
        public int linkTextfirstCharacterIndex;
        public int linkTextLength;
        public string GetLinkID() => id;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();
        public int linkCount;
        public TMP_LinkInfo[] linkInfo = Array.Empty<TMP_LinkInfo>();
    }

    public class TMP_Text : Graphic
    {
        string content = "";
        public string text { get => content; set => content = value ?? ""; }
        public bool richText = true;
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;

        public Vector2 GetPreferredValues(string text) => Layout(text, 0f).Size;
        public Vector2 GetPreferredValues(string text, float width, float height) => Layout(text, width).Size;

        TMP_TextInfo laidInfo;
        (string, bool, float, TextWrappingModes, Vector2, Vector2) laidFor;

        /// <summary>Laid out at the rect's width, anew when the text, its settings or its rect change.</summary>
        public TMP_TextInfo textInfo
        {
            // Laid out lazily when read and stale, whereas TextMeshPro fills textInfo only when it
            // generates the mesh or ForceMeshUpdate is called.
            get
            {
                var size = rectTransform.LocalSize;
                var key = (text, richText, fontSize, textWrappingMode, size, rectTransform.pivot);
                if (laidInfo != null && laidFor.Equals(key)) return laidInfo;
                laidFor = key;
                var layout = Layout(text, textWrappingMode == TextWrappingModes.Normal ? size.x : 0f);
                var info = new TMP_TextInfo { characterCount = layout.Chars.Count, characterInfo = new TMP_CharacterInfo[layout.Chars.Count] };
                float left = -rectTransform.pivot.x * size.x, top = (1f - rectTransform.pivot.y) * size.y;
                float w = 0.5f * fontSize, h = 1.2f * fontSize;
                for (int i = 0; i < layout.Chars.Count; i++)
                {
                    var (c, line, col) = layout.Chars[i];
                    float y = top - line * h;
                    info.characterInfo[i] = new TMP_CharacterInfo
                    {
                        character = c,
                        isVisible = !char.IsWhiteSpace(c),
                        bottomLeft = new Vector3(left + col * w, y - h),
                        topRight = new Vector3(left + (col + 1) * w, y),
                        ascender = y,
                        descender = y - h,
                    };
                }
                info.linkInfo = layout.Links.ToArray();
                info.linkCount = layout.Links.Count;
                return laidInfo = info;
            }
        }

        sealed class Laid
        {
            public readonly List<(char C, int Line, int Col)> Chars = new List<(char, int, int)>();
            public readonly List<TMP_LinkInfo> Links = new List<TMP_LinkInfo>();
            public Vector2 Size;
        }

        Laid Layout(string source, float width)
        {
            var laid = new Laid();
            var chars = new List<char>();
            int open = -1;
            string openId = null;
            bool noparse = false;
            source ??= "";
            for (int i = 0; i < source.Length; i++)
            {
                int gt = richText && source[i] == '<' ? source.IndexOf('>', i + 1) : -1;
                if (gt > 0)
                {
                    var tag = source.Substring(i + 1, gt - i - 1);
                    var name = tag.ToLowerInvariant();
                    // Every tag in angle brackets takes no room here, even one TextMeshPro does
                    // not know, which TextMeshPro would show as literal text.
                    bool taken = true;
                    if (noparse) taken = name == "/noparse";
                    else if (name == "noparse") noparse = true;
                    else if (name.StartsWith("link=")) { open = chars.Count; openId = tag.Substring(5).Trim('"'); }
                    else if (name == "/link" && openId != null)
                    {
                        laid.Links.Add(new TMP_LinkInfo { id = openId, linkTextfirstCharacterIndex = open, linkTextLength = chars.Count - open });
                        openId = null;
                    }
                    if (taken)
                    {
                        if (name == "/noparse") noparse = false;
                        i = gt;
                        continue;
                    }
                }
                chars.Add(source[i]);
            }

            // Greedy word wrap in columns of 0.5 x fontSize.
            int columns = width > 0f ? Math.Max(1, (int)Math.Floor(width / (0.5f * fontSize) + 1e-4f)) : int.MaxValue;
            int line = 0, col = 0, widest = 0;
            for (int i = 0; i < chars.Count; i++)
            {
                char c = chars[i];
                if (c == '\n') { laid.Chars.Add((c, line, col)); line++; col = 0; continue; }
                if (c != ' ' && (i == 0 || chars[i - 1] == ' ' || chars[i - 1] == '\n'))
                {
                    int end = i;
                    while (end < chars.Count && chars[end] != ' ' && chars[end] != '\n') end++;
                    if (col > 0 && col + end - i > columns) { line++; col = 0; }
                }
                if (c != ' ' && col >= columns) { line++; col = 0; }
                laid.Chars.Add((c, line, col));
                col++;
                if (c != ' ') widest = Math.Max(widest, col);
            }
            laid.Size = chars.Count == 0 ? Vector2.zero : new Vector2(widest * 0.5f * fontSize, (line + 1) * 1.2f * fontSize);
            return laid;
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public static class TMP_TextUtilities
    {
        /// <summary>The index of the link with a character under a screen point, or -1.</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera)
        {
            var rt = text.rectTransform;
            // The camera argument is ignored, and the point is mapped by the rect's position and
            // scale only. TextMeshPro uses the camera to map the point onto a canvas that is not
            // screen-space overlay.
            var local = ((Vector2)position - (Vector2)rt.position) / rt.Scale;
            var info = text.textInfo;
            for (int l = 0; l < info.linkCount; l++)
            {
                var link = info.linkInfo[l];
                for (int i = link.linkTextfirstCharacterIndex; i < link.linkTextfirstCharacterIndex + link.linkTextLength; i++)
                {
                    var c = info.characterInfo[i];
                    if (local.x >= c.bottomLeft.x && local.x <= c.topRight.x && local.y >= c.bottomLeft.y && local.y <= c.topRight.y) return l;
                }
            }
            return -1;
        }
    }

    public class TMP_InputField : MonoBehaviour
    {
        public class OnChangeEvent : UnityEvent<string> { }
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        string content = "";
        bool focused;

        public bool isFocused => focused && isActiveAndEnabled;

        public string text
        {
            get => content;
            set
            {
                value ??= "";
                if (value == content) return;
                content = value;
                onValueChanged.Invoke(value);
            }
        }

        public void ActivateInputField() => focused = true;
        public void DeactivateInputField() => focused = false;
    }

    public static class TMP_DefaultControls
    {
        public struct Resources { }

        /// <summary>An object with an Image, a TMP_InputField and the texts "Placeholder" and "Text".</summary>
        public static GameObject CreateInputField(Resources resources)
        {
            // The texts sit directly under the root and are not assigned to the field. TextMeshPro
            // puts them in a "Text Area" child and sets them as the field's text component and
            // placeholder.
            var go = new GameObject("InputField (TMP)", typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
            foreach (var name in new[] { "Placeholder", "Text" })
            {
                var child = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
                child.transform.SetParent(go.transform, false);
            }
            return go;
        }
    }
}
