/*
 * Window rules checked through Host.Run scripts. A window closes after the pointer leaves unless
 * the pointer heads toward it. Pinning cascades up a chain and unpinning cascades down. Siblings
 * replace each other unless pinned. A link to a term already open higher in the chain flashes that
 * window. The lexicon page groups, searches and takes its place among pages according to settings.
 */
namespace DeepTip.Tests;

/// <summary>The window rules of UI/Manager and the lexicon page, through the host example.</summary>
public class ManagerTests
{
  /// <summary>
  /// The shared hover script, so the coordinates in its doc comment hold here: parent at
  /// (100,148)-(520,348), "Rested" at (395,269).
  /// </summary>
  private const string Hover = JobTests.Hover;

  [Fact]
  public void Leaving_ClosesAfterTheDelayButHoldsWhileThePointerHeadsTowardTheWindow()
  {
    var shown = Host.Run($"""
      {Hover}
      move 700 600
      wait 0.2
      show
      wait 0.2
      show
      move 120 110
      wait 0.6
      move 700 600
      wait 0.25
      move 661 565
      move 622 530
      move 583 495
      move 544 460
      move 505 425
      show
      wait 0.3
      show
      """).Shown();
    // Still open 0.2 s after leaving.
    Assert.Contains("window 1 ", shown[0]);
    // Closed by 0.4 s.
    Assert.DoesNotContain("window", shown[1]);
    // Steps toward the window's corner keep the reopened window alive.
    Assert.Contains("window 2 ", shown[2]);
    // Once the pointer stops, it closes within 0.3 s.
    Assert.DoesNotContain("window", shown[3]);
  }

  [Fact]
  public void Pinning_PinsTheChainUpAndUnpinningCascadesDown()
  {
    var output = Host.Run($"""
      {Hover}
      move 395 269
      wait 0.2
      move 800 270
      click
      move 479 167
      click
      show
      """);
    // A click inside the child pins it and then its parent, child first.
    Assert.Contains("> click\nevent: Pinned valheim.rested\nevent: Pinned valheim.stamina\n", output);
    var shown = output.Shown()[0];
    Assert.Contains("window 1 key=valheim.stamina parent=- pinned=no", shown);
    // Unpinning the parent with its pin button unpins the child too.
    Assert.Contains("window 2 key=valheim.rested parent=1 pinned=no", shown);
  }

  [Fact]
  public void Siblings_UnpinnedOnesMakeWayPinnedOnesStay()
  {
    var output = Host.Run($"""
      {Hover}
      move 198 310
      wait 0.2
      move 252 310
      wait 0.2
      show
      move 198 310
      key F1
      move 252 310
      wait 0.2
      show
      """);
    var shown = output.Shown();
    // Hovering another link in the same parent closes the unpinned sibling and opens the new one.
    Assert.Contains("> wait 0.2\nevent: Closed valheim.rested\nevent: Opened valheim.health\n", output);
    Assert.DoesNotContain("key=valheim.rested", shown[0]);
    Assert.Contains("key=valheim.rested parent=1 pinned=yes", shown[1]);
    // A sibling pinned with F1 stays open beside the new one.
    Assert.Contains("key=valheim.health parent=1 pinned=no", shown[1]);
  }

  [Fact]
  public void ALinkToATermOpenUpTheChain_FlashesThatWindowInstead()
  {
    var output = Host.Run($"""
      {Hover}
      move 395 269
      wait 0.2
      move 564 233
      wait 0.2
      show
      """);
    // Stamina is already open up the chain, so window 1 flashes and no third window opens.
    Assert.Contains("window 1 key=valheim.stamina parent=- pinned=no box=(100,148)-(520,348) flash", output.Shown()[0]);
    Assert.DoesNotContain("window 3", output);
  }

  [Fact]
  public void Lexicon_GroupsDeepTipLast_FiltersBySearchAndStandsFirstLastOrNot()
  {
    var file = Host.Root(("mod.json", """{ "$locale": "en", "abc": { "x": { "title": "X" } }, "mymod": { "y": { "title": "Y", "short": "HP matters" } } }"""));
    var output = Host.Run($"""
      text Ravens | ravens
      register Mod {file}/mod.json
      compendium
      show
      type hp
      show
      type zzz
      show
      set Lexicon First false
      compendium
      set Lexicon Enabled false
      compendium
      """);
    var shown = output.Shown();
    // The "abc" and "mymod" sections appear before DeepTip's, which comes last.
    Assert.Matches(@"compendium: DeepTip lexicon\n(.|\n)*  ABC\n  • \[X\]\(abc.x\)\n(.|\n)*  Mymod\n  • \[Y\]\(mymod.y\) – HP matters\n(.|\n)*  DeepTip\n  • ", shown[0]);
    Assert.DoesNotContain("  Valheim\n", shown[0].After("  DeepTip\n"));
    // Searching "hp" keeps Y by its short text and keeps Health.
    Assert.Contains("  Mymod\n  • [Y](mymod.y) – HP matters\n  \n  Valheim\n  • [Health](valheim.health) – Lost to damage; at zero you die.\n  \n  link", shown[1]);
    Assert.Equal("compendium: DeepTip lexicon\n  No matches.", shown[2].After("compendium:").Trim());
    // With Lexicon First off, the lexicon page moves after Ravens.
    Assert.Contains("pages: Ravens | DeepTip lexicon\n", output);
    // With Lexicon Enabled off, the lexicon page is gone from the pages.
    Assert.Contains("pages: Ravens\n", output);
  }
}
