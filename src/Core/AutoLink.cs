using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DeepTip.Core;

/// <summary>
/// Turns game text into text with links. Every window goes through here, so the markup is written
/// once. Two passes: <c>[[key|label]]</c>, then - when auto linking is on - a plain match against
/// each entry's aliases. Tags and already-made links are not touched. A term already linked in the
/// same window is not made a link again.
/// </summary>
public static class AutoLink
{
  /// <summary>
  /// Group 1 is the key, with no brackets or bar; group 2 is the optional label after the bar.
  /// </summary>
  private static readonly Regex Explicit = new(@"\[\[([^\[\]|]+?)(?:\|([^\[\]]*))?\]\]", RegexOptions.Compiled);

  private static Regex aliasPattern;
  private static Dictionary<string, string> aliasKeys = new(StringComparer.OrdinalIgnoreCase);
  private static int builtFor = -1;

  private static void Ensure()
  {
    // Rebuilt only when the glossary version changes.
    if (builtFor == Glossary.Version) return;
    builtFor = Glossary.Version;

    var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    foreach (var e in Glossary.All())
      foreach (var a in e.Aliases)
      {
        var alias = a.Trim();
        if (alias.Length < 3) continue; // too short to be a safe plain match
        // When two entries share an alias, the first one met keeps it.
        if (!map.ContainsKey(alias)) map[alias] = e.Key;
      }
    aliasKeys = map;

    if (map.Count == 0) { aliasPattern = null; return; }
    // Longer aliases come first in the alternation, so "iron ore" wins over "iron".
    var alt = string.Join("|", map.Keys.OrderByDescending(a => a.Length).Select(Regex.Escape));
    // The lookarounds keep matches to whole words: "iron" does not match within "ironwood".
    aliasPattern = new Regex(@"(?<![\p{L}\p{N}_])(?:" + alt + @")(?![\p{L}\p{N}_])",
      RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
  }

  public static int AliasCount { get { Ensure(); return aliasKeys.Count; } }

  public static string Process(string tmp, bool auto, Markup.Style style, string exclude = null)
  {
    if (string.IsNullOrEmpty(tmp)) return tmp;
    var hasExplicit = tmp.IndexOf("[[", StringComparison.Ordinal) >= 0;
    if (auto) Ensure();
    var aliases = auto ? aliasPattern : null;
    if (!hasExplicit && aliases == null) return tmp; // nothing to do

    var linked = new HashSet<string>(StringComparer.Ordinal);
    if (exclude != null) linked.Add(exclude);
    // Keys already linked in the text count as used, so they are not linked a second time.
    foreach (Match m in Regex.Matches(tmp, @"<link=""?" + Regex.Escape(Markup.LinkPrefix) + @"([^"">]+)")) linked.Add(m.Groups[1].Value);

    var sb = new StringBuilder(tmp.Length + 64);
    int linkDepth = 0, skipDepth = 0, i = 0;
    while (i < tmp.Length)
    {
      int lt = tmp.IndexOf('<', i);
      if (lt != i)
      {
        var seg = lt < 0 ? tmp.Substring(i) : tmp.Substring(i, lt - i);
        // Text inside a link or noparse is copied as it stands.
        sb.Append(linkDepth > 0 || skipDepth > 0 ? seg : Segment(seg, aliases, linked, style));
      }
      if (lt < 0) break;
      int gt = tmp.IndexOf('>', lt + 1);
      int next = tmp.IndexOf('<', lt + 1);
      // A '<' with no closing '>', another '<' before it, or a tag over 160 chars is kept as a
      // literal '<' and scanning goes on.
      if (gt < 0 || (next >= 0 && next < gt) || gt - lt > 160) { sb.Append('<'); i = lt + 1; continue; }
      var tag = tmp.Substring(lt, gt - lt + 1);
      var name = TagName(tag);
      // Inside <noparse> markup is literal. Example text in a tip (like the "[[ ref ]]"
      // marker itself) would otherwise turn into links.
      if (skipDepth > 0) { if (name == "/noparse") skipDepth--; }
      else if (name == "noparse") skipDepth++;
      // <link= opens a link, </link> closes one.
      // "</link-text" starts with "</link" too and must not count as a close.
      else if (name == "link") linkDepth++;
      else if (name == "/link" && linkDepth > 0) linkDepth--;
      sb.Append(tag);
      i = gt + 1;
    }
    return sb.ToString();
  }

  private static string TagName(string tag)
  {
    // Reads from just after '<' while there are letters, '/' or '-'; "<link=x>" gives "link".
    int p = 1, q = p;
    while (q < tag.Length && (char.IsLetter(tag[q]) || tag[q] == '/' || tag[q] == '-')) q++;
    return tag.Substring(p, q - p).ToLowerInvariant();
  }

  private static string Segment(string text, Regex aliases, HashSet<string> linked, Markup.Style style)
  {
    if (text.IndexOf("[[", StringComparison.Ordinal) >= 0)
    {
      var sb = new StringBuilder();
      int last = 0;
      foreach (Match m in Explicit.Matches(text))
      {
        var key = m.Groups[1].Value.Trim();
        // Brackets holding no valid key stay as written and the text around them still gets alias
        // links.
        if (!Glossary.KeyPattern.IsMatch(key)) continue;
        sb.Append(Aliases(text.Substring(last, m.Index - last), aliases, linked, style));
        var label = m.Groups[2].Success ? m.Groups[2].Value.Trim() : null;
        sb.Append(Markup.Link(key, string.IsNullOrEmpty(label) ? null : label, null, style));
        linked.Add(key);
        last = m.Index + m.Length;
      }
      sb.Append(Aliases(text.Substring(last), aliases, linked, style));
      return sb.ToString();
    }
    return Aliases(text, aliases, linked, style);
  }

  private static string Aliases(string text, Regex aliases, HashSet<string> linked, Markup.Style style)
  {
    // Shorter than the 3-char alias minimum, so no match is possible.
    if (aliases == null || text.Length < 3) return text;
    // Only the first occurrence of a key links; later ones stay plain text.
    return aliases.Replace(text, m =>
    {
      if (!aliasKeys.TryGetValue(m.Value, out var key) || linked.Contains(key) || !Glossary.Has(key)) return m.Value;
      linked.Add(key);
      return Markup.Wrap(key, m.Value, style);
    });
  }
}
