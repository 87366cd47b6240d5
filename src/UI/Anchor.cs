using UnityEngine;

namespace DeepTip.UI;

/// <summary>
/// What a tooltip anchors to, reduced to a box on the screen.
/// </summary>
internal abstract class Anchor
{
  internal abstract string Id { get; }
  internal abstract bool Alive { get; }
  internal abstract Core.Box Box();
}

/// <summary>An item or other element.</summary>
internal sealed class ElementAnchor : Anchor
{
  internal readonly RectTransform Rect;

  internal ElementAnchor(RectTransform rect) => Rect = rect;

  /// <summary>
  /// A missing rect gives the id "e0".
  /// </summary>
  internal override string Id => "e" + (Rect != null ? Rect.GetInstanceID() : 0);
  internal override bool Alive => Rect != null && Rect.gameObject.activeInHierarchy;
  internal override Core.Box Box() => Geo.ScreenBox(Rect);

  internal bool Hovered(Vector2 p) => Alive && Geo.Contains(Rect, p);
}

/// <summary>One [[reference]] inside a host window. It is a piece of the text, measured on the
/// screen like everything else around it.</summary>
internal sealed class TermAnchor : Anchor
{
  internal readonly Window Host;
  internal readonly TMPro.TMP_Text Text;
  internal readonly string Key;
  private readonly Core.Box box;

  internal TermAnchor(Window host, TMPro.TMP_Text text, string key, Core.Box box)
  {
    Host = host;
    Text = text;
    Key = key;
    this.box = box;
  }

  /// <summary>
  /// Built from the host window id, or the text's instance id when there is no host, plus the key,
  /// e.g. "tw3:iron".
  /// </summary>
  internal override string Id => "t" + (Host != null ? "w" + Host.Id : "p" + (Text != null ? Text.GetInstanceID() : 0)) + ":" + Key;
  /// <summary>
  /// With a host, the anchor lives as long as that window is open; without one, while the text is
  /// active and enabled.
  /// </summary>
  internal override bool Alive => Host != null ? Manager.IsOpen(Host) : Text != null && Text.isActiveAndEnabled;
  internal override Core.Box Box() => box;
}
