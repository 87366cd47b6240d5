/*
 * End-to-end tests that run the plugin through Host.Run, a script of commands: elements, pointer
 * moves, waits, clicks, keys, settings and API calls. The output echoes each command after "> "
 * and logs events, game passthrough and "show" snapshots. Shown() yields the snapshots in order,
 * and After() gives the text following a marker, so each assertion can target the state after a
 * given step. Host.Root builds a folder tree of glossary files that can be passed to Run as the
 * game root. Boxes read as (left,top)-(right,bottom) in screen pixels.
 */
namespace DeepTip.Tests;

/// <summary>One test a job (JOBS.md), through the host example as a player or another mod runs it.</summary>
public class JobTests
{
  /// <summary>The window of valheim.stamina opens below the element at (100, 148), 420 wide; its
  /// body links "Rested" at (395, 269); its pin and close buttons sit at (479, 167) and (501, 167).</summary>
  internal const string Hover = """
    element gem 100 100 80 40 valheim.stamina
    move 120 110
    wait 0.6
    """;

  /// <summary>
  /// With no extra files only the built-in glossary loads: one file with nine English entries.
  /// </summary>
  [Fact]
  public void Start_LoadsTheBuiltInGlossaryAndPatches()
  {
    var output = Host.Run("ask valheim.stamina");
    Assert.Contains("Glossary: 1 files (0 mod folders), entries per locale en: 9.", output);
    Assert.Contains("DeepTip 1.0.0 ready (0 patch errors).", output);
    Assert.Contains("ask: has=True title=Stamina", output);
  }

  /// <summary>
  /// With server: true there are no graphics and nothing is patched, so the ready line never
  /// appears, yet API queries still answer from the glossary.
  /// </summary>
  [Fact]
  public void DedicatedServer_AnswersThroughTheApiWithoutWindowsOrPatches()
  {
    var output = Host.Run("ask valheim.health", server: true);
    Assert.Contains("No graphics (dedicated server)", output);
    Assert.Contains("ask: has=True title=Health", output);
    Assert.DoesNotContain("ready", output);
  }

  [Fact]
  public void GlossaryFiles_PrioritiesDecidePerKeyAndBadFilesAreReported()
  {
    var root = Host.Root(
      ("plugins/MyMod/deeptip/de.json", """{ "valheim": { "stamina": { "title": "Ausdauer" } }, "bad key!": { "title": "x" } }"""),
      ("plugins/MyMod/deeptip/en.json", """{ "valheim": { "stamina": { "title": "Mod Stamina" }, "health": { "title": "Mod Health" } } }"""),
      ("config/DeepTip/en.json", """{ "valheim": { "health": { "title": "User Health" } } }"""),
      ("config/DeepTip/zz.json", "{ broken"),
      ("api.json", """{ "$locale": "en", "valheim": { "health": { "title": "Api Health" }, "eitr": { "title": "Api Eitr" } } }"""));
    // Each key is settled on its own. Stamina: MyMod's file beats the built-in entry. Health: the
    // user config file beats both MyMod and the entry registered later through the API. Eitr: only
    // the API has it, so it comes from there. The German file is loaded but does not apply,
    // because the chain is English.
    var output = Host.Run($"""
      ask valheim.stamina
      register Other {root}/api.json
      ask valheim.health
      ask valheim.eitr
      """, root);
    // The problem line names the mod folder, the file and the key. The broken zz.json is skipped,
    // not fatal.
    Assert.Contains("MyMod/de.json: bad key!: invalid key", output);
    Assert.Contains("config/DeepTip/zz.json is not valid JSON and was skipped", output);
    Assert.Contains("Glossary: 4 files (1 mod folders), entries per locale de: 1, en: 12.", output);
    Assert.Contains("title=Mod Stamina", output);
    Assert.Contains("title=User Health", output);
    Assert.Contains("title=Api Eitr", output);
  }

  [Fact]
  public void Language_ChainsEntriesAndUiTextsAndBadgesFallbacks()
  {
    var root = Host.Root(("plugins/deeptip/de.json", """{ "valheim": { "stamina": { "title": "Ausdauer" } } }"""));
    // The one-second wait after "lang" lets the once-a-second locale check see the switch before
    // hovering.
    var output = Host.Run($"""
      lang German
      wait 1
      {Hover}
      element hp 300 100 80 40 valheim.health
      show
      move 320 110
      wait 0.8
      show
      """, root);
    Assert.Contains("Language German → glossary chain de, en", output);
    var shown = output.Shown();
    Assert.Contains("topic: Ausdauer", shown[0]);
    // Stamina has a German entry, so it gets no badge and its hint uses the built-in German UI
    // text.
    Assert.DoesNotContain("badge:", shown[0]);
    Assert.Contains("hint: Klick hält fest · Esc schließt", shown[0]);
    // Health exists only in English, so its window carries an "EN" badge for the fallback.
    Assert.Contains("badge: EN", shown[1]);
  }

  [Fact]
  public void MarkedElement_OpensAfterTheDelayAndClosesOnceLeft()
  {
    var output = Host.Run("""
      element gem 100 100 80 40 valheim.stamina
      move 120 110
      wait 0.3
      show
      wait 0.3
      show
      move 1000 900
      wait 0.5
      move 120 110
      click
      wait 1
      move 1000 900
      unmark gem
      move 120 110
      wait 1
      """);
    var shown = output.Shown();
    // At 0.3 s the delay has not yet passed, so no window appears.
    Assert.DoesNotContain("window", shown[0]);
    // The window opens below the element: top at 140 + 8 = 148, with the element's left edge at
    // 100 and a width of 420.
    Assert.Contains("window 1 key=valheim.stamina parent=- pinned=no box=(100,148)-(520,348)", shown[1]);
    Assert.Contains("see: See also: [Rested](valheim.rested), [Health](valheim.health)", shown[1]);
    Assert.Contains("hint: Click to pin · Esc closes", shown[1]);
    // Being away for 0.5 s closes it.
    Assert.Contains("event: Closed valheim.stamina", output.After("> wait 0.5"));
    // After the click on the element, hovering for a second opens nothing.
    Assert.DoesNotContain("event: Opened", output.After("> click").Split("> move 1000")[0]);
    // Once unmarked, the element's area opens nothing.
    Assert.DoesNotContain("event: Opened", output.After("> unmark"));
  }


  [Fact]
  public void TermLinks_ChainAChildBesideItsParentAndCloseWithTheBranch()
  {
    var output = Host.Run($"""
      {Hover}
      move 395 269
      wait 0.2
      show
      move 1000 900
      wait 1
      show
      """);
    var shown = output.Shown();
    // Hovering "Rested" for 0.2 s opens a child beside its parent: x = 520 + 8 = 528, at the
    // parent's top of 148.
    Assert.Contains("window 2 key=valheim.rested parent=1 pinned=no box=(528,148)", shown[0]);
    Assert.Contains("event: Closed valheim.rested", output);
    // Leaving both windows for a second closes the child and its parent together.
    Assert.DoesNotContain("window", shown[1]);
  }

  [Fact]
  public void PinUnpinClose_ByClickButtonsAndLockTimer()
  {
    var output = Host.Run($"""
      {Hover}
      move 300 200
      click
      show
      move 479 167
      click
      show
      move 501 167
      click
      show
      set Timing LockAfter 1
      move 120 110
      wait 0.6
      move 300 200
      wait 0.5
      show
      wait 0.6
      show
      """);
    var shown = output.Shown();
    // A click inside the window body pins it.
    Assert.Contains("pinned=yes", shown[0]);
    // The pin button then unpins it.
    Assert.Contains("pinned=no", shown[1]);
    // The close button then closes it.
    Assert.DoesNotContain("window", shown[2]);
    // With LockAfter 1, a window held under the pointer shows its lock progress. After 0.5 s
    // inside it, the value is 0.4 or 0.5.
    Assert.Matches(@"pinned=no box=\S+ lock=0\.[45]", shown[3]);
    // About a second inside it, the window has pinned itself and raised Pinned.
    Assert.Contains("pinned=yes", shown[4]);
    Assert.Contains("event: Pinned valheim.stamina", output.After("> wait 0.6"));
  }

  [Fact]
  public void Keys_OpenPinnedCloseNewestOrAllAndScroll()
  {
    var output = Host.Run($"""
      {Hover}
      key Escape
      move 120 110
      key F1
      key Escape
      key F1
      move 395 269
      key F1
      key Escape LeftShift
      show
      move 120 110
      key F1
      hold Escape 1
      show
      register Big {Host.Root(("big.json", """{ "$locale": "en", "big": { "one": { "title": "Big", "body": "1\n\n2\n\n3\n\n4\n\n5\n\n6\n\n7\n\n8\n\n9\n\n10 [[valheim.rested]]" } } }"""))}/big.json
      screen 800 300
      element big 100 20 80 40 big.one
      move 120 30
      key F1
      move 200 150
      show
      wheel -1
      show
      """);
    // Escape closes the newest unpinned window and still reaches the game.
    Assert.Contains("> key Escape\nevent: Closed valheim.stamina\ngame: Escape\n", output);
    // F1 over a marked element pins and opens its window and reaches the game too. Escape then
    // closes the pinned window without reaching the game.
    Assert.Contains("> key F1\nevent: Pinned valheim.stamina\nevent: Opened valheim.stamina\ngame: F1\n> key Escape\nevent: Closed valheim.stamina\n> key F1", output);
    // Shift+Escape closes the whole chain, newest first.
    Assert.Contains("> key F1\nevent: Pinned valheim.rested\nevent: Opened valheim.rested\ngame: F1\n> key Escape LeftShift\nevent: Closed valheim.rested\nevent: Closed valheim.stamina\n> show", output);
    var shown = output.Shown();
    Assert.DoesNotContain("window", shown[0]);
    // Holding Escape for a second also leaves no window.
    Assert.DoesNotContain("window", shown[1]);
    var before = System.Text.RegularExpressions.Regex.Match(shown[2], @"link dt:valheim.rested at \(\d+,(\d+)\)").Groups[1].Value;
    var after = System.Text.RegularExpressions.Regex.Match(shown[3], @"link dt:valheim.rested at \(\d+,(\d+)\)").Groups[1].Value;
    // On a 300-high screen the long body does not fit. One wheel notch down moves the link up by
    // 40 pixels.
    Assert.Equal(int.Parse(before) - 40, int.Parse(after));
  }

  /// <summary>
  /// A Valheim tooltip on a 64x64 slot, with title "Sword" before the "|" and text mentioning
  /// stamina, hovered long enough to open.
  /// </summary>
  private const string Sword = """
    tooltip sword 300 300 64 64 Sword | Costs stamina to swing.
    move 320 320
    wait 0.6
    """;

  [Fact]
  public void ValheimTooltips_AreAdoptedLinkedChainedAndPinnedAsACopy()
  {
    var output = Host.Run($"""
      {Sword}
      show
      move 453 345
      wait 0.2
      tiptext sword Now about weight.
      show
      move 320 320
      key F1
      move 1000 900
      wait 1
      show
      set General ValheimTooltips false
      tooltip axe 600 300 64 64 Axe | Chops wood.
      move 620 320
      wait 0.6
      show
      """);
    var shown = output.Shown();
    // The game tooltip is adopted into a window right of the slot: x = 364 + 8 = 372, top at the
    // slot's 300, 320 wide.
    Assert.Contains("window 1 valheim tooltip (adopted) parent=- pinned=no box=(372,300)-(692,450)", shown[0]);
    // Words in the adopted text are auto-linked.
    Assert.Contains("text: Costs [stamina](valheim.stamina) to swing.", shown[0]);
    // Changing the tooltip's text closes the child opened from it and relinks the new text.
    Assert.Contains("> tiptext sword Now about weight.\nevent: Closed valheim.stamina\n", output);
    Assert.Contains("text: Now about [weight](valheim.weight).", shown[1]);
    // F1 pins a copy, which stays after the pointer leaves.
    Assert.Contains("valheim tooltip (pinned copy) parent=- pinned=yes", shown[2]);
    Assert.DoesNotContain("Axe", shown[3].Split("game tooltip:")[0]);
    // With ValheimTooltips off, the game shows its own tooltip at (636,336) and no window holds
    // "Axe".
    Assert.Contains("game tooltip: Axe | Chops wood. box=(636,336)-(956,486)", shown[3]);
  }

  [Fact]
  public void Lexicon_ListsSearchesAndOpensWindowsWhileTypingHidesKeys()
  {
    var output = Host.Run("""
      text Ravens | The ravens speak of stamina.
      compendium
      show
      move 430 172
      wait 0.2
      type eitr
      key Escape
      show
      compendium 1
      show
      """);
    // The "text" page and the lexicon are listed as pages, with the lexicon first.
    Assert.Contains("pages: DeepTip lexicon | Ravens", output);
    var shown = output.Shown();
    // Entries are grouped by section, each with its short text, and DeepTip's own section is
    // included.
    Assert.Contains("compendium: DeepTip lexicon\n  Valheim\n  • [Comfort](valheim.comfort) – How long Rested lasts.", shown[0]);
    Assert.Contains("  DeepTip\n  • [DeepTip lexicon](deeptip.lexicon)", shown[0]);
    // Hovering a lexicon link opens that entry's window.
    Assert.Contains("event: Opened valheim.comfort", output);
    Assert.Contains("  Valheim\n  • [Eitr](valheim.eitr) – Magic's resource, from Mistlands food.\n  \n  link", shown[1]);
    // Typing "eitr" filters the list. Typed keys go to the search, so Escape leaves the comfort
    // window open.
    Assert.DoesNotContain("Comfort", shown[1].After("compendium:"));
    Assert.Contains("key=valheim.comfort", shown[1]);
    // Page 1 is the Ravens text, with stamina auto-linked.
    Assert.Contains("The ravens speak of [stamina](valheim.stamina).", shown[2]);
  }

  [Fact]
  public void Api_RegistersRendersOpensAndRaisesEvents()
  {
    var file = Host.Root(("mod.json", """{ "$locale": "en", "mod": { "gold": { "title": "Gold", "short": "Shiny", "body": "Worth {price} coins.", "aliases": ["gold"] } } }"""));
    var output = Host.Run($"""
      register Mod {file}/mod.json
      ask mod.gold
      render **a** [[mod.gold]]
      render Type </NOPARSE> to end it.
      link Some gold here, more gold.
      page notes 100 100 300 60 Mind your stamina today.
      move 222 111
      wait 0.6
      element bag 500 500 80 40 x
      open mod.gold bag pinned
      value price 12
      show
      value price
      show
      closeall
      unregister Mod
      ask mod.gold
      """);
    var shown = output.Shown();
    // Registering raises Changed and returns true.
    Assert.Contains("event: Changed\nregister: True", output);
    Assert.Contains("ask: has=True title=Gold short=Shiny locale=en", output);
    Assert.Contains("render: <b>a</b> <link=\"dt:mod.gold\"><color=#F6C453>Gold</color></link>", output);
    // The closing tag is matched case-insensitively and broken with a space.
    Assert.Contains("render: <noparse>Type </ NOPARSE> to end it.</noparse>", output);
    // "link" links only the first "gold".
    Assert.Contains("link: Some <link=\"dt:mod.gold\"><color=#F6C453>gold</color></link> here, more gold.", output);
    // Opening with "pinned" raises Pinned before Opened.
    Assert.Contains("event: Pinned mod.gold\nevent: Opened mod.gold\nopen: True", output);
    // A page is a text area whose links open windows on hover, like element links.
    Assert.Contains("page notes box=(100,100)-(400,160)\n  text: Mind your [stamina](valheim.stamina) today.\n  link dt:valheim.stamina at (222,111)", shown[0]);
    Assert.Contains("event: Opened valheim.stamina\n> element bag", output);
    Assert.Contains("body: Worth 12 coins.", shown[0]);
    // Clearing the value puts the {price} placeholder back.
    Assert.Contains("body: Worth {price} coins.", shown[1]);
    Assert.Contains("> closeall\nevent: Closed mod.gold\n> unregister Mod\nevent: Changed", output);
    // After unregister the entry is gone and Changed was raised.
    Assert.Contains("ask: has=False title=- short=-", output);
  }

  [Fact]
  public void Settings_TakeEffect()
  {
    var output = Host.Run($"""
      set Windows RootSides top, left
      set Windows Hints false
      set Windows CloseButton false
      element gem 100 300 80 40 valheim.stamina
      move 120 310
      wait 0.6
      show
      render [[valheim.stamina]]
      set Colors Link #FF0000
      render [[valheim.stamina]]
      set General Enabled false
      """);
    var shown = output.Shown();
    // RootSides top, left places the window above: its bottom is 300 - 8 = 292, at the element's
    // left of 100.
    Assert.Matches(@"window 1 key=valheim.stamina parent=- pinned=no box=\(100,\d+\)-\(\d+,292\)", shown[0]);
    Assert.DoesNotContain("hint:", shown[0]);
    // Changing a setting echoes the new value, and later renders use the new link color.
    Assert.Contains("Link = #FF0000\n", output);
    Assert.Contains("<color=#FF0000>Stamina", output);
    // Disabling the plugin closes open windows.
    Assert.Contains("> set General Enabled false\nevent: Closed valheim.stamina", output);
  }

  [Fact]
  public void Look_IsTakenFromValheimsTooltipAndFollowsTheGuiScale()
  {
    var output = Host.Run($"""
      scale 2
      {Hover}
      show
      scene
      scale 2
      {Hover}
      show
      """);
    Assert.Contains("Look taken from Valheim's tooltip: font Norse, size 15.", output);
    // At GUI scale 2 the window is 840 wide, twice 420.
    Assert.Contains("box=(100,148)-(940,", output.Shown()[0]);
    // The new scene's GuiScaler is followed, not the destroyed one's.
    Assert.Contains("box=(100,148)-(940,", output.Shown()[1]);
  }
}
