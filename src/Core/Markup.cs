/*
 * Turns entry markup into TMP rich text in two stages: Parse splits the source into Blocks of
 * paragraphs and bullet lists, whose lines ParseInline turns into Node trees, and ToTmp walks
 * those trees to emit tags. Rendering reads the current Glossary to resolve link titles and to
 * tell known keys from unknown ones, and it calls Style.Value to fill placeholders, so the same
 * source can render differently once entries, locale or values change. On that rendering path,
 * source text goes through Plain before it reaches the output. CollectRefs reuses Parse to list
 * the links and placeholders a text mentions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace DeepTip.Core
{
    /// <summary>
    /// Minimale Auszeichnungssprache für Glossar-Einträge →
    /// Rich-Text für TMP. Bewusst klein und gegen Missbrauch gehärtet:
    /// Eintragstexte sind NICHT vertrauenswürdig (jede Mod kann Einträge
    /// registrieren), darum wird Fremdtext mit Winkelklammern in ToTmp
    /// "noparse"-gekapselt.
    ///
    /// Syntax
    /// ------
    /// Absätze durch Leerzeile, Aufzählungen mit - oder •, **fett**, *kursiv*, `code`,
    /// [[schluessel]] / [[schluessel|Text]], {wert}, \* \` \[ etc. escapen.
    /// </summary>
    public static class Markup
    {
        public enum Kind { Text, Br, Bold, Italic, Code, Link, Var }

        /// <summary>
        /// Value holds the text, the code, the link key or the placeholder name, depending on Kind;
        /// LinkText is the label after '|', null when it is absent or blank; only Bold and Italic
        /// use Children.
        /// </summary>
        public sealed class Node
        {
            public Kind Kind;
            public string Value = "";
            public string LinkText;
            public List<Node> Children;
        }

        public sealed class Block
        {
            /// <summary>Inline-Knoten eines Absatzes.</summary>
            public List<Node> Inline;
            /// <summary>Aufzählungszeilen; null = kein Aufzählungsblock.</summary>
            public List<List<Node>> Items;
        }

        /// <summary>
        /// Only these characters can be escaped; before any other character the backslash stays as
        /// text, so 'a\b' keeps its backslash while '\*' gives a plain '*'.
        /// </summary>
        private const string Escapable = @"\*`[]{}|";
        private static readonly Regex VarPattern = new Regex(@"^\{([A-Za-z_][A-Za-z0-9_]*)\}", RegexOptions.Compiled);
        /// <summary>
        /// A bullet needs '-' or '•' followed by whitespace, so '-5 damage' remains prose.
        /// </summary>
        private static readonly Regex Bullet = new Regex(@"^\s*[-•]\s+(.*)$", RegexOptions.Compiled);
        private static readonly Regex Paragraphs = new Regex(@"\n[ \t]*\n", RegexOptions.Compiled);
        public const string LinkPrefix = "dt:";

        public static List<Block> Parse(string src)
        {
            var blocks = new List<Block>();
            string norm = (src ?? "").Replace("\r\n", "\n").Replace('\r', '\n');

            foreach (string para in Paragraphs.Split(norm))
            {
                var lines = para.Split('\n');
                var runs = new List<string>();                 // aufeinanderfolgende Prosazeilen
                void EndPara()
                {
                    if (runs.Count > 0)
                        blocks.Add(new Block { Inline = ParseInline(string.Join("\n", runs), 0) });
                    runs.Clear();
                }

                // The currently open list block: consecutive bullet lines append to it, and a
                // prose line closes it. Example: '- a', 'x', '- b' gives a list, a paragraph and
                // then a second list.
                Block list = null;
                foreach (var raw in lines)
                {
                    var m = Bullet.Match(raw);
                    if (m.Success)
                    {
                        EndPara();
                        if (list == null) { list = new Block { Items = new List<List<Node>>() }; blocks.Add(list); }
                        list.Items.Add(ParseInline(m.Groups[1].Value, 0));
                    }
                    else if (raw.Trim().Length > 0)
                    {
                        list = null;
                        runs.Add(raw.Trim());
                    }
                }
                EndPara();
            }
            return blocks;
        }

        /// <summary>
        /// depth counts enclosing bold or italic markers; from depth 3 on, a '*' is plain text,
        /// which bounds recursion on deeply nested input.
        /// </summary>
        private static List<Node> ParseInline(string s, int depth)
        {
            var output = new List<Node>();
            var buf = new StringBuilder();

            void Flush() { if (buf.Length > 0) { output.Add(new Node { Kind = Kind.Text, Value = buf.ToString() }); buf.Clear(); } }

            for (int i = 0; i < s.Length;)
            {
                char c = s[i];

                if (c == '\\' && i + 1 < s.Length && Escapable.IndexOf(s[i + 1]) >= 0)
                { buf.Append(s[i + 1]); i += 2; continue; }

                if (c == '\n') { Flush(); output.Add(new Node { Kind = Kind.Br }); i++; continue; }

                // [[key]] / [[key|display]]
                if (c == '[' && i + 1 < s.Length && s[i + 1] == '[')
                {
                    int close = s.IndexOf("]]", i + 2, StringComparison.Ordinal);
                    // With no ']]' ahead, or a trimmed key that fails Glossary.KeyPattern, nothing
                    // is consumed here and the '[' ends up as plain text.
                    if (close > 0)
                    {
                        string inner = s.Substring(i + 2, close - i - 2);
                        int bar = inner.IndexOf('|');
                        string key = (bar < 0 ? inner : inner.Substring(0, bar)).Trim();
                        if (Glossary.KeyPattern.IsMatch(key))
                        {
                            Flush();
                            // Example: '[[portal|the portal]]' gives key 'portal' and label 'the
                            // portal'; '[[portal| ]]' leaves the label null, so the entry title is
                            // shown.
                            string label = bar < 0 ? null : inner.Substring(bar + 1).Trim();
                            output.Add(new Node { Kind = Kind.Link, Value = key, LinkText = string.IsNullOrEmpty(label) ? null : label });
                            i = close + 2;
                            continue;
                        }
                    }
                }

                // `code`
                if (c == '`')
                {
                    int close = s.IndexOf('`', i + 1);
                    if (close > i + 1)
                    {
                        Flush();
                        output.Add(new Node { Kind = Kind.Code, Value = s.Substring(i + 1, close - i - 1) });
                        i = close + 1;
                        continue;
                    }
                }

                // **bold** / *italic*
                if (c == '*' && depth < 3)
                {
                    // Two adjacent stars are tried as bold first; if no closing '**' is found, the
                    // first '*' becomes text and the scan goes on from the second star, which may
                    // still open italic.
                    string mark = i + 1 < s.Length && s[i + 1] == '*' ? "**" : "*";
                    int start = i + mark.Length;
                    if (start < s.Length && !char.IsWhiteSpace(s[start]))
                    {
                        int end = FindClose(s, start, mark);
                        if (end > 0)
                        {
                            Flush();
                            output.Add(new Node
                            {
                                Kind = mark == "**" ? Kind.Bold : Kind.Italic,
                                Children = ParseInline(s.Substring(start, end - start), depth + 1),
                            });
                            i = end + mark.Length;
                            continue;
                        }
                    }
                }

                // {name} — Platzhalter; der Wert kommt beim Rendern über Style.Value.
                if (c == '{')
                {
                    // Only up to 64 characters reach the anchored pattern, which bounds the work
                    // per '{'; longer names, and names starting with a digit or a space, stay
                    // literal. Example: '{hp}' becomes a Var node 'hp'.
                    var m = VarPattern.Match(s.Substring(i, Math.Min(64, s.Length - i)));
                    if (m.Success) { Flush(); output.Add(new Node { Kind = Kind.Var, Value = m.Groups[1].Value }); i += m.Length; continue; }
                }

                buf.Append(c);
                i++;
            }

            Flush();
            return output;
        }

        /// <summary>Zugehöriges Ende eines Markers — überspringt Escapes, `code`, [[..]]
        /// und bei * ein eingeschlossenes **..**.</summary>
        private static int FindClose(string s, int from, string mark)
        {
            // A backslash skips the next character, and a complete code span or [[..]] is jumped
            // over whole, so a marker inside them never closes the outer one.
            for (int i = from; i < s.Length; i++)
            {
                if (s[i] == '\\') { i++; continue; }
                if (s[i] == '`') { int c = s.IndexOf('`', i + 1); if (c > i) { i = c; continue; } }
                if (string.CompareOrdinal(s, i, "[[", 0, 2) == 0) { int c = s.IndexOf("]]", i + 2, StringComparison.Ordinal); if (c > i) { i = c + 1; continue; } }
                // Example: for '*a **b** c*' the scan meets '**' before b, finds its partner after
                // b, jumps past it, and closes at the final star.
                if (mark == "*" && string.CompareOrdinal(s, i, "**", 0, 2) == 0) { int c = FindClose(s, i + 2, "**"); if (c > 0) { i = c + 1; continue; } }
                // A closer must not be the first character and must follow a non-space, so in '*a
                // *b*' the star after the space is passed over and the last star closes.
                if (string.CompareOrdinal(s, i, mark, 0, mark.Length) == 0 && i > from && !char.IsWhiteSpace(s[i - 1]))
                    return i;
            }
            return -1;
        }

        /// <summary>Verweise [[..]] und Platzhalter {..} eines Textes einsammeln.</summary>
        public static (List<string> Links, List<string> Vars) CollectRefs(string src)
        {
            var links = new List<string>();
            var vars = new List<string>();
            foreach (var b in Parse(src))
            {
                // Links and placeholders come back in source order, duplicates kept; those inside
                // bold or italic are found through Children, those inside code spans are not.
                if (b.Items != null) b.Items.ForEach(Flatten); else Flatten(b.Inline);
            }
            return (links, vars);

            void Flatten(List<Node> nodes)
            {
                foreach (var n in nodes)
                {
                    if (n.Kind == Kind.Link) links.Add(n.Value);
                    else if (n.Kind == Kind.Var) vars.Add(n.Value);
                    else if (n.Children != null) Flatten(n.Children);
                }
            }
        }

        // ------------------------------------------------- Ausgabe für TMP ----

        /// <summary>Style-Konfiguration für Verweise.</summary>
        public sealed class Style
        {
            public string Link = "#F6C453";      // TMP-Farben
            public string Missing = "#9A9A9A";
            public string Code = "#BFD7EA";
            public string Var = "#9FE0A8";       // Platzhalterwerte
            public Func<string, string, string> Value; // (key, selfKey) → aktueller Wert oder null
        }

        /// <summary>
        /// Rendert nach TMP-Rich-Text. <paramref name="selfKey"/>: der aktuell angezeigte Eintrag — Links
        /// auf ihn erscheinen als fetter Text statt als Link.
        /// </summary>
        public static string ToTmp(string src, string selfKey, Style style)
        {
            var sb = new StringBuilder();
            bool first = true;

            foreach (var block in Parse(src))
            {
                if (!first) sb.Append("\n\n");   // Absätze durch eine Leerzeile trennen
                first = false;

                if (block.Items != null)
                {
                    for (int i = 0; i < block.Items.Count; i++)
                    {
                        if (i > 0) sb.Append('\n');
                        sb.Append("• ");
                        Inline(sb, block.Items[i], selfKey, style);
                    }
                }
                else
                    Inline(sb, block.Inline, selfKey, style);
            }
            return sb.ToString();
        }

        private static void Inline(StringBuilder sb, List<Node> nodes, string selfKey, Style style)
        {
            foreach (var n in nodes)
            {
                switch (n.Kind)
                {
                    case Kind.Text: sb.Append(Plain(n.Value)); break;
                    case Kind.Br: sb.Append('\n'); break;
                    case Kind.Code: sb.Append("<color=").Append(style.Code).Append('>').Append(Plain(n.Value)).Append("</color>"); break;
                    case Kind.Var:
                        // A null selfKey reaches Style.Value as an empty string; with no callback
                        // or a null result, the placeholder is shown as '{name}' in the Var color.
                        string cur = style.Value == null ? null : style.Value(n.Value, selfKey ?? "");
                        sb.Append("<color=").Append(style.Var).Append('>').Append(Plain(cur ?? "{" + n.Value + "}")).Append("</color>"); break;
                    case Kind.Bold: sb.Append("<b>"); Inline(sb, n.Children, selfKey, style); sb.Append("</b>"); break;
                    case Kind.Italic: sb.Append("<i>"); Inline(sb, n.Children, selfKey, style); sb.Append("</i>"); break;
                    case Kind.Link: sb.Append(Link(n.Value, n.LinkText, selfKey, style)); break;
                }
            }
        }

        /// <summary>TMP-Text für einen Eintrags-Link: der eigene Eintrag fett, unbekannte Schlüssel in der Missing-Farbe.</summary>
        public static string Link(string key, string text, string selfKey, Style style)
        {
            bool known = Glossary.TryGet(key, out Entry entry, out _);
            // An explicit label wins, then the entry title, then the raw key; e.g. [[eitr]] with
            // no entry shows 'eitr' in the Missing color. The self check comes first, so a link to
            // the shown entry is bold even when its key is unknown.
            string label = Plain(text ?? (known ? entry.Title : key));

            if (key == selfKey) return "<b>" + label + "</b>";
            if (!known) return "<color=" + style.Missing + ">" + label + "</color>";
            return Wrap(key, label, style);
        }

        public static string Wrap(string key, string tmpLabel, Style style)
        {
            // tmpLabel is inserted unchanged, so callers pass text that has already been through
            // Plain; the link id is LinkPrefix followed by the key.
            return "<link=\"" + LinkPrefix + key + "\"><color=" + style.Link + ">" + tmpLabel + "</color></link>";
        }

        /// <summary>Fremdtext in <c>noparse</c> kapseln, sobald er eine Winkelklammer enthält,
        /// damit er keine Rich-Text-Tags einschleusen kann.</summary>
        public static string Plain(string text)
        {
            // Only '<' triggers wrapping. A closing noparse inside the text, in any letter case,
            // gets a space so it cannot end the wrapper early. text must not be null.
            return text.IndexOf('<') < 0 ? text : "<noparse>" + Regex.Replace(text, "</noparse>", m => m.Value.Insert(2, " "), RegexOptions.IgnoreCase) + "</noparse>";
        }
    }
}
