using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace DeepTip.UI;

/// <summary>
/// What a window shows: a glossary card (GlossaryView) or Valheim's adopted tooltip (TooltipView).
/// Positions and sizes are in top-left screen pixels.
/// </summary>
internal interface IView
{
  GameObject Root { get; }
  RectTransform Panel { get; }
  /// <summary>The texts whose links open further windows.</summary>
  IEnumerable<TMP_Text> Texts { get; }
  Vector2 ScreenSize();
  /// <summary>Moves the top left corner to (x, y); maxW and maxH are the room there, 0 for no limit.</summary>
  void Place(float x, float y, float maxW, float maxH);
  void SetPinned(bool value);
  void SetLock(float progress);
  void Flash(float strength);
  void Scroll(float wheel);
  void Refresh();
  void Destroy();
}
