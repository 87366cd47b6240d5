/*
 * Unit tests for the core pieces, called directly and without a game host: the strict JSON parser,
 * the static Glossary with its layers and locale chain, the Markup renderer and AutoLink, window
 * Placement, the folder Loader and Locale tracking. Glossary is static state that every test
 * shares. For that reason the classes that touch it derive from GlossaryUser, whose Dispose xUnit
 * calls after each test to remove every owner the tests add and to reset the chain to "en" alone.
 * Results are read back only through the public calls TryGet, Chain, Ui and All.
 */
using System.Text.Json;
using BepInEx;
using DeepTip.Core;

namespace DeepTip.Tests;

public class JsonTests
{
  [Theory]
  [InlineData("{\"a\":1,}", "expected a key in quotes (line 1, column 8)")]
  [InlineData("{\n  x", "expected a key in quotes (line 2, column 3)")]
  [InlineData("{} {}", "unexpected text after the JSON value")]
  [InlineData("[1,]", "unexpected character ']'")]
  [InlineData("\"\\q\"", "bad escape \\q")]
  [InlineData("\"\\u12\"", "bad \\u escape")]
  [InlineData(" ", "unexpected end")]
  [InlineData("// c\n{}", "unexpected character '/'")]
  [InlineData("{\"a\" 1}", "expected ':'")]
  [InlineData("[tru]", "expected true")]
  public void Parse_RejectsWhatIsNotStrictJson(string text, string message) =>
    Assert.Contains(message, Assert.Throws<FormatException>(() => Json.Parse(text)).Message);

  /// <summary>
  /// The input starts with a U+FEFF byte order mark, which must be skipped rather than rejected.
  /// </summary>
  [Fact]
  public void Parse_KeepsFirstKeyOrderWithTheLastValueAndDecodesEscapes()
  {
    var o = (Json.JsonObject)Json.Parse("\uFEFF{\"b\":1,\"a\":\"\\u00e9\\n\\/\\ud83d\\ude00\",\"b\":[true,null,-2.5e1]}");
    // "b" appears twice in the input. Order keeps the place of its first appearance, before "a".
    Assert.Equal(new[] { "b", "a" }, o.Order);
    Assert.Equal("é\n/😀", o["a"]);
    // The second "b" replaced the first. Arrays come back as List<object> with null kept as an
    // element, and numbers come back as double, so -2.5e1 is -25.0.
    Assert.Equal(new object[] { true, null, -25.0 }, (List<object>)o["b"]);
  }
}

/// <summary>Tests that share the static glossary remove what they added.</summary>
public abstract class GlossaryUser : IDisposable
{
  /// <summary>
  /// Builds a glossary file as JSON text: each (Key, Title) pair becomes an object with a "title"
  /// property, and a "$locale" key is added after the entries. A key given twice makes ToDictionary
  /// throw.
  /// </summary>
  protected static string Entries(string locale, params (string Key, string Title)[] entries) =>
    JsonSerializer.Serialize(entries.ToDictionary(e => e.Key, e => (object)new { title = e.Title }).Append(new("$locale", locale)).ToDictionary());

  /// <summary>
  /// Gives null when the key has no entry under the current chain.
  /// </summary>
  protected static string Title(string key) => Glossary.TryGet(key, out var e, out _) ? e.Title : null;

  /// <summary>
  /// Removing an owner that was never added does nothing visible, as the SetLocale test shows, so
  /// every name any test here may add is listed. This includes the owners the Loader assigns.
  /// </summary>
  public virtual void Dispose()
  {
    foreach (var owner in new[] { "t1", "t2", "t3", "DeepTip", "ModA", "plugins", "config/DeepTip" }) Glossary.Remove(owner);
    Glossary.SetLocale("en", Array.Empty<string>());
  }
}

public class GlossaryTests : GlossaryUser
{
  /// <summary>
  /// A string "$locale" wins over everything, even a locale-like file name ("de.json" still gives
  /// "fr"). A non-string "$locale" is ignored, so the file-name suffix before ".json" is used and
  /// lowercased ("de-AT" gives "de-at"). "notes.json" gives no locale, so the given one applies.
  /// </summary>
  [Theory]
  [InlineData("{\"$locale\":\"fr\",\"k\":{\"title\":\"T\"}}", "de.json", "en", "fr")]
  [InlineData("{\"$locale\":3,\"k\":{\"title\":\"T\"}}", "portal.de-AT.json", "en", "de-at")]
  [InlineData("{\"k\":{\"title\":\"T\"}}", "notes.json", "it", "it")]
  public void Add_TakesTheLocaleFromDollarLocaleThenFileNameThenTheGivenOne(string json, string file, string given, string expected)
  {
    // Arguments are owner, JSON text, given locale, priority and file name. Add returns the list
    // of problems, and an empty list means the whole file loaded.
    Assert.Empty(Glossary.Add("t1", json, given, 20, file));
    Glossary.SetLocale(expected, Array.Empty<string>());
    // With the chain reduced to the expected locale, TryGet finds the entry only if it was filed
    // under that locale. Its third out value names the locale the entry came from.
    Assert.True(Glossary.TryGet("k", out _, out var from));
    Assert.Equal(expected, from);
  }

  [Fact]
  public void Add_WalksGroupsIntoDottedKeysAndReportsWhatIsNoEntry()
  {
    var problems = Glossary.Add("t1", """
      { "$locale": "en", "g": { "$note": 1, "sub": { "k": { "short": "S", "aliases": ["x", 3, ""], "see": "no" } }, "bad key": { "body": "b" } }, "n": 3 }
      """, null, 20, null);
    // "$note" inside a group raises no problem. "bad key" fails the key rule and is reported with
    // its dotted path. A plain number at the top level is reported as not an entry. Problems come
    // back in document order.
    Assert.Equal(new[] { "g.bad key: invalid key (letters, digits, _ - separated by dots)", "n: not an entry object" }, problems);
    Assert.True(Glossary.TryGet("g.sub.k", out var e, out _));
    // "g" and "sub" become dotted prefixes of "k". With no title, Title falls back to the full
    // key. Only non-empty string aliases survive, so 3 and "" are dropped. A "see" that is not an
    // array leaves See empty without a problem.
    Assert.Equal(("g.sub.k", "S", "x", 0, "t1"), (e.Title, e.Short, string.Join(",", e.Aliases), e.See.Length, e.Owner));
    Assert.Equal(new[] { "a glossary file must be a JSON object" }, Glossary.Add("t1", "[]", "en"));
    // No "$locale", no locale in the file name and a null given locale: the file is rejected with
    // one problem.
    Assert.Contains("no locale", Glossary.Add("t1", "{}", null, 20, "notes.json").Single());
  }

  [Fact]
  public void Layers_PriorityThenOrderDecidePerKey_ReloadReplacesAFileAndRemoveDropsAnOwner()
  {
    Glossary.Add("t1", Entries("en", ("k", "High")), null, 30);
    Glossary.Add("t2", Entries("en", ("k", "Low"), ("j", "First")), null, 20);
    Glossary.Add("t3", Entries("en", ("j", "Second")), null, 20);
    Glossary.Add("t3", Entries("en", ("f", "Old")), null, 20, "f.json");
    Glossary.Add("t3", Entries("en", ("g", "New")), null, 20, "f.json");
    // "k": priority 30 beats 20. "j": at equal priority the later Add wins. "f" and "g": a second
    // Add for the same owner and file name replaces everything that file gave, so "f" disappears
    // and "g" appears.
    Assert.Equal(new[] { "High", "Second", null, "New" }, new[] { "k", "j", "f", "g" }.Select(Title));
    Glossary.Remove("t1");
    Assert.Equal("Low", Title("k"));
  }

  [Fact]
  public void SetLocale_ChainsWithoutRepeatsAndRaisesChangedOnlyOnAChange()
  {
    int changes = 0;
    Action count = () => changes++;
    Glossary.Changed += count;
    try
    {
      // The locale is trimmed, lowercased and has "_" turned into "-", and the fallbacks are
      // normalized the same way. Repeats of earlier entries are then dropped, so this call gives
      // de-at, de, en and counts as one change.
      Glossary.SetLocale(" DE_at", new[] { "de", "en", "de", "EN" });
      // This normalizes to the same chain, so Changed is not raised again.
      Glossary.SetLocale("de-at", new[] { "de", "en" });
      Glossary.Remove("nobody");
      Assert.Equal(new[] { "de-at", "de", "en" }, Glossary.Chain);
      Assert.Equal(1, changes);
    }
    finally { Glossary.Changed -= count; }
  }

  [Fact]
  public void Ui_ComesByTheChain_LoadedBeforeBuiltInAndTheNameLast()
  {
    Glossary.Add("t1", "{\"$locale\":\"de-at\",\"$ui\":{\"pin\":\"Anheften\",\"close\":5}}", null);
    Glossary.SetLocale("de-at", new[] { "en" });
    // The loaded "$ui" text wins for "pin". The non-string "close" is ignored, so the built-in
    // German text is used. An unknown name comes back as itself.
    Assert.Equal(new[] { "Anheften", "Schließen", "nothing" }, new[] { "pin", "close", "nothing" }.Select(Glossary.Ui));
    Glossary.SetLocale("fr", Array.Empty<string>());
    // With only "fr" in the chain and no text for it, the built-in English is still used.
    Assert.Equal("Close", Glossary.Ui("close"));
  }

  [Fact]
  public void All_TakesEachKeyFromTheEarliestLocaleAndSortsByTitle()
  {
    Glossary.Add("t1", Entries("xa", ("a", "zeta"), ("b", "Beta")));
    Glossary.Add("t1", Entries("xb", ("a", "Alpha"), ("c", "gamma")));
    Glossary.SetLocale("xa", new[] { "xb" });
    // Each key is taken once, from the earliest locale in the chain that has it: "a" comes from xa
    // as "zeta", not xb's "Alpha". The result is sorted by title.
    Assert.Equal(new[] { "Beta", "gamma", "zeta" }, Glossary.All().Select(e => e.Title));
  }
}

public class MarkupTests : GlossaryUser
{
  /// <summary>
  /// Only {hp} resolves, and to text with angle brackets. This shows that values are wrapped in
  /// noparse and that unresolved names keep their braces.
  /// </summary>
  private static readonly Markup.Style Style = new() { Value = (name, self) => name == "hp" ? "<42>" : null };

  /// <summary>
  /// "iron ore" and "iron" overlap so the longest-first rule can be seen. The padded " ir " never
  /// links a bare "ir" in the rows below.
  /// </summary>
  public MarkupTests() => Glossary.Add("t1", """
    { "$locale": "en", "ore": { "title": "Iron ore", "aliases": ["iron ore", "ore", " ir "] }, "iron": { "title": "Iron", "aliases": ["iron"] } }
    """);

  /// <summary>
  /// CRLF becomes LF and whitespace-only lines become empty. "- " items become bullets, and a blank
  /// line separates a list from the text around it. Code spans keep their content raw. An unclosed
  /// "*a * b" and an empty "``" stay literal. A backslash escapes "*" and "[" but leaves "\q"
  /// unchanged. An unknown [[nope]] renders grey, a ref to the current key renders bold, and an
  /// invalid key stays literal. Plain text holding tags is wrapped in noparse, with
  /// "&lt;/noparse&gt;" broken by a space.
  /// </summary>
  [Theory]
  [InlineData("a\nb\r\n \r\nc", "a\nb\n\nc")]
  [InlineData("- x\n• y\nz\n- w", "• x\n• y\n\nz\n\n• w")]
  [InlineData("**b *i* b** `c*` *a * b ``", "<b>b <i>i</i> b</b> <color=#BFD7EA>c*</color> *a * b ``")]
  [InlineData(@"\*x\* \[[ore]] \q", @"*x* [[ore]] \q")]
  [InlineData("[[ore]] [[ore|the ore]] [[nope]] [[self]] [[bad key]]",
    "<link=\"dt:ore\"><color=#F6C453>Iron ore</color></link> <link=\"dt:ore\"><color=#F6C453>the ore</color></link> <color=#9A9A9A>nope</color> <b>self</b> [[bad key]]")]
  [InlineData("{hp} {mp} <i></noparse>", "<color=#9FE0A8><noparse><42></noparse></color> <color=#9FE0A8>{mp}</color><noparse> <i></ noparse></noparse>")]
  public void ToTmp_RendersTheMarkup(string markup, string tmp) => Assert.Equal(tmp, Markup.ToTmp(markup, "self", Style));

  /// <summary>
  /// Row one: whole words only, so "ironwood" stays plain. Matching ignores case, the longest alias
  /// wins ("Iron ore" over "iron"), and each entry links only once. Row two: existing links and
  /// noparse regions are left alone. Row three: explicit refs count as already linked, and an
  /// invalid [[x y]] stays literal.
  /// </summary>
  [Theory]
  [InlineData("Iron ore and iron, ironwood, more iron.",
    "<link=\"dt:ore\"><color=#F6C453>Iron ore</color></link> and <link=\"dt:iron\"><color=#F6C453>iron</color></link>, ironwood, more iron.")]
  [InlineData("<link=\"dt:iron\">iron</link> iron <noparse>ore</noparse> ir ore",
    "<link=\"dt:iron\">iron</link> iron <noparse>ore</noparse> ir <link=\"dt:ore\"><color=#F6C453>ore</color></link>")]
  [InlineData("[[iron|metal]] then iron [[x y]] ore", "<link=\"dt:iron\"><color=#F6C453>metal</color></link> then iron [[x y]] <link=\"dt:ore\"><color=#F6C453>ore</color></link>")]
  public void AutoLink_LinksExplicitRefsThenAliasesByWholeWordLongestFirstOnce(string tmp, string linked) =>
    Assert.Equal(linked, AutoLink.Process(tmp, true, Style));

  [Fact]
  public void AutoLink_WithAutoOffLinksOnlyExplicitRefs() =>
    Assert.Equal("iron <link=\"dt:ore\"><color=#F6C453>Iron ore</color></link>", AutoLink.Process("iron [[ore]]", false, Style));
}

public class PlacementTests
{
  /// <summary>
  /// Corners (100,100)-(180,140). The rows below use a 1000x1000 screen with margin 8.
  /// </summary>
  private static readonly Box Element = new(100, 100, 180, 140);

  /// <summary>
  /// Row one, below: y = 140 + 8 = 148, maxH = 1000 - 148 - 8 = 844, maxW = 1000 - 16 = 984. Row
  /// two, top: y = 100 - 8 - 50 = 42, maxH = 100 - 16 = 84. Row three: left has only 84 of the 200
  /// width it needs, so right is used, giving x = 188 and maxW = 804. Rows four and five: nothing
  /// fits 990x990. Left is then taken over top, and bottom over the others, with x kept at the
  /// margin.
  /// </summary>
  [Theory]
  [InlineData("bottom,top", 200, 50, 100, 148, 984, 844)]
  [InlineData("top,bottom", 200, 50, 100, 42, 984, 84)]
  [InlineData("left,right", 200, 50, 188, 100, 804, 984)]
  [InlineData("left,top", 990, 990, 8, 8, 84, 984)]
  [InlineData("top,left,right,bottom", 990, 990, 8, 148, 984, 844)]
  public void Compute_TakesTheFirstSideThatFitsElseTheRoomiest(string sides, float w, float h, float x, float y, float maxW, float maxH)
  {
    var r = Placement.Compute(w, h, Element, sides.Split(','), 1000, 1000, 8);
    Assert.Equal((x, y, maxW, maxH), (r.X, r.Y, r.MaxW, r.MaxH));
  }

  [Fact]
  public void Compute_SlidesAlongTheSideToStayOnScreen()
  {
    // Above the element: y = 900 - 8 - 50 = 842. Starting at x 950 would pass the right margin, so
    // x slides to 1000 - 8 - 200 = 792.
    var r = Placement.Compute(200, 50, new Box(950, 900, 990, 990), new[] { "top" }, 1000, 1000, 8);
    Assert.Equal((792f, 842f), (r.X, r.Y));
  }

  /// <summary>
  /// Names are trimmed and lowercased. Unknown ones like "up" are dropped, and so are repeats. If
  /// nothing remains, the fallback is returned.
  /// </summary>
  [Theory]
  [InlineData(" Top ,LEFT,up,top", "top,left")]
  [InlineData("", "right")]
  [InlineData("up, down", "right")]
  public void ParseSides_KeepsKnownSidesOnceInOrderElseTheFallback(string text, string sides) =>
    Assert.Equal(sides, string.Join(",", Placement.ParseSides(text, new[] { "right" })));
}

public class LoaderTests : GlossaryUser
{
  [Fact]
  public void LoadAll_NamesModOwnersSkipsBadJsonAndLetsTheConfigFolderWin()
  {
    var root = Host.Root(
      ("plugins/ModA/sub/deeptip/en.json", """{ "valheim": { "stamina": { "title": "A" } }, "a": { "title": "A" } }"""),
      ("plugins/deeptip/en.json", """{ "p": { "title": "P" } }"""),
      ("plugins/ModB/deeptip/en.json", "{"),
      ("config/DeepTip/en.json", """{ "valheim": { "stamina": { "title": "User" } } }"""));
    // The BepInEx paths are pointed at the built tree so that LoadAll scans it.
    Paths.PluginPath = Path.Combine(root, "plugins");
    Paths.ConfigPath = Path.Combine(root, "config");
    var log = new StringWriter();
    var console = Console.Out;
    // Console.Out is captured to read the load report, and it is restored in finally so later
    // tests write normally.
    Console.SetOut(log);
    try { Loader.LoadAll(); }
    finally { Console.SetOut(console); }
    Assert.Contains("ModB/en.json is not valid JSON and was skipped", log.ToString());
    Assert.Contains("Glossary: 4 files (2 mod folders)", log.ToString());
    // A file under a mod's folder is owned by that folder's name. plugins/deeptip is owned by
    // "plugins", and the user folder by "config/DeepTip". "valheim.health", which no file here
    // defines, is owned by the built-in "DeepTip".
    Assert.Equal(new[] { "ModA", "plugins", "config/DeepTip", "DeepTip" },
      new[] { "a", "p", "valheim.stamina", "valheim.health" }.Select(k => Glossary.TryGet(k, out var e, out _) ? e.Owner : null));
    // The user folder's stamina beats ModA's.
    Assert.Equal("User", Title("valheim.stamina"));
  }
}

public class LocaleTests : GlossaryUser
{
  [Theory]
  [InlineData("German", "de")]
  [InlineData("Portuguese_Brazilian", "pt-br")]
  [InlineData("Klingon", "klingon")]
  public void CodeOf_MapsTheGamesLanguageNames(string language, string code) => Assert.Equal(code, Locale.CodeOf(language));

  [Fact]
  public void Update_FollowsTheGameOnceASecondWithTheRegionalBase()
  {
    // A fresh game Localization is installed for Locale to read the language from.
    Localization.instance = new Localization();
    Localization.instance.SetLanguage("Portuguese_Brazilian");
    // Here the regional code is followed by its base "pt" in the chain.
    Locale.Update(100000f);
    Assert.Equal(new[] { "pt-br", "pt", "en", "de" }, Glossary.Chain);
    Localization.instance.SetLanguage("German");
    // Half a second later the German switch is not yet seen, so the check runs at most once a
    // second of the given time.
    Locale.Update(100000.5f);
    Assert.Equal("pt-br", Glossary.Locale);
    Locale.Update(100001f);
    Assert.Equal(new[] { "de", "en" }, Glossary.Chain);
  }
}
