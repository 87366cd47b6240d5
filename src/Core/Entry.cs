using System;

namespace DeepTip.Core;

/// <summary>
/// One piece of reference text: who wrote it, what its key is, and the text to show.
/// </summary>
public sealed class Entry
{
  /// <summary>
  /// Used as the link target and as the alias lookup result.
  /// </summary>
  public string Key = "";
  public string Title = "";
  /// <summary>
  /// Other names matched by auto linking; those under 3 chars after trimming are skipped.
  /// </summary>
  public string[] Aliases = Array.Empty<string>();
  public string[] See = Array.Empty<string>();
  /// <summary>The mod the entry comes from.</summary>
  public string Owner = "";
  /// <summary>Plain text for the one-line view. No tags.</summary>
  public string Short;
  /// <summary>Body text. May contain the markup of <see cref="Markup"/>.</summary>
  public string Body;
}
