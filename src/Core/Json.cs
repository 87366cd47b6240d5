/*
 * Parses strict JSON text into plain .NET values: JsonObject for objects, List<object> for arrays,
 * string, double for every number, bool and null. Parse drives one Reader that holds the text and
 * a single cursor. Value looks at the character under the cursor and hands off to Object, Array,
 * String, Word or Number, and each of these leaves the cursor just past what it read. Object and
 * Array call Value for their members, so nesting is handled by recursion, and malformed input ends
 * in a FormatException that carries the line and column.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DeepTip.Core
{
    /// <summary>
    /// Strenges, winziges JSON-Modul ohne externe Abhängigkeit.
    ///
    /// Objekte behalten ihre Dateireihenfolge — sie ist die Anzeigereihenfolge.
    /// </summary>
    public static class Json
    {
        /// <summary>Objekt, das die Reihenfolge der Schlüssel aus der Datei behält.</summary>
        public sealed class JsonObject : Dictionary<string, object>
        {
            /// <summary>
            /// Keys in first-seen file order; iterate this list rather than the dictionary when
            /// order matters, since Dictionary makes no ordering promise.
            /// </summary>
            public readonly List<string> Order = new List<string>();

            // Ein wiederholter Schlüssel überschreibt den Wert und behält seine erste Position.
            public new void Add(string key, object value)
            {
                // Example: {"a":1,"b":2,"a":3} gives Order a, b, with a holding 3.
                if (!ContainsKey(key)) Order.Add(key);
                // The indexer is used because base Add would throw on the repeated key.
                base[key] = value;
            }
        }

        /// <summary>
        /// Any JSON value is accepted at the top level, not only an object, so callers that need an
        /// object cast the result and check it.
        /// </summary>
        public static object Parse(string text)
        {
            var r = new Reader(text);
            r.SkipWhite();
            object v = r.Value();
            r.SkipWhite();
            if (!r.End) throw r.Error("unexpected text after the JSON value");
            return v;
        }

        private sealed class Reader
        {
            private readonly string s;
            private int i;

            /// <summary>
            /// A leading byte order mark is skipped by starting the cursor after it.
            /// </summary>
            public Reader(string text) { s = text; if (s.Length > 0 && s[0] == '\uFEFF') i = 1; }

            public bool End { get { return i >= s.Length; } }

            /// <summary>
            /// Line and column are counted over the text before the cursor; every character except
            /// '\n' advances the column, including '\r' and a skipped byte order mark.
            /// </summary>
            public FormatException Error(string message)
            {
                int line = 1, col = 1;
                for (int k = 0; k < i && k < s.Length; k++)
                    if (s[k] == '\n') { line++; col = 1; } else col++;
                return new FormatException(string.Format("{0} (line {1}, column {2})", message, line, col));
            }

            public void SkipWhite()
            {
                while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
            }

            public object Value()
            {
                if (End) throw Error("unexpected end");
                char c = s[i];
                switch (c)
                {
                    case '{': return Object();
                    case '[': return Array();
                    case '"': return String();
                    case 't': Word("true"); return true;
                    case 'f': Word("false"); return false;
                    case 'n': Word("null"); return null;
                    default:
                        if (c == '-' || (c >= '0' && c <= '9')) return Number();
                        throw Error(string.Format("unexpected character '{0}'", c));
                }
            }

            private void Word(string word)
            {
                // Fails when the text at the cursor differs or is too short, so a file ending in
                // 'tru' gives 'expected true'.
                if (string.CompareOrdinal(s, i, word, 0, word.Length) != 0) throw Error("expected " + word);
                i += word.Length;
            }

            private JsonObject Object()
            {
                var obj = new JsonObject();
                i++;
                SkipWhite();
                // An empty object is taken before the loop, which always expects a key first; as a
                // result, a comma directly before '}' fails as a missing key.
                if (i < s.Length && s[i] == '}') { i++; return obj; }
                for (;;)
                {
                    SkipWhite();
                    if (End || s[i] != '"') throw Error("expected a key in quotes");
                    string key = String();
                    SkipWhite();
                    if (End || s[i] != ':') throw Error("expected ':'");
                    i++;
                    SkipWhite();
                    obj.Add(key, Value());
                    SkipWhite();
                    if (End) throw Error("unexpected end in an object");
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == '}') { i++; return obj; }
                    throw Error("expected ',' or '}'");
                }
            }

            private List<object> Array()
            {
                var list = new List<object>();
                i++;
                SkipWhite();
                if (i < s.Length && s[i] == ']') { i++; return list; }
                for (;;)
                {
                    SkipWhite();
                    list.Add(Value());
                    SkipWhite();
                    if (End) throw Error("unexpected end in an array");
                    if (s[i] == ',') { i++; continue; }
                    if (s[i] == ']') { i++; return list; }
                    throw Error("expected ',' or ']'");
                }
            }

            private string String()
            {
                i++; // Öffnendes "
                var sb = new StringBuilder();
                for (;;)
                {
                    if (End) throw Error("unterminated string");
                    // Characters other than the quote and the backslash are copied as they are,
                    // including raw control characters and line breaks.
                    char c = s[i++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\') { sb.Append(c); continue; }
                    if (End) throw Error("unterminated escape");
                    char e = s[i++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            // The next four characters must parse as hexadecimal; each escape
                            // yields one UTF-16 code unit, so a character beyond that range needs
                            // two escapes for its surrogate pair.
                            if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                                throw Error("bad \\u escape");
                            sb.Append((char)code);
                            i += 4;
                            break;
                        default: throw Error(string.Format("bad escape \\{0}", e));
                    }
                }
            }

            private double Number()
            {
                int start = i;
                if (s[i] == '-') i++;
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.' || s[i] == 'e' || s[i] == 'E' || s[i] == '+' || s[i] == '-')) i++;
                double d;
                if (!double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                    throw Error("bad number");
                return d;
            }
        }
    }
}
