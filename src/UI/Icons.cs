/*
 * Builds small white icons at run time from distance functions instead of image assets. Each
 * public method hands Draw a function that gives, for a point on a 32 by 32 grid, its distance to
 * the shape's edge, negative inside.
 */
using UnityEngine;

namespace DeepTip.UI;

/// <summary>Pin and cross, drawn in code.</summary>
internal static class Icons
{
  private const int Size = 32;

  internal static Sprite Pin(bool filled)
  {
    return Draw((x, y) =>
    {
      var r = Vector2.Distance(new Vector2(x, y), new Vector2(16, 21)) - 7f;
      // Filled keeps the whole disc; otherwise only the band up to 2.5 units inside the edge is
      // kept, e.g. r = -1.25 gives -1.25, fully drawn.
      var shape = filled ? r : Mathf.Abs(r + 1.25f) - 1.25f;
      var stem = Segment(new Vector2(x, y), new Vector2(16, 14), new Vector2(16, 3)) - 1.4f;
      return Mathf.Min(shape, stem);
    });
  }

  internal static Sprite Solid()
  {
    return Draw((x, y) => -1f);
  }

  internal static Sprite Cross()
  {
    return Draw((x, y) =>
    {
      var a = Segment(new Vector2(x, y), new Vector2(8, 8), new Vector2(24, 24));
      var b = Segment(new Vector2(x, y), new Vector2(8, 24), new Vector2(24, 8));
      return Mathf.Min(a, b) - 1.8f;
    });
  }

  private static float Segment(Vector2 p, Vector2 a, Vector2 b)
  {
    var ab = b - a;
    var t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / ab.sqrMagnitude);
    return Vector2.Distance(p, a + t * ab);
  }

  private static Sprite Draw(System.Func<float, float, float> sdf)
  {
    var tex = new Texture2D(Size, Size, TextureFormat.RGBA32, false)
    {
      filterMode = FilterMode.Bilinear,
      wrapMode = TextureWrapMode.Clamp,
    };
    var pixels = new Color32[Size * Size];
    for (int y = 0; y < Size; y++)
      for (int x = 0; x < Size; x++)
      {
        // Sampled at pixel centres. Alpha falls from 255 at d = -0.5 to 0 at d = 0.5, so edges
        // blend over about one pixel. The colour is white so an Image colour can tint it.
        var d = sdf(x + 0.5f, y + 0.5f);
        var a = (byte)(Mathf.Clamp01(0.5f - d) * 255f);
        pixels[y * Size + x] = new Color32(255, 255, 255, a);
      }
    tex.SetPixels32(pixels);
    tex.Apply(false, true);
    return Sprite.Create(tex, new Rect(0, 0, Size, Size), new Vector2(0.5f, 0.5f), 100f);
  }
}
