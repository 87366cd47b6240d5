using System.Diagnostics;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace DeepTip.Tests;

/// <summary>Runs the host example, as a player would start it, on a script of commands.</summary>
internal static class Host
{
  internal static string Run(string script, string root = null, bool server = false)
  {
    var start = new ProcessStartInfo("dotnet", new[] { "exec", Path.Combine(AppContext.BaseDirectory, "Example.dll") })
    {
      RedirectStandardInput = true,
      RedirectStandardOutput = true,
      RedirectStandardError = true,
    };
    if (root != null) { start.ArgumentList.Add("--root"); start.ArgumentList.Add(root); }
    if (server) start.ArgumentList.Add("--server");
    using var process = Process.Start(start)!;
    var error = process.StandardError.ReadToEndAsync();
    process.StandardInput.Write(script.Replace("\n  ", "\n").Trim() + "\n");
    process.StandardInput.Close();
    var output = process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    return output + error.Result;
  }

  /// <summary>What the script printed after the last line that starts with the marker.</summary>
  internal static string After(this string output, string marker) => output.Substring(output.LastIndexOf(marker, StringComparison.Ordinal));

  /// <summary>What each "show" printed, in order.</summary>
  internal static string[] Shown(this string output) =>
    output.Split("> show\n").Skip(1).Select(block => block.Split("\n> ")[0]).ToArray();

  /// <summary>A new plugin folder with glossary files at the given relative paths.</summary>
  internal static string Root(params (string Path, string Json)[] files)
  {
    var root = Directory.CreateTempSubdirectory("deeptip-test").FullName;
    foreach (var (path, json) in files)
    {
      Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
      File.WriteAllText(Path.Combine(root, path), json);
    }
    return root;
  }
}
