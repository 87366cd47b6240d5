/*
 * Copies the game's tooltip look (background sprite, font, sizes, colours) into static fields, and
 * holds the drawn icons. Ensure must succeed before the copied values are used; until then the
 * defaults below are in place. Text then builds new text objects with whatever font and material
 * Ensure found, and Style turns the current link colour setting into the markup style used for
 * links.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DeepTip.UI;

/// <summary>
/// The look pulled out of Valheim. The first tooltip that comes across is copied:
/// background sprite, font, sizes, and colours.
/// </summary>
internal static class Theme
{
  internal static Sprite Background;
  internal static Image.Type BackgroundType = Image.Type.Sliced;
  internal static Color BackgroundColor = new(0f, 0f, 0f, 0.85f);

  internal static TMP_FontAsset Font;
  internal static Material FontMaterial;
  internal static float TextSize = 16;
  internal static float TopicSize = 19;
  internal static Color TextColor = new(0.92f, 0.92f, 0.92f);
  internal static Color TopicColor = new(1f, 0.74f, 0.36f);

  /// <summary>
  /// A new Style is built on each read, so a changed link colour shows on the next call. The fixed
  /// colour is used while the setting is still null.
  /// </summary>
  internal static DeepTip.Core.Markup.Style Style => new()
  {
    Link = "#" + ColorUtility.ToHtmlStringRGB(Settings.LinkColor != null ? Settings.LinkColor.Value : new Color(0.965f, 0.769f, 0.325f)),
    Value = Api.ValueOf,
  };

  internal static Sprite Pin;
  internal static Sprite PinFilled;
  internal static Sprite Close;
  internal static Sprite Solid;

  /// <summary>Take what the game uses. Returns false while we are not there yet.</summary>
  internal static bool Ensure()
  {
    // Once a prefab was found, later calls do nothing and return true.
    if (ready) return true;

    if (Pin == null)
    {
      Pin = Icons.Pin(false);
      PinFilled = Icons.Pin(true);
      Close = Icons.Cross();
      Solid = Icons.Solid();
    }

    // FindObjectsOfTypeAll also returns inactive objects and assets. Returning false when no
    // tooltip has a prefab yet lets the caller try again later.
    foreach (var t in Resources.FindObjectsOfTypeAll<UITooltip>())
      if (t != null && t.m_tooltipPrefab != null) { TooltipPrefab = t.m_tooltipPrefab; break; }
    if (TooltipPrefab == null) return false;

    var bkg = TooltipPrefab.transform.Find("Bkg");
    var image = bkg != null ? bkg.GetComponent<Image>() : TooltipPrefab.GetComponentInChildren<Image>(true);
    if (image != null)
    {
      Background = image.sprite;
      BackgroundType = image.type;
      BackgroundColor = image.color;
    }

    var text = Find(TooltipPrefab.transform, "Text");
    if (text != null)
    {
      Font = text.font;
      FontMaterial = text.fontSharedMaterial;
      // A size of 1 or less is ignored, so an empty value never replaces the default.
      if (text.fontSize > 1f) TextSize = text.fontSize;
      TextColor = text.color;
    }

    var topic = Find(TooltipPrefab.transform, "Topic");
    if (topic != null)
    {
      // The topic font is only used when the Text child gave none.
      Font ??= topic.font;
      if (topic.fontSize > 1f) TopicSize = topic.fontSize;
      TopicColor = topic.color;
    }

    ready = true;
    Plugin.Log.LogInfo($"Look taken from Valheim's tooltip: font {(Font != null ? Font.name : "default")}, size {TextSize}.");
    return true;
  }

  internal static TMP_Text Find(Transform root, string name)
  {
    var tr = Utils.FindChild(root, name);
    return tr != null ? tr.GetComponent<TMP_Text>() : null;
  }

  /// <summary>A text, made the way the game asks for one.</summary>
  internal static TextMeshProUGUI Text(Transform parent, string name, float size, Color color)
  {
    var go = new GameObject(name, typeof(RectTransform));
    go.transform.SetParent(parent, false);

    var t = go.AddComponent<TextMeshProUGUI>();
    if (Font != null) t.font = Font;
    if (FontMaterial != null) t.fontSharedMaterial = FontMaterial;
    t.fontSize = size;
    t.color = color;
    t.richText = true;
    t.textWrappingMode = TextWrappingModes.Normal;
    t.overflowMode = TextOverflowModes.Overflow;
    // Not a raycast target, so the text does not take clicks from the buttons and blocker behind
    // it.
    t.raycastTarget = false;

    // Anchored and pivoted at the top left, so the text grows right and down from its position.
    t.rectTransform.anchorMin = t.rectTransform.anchorMax = new Vector2(0, 1);
    t.rectTransform.pivot = new Vector2(0, 1);
    return t;
  }

  internal static GameObject TooltipPrefab;
  private static bool ready;
}
