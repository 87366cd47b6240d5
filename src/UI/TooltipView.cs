/*
 * Wraps a tooltip object the game has already filled and adds its own decor on top: a transparent
 * click blocker, close and pin buttons, and a progress strip along the bottom edge. The
 * constructor reuses that decor when the object already has it and binds its buttons to the given
 * window. Other code drives the view through the IView methods: measuring, placing, pin state,
 * lock progress and flashing all act on the panel and the decor. Refresh runs the text through the
 * link pass again.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DeepTip.UI;

/// <summary>
/// The tooltip as we leave it. The game fills in Text, Topic and Bkg, and we add
/// the pin, the close button and a strip that fills up while the pointer lingers.
/// </summary>
internal sealed class TooltipView : IView
{
  public GameObject Root => go;
  public RectTransform Panel => panel;

  public IEnumerable<TMP_Text> Texts
    => go.GetComponentsInChildren<TMP_Text>().Where(t => t.name != "Topic");

  /// <summary>Turn the [[refs]] into links. For tooltips we show that the game built.</summary>
  internal static void LinkTexts(GameObject tooltip)
  {
    // The Topic text is left as it is; every other text goes through AutoLink.
    var style = Theme.Style;
    foreach (var text in tooltip.GetComponentsInChildren<TMP_Text>())
    {
      if (text.name == "Topic") continue;
      var tmp = text.text;
      if (string.IsNullOrEmpty(tmp)) continue;
      var linked = Core.AutoLink.Process(tmp, Settings.AutoLinkTerms.Value, style);
      // Text is only assigned when the result differs, so unchanged texts are not laid out again.
      if (!ReferenceEquals(linked, tmp) && linked != tmp) { text.richText = true; text.text = linked; }
    }
  }

  public Vector2 ScreenSize()
  {
    // The layout is rebuilt first so the size reflects text changed in this frame.
    LayoutRebuilder.ForceRebuildLayoutImmediate(panel);
    var sb = Geo.ScreenBox(panel);
    return new Vector2(sb.Width, sb.Height);
  }

  public void Place(float x, float y, float maxW, float maxH)
  {
    var screen = Geo.ScreenBox(panel);
    var parent = go.transform.parent as RectTransform;
    var cam = Geo.Cam(go.transform);
    // Both points are turned from top-down screen y into bottom-up y. Example: panel top left at
    // (100, 50), target (300, 80) gives a move of (200, -30) in screen space, turned into world
    // space through the parent rectangle.
    var from = new Vector2(screen.Left, Geo.ScreenH - screen.Top);
    var to = new Vector2(x, Geo.ScreenH - y);

    if (parent != null &&
        RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, from, cam, out var worldFrom) &&
        RectTransformUtility.ScreenPointToWorldPointInRectangle(parent, to, cam, out var worldTo))
      go.transform.position += worldTo - worldFrom;
    else
      go.transform.position += (Vector3)(to - from);
  }

  public void SetPinned(bool value)
  {
    // Kept so Flash can return to the pinned frame afterwards.
    pinned = value;
    pinIcon.sprite = value ? Theme.PinFilled : Theme.Pin;
    frame.Show(value, Settings.PinnedColor.Value);
  }

  public void SetLock(float progress)
  {
    // The strip is only shown while locking is in progress; at 0 or 1 it is hidden. SetActive is
    // called only when visibility changes.
    var show = progress > 0 && progress < 1;
    if (lockBar.gameObject.activeSelf != show) lockBar.gameObject.SetActive(show);
    lockBar.fillAmount = progress;
  }

  public void Flash(float strength)
  {
    // With strength above 0 the frame colour moves from the pinned colour toward white; at 0 the
    // frame stays only if pinned.
    frame.Show(pinned || strength > 0,
      strength > 0 ? Color.Lerp(Settings.PinnedColor.Value, Color.white, strength) : Settings.PinnedColor.Value);
  }

  public void Scroll(float wheel)
  {
  }

  public void Refresh() => LinkTexts(go);

  public void Destroy() => UnityEngine.Object.Destroy(go);

  internal TooltipView(Window window, GameObject go)
  {
    this.window = window;
    this.go = go;
    // The first child is taken as the panel; with no children the root is used.
    panel = (go.transform.childCount > 0 ? go.transform.GetChild(0) : go.transform) as RectTransform
            ?? go.transform as RectTransform;

    var decor = panel.Find(DecorName);
    if (decor == null) decor = BuildDecor();
    // Placed last so it is drawn over the game's children and gets clicks first.
    decor.SetAsLastSibling();

    var blocker = decor.Find("Blocker").GetComponent<ClickCatcher>();
    blocker.Window = window;

    // Old listeners are removed first, so a reused decor never calls back into an earlier window.
    Button(decor, "Pin").onClick.RemoveAllListeners();
    Button(decor, "Pin").onClick.AddListener(() => Manager.TogglePin(window));
    Button(decor, "Close").onClick.RemoveAllListeners();
    Button(decor, "Close").onClick.AddListener(() => Manager.Close(window));

    pinIcon = decor.Find("Pin").GetComponent<Image>();
    lockBar = decor.Find("Lock").GetComponent<Image>();
    frame = new Frame(decor);

    decor.Find("Pin").gameObject.SetActive(Settings.PinButton.Value);
    decor.Find("Close").gameObject.SetActive(Settings.CloseButtons.Value);
  }

  private static Button Button(Transform decor, string name) => decor.Find(name).GetComponent<Button>();

  /// <summary>The icons on the window. The pin and the cross are part of our window,
  /// the game's tooltip does not have them.</summary>
  private Transform BuildDecor()
  {
    var root = new GameObject(DecorName, typeof(RectTransform));
    root.transform.SetParent(panel, false);
    // Ignored by layout groups, so the decor does not change the tooltip's measured size.
    root.AddComponent<LayoutElement>().ignoreLayout = true;
    Stretch((RectTransform)root.transform);

    var blocker = new GameObject("Blocker", typeof(RectTransform));
    blocker.transform.SetParent(root.transform, false);
    Stretch((RectTransform)blocker.transform);
    var block = blocker.AddComponent<Image>();
    block.color = new Color(0, 0, 0, 0);
    // Fully transparent but still a raycast target, so clicks on the tooltip body land on the
    // ClickCatcher. It is created before the icons so they sit above it.
    block.raycastTarget = true;
    blocker.AddComponent<ClickCatcher>();

    Icon(root.transform, "Close", Theme.Close, 0);
    Icon(root.transform, "Pin", Theme.Pin, 1);

    var lockBar = new GameObject("Lock", typeof(RectTransform));
    lockBar.transform.SetParent(root.transform, false);
    var fill = lockBar.AddComponent<Image>();
    fill.sprite = Theme.Solid;
    fill.type = Image.Type.Filled;
    fill.fillMethod = Image.FillMethod.Horizontal;
    fill.color = Settings.PinnedColor.Value;
    fill.raycastTarget = false;

    var rt = (RectTransform)lockBar.transform;
    rt.anchorMin = new Vector2(0, 0);
    rt.anchorMax = new Vector2(1, 0);
    rt.pivot = new Vector2(0, 0);
    // Three units tall across the full width at the bottom edge.
    rt.sizeDelta = new Vector2(0, 3);
    lockBar.SetActive(false);

    return root.transform;
  }

  private static void Icon(Transform parent, string name, Sprite sprite, int slot)
  {
    var go = new GameObject(name, typeof(RectTransform));
    go.transform.SetParent(parent, false);
    var img = go.AddComponent<Image>();
    img.sprite = sprite;
    img.color = Theme.TextColor;

    var button = go.AddComponent<Button>();
    button.targetGraphic = img;
    var colors = button.colors;
    colors.highlightedColor = Settings.LinkColor.Value;
    colors.pressedColor = Settings.LinkColor.Value;
    button.colors = colors;

    var rt = (RectTransform)go.transform;
    rt.anchorMin = rt.anchorMax = new Vector2(1, 1);
    rt.pivot = new Vector2(1, 1);
    rt.sizeDelta = new Vector2(IconSize, IconSize);
    // Slots count from the top right corner: slot 0 at x -6, slot 1 at -6 - 20 = -26, one icon
    // plus a 4 unit gap further left.
    rt.anchoredPosition = new Vector2(-6 - slot * (IconSize + 4), -6);
  }

  private static void Stretch(RectTransform rt)
  {
    rt.anchorMin = Vector2.zero;
    rt.anchorMax = Vector2.one;
    rt.offsetMin = Vector2.zero;
    rt.offsetMax = Vector2.zero;
  }

  private const string DecorName = "DeepTip Decor";
  private const float IconSize = 16;

  private readonly Window window;
  private readonly GameObject go;
  private readonly RectTransform panel;
  private readonly Image pinIcon;
  private readonly Image lockBar;
  private readonly Frame frame;
  private bool pinned;
}
