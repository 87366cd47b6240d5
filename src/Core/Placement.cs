using System;
using System.Collections.Generic;
using System.Linq;

namespace DeepTip.Core;

/// <summary>
/// Where a window goes beside a box, in top-left screen pixels like <see cref="Box"/>.
/// </summary>
public static class Placement
{
  /// <summary>
  /// The side names, in the default order of preference.
  /// </summary>
  public static readonly string[] Sides = { "bottom", "top", "right", "left" };

  public struct Result
  {
    public float X;
    public float Y;
    /// <summary>The room on the chosen side; a larger window is narrowed or scrolled to fit.</summary>
    public float MaxW;
    public float MaxH;
  }

  /// <summary>
  /// Comma-separated side names in order of preference; spaces and case do not matter, unknown names
  /// and repeats drop out. When nothing usable is left, the fallback.
  /// </summary>
  public static string[] ParseSides(string text, string[] fallback)
  {
    var sides = (text ?? "").Split(',').Select(s => s.Trim().ToLowerInvariant()).Where(Sides.Contains).Distinct().ToArray();
    return sides.Length > 0 ? sides : fallback;
  }

  /// <summary>
  /// The window goes beside the box on the first side where it fits on the screen, never covering
  /// the box, kept gap from the box and the screen edges and slid along the side to stay on screen.
  /// Where no side fits, it goes on the side with the most room.
  /// </summary>
  public static Result Compute(float width, float height, Box box, IReadOnlyList<string> sides, float screenWidth, float screenHeight, float gap)
  {
    Result? roomiest = null;
    foreach (var side in sides)
    {
      var r = Beside(side, width, height, box, screenWidth, screenHeight, gap);
      if (width <= r.MaxW && height <= r.MaxH) return r;
      if (roomiest == null || r.MaxW * r.MaxH > roomiest.Value.MaxW * roomiest.Value.MaxH) roomiest = r;
    }
    return roomiest ?? Beside("bottom", width, height, box, screenWidth, screenHeight, gap);
  }

  private static Result Beside(string side, float width, float height, Box box, float screenWidth, float screenHeight, float gap)
  {
    // Slid along the side, but never past the screen's first edge.
    float x = Math.Max(gap, Math.Min(box.Left, screenWidth - gap - width));
    float y = Math.Max(gap, Math.Min(box.Top, screenHeight - gap - height));
    float fullW = Math.Max(0f, screenWidth - 2f * gap), fullH = Math.Max(0f, screenHeight - 2f * gap);
    float above = Math.Max(0f, box.Top - 2f * gap), before = Math.Max(0f, box.Left - 2f * gap);
    // A window larger than the room on its side starts at the box, as it is narrowed or scrolled.
    return side switch
    {
      "top" => new Result { X = x, Y = box.Top - gap - Math.Min(height, above), MaxW = fullW, MaxH = above },
      "right" => new Result { X = box.Right + gap, Y = y, MaxW = Math.Max(0f, screenWidth - box.Right - 2f * gap), MaxH = fullH },
      "left" => new Result { X = box.Left - gap - Math.Min(width, before), Y = y, MaxW = before, MaxH = fullH },
      _ => new Result { X = x, Y = box.Bottom + gap, MaxW = fullW, MaxH = Math.Max(0f, screenHeight - box.Bottom - 2f * gap) },
    };
  }
}
