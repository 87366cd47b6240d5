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

  [Fact]
  public void Start_LoadsTheBuiltInGlossaryAndPatches()
  {
    var output = Host.Run("ask valheim.stamina");
    Assert.Contains("Glossary: 1 files (0 mod folders), entries per locale en: 9.", output);
    Assert.Contains("DeepTip 1.0.0 ready (0 patch errors).", output);
    Assert.Contains("ask: has=True title=Stamina", output);
  }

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
    var output = Host.Run($"""
      ask valheim.stamina
      register Other {root}/api.json
      ask valheim.health
      ask valheim.eitr
      """, root);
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
    Assert.DoesNotContain("badge:", shown[0]);
    Assert.Contains("hint: Klick hält fest · Esc schließt", shown[0]);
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
      """);
    var shown = output.Shown();
    Assert.DoesNotContain("window", shown[0]);
    Assert.Contains("window 1 key=valheim.stamina parent=- pinned=no box=(100,148)-(520,348)", shown[1]);
    Assert.Contains("see: See also: [Rested](valheim.rested), [Health](valheim.health)", shown[1]);
    Assert.Contains("hint: Click to pin · Esc closes", shown[1]);
    Assert.Contains("event: Closed valheim.stamina", output.After("> move 1000 900"));
    Assert.DoesNotContain("event: Opened", output.After("> click"));
  }
}
