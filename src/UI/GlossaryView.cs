/*
 * Builds, sizes and positions one floating glossary card for a Window on a single overlay canvas
 * that all cards share. The constructor builds the card's objects, and Refresh fills in the entry
 * text. Layout measures every text and fits the card's width, header, scroll viewport and content
 * to it. Place takes screen-pixel positions and limits and converts them into canvas units through
 * Scale, which SyncScale keeps matched to Valheim's GUI scale. The pin and close buttons and left
 * clicks on the card are all passed to Manager.
 */
namespace DeepTip.UI;

using System.Collections.Generic;
using System.Linq;

using TMPro;

using UnityEngine;
using UnityEngine.UI;

/// <summary>Renders one glossary card. Owns its GUI objects, the layout and the pin state - nothing else.</summary>
internal sealed class GlossaryView: IView {
  /// <summary>
  /// Sizes in canvas units. The card is never narrower than MinWidth, padding included, because
  /// Layout clamps the text width to MinWidth - 2 * Pad = 160.
  /// </summary>
  private const float Pad = 10f;
  private const float IconSize = 18f;
  private const float Gap = 6f;
  private const float MinWidth = 180f;

  /// <summary>
  /// Shared by every card: CanvasRoot creates these once, and SyncScale updates the scaler.
  /// </summary>
  private static Canvas? canvas;
  private static CanvasScaler? scaler;
  private static GuiScaler? valheimScaler;

  private readonly Window window;
  private readonly GameObject root;
  private readonly RectTransform rect;
  private readonly Image background;
  private readonly Frame frame;
  private readonly RectTransform viewport;
  private readonly RectTransform content;
  private readonly TextMeshProUGUI topic;
  private readonly TextMeshProUGUI badge;
  private readonly TextMeshProUGUI body;
  private readonly TextMeshProUGUI see;
  private readonly TextMeshProUGUI hint;
  private readonly GameObject pinButton;
  private readonly Image pinIcon;
  private readonly GameObject closeButton;
  private readonly Image lockBar;

  /// <summary>
  /// Layout fills contentHeight and headerHeight. scroll is the content's upward offset in canvas
  /// units, where 0 is the top. The width and height limits are in screen pixels, and 0 means no
  /// limit.
  /// </summary>
  private float contentHeight;
  private float headerHeight;
  private float scroll;
  private float widthLimit;
  private float heightLimit;
  private bool pinned;

  internal GlossaryView(Window window) {
    this.window = window;

    // Anchors and pivot are top-left, so Set and Place position the card by its top-left corner.
    root = new GameObject("DeepTip " + window.Key, typeof(RectTransform));
    root.transform.SetParent(CanvasRoot(), false);
    rect = (RectTransform)root.transform;
    rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
    rect.pivot = new Vector2(0f, 1f);

    background = root.AddComponent<Image>();
    background.sprite = Theme.Background;
    // Without a theme sprite the image has no sprite and draws a plain black fill at 0.88 alpha.
    background.type = Theme.Background? Theme.BackgroundType: Image.Type.Simple;
    background.color = Theme.Background? Theme.BackgroundColor: new Color(0f, 0f, 0f, 0.88f);
    background.raycastTarget = true;

    // The shade is added before the text and buttons, so those later siblings are drawn over it.
    Shade(rect);

    // background.raycastTarget is true, so a click anywhere on the card reaches ClickCatcher.
    root.AddComponent<ClickCatcher>().Window = window;

    topic = Theme.Text(rect, "Topic", Theme.TopicSize, Theme.TopicColor);
    badge = Theme.Text(rect, "Badge", Theme.TextSize * 0.7f, new Color(0.7f, 0.7f, 0.7f));

    // pinIcon is kept so SetPinned can swap its sprite; the close icon is discarded.
    pinButton = Button(rect, "Pin", Theme.Pin, () => Manager.TogglePin(window), out pinIcon);
    closeButton = Button(rect, "Close", Theme.Close, () => Manager.Close(window), out Image _);

    GameObject viewportObject = new("Viewport", typeof(RectTransform));
    viewportObject.transform.SetParent(rect, false);
    viewport = (RectTransform)viewportObject.transform;
    viewport.anchorMin = viewport.anchorMax = new Vector2(0f, 1f);
    viewport.pivot = new Vector2(0f, 1f);
    // The mask clips the content to the viewport, so lines scrolled out of view are hidden.
    viewportObject.AddComponent<RectMask2D>();

    GameObject contentObject = new("Content", typeof(RectTransform));
    contentObject.transform.SetParent(viewport, false);
    content = (RectTransform)contentObject.transform;
    content.anchorMin = content.anchorMax = new Vector2(0f, 1f);
    content.pivot = new Vector2(0f, 1f);

    body = Theme.Text(content, "Body", Theme.TextSize, Theme.TextColor);
    see = Theme.Text(content, "See", Theme.TextSize * 0.9f, Theme.TextColor);
    hint = Theme.Text(content, "Hint", Theme.TextSize * 0.75f, new Color(0.65f, 0.65f, 0.65f));

    // A 3-unit strip along the bottom edge, filled from left to right by SetLock and hidden until
    // then.
    GameObject lockObject = new("Lock", typeof(RectTransform));
    lockObject.transform.SetParent(rect, false);
    lockBar = lockObject.AddComponent<Image>();
    lockBar.color = Settings.PinnedColor.Value;
    lockBar.type = Image.Type.Filled;
    lockBar.fillMethod = Image.FillMethod.Horizontal;
    lockBar.raycastTarget = false;
    lockBar.sprite = Theme.Solid;
    RectTransform bar = lockBar.rectTransform;
    bar.anchorMin = new Vector2(0f, 0f);
    bar.anchorMax = new Vector2(1f, 0f);
    bar.pivot = new Vector2(0f, 0f);
    bar.sizeDelta = new Vector2(0f, 3f);
    lockObject.SetActive(false);

    frame = new Frame(rect);
    // Refresh runs Layout, so the card already has a size before the first Place.
    Refresh();
  }

  /// <summary>Tinted backdrop behind the text, a child covering the whole card with the configured opacity.</summary>
  private static void Shade(RectTransform parent) {
    // No shade is added when there is no theme sprite or the opacity is zero or below.
    if (Theme.Background == null || Settings.Opacity.Value <= 0f) return;

    GameObject shadeObject = new("Shade", typeof(RectTransform));
    shadeObject.transform.SetParent(parent, false);
    RectTransform shade = (RectTransform)shadeObject.transform;
    shade.anchorMin = Vector2.zero;
    shade.anchorMax = Vector2.one;
    shade.offsetMin = Vector2.zero;
    shade.offsetMax = Vector2.zero;
    Image image = shadeObject.AddComponent<Image>();
    image.sprite = Theme.Background;
    image.type = Theme.BackgroundType;
    Color c = Theme.BackgroundColor;
    image.color = new Color(c.r, c.g, c.b, Settings.Opacity.Value);
    image.raycastTarget = false;
  }

  public GameObject Root => root;
  public RectTransform Panel => rect;
  public IEnumerable<TMP_Text> Texts => new TMP_Text[] { body, see };

  /// <summary>The overlay canvas, built on first use.</summary>
  internal static Transform CanvasRoot() {
    // Unity's overloaded null test, so a destroyed canvas is also rebuilt.
    if (!canvas) {
      GameObject canvasObject = new("DeepTip");
      Object.DontDestroyOnLoad(canvasObject);
      canvas = canvasObject.AddComponent<Canvas>();
      canvas.renderMode = RenderMode.ScreenSpaceOverlay;
      // Above Valheim's own canvases so tooltips never end up hidden behind a window or a hover popup.
      canvas.sortingOrder = 30000;
      scaler = canvasObject.AddComponent<CanvasScaler>();
      // With constant pixel size the scale factor is set only by SyncScale.
      scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
      canvasObject.AddComponent<GraphicRaycaster>();
    }

    // Runs on every call, so each new card picks up the current GUI scale.
    SyncScale();
    return canvas!.transform;
  }

  /// <summary>Mirrors Valheim's GUI scaling onto the canvas.</summary>
  internal static void SyncScale() {
    if (scaler == null) return;

    // GuiScaler is searched for again only once the kept one is gone (a scene load destroys it);
    // the scale factor is reread on every call.
    if (valheimScaler == null) valheimScaler = Object.FindFirstObjectByType<GuiScaler>();
    float factor = valheimScaler != null && valheimScaler.m_canvasScaler != null ? valheimScaler.m_canvasScaler.scaleFactor : 1f;
    // Factors of 0.01 or less are ignored, because Scale divides by this value. Example: a Valheim
    // factor of 1.25 turns a card 200 units wide into 250 screen pixels.
    if (factor > 0.01f && !Mathf.Approximately(scaler.scaleFactor, factor)) scaler.scaleFactor = factor;
  }

  /// <summary>The current canvas scale factor, 1 before the canvas exists.</summary>
  private static float Scale => scaler != null ? scaler.scaleFactor : 1f;

  private static GameObject Button(Transform parent, string name, Sprite? sprite, UnityEngine.Events.UnityAction onClick, out Image icon) {
    GameObject buttonObject = new(name, typeof(RectTransform));
    buttonObject.transform.SetParent(parent, false);
    icon = buttonObject.AddComponent<Image>();
    icon.sprite = sprite;
    icon.color = Theme.TextColor;
    icon.raycastTarget = true;

    Button button = buttonObject.AddComponent<Button>();
    button.targetGraphic = icon;
    // ColorBlock is a struct; `with` copies the default tints and replaces only the highlighted
    // and pressed colours.
    button.colors = button.colors with { highlightedColor = Settings.LinkColor.Value, pressedColor = Settings.LinkColor.Value };
    button.onClick.AddListener(onClick);

    RectTransform rt = (RectTransform)buttonObject.transform;
    rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
    rt.pivot = new Vector2(0f, 1f);
    rt.sizeDelta = new Vector2(IconSize, IconSize);

    return buttonObject;
  }

  public void Refresh() {
    Core.Markup.Style style = Theme.Style;
    // language is the language the entry came from. The badge shows it in upper case only when it
    // differs from Glossary.Locale.
    bool found = Core.Glossary.TryGet(window.Key, out Core.Entry entry, out string language);

    // For a missing key the title shows the raw key and the body shows the "missing" UI string.
    if (!found) Manager.WarnOnce(window.Key, $"No entry \"{window.Key}\"");

    topic.text = Localize(Core.Markup.Plain(found ? entry.Title : window.Key));
    badge.text = found && language != Core.Glossary.Locale? language.ToUpperInvariant(): "";
    // The body falls back from Body to Short to the "missing" string.
    body.text = Localize(Core.Markup.ToTmp(found? entry.Body ?? entry.Short ?? Core.Glossary.Ui("missing"): Core.Glossary.Ui("missing"), window.Key, style));
    // Each See key becomes a link, and the links are joined with commas after the "seeAlso" label.
    // The line is empty when there is no entry or no links.
    see.text = found && entry.See.Length > 0 ? Core.Markup.Plain(Core.Glossary.Ui("seeAlso")) + " " + string.Join(", ", entry.See.Select(k => Core.Markup.Link(k, null, window.Key, style))): "";

    Layout();
  }

  /// <summary>Resolves Valheim localization references ($key) in the text, if there are any.</summary>
  private static string Localize(string text) {
    // Skips the localization call when the text has no '$' or no Localization instance exists.
    if (text.IndexOf('$') < 0 || Localization.instance == null) return text;
    return Localization.instance.Localize(text);
  }

  /// <summary>
  /// Measures everything and fits the card to the width the content needs, within the cap. Changes the card width, never the font size.
  /// </summary>
  private void Layout() {
    // The hint is set here rather than in Refresh, so SetPinned can hide it through Layout.
    hint.text = Settings.Hints.Value && !pinned ? Core.Markup.Plain(Core.Glossary.Ui("hint")) : "";

    pinButton.SetActive(Settings.PinButton.Value);
    closeButton.SetActive(Settings.CloseButtons.Value);

    // The cap is in canvas units; a width limit from placement arrives in screen pixels.
    float limit = widthLimit > 0f? Mathf.Min(Settings.MaxWidth.Value, widthLimit / Scale): Settings.MaxWidth.Value;
    float maxText = Mathf.Max(limit, MinWidth);
    // Each visible button takes IconSize plus a 4-unit gap.
    float iconsWidth = (pinButton.activeSelf? IconSize + 4f: 0f) + (closeButton.activeSelf? IconSize + 4f: 0f);
    float badgeWidth = badge.text.Length > 0 ? badge.GetPreferredValues(badge.text).x + Gap : 0f;
    float innerLimit = maxText - 2f * Pad;

    // The topic is measured in the width left after the buttons and badge, and the other texts at
    // the full inner width. The widest one sets need.
    float need = topic.GetPreferredValues(topic.text, innerLimit - iconsWidth - badgeWidth, 0f).x + iconsWidth + badgeWidth;
    foreach (TextMeshProUGUI text in new[] { body, see, hint }) {
      if (text.text.Length > 0) need = Mathf.Max(need, text.GetPreferredValues(text.text, innerLimit, 0f).x);
    }

    // Adds 2 units of slack to the rounded-up width so that rounding does not force a wrap.
    // Example: need 97.3 gives 100, which is clamped up to 160, so the card is 180 wide.
    float textWidth = Mathf.Clamp(Mathf.Ceil(need) + 2f, MinWidth - 2f * Pad, innerLimit);
    float width = textWidth + 2f * Pad;
    float innerWidth = textWidth - iconsWidth - badgeWidth;

    // The title row is at least IconSize tall so the buttons fit in it.
    float titleHeight = Mathf.Max(IconSize, topic.GetPreferredValues(topic.text, innerWidth, 0f).y);
    Set(topic.rectTransform, Pad, Pad, innerWidth, titleHeight);
    // The badge sits just after the topic's measured width, at y 12 rather than Pad.
    Set(badge.rectTransform, Pad + Mathf.Min(innerWidth, topic.GetPreferredValues(topic.text, innerWidth, 0f).x) + Gap, 12f, badgeWidth, titleHeight);

    // Buttons are placed from right to left: close at the far right, and pin 4 units to its left.
    float right = width - Pad;
    if (closeButton.activeSelf) {
      right -= IconSize;
      Set((RectTransform)closeButton.transform, right, Pad, IconSize, IconSize);
      right -= 4f;
    }
    if (pinButton.activeSelf) {
      right -= IconSize;
      Set((RectTransform)pinButton.transform, right, Pad, IconSize, IconSize);
    }

    // The viewport starts below the top pad, the title and a gap.
    headerHeight = Pad + titleHeight + Gap;

    float y = 0f;
    // Non-empty texts are stacked with Gap between them, and empty ones are deactivated. Heights
    // are measured at textWidth.
    foreach (TextMeshProUGUI text in new[] { body, see, hint }) {
      text.gameObject.SetActive(text.text.Length > 0);
      if (text.text.Length == 0) continue;

      if (y > 0f) y += Gap;
      float height = text.GetPreferredValues(text.text, textWidth, 0f).y;
      Set(text.rectTransform, 0f, y, textWidth, height);
      y += height;
    }

    contentHeight = y;
    content.sizeDelta = new Vector2(textWidth, contentHeight);

    // The screen-pixel limit becomes canvas units minus the header and bottom pad. Example: 600 px
    // at scale 1.5 with a 40-unit header leaves 400 - 40 - 10 = 350.
    float viewportMax = heightLimit > 0f ? heightLimit / Scale - headerHeight - Pad : float.MaxValue;
    // The viewport is at least 20 units tall, even for empty content or a tiny limit.
    float viewportHeight = Mathf.Max(20f, Mathf.Min(contentHeight, viewportMax));
    Set(viewport, Pad, headerHeight, textWidth, viewportHeight);

    rect.sizeDelta = new Vector2(width, headerHeight + viewportHeight + Pad);

    // Clamps scroll again so that a relayout which shrinks the content cannot leave it scrolled
    // past its end.
    scroll = Mathf.Clamp(scroll, 0f, Mathf.Max(0f, contentHeight - viewportHeight));
    content.anchoredPosition = new Vector2(0f, scroll);
  }

  /// <summary>Top-left anchored at (x, y) in card space; UI y is flipped so the card grows downwards.</summary>
  private static void Set(RectTransform rt, float x, float y, float w, float h) {
    // Card space measures y downwards, while anchored positions rise upwards, hence the negation.
    rt.anchoredPosition = new Vector2(x, -y);
    rt.sizeDelta = new Vector2(w, h);
  }

  /// <summary>The card size in screen pixels.</summary>
  public Vector2 ScreenSize() => rect.sizeDelta * Scale;

  /// <summary>Takes screen pixels and converts them into canvas units.</summary>
  public void Place(float x, float y, float maxW, float maxH) {
    // Layout runs again only when the limits change, because it remeasures every text.
    if (!Mathf.Approximately(maxW, widthLimit) || !Mathf.Approximately(maxH, heightLimit)) {
      widthLimit = maxW;
      heightLimit = maxH;
      Layout();
    }

    // Screen pixels from the top-left become canvas units. Moving the card to the last sibling
    // draws it above the other cards.
    rect.anchoredPosition = new Vector2(x / Scale, -y / Scale);
    root.transform.SetAsLastSibling();
  }

  /// <summary>Shows or hides the pin frame and swaps the pin icon.</summary>
  public void SetPinned(bool value) {
    // Layout runs again because the hint's visibility depends on pinned.
    pinned = value;
    frame.Show(value, Settings.PinnedColor.Value);
    pinIcon.sprite = value ? Theme.PinFilled : Theme.Pin;
    Layout();
  }

  public void SetLock(float progress) {
    // The bar shows only while progress is strictly between 0 and 1, but the fill is set in every
    // case.
    bool active = progress > 0f && progress < 1f;
    if (lockBar.gameObject.activeSelf != active) lockBar.gameObject.SetActive(active);
    lockBar.fillAmount = progress;
  }

  /// <summary>Brightens the frame towards white by the given strength.</summary>
  public void Flash(float strength) {
    // The frame shows while pinned or flashing. Strength 0.5 gives the colour halfway between the
    // pinned colour and white, and strength 0 hides the frame again on an unpinned card.
    frame.Show(pinned || strength > 0f, strength > 0f ? Color.Lerp(Settings.PinnedColor.Value, Color.white, strength) : Settings.PinnedColor.Value);
  }

  /// <summary>Only scrolls when the content overflows the viewport.</summary>
  public void Scroll(float wheel) {
    // This local holds the viewport height and shadows the field.
    float viewport = this.viewport.sizeDelta.y;
    if (contentHeight <= viewport) return;

    // One wheel step moves 40 units, and positive values scroll towards the top. Example: content
    // 500 and viewport 300 allow scroll from 0 to 200; wheel -1 from 0 gives 40.
    scroll = Mathf.Clamp(scroll - wheel * 40f, 0f, contentHeight - viewport);
    content.anchoredPosition = new Vector2(0f, scroll);
  }

  /// <summary>
  /// Removes the card and all its children; the shared canvas stays.
  /// </summary>
  public void Destroy() => Object.Destroy(root);
}

/// <summary>Forwards left clicks on the card to the manager.</summary>
internal sealed class ClickCatcher: MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler {
  /// <summary>
  /// The GlossaryView constructor sets this right after adding the component.
  /// </summary>
  internal Window Window = null!;

  public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData) {
    // eventData.position is in screen pixels, not canvas units.
    if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Left) Manager.Click(Window, eventData.position);
  }
}
