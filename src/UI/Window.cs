using System.Collections.Generic;
using UnityEngine;

namespace DeepTip.UI;

/// <summary>One open tooltip. A tooltip opened from a tooltip is its child, so its
/// anchor is the part of the parent it was opened for.</summary>
internal sealed class Window
{
  internal int Id;
  internal Window Parent;
  internal bool Pinned;
  internal Anchor Anchor;
  internal string Key = "";
  internal readonly List<Window> Children = new();
  /// <summary>
  /// Sides to try when placing, in order.
  /// </summary>
  internal string[] Sides = Core.Placement.Sides;
  /// <summary>
  /// -1 while the pointer has not left.
  /// </summary>
  internal float LeaveSince = -1f;
  internal IView View;
  internal bool Adopted;
  internal UITooltip Source;
  internal float FlashUntil;
  internal Vector2 PlacedSize;
  /// <summary>
  /// NaN until the window has been placed once.
  /// </summary>
  internal float PlacedX = float.NaN;
  internal float PlacedY;

  /// <summary>
  /// Top-level windows have depth 0; each nested level adds 1.
  /// </summary>
  internal int Depth => Parent != null ? Parent.Depth + 1 : 0;
  internal Core.Box ScreenBox() => Geo.ScreenBox(View.Panel);
}
