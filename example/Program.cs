// The host example: starts DeepTip as BepInEx does, plays Unity's frame loop, Valheim's hud and the
// player from typed commands (one a line on standard input; see README.md), and prints the
// plugin's log, the Api events and what each command shows. Coordinates are top-left screen pixels.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using DeepTip;
using DeepTip.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Object = UnityEngine.Object;

internal static class Program
{
    /// <summary>
    /// Frames per simulated second: Frame steps the engine by 1/60 s and Wait turns seconds into
    /// frames, so "wait 0.5" runs 30 frames.
    /// </summary>
    private const float Fps = 60f;
    /// <summary>
    /// Hud objects made by the element, page and tooltip commands, looked up by name. Reusing a
    /// name destroys the old object first, and the scene command clears the table because the hud
    /// they hung on is gone.
    /// </summary>
    private static readonly Dictionary<string, GameObject> elements = new();
    /// <summary>
    /// Stays null on a server because BuildHud never runs there. The batch-mode check in Run keeps
    /// hud commands from reaching it.
    /// </summary>
    private static CanvasScaler hudScaler;
    private static TextsDialog dialog;
    private static GameObject tooltipPrefab;
    private static Plugin plugin;

    /// <summary>
    /// Returns 2 for an unknown argument, otherwise 0 once standard input ends. A command that
    /// throws only prints its message, and the loop reads on.
    /// </summary>
    private static int Main(string[] args)
    {
        string root = null;
        bool server = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
            else if (args[i] == "--server") server = true;
            else { Console.Error.WriteLine("usage: example [--root DIR] [--server]"); return 2; }
        }
        // Without --root each run gets a fresh folder under the temp directory, so no plugins or
        // settings from an earlier run are found.
        root ??= Path.Combine(Path.GetTempPath(), "deeptip-" + Guid.NewGuid().ToString("N"));
        // As BepInEx: the paths, then the plugin on the manager object.
        Paths.PluginPath = Path.Combine(Path.GetFullPath(root), "plugins");
        Paths.ConfigPath = Path.Combine(Path.GetFullPath(root), "config");
        Directory.CreateDirectory(Paths.PluginPath);
        Directory.CreateDirectory(Paths.ConfigPath);
        // Set before the plugin is added, so the plugin already sees the server or client values
        // when it is created.
        Application.isBatchMode = server;
        SystemInfo.graphicsDeviceType = server ? GraphicsDeviceType.Null : GraphicsDeviceType.OpenGLCore;
        if (!server) BuildHud();

        // Handlers are attached before the plugin exists, so events raised in its first frame are
        // printed too.
        Api.Changed += () => Console.WriteLine("event: Changed");
        Api.Opened += key => Console.WriteLine("event: Opened " + key);
        Api.Closed += key => Console.WriteLine("event: Closed " + key);
        Api.Pinned += key => Console.WriteLine("event: Pinned " + key);

        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager);
        plugin = manager.AddComponent<Plugin>();
        // One frame runs before any command, so the first command meets a plugin that has already
        // had a frame.
        Frame();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped and not echoed.
            if (line.Length == 0 || line.StartsWith('#')) continue;
            Console.WriteLine("> " + line);
            // The words go in for the command and its numbers. The whole line goes in too, so free
            // text such as a topic or body can be cut out with Rest with its spaces kept.
            try { Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), line); }
            catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
        }
        return 0;
    }

    /// <summary>As Valheim: the hud canvas with its GuiScaler, the tooltip prefab that the game's
    /// tooltips share, the Compendium, Localization and ZInput.</summary>
    private static void BuildHud()
    {
        // The GuiScaler is given the same CanvasScaler whose scaleFactor Element divides by, so
        // the scale command changes both.
        var hud = new GameObject("Hud", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster), typeof(GuiScaler));
        hudScaler = hud.GetComponent<CanvasScaler>();
        hud.GetComponent<GuiScaler>().m_canvasScaler = hudScaler;

        // The prefab stays inactive and sits at the top-left with zero size. Its "Bkg" child is
        // 320 by 150, with a Topic text at (10, 8) and a body Text at (10, 36).
        tooltipPrefab = new GameObject("InventoryTooltip");
        tooltipPrefab.SetActive(false);
        Place(tooltipPrefab.transform, 0, 0, 0, 0);
        var bkg = Child(tooltipPrefab.transform, "Bkg", 0, 0, 320, 150).AddComponent<Image>();
        bkg.sprite = Sprite.Create(new Texture2D(32, 32, TextureFormat.RGBA32, false), new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
        bkg.type = Image.Type.Sliced;
        bkg.color = new Color(0.12f, 0.09f, 0.06f, 0.8f);
        bkg.raycastTarget = false;
        // One font asset is shared by every text this method builds.
        var font = new TMP_FontAsset { name = "Norse" };
        Text(bkg.transform, "Topic", 10, 8, 300, 24, 20, font).color = new Color(1f, 0.8f, 0.4f);
        Text(bkg.transform, "Text", 10, 36, 300, 100, 15, font);
        // The hud's own tooltips (hidden here) carry the prefab from the start, as in the game.
        var inventory = Child(hud.transform, "Inventory", 0, 0, 10, 10);
        inventory.AddComponent<UITooltip>().m_tooltipPrefab = tooltipPrefab;
        inventory.SetActive(false);

        // The Compendium spans (360, 60) to (1560, 960) in canvas units and stays hidden until the
        // compendium command.
        var compendium = Child(hud.transform, "Compendium", 360, 60, 1200, 900);
        dialog = compendium.AddComponent<TextsDialog>();
        dialog.m_textAreaTopic = Text(compendium.transform, "Topic", 20, 20, 1160, 40, 28, font);
        dialog.m_textArea = Text(compendium.transform, "Text", 20, 80, 1160, 800, 18, font);
        compendium.SetActive(false);

        // The ??= keeps both instances across a scene command, so words and the language set
        // before it still apply afterwards.
        Localization.instance ??= new Localization();
        ZInput.instance ??= new ZInput();
    }

    private static GameObject Child(Transform parent, string name, float x, float y, float w, float h)
    {
        // It is made with a RectTransform so that Place can cast its transform. Passing false to
        // SetParent keeps the local position given here.
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Place(go.transform, x, y, w, h);
        return go;
    }

    private static void Place(Transform t, float x, float y, float w, float h)
    {
        var rt = (RectTransform)t;
        // Anchors and pivot sit at the parent's top-left corner, so x and y are offsets right and
        // down from it. y is negated because anchored positions grow upward: x 10, y 36 gives
        // anchoredPosition (10, -36).
        rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(x, -y);
        rt.sizeDelta = new Vector2(w, h);
    }

    private static TMP_Text Text(Transform parent, string name, float x, float y, float w, float h, float size, TMP_FontAsset font)
    {
        var text = Child(parent, name, x, y, w, h).AddComponent<TextMeshProUGUI>();
        text.fontSize = size;
        text.font = font;
        // With raycastTarget off, the GraphicRaycaster never hits these texts, so they cannot take
        // pointer events from what lies under them.
        text.raycastTarget = false;
        return text;
    }

    /// <summary>An element of the hud at top-left screen pixels, at the current GUI scale.</summary>
    private static GameObject Element(string name, string[] a, bool image = true)
    {
        if (elements.TryGetValue(name, out var old)) Object.Destroy(old);
        // a[2] to a[5] are x, y, width and height in screen pixels. Dividing by the scale factor
        // turns them into canvas units: at scale 1.5, x 300 becomes 200, which the scaler shows at
        // 300 pixels again.
        float s = hudScaler.scaleFactor;
        var go = Child(hudScaler.transform, name, F(a[2]) / s, F(a[3]) / s, F(a[4]) / s, F(a[5]) / s);
        if (image) go.AddComponent<Image>();
        return elements[name] = go;
    }

    private static void Frame()
    {
        Engine.Frame(1f / Fps);
        // As the game: the keys pressed in this frame, read through ZInput.
        foreach (var key in ZInput.Pressed.ToArray())
            if (ZInput.GetKeyDown(key)) Console.WriteLine("game: " + key);
        // Pressed, released and scroll are cleared after the frame, so key, hold and wheel input
        // counts for one frame only. Held keys are left to the commands that set them.
        ZInput.Pressed.Clear();
        ZInput.Released.Clear();
        ZInput.Scroll = 0f;
    }

    private static void Wait(float seconds)
    {
        // Always at least one frame, and seconds are rounded to whole frames: 0.005 s is 0.3
        // frames and gives 1, while 1.5 s gives 90.
        for (int n = Math.Max(1, (int)Math.Round(seconds * Fps)); n > 0; n--) Frame();
    }

    /// <summary>
    /// The invariant culture makes "1.5" parse the same under any system locale.
    /// </summary>
    private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    /// <summary>
    /// Key names are matched ignoring case, so "f1" parses as F1.
    /// </summary>
    private static KeyCode Key(string s) => Enum.Parse<KeyCode>(s, true);

    /// <summary>The text after the first n words of a line.</summary>
    private static string Rest(string line, int n)
    {
        // Skips n runs of spaces and then of non-spaces. In "word $x  Hello world" with n 2, it
        // passes "word" and "$x" and leaves "Hello world"; a line with fewer than n words gives an
        // empty string.
        int i = 0;
        for (int k = 0; k < n; k++)
        {
            while (i < line.Length && line[i] == ' ') i++;
            while (i < line.Length && line[i] != ' ') i++;
        }
        return line.Substring(i).Trim();
    }

    private static (string, string) Split(string text)
    {
        // Only the first bar splits, so "Axe | Chops | wood" gives the topic "Axe" and the text
        // "Chops | wood".
        int bar = text.IndexOf('|');
        if (bar < 0) throw new ArgumentException("expected TOPIC | TEXT");
        return (text.Substring(0, bar).Trim(), text.Substring(bar + 1).Trim());
    }

    private static GameObject Named(string name) =>
        elements.TryGetValue(name, out var go) ? go : throw new ArgumentException("no element " + name);

    private static void Run(string[] a, string line)
    {
        void Need(int count)
        {
            // a always has at least one word, because Main skips empty lines, so a[0] is safe
            // here.
            if (a.Length < count) throw new ArgumentException(a[0] + ": missing arguments");
        }
        // On a server only commands that need no hud may run; the others would reach hudScaler or
        // dialog, which are null without BuildHud.
        if (Application.isBatchMode && !new[] { "register", "folder", "unregister", "ask", "render", "link", "value", "set", "wait" }.Contains(a[0]))
            throw new ArgumentException(a[0] + ": a dedicated server has no hud");
        switch (a[0])
        {
            // The screen height set here is also what move uses to flip y.
            case "screen": Need(3); Screen.width = int.Parse(a[1]); Screen.height = int.Parse(a[2]); Frame(); break;
            case "scale": Need(2); hudScaler.scaleFactor = F(a[1]); Frame(); break;
            case "scene":
                // As a scene load: the hud and all on it go, and the new scene builds its own.
                Object.Destroy(hudScaler.gameObject);
                // The named elements went with the destroyed hud. BuildHud then makes a new prefab
                // and a new dialog, which later commands use.
                elements.Clear();
                BuildHud();
                Frame();
                break;
            case "lang": Need(2); Localization.instance.SetLanguage(a[1]); Frame(); break;
            case "word": Need(3); Localization.instance.AddWord(a[1], Rest(line, 2)); break;
            case "element":
                Need(7);
                // Usage: element NAME X Y W H KEY [ARG]. An Image element is marked with KEY, and
                // an eighth word, if present, is passed as Mark's third argument.
                Api.Mark(Element(a[1], a), a[6], a.Length > 7 ? a[7] : null);
                Frame();
                break;
            case "page":
            {
                // As another mod: its own text on the hud, its terms linked, handed to DeepTip.
                Need(7);
                // No Image is added, since a TextMeshProUGUI is itself a Graphic and Unity allows
                // one Graphic per object. Rest(line, 6) skips the command, the name and the four
                // numbers.
                var text = Element(a[1], a, false).AddComponent<TextMeshProUGUI>();
                text.fontSize = 18;
                text.text = Api.Link(Rest(line, 6));
                Api.AttachLinks(text);
                Frame();
                break;
            }
            case "unmark": Need(2); Api.Unmark(Named(a[1])); Frame(); break;
            case "tooltip":
            {
                Need(7);
                // Usage: tooltip NAME X Y W H TOPIC | TEXT. The game's shared prefab is given, as
                // the hud's own tooltips have it.
                var (topic, text) = Split(Rest(line, 6));
                var tip = Element(a[1], a).AddComponent<UITooltip>();
                tip.m_tooltipPrefab = tooltipPrefab;
                tip.m_topic = topic;
                tip.m_text = text;
                Frame();
                break;
            }
            case "tiptext":
            {
                Need(3);
                var tip = Named(a[1]).GetComponent<UITooltip>() ?? throw new ArgumentException(a[1] + " has no tooltip");
                // Keeps the current topic and replaces only the text, with the spaces of the rest
                // of the line kept.
                tip.Set(tip.m_topic, Rest(line, 2));
                Frame();
                break;
            }
            case "text":
            {
                var (topic, text) = Split(Rest(line, 1));
                // No frame runs here, since nothing shows until the compendium command rebuilds
                // the list.
                dialog.m_knownTexts.Add(new TextsDialog.TextInfo(topic, text));
                break;
            }
            case "compendium":
                dialog.gameObject.SetActive(true);
                // The list is rebuilt before its topics are printed. An index beyond the list
                // throws and is printed as an error.
                dialog.UpdateTextsList();
                Console.WriteLine("pages: " + string.Join(" | ", dialog.m_texts.Select(t => t.m_topic)));
                dialog.ShowText(dialog.m_texts[a.Length > 1 ? int.Parse(a[1]) : 0]);
                Frame();
                break;
            // Turns a top-down y into Unity's bottom-up y: on a screen 1080 high, y 100 becomes
            // 980.
            case "move": Need(3); Engine.Pointer = new Vector2(F(a[1]), Screen.height - F(a[2])); Frame(); break;
            case "click": Engine.Click(); Frame(); break;
            case "key":
                Need(2);
                // Pressed, released and held in a single frame, as a tap. An optional second key
                // is held as a modifier in that frame only.
                ZInput.Pressed.Add(Key(a[1]));
                ZInput.Released.Add(Key(a[1]));
                ZInput.Held.Add(Key(a[1]));
                if (a.Length > 2) ZInput.Held.Add(Key(a[2]));
                Frame();
                ZInput.Held.Clear();
                break;
            case "hold":
                Need(3);
                // Pressed counts only in Wait's first frame because Frame clears it. The key stays
                // held for the whole wait, then is released in one more frame.
                ZInput.Pressed.Add(Key(a[1]));
                ZInput.Held.Add(Key(a[1]));
                Wait(F(a[2]));
                ZInput.Held.Clear();
                ZInput.Released.Add(Key(a[1]));
                Frame();
                break;
            // The scroll value lasts one frame, since Frame resets it to 0.
            case "wheel": Need(2); ZInput.Scroll = F(a[1]); Frame(); break;
            case "type":
            {
                // Uses the first input field found anywhere. "type" alone unfocuses it; with text
                // it focuses the field and sets the text, which in the stub raises onValueChanged
                // only when the text differs.
                var field = Object.FindFirstObjectByType<TMP_InputField>() ?? throw new ArgumentException("no search field is shown");
                if (a.Length == 1) field.DeactivateInputField();
                else
                {
                    field.ActivateInputField();
                    field.text = Rest(line, 1);
                }
                Frame();
                break;
            }
            case "wait": Need(2); Wait(F(a[1])); break;
            // Usage: register KEY PATH. The rest of the line is the file path, so a path may
            // contain spaces.
            case "register": Need(3); Console.WriteLine("register: " + Api.Register(a[1], File.ReadAllText(Rest(line, 2)))); break;
            case "folder": Need(3); Console.WriteLine("folder: " + Api.RegisterFolder(a[1], Rest(line, 2)) + " files"); break;
            case "unregister": Need(2); Api.Unregister(a[1]); break;
            // Usage: open KEY ELEMENT [pinned]. It opens at the named element's rectangle.
            case "open": Need(3); Console.WriteLine("open: " + Api.Open(a[1], (RectTransform)Named(a[2]).transform, a.Length > 3 && a[3] == "pinned")); break;
            case "closeall": Api.CloseAll(); break;
            case "value":
            {
                Need(2);
                // With no text the value is removed. Otherwise the lambda captures this text and
                // returns it each time it is called; Refresh follows either way.
                var text = Rest(line, 2);
                if (a.Length == 2) Api.RemoveValue(a[1]);
                else Api.SetValue(a[1], () => text);
                Api.Refresh();
                break;
            }
            case "render": Console.WriteLine("render: " + Api.Render(Rest(line, 1))); break;
            case "link": Console.WriteLine("link: " + Api.Link(Rest(line, 1))); break;
            // A dash stands for a null title or short text.
            case "ask": Need(2); Console.WriteLine($"ask: has={Api.Has(a[1])} title={Api.Title(a[1]) ?? "-"} short={Api.Short(a[1]) ?? "-"} locale={Api.Locale}"); break;
            case "set": Need(4); Set(a[1], a[2], Rest(line, 3)); Frame(); break;
            case "show": Show(); break;
            default: throw new ArgumentException("unknown command " + a[0]);
        }
    }

    /// <summary>A setting by its section ("Windows" for "3 - Windows") and key.</summary>
    private static void Set(string section, string key, string value)
    {
        // The section matches exactly or by its ending after " - ", ignoring case, and the key
        // ignoring case. The first match wins.
        var entry = plugin.Config.Entries.FirstOrDefault(e =>
                        (e.Section == section || e.Section.EndsWith(" - " + section, StringComparison.OrdinalIgnoreCase))
                        && string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase))
                    ?? throw new ArgumentException($"no setting {section} {key}");
        var type = entry.SettingType;
        // A shortcut is written main key first, then modifiers: "F1+LeftControl". Any other type
        // is given the raw string. BoxedValue goes through Value, so range clamping and
        // SettingChanged apply.
        entry.BoxedValue =
            type == typeof(bool) ? bool.Parse(value) :
            type == typeof(float) ? F(value) :
            type == typeof(KeyboardShortcut) ? new KeyboardShortcut(Key(value.Split('+')[0]), value.Split('+').Skip(1).Select(Key).ToArray()) :
            type == typeof(Color) ? HtmlColor(value) :
            value;
        // Reading the value back shows it after clamping. Colours print as #RRGGBB.
        var shown = entry.BoxedValue is Color c ? "#" + ColorUtility.ToHtmlStringRGB(c) : entry.BoxedValue;
        Console.WriteLine($"set: {entry.Section} / {entry.Key} = {shown}");
    }

    private static Color HtmlColor(string html)
    {
        var hex = html.TrimStart('#');
        // Six hex digits are needed, or Substring throws: "#FF8000" gives (1, 0.502, 0) with the
        // alpha at 1.
        float Part(int i) => int.Parse(hex.Substring(i, 2), NumberStyles.HexNumber) / 255f;
        return new Color(Part(0), Part(2), Part(4));
    }

    /// <summary>Every open window, bottom to top, then the other mods' pages, the game's own tooltip
    /// when DeepTip has not adopted it, and the Compendium when it is open.</summary>
    private static void Show()
    {
        foreach (var w in Manager.Windows)
        {
            // An empty key marks a game tooltip. Adopted tells the game's own window apart from a
            // pinned copy of it.
            var what = w.Key.Length > 0 ? "key=" + w.Key : w.Adopted ? "valheim tooltip (adopted)" : "valheim tooltip (pinned copy)";
            var bar = Utils.FindChild(w.View.Root.transform, "Lock");
            // The lock fill prints only while the "Lock" child is active in the hierarchy, and
            // "flash" only while FlashUntil is still ahead of the unscaled time.
            var state = (bar != null && bar.gameObject.activeInHierarchy ? $" lock={bar.GetComponent<Image>().fillAmount:0.00}" : "")
                        + (w.FlashUntil > Time.unscaledTime ? " flash" : "");
            Console.WriteLine($"window {w.Id} {what} parent={w.Parent?.Id.ToString() ?? "-"} pinned={(w.Pinned ? "yes" : "no")} {Box(w.ScreenBox())}{state}");
            foreach (var name in new[] { "Topic", "Badge", "Body", "See", "Hint", "Text" })
            {
                var text = Utils.FindChild(w.View.Root.transform, name)?.GetComponent<TMP_Text>();
                if (text != null && text.isActiveAndEnabled && text.text.Length > 0) Print("  " + name.ToLowerInvariant() + ": ", text.text);
            }
            foreach (var text in w.View.Texts) Links(text);
        }
        // Only elements carrying a TMP_Text count as pages. Element and tooltip objects carry an
        // Image instead.
        foreach (var page in elements.Values.Select(go => go.GetComponent<TMP_Text>()).Where(t => t != null))
        {
            Console.WriteLine($"page {page.name} {Box(Geo.ScreenBox(page.rectTransform))}");
            Print("  text: ", page.text);
            Links(page);
        }
        var tip = UITooltip.m_tooltip;
        // Printed only when the tooltip is shown and is not the adopted window's root, which the
        // window list has already shown.
        if (tip != null && tip.activeInHierarchy && Manager.Adopted?.View.Root != tip)
        {
            string Of(string name) => Plain(Utils.FindChild(tip.transform, name).GetComponent<TMP_Text>().text);
            Console.WriteLine($"game tooltip: {Of("Topic")} | {Of("Text")} {Box(Geo.ScreenBox((RectTransform)Utils.FindChild(tip.transform, "Bkg")))}");
        }
        if (dialog != null && dialog.gameObject.activeSelf)
        {
            Print("compendium: ", dialog.m_textAreaTopic.text);
            Print("  ", dialog.m_textArea.text);
            Links(dialog.m_textArea);
        }
    }

    /// <summary>
    /// Corners are rounded to whole pixels.
    /// </summary>
    private static string Box(DeepTip.Core.Box b) => $"box=({b.Left:0},{b.Top:0})-({b.Right:0},{b.Bottom:0})";

    /// <summary>Where a text's links are on the screen, to point at them.</summary>
    private static void Links(TMP_Text text)
    {
        if (!text.isActiveAndEnabled) return;
        var info = text.textInfo;
        for (int i = 0; i < info.linkCount; i++)
        {
            var b = Geo.LinkBox(text, i);
            // Prints the centre of each link's box, so a move to that point lands on the link.
            Console.WriteLine($"  link {info.linkInfo[i].GetLinkID()} at ({(b.Left + b.Right) / 2:0},{(b.Top + b.Bottom) / 2:0})");
        }
    }

    private static void Print(string head, string rich)
    {
        var lines = Plain(rich).Split('\n');
        Console.WriteLine(head + lines[0]);
        // Continuation lines are indented by the head's length, so they line up under the first
        // line.
        foreach (var l in lines.Skip(1)) Console.WriteLine(new string(' ', head.Length) + l);
    }

    /// <summary>Rich text as plain text; a link shows as [label](key).</summary>
    private static string Plain(string rich)
    {
        var sb = new StringBuilder();
        bool noparse = false;
        string link = null;
        for (int i = 0; i < rich.Length; i++)
        {
            // A '<' with no later '>' stays as text. Any other tag vanishes, except that a link
            // opens '[' and /link closes it as "](key)" with a "dt:" prefix dropped:
            // <link="dt:axe">Axe</link> gives "[Axe](axe)". Inside noparse, tags stay as text
            // until /noparse.
            int gt = rich[i] == '<' ? rich.IndexOf('>', i + 1) : -1;
            var tag = gt > 0 ? rich.Substring(i + 1, gt - i - 1) : null;
            if (tag != null && (!noparse || tag == "/noparse"))
            {
                if (tag == "noparse" || tag == "/noparse") noparse = tag == "noparse";
                else if (tag.StartsWith("link=")) { link = tag.Substring(5).Trim('"'); sb.Append('['); }
                else if (tag == "/link" && link != null) { sb.Append("](").Append(link.StartsWith("dt:") ? link.Substring(3) : link).Append(')'); link = null; }
                i = gt;
                continue;
            }
            sb.Append(rich[i]);
        }
        return sb.ToString();
    }
}
