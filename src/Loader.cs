/*
 * Loads glossaries in three passes: embedded resources, then every "deeptip" folder under the
 * plugin path, then config/DeepTip. Each pass tags the files with its own priority constant. Every
 * file goes through Load, which hands it to Glossary.Add and reports success as a bool, and the
 * results are added up into counts for the summary log. A failed search of the plugin folders is
 * logged, and the config folder is still read.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using DeepTip.Core;

namespace DeepTip;

/// <summary>
/// Loads glossary files: embedded ones, "deeptip" folders of other mods and the config folder.
/// </summary>
internal static class Loader
{
    /// <summary>
    /// The text after this prefix becomes the file name, e.g. "DeepTip.glossary.en.json" gives
    /// "en.json".
    /// </summary>
    private const string ResourcePrefix = "DeepTip.glossary.";

    internal static void LoadAll()
    {
        int files = 0;
        var assembly = typeof(Loader).Assembly;
        foreach (var resource in assembly.GetManifestResourceNames()
                     .Where(n => n.StartsWith(ResourcePrefix, StringComparison.Ordinal) && n.EndsWith(".json", StringComparison.Ordinal)))
        {
            using var stream = assembly.GetManifestResourceStream(resource);
            if (stream == null) continue;
            using var reader = new StreamReader(stream);
            files += Load("DeepTip", reader.ReadToEnd(), resource.Substring(ResourcePrefix.Length), Glossary.BuiltIn) ? 1 : 0;
        }

        int folders = 0;
        try
        {
            // The search is recursive, so a "deeptip" folder at any depth under the plugin path is
            // found. Folders are sorted case-insensitively for a stable order.
            foreach (var folder in Directory.GetDirectories(Paths.PluginPath, "deeptip", SearchOption.AllDirectories)
                         .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
            {
                var owner = Owner(folder);
                int before = files;
                foreach (var file in Directory.GetFiles(folder, "*.json").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    files += Load(owner, File.ReadAllText(file), Path.GetFileName(file), Glossary.PluginFiles) ? 1 : 0;
                // A folder counts only if at least one of its files loaded.
                folders += files > before ? 1 : 0;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("Could not search the plugin folders for glossaries: " + ex.Message);
        }

        var configFolder = Path.Combine(Paths.ConfigPath, "DeepTip");
        if (Directory.Exists(configFolder))
        {
            foreach (var file in Directory.GetFiles(configFolder, "*.json").OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                files += Load("config/DeepTip", File.ReadAllText(file), Path.GetFileName(file), Glossary.UserFiles) ? 1 : 0;
        }

        Plugin.Log.LogInfo($"Glossary: {files} files ({folders} mod folders), entries per locale {Glossary.Summary()}.");
    }

    /// <summary>
    /// Uses the first path segment under the plugin path, e.g. ModA/deeptip gives "ModA". A
    /// "deeptip" folder placed directly in plugins leaves one segment, so its owner is "plugins".
    /// </summary>
    private static string Owner(string folder)
    {
        var parts = folder.Substring(Paths.PluginPath.Length).TrimStart('\\', '/').Split('\\', '/');
        return parts.Length <= 1 ? "plugins" : parts[0];
    }

    /// <summary>
    /// The locale is left null, and the file name is passed on so Glossary.Add can use it.
    /// </summary>
    internal static bool Load(string owner, string json, string fileName, int priority)
    {
        try
        {
            foreach (var warning in Glossary.Add(owner, json, null, priority, fileName))
                Plugin.Log.LogWarning(owner + "/" + fileName + ": " + warning);
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError(owner + "/" + fileName + " is not valid JSON and was skipped: " + ex.Message);
            return false;
        }
    }
}
