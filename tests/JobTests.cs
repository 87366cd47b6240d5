namespace DeepTip.Tests;

/// <summary>One test a job (JOBS.md), through the host example.</summary>
public class JobTests
{
  private const string Hover = """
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
}
