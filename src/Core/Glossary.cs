using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DeepTip.Core
{
    /// <summary>
    /// Runtime-ladbares Glossar. Eine Datei ist BEIDES: maschinenlesbare
    /// Begriffsdefinitionen UND nahezu menschenlesbare Dokumentation.
    ///
    /// Warum Datendatei (JSON) statt Code:
    /// - Jeder kann die Erklärungen ändern oder erweitern, ohne DLL,
    ///   ohne Compiler.
    /// - Übersetzung ist das Gleiche wie Bearbeiten: de.json statt Strings in C#.
    /// - Fremdbegriffe aus anderen Plugins kommen rein, ohne dass der Code je
    ///   von ihnen weiß.
    ///
    /// Datei-Format (UTF-8):
    /// {
    ///   "$locale": "de",                       // optional, steht sonst im Dateinamen
    ///   "$ui": { "close": "Schließen" },       // optional, Oberflächen-Texte
    ///   "portal": {
    ///     "title": "Portal",
    ///     "short": "Kostet nichts außer Eitr …",
    ///     "body":  "…",                        // Markup, siehe Markup.cs
    ///     "aliases": ["dungeonportal"],
    ///     "see": ["eitr"]
    ///   },
    ///   "stuff": { "forsaken": { "title": "Stoff der Opferung" } }   // Gruppen
    /// }
    /// Punkte im Schlüssel = Gruppen → Anzeigename "Stoff der Opferung",
    /// der volle Schlüssel bleibt die technische Adresse ([[stuff.forsaken]]).
    ///
    /// Sortierung je Sprache: priority › Reihenfolge des Hinzufügens; spätere Schichten überschreiben.
    /// </summary>
    public static class Glossary
    {
        /// <summary>
        /// Higher levels are applied later in Rebuild and so win per key. Within one level, the
        /// later Add wins. The steps of 10 leave room for levels in between.
        /// </summary>
        public const int BuiltIn = 0;    // eingebaute Basis
        public const int PluginFiles = 10; // Dateien im Plugin-Ordner
        public const int Api = 20;       // zur Laufzeit durch andere Mods
        public const int UserFiles = 30; // Nutzer-Überschreibungen, höchstes Level

        /// <summary>Schlüsselformat: Buchstaben, Ziffern, _ und - in Gruppen getrennt durch Punkte.</summary>
        public static readonly Regex KeyPattern = new Regex(@"^[A-Za-z0-9_-]+(\.[A-Za-z0-9_-]+)*$", RegexOptions.Compiled);

        /// <summary>Sprache aus dem Dateinamen: <c>de.json</c> oder <c>portal.de.json</c>.</summary>
        private static readonly Regex LocaleInName = new Regex(@"(^|\.)(?<loc>[a-z]{2,3}(-[A-Za-z]{2,4})?)$", RegexOptions.Compiled);

        /// <summary>
        /// Every loaded layer across all locales. merged and mergedUi are always rebuilt from this
        /// list and never edited in place.
        /// </summary>
        private static readonly List<Layer> layers = new List<Layer>();
        /// <summary>
        /// Locale, then key, then entry. Rebuild swaps in a fully built map, so readers never see a
        /// half-merged state.
        /// </summary>
        private static Dictionary<string, Dictionary<string, Entry>> merged = new Dictionary<string, Dictionary<string, Entry>>();
        private static Dictionary<string, Dictionary<string, string>> mergedUi = new Dictionary<string, Dictionary<string, string>>();
        /// <summary>
        /// chain[0] is the current locale and Locale reads it, so the chain must never be empty.
        /// SetLocale always puts the requested locale first.
        /// </summary>
        private static string[] chain = { "en" };
        private static int nextOrder;

        /// <summary>Feste Oberflächen-Texte pro Sprache (Englisch immer &quot;im Code&quot;).</summary>
        private static readonly Dictionary<string, Dictionary<string, string>> DefaultUi = new Dictionary<string, Dictionary<string, string>>
        {
            ["en"] = new Dictionary<string, string>
            {
                ["close"] = "Close", ["pin"] = "Pin", ["unpin"] = "Unpin",
                ["missing"] = "No explanation for this term yet.",
                ["fallback"] = "Not translated yet", ["hint"] = "Click to pin · Esc closes",
                ["seeAlso"] = "See also:", ["search"] = "Search terms …",
                ["mentionedIn"] = "Mentioned in", ["empty"] = "No matches.", ["lexicon"] = "DeepTip lexicon",
            },
            ["de"] = new Dictionary<string, string>
            {
                ["close"] = "Schließen", ["pin"] = "Festhalten", ["unpin"] = "Loslassen",
                ["missing"] = "Zu diesem Begriff gibt es noch keine Erklärung.",
                ["fallback"] = "Noch nicht übersetzt", ["hint"] = "Klick hält fest · Esc schließt",
                ["seeAlso"] = "Siehe auch:", ["search"] = "Begriffe suchen …",
                ["mentionedIn"] = "Erwähnt in", ["empty"] = "Keine Treffer.", ["lexicon"] = "DeepTip-Lexikon",
            },
        };

        /// <summary>Ändert sich, wenn das Glossar neu aufgebaut wurde — UI-Stufen vergleichen das.</summary>
        public static int Version { get; private set; }

        /// <summary>Feuert nach jedem Neuaufbau (neu laden, Sprache, neue Einträge).</summary>
        public static event Action Changed;

        public static string Locale { get { return chain[0]; } }
        public static IReadOnlyList<string> Chain { get { return chain; } }

        private sealed class Layer
        {
            public string Owner = "";
            public string Source = "";
            public string Locale = "";
            public int Priority;
            public int Order;
            public Dictionary<string, Entry> Entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
            public Dictionary<string, string> Ui = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Hängt eine Glossar-Datei (Text) an. Sprache: "$locale" schlägt den Dateinamen
        /// schlägt den übergebenen Standard. Mehrere Dateien derselben Sprache überschreiben
        /// sich schlüsselweise nach Priorität und Reihenfolge.
        /// </summary>
        public static List<string> Add(string owner, string json, string locale = null, int priority = Api, string fileName = null)
        {
            var problems = new List<string>();
            // Malformed JSON makes Json.Parse throw a FormatException to the caller. Only a
            // well-formed root that is not an object ends up in problems.
            var root = Json.Parse(json) as Json.JsonObject;
            if (root == null) { problems.Add("a glossary file must be a JSON object"); return problems; }

            // "$locale" counts only if it is a string. Any other value type is treated as absent.
            string loc = root.TryGetValue("$locale", out var lv) ? lv as string : null;
            if (string.IsNullOrEmpty(loc) && fileName != null)
            {
                // The extension is dropped first, so "portal.de.json" gives "portal.de" and then
                // "de", and "de-AT.json" gives "de-AT". Normalize later turns that into "de-at".
                var m = LocaleInName.Match(Path.GetFileNameWithoutExtension(fileName));
                if (m.Success) loc = m.Groups["loc"].Value;
            }
            // The passed default applies only while loc is still null.
            if (loc == null) loc = locale;
            if (string.IsNullOrEmpty(loc)) { problems.Add("no locale: set \"$locale\" or name the file like de.json"); return problems; }

            // Order increases on every accepted file. It only breaks ties between layers of equal
            // priority.
            var layer = new Layer { Owner = owner, Locale = Normalize(loc), Priority = priority, Order = nextOrder++ };
            // Non-string "$ui" values are skipped without a problem entry.
            if (root.TryGetValue("$ui", out var uv) && uv is Json.JsonObject ui) foreach (var k in ui.Order) if (ui[k] is string s) layer.Ui[k] = s;
            layer.Source = fileName ?? "";
            Walk(root, "", layer, problems);

            // Reloading the same file with the same owner, locale and priority replaces its old
            // layer instead of stacking a second one. Without a fileName, layers accumulate. The
            // new layer still gets a fresh Order, so it sorts after its equal-priority peers.
            if (fileName != null) layers.RemoveAll(x => x.Owner == owner && x.Source == fileName && x.Locale == layer.Locale && x.Priority == priority);
            layers.Add(layer);
            // A rebuild and Changed happen even when problems were collected, because the valid
            // entries are kept.
            Rebuild();
            return problems;
        }

        /// <summary>Wirft alle Schichten eines Besitzers raus.</summary>
        public static void Remove(string owner)
        {
            // Rebuild runs only if something was actually removed, so Version and Changed stay
            // untouched otherwise.
            if (layers.RemoveAll(x => x.Owner == owner) > 0) Rebuild();
        }

        /// <summary>Erst gültige Einträge übernehmen, Fehler sammeln statt abbrechen.</summary>
        private static void Walk(Json.JsonObject node, string prefix, Layer layer, List<string> problems)
        {
            foreach (string raw in node.Order)
            {
                // Keys starting with "$" are metadata at every depth, never entries or groups.
                if (raw.StartsWith("$", StringComparison.Ordinal)) continue;
                string key = prefix.Length > 0 ? prefix + "." + raw : raw;
                var entry = node[raw] as Json.JsonObject;
                if (entry == null) { problems.Add(key + ": not an entry object"); continue; }

                // An object with a string title, short or body is an entry. Any other object is a
                // group, and its children are walked with the dotted prefix.
                if (entry.TryGetValue("title", out var t) && t is string
                    || entry.TryGetValue("short", out var sv) && sv is string
                    || entry.TryGetValue("body", out var bv) && bv is string)
                {
                    // Only full keys are checked, so a bad group name shows up as a problem on
                    // each entry under it.
                    if (!KeyPattern.IsMatch(key)) { problems.Add(key + ": invalid key (letters, digits, _ - separated by dots)"); continue; }
                    var e = new Entry
                    {
                        Key = key,
                        Title = t as string ?? key,
                        Short = entry.TryGetValue("short", out var s) ? s as string : null,
                        Body = entry.TryGetValue("body", out var b) ? b as string : null,
                        Aliases = Strings(entry, "aliases"),
                        See = Strings(entry, "see"),
                        Owner = layer.Owner,
                    };
                    // "a.b" written flat and "a": { "b": … } give the same key. Whichever comes
                    // later in file order overwrites the other.
                    layer.Entries[key] = e;
                }
                else Walk(entry, key, layer, problems);
            }
        }

        private static string[] Strings(Json.JsonObject obj, string field)
        {
            // Non-string and empty items are dropped. A missing or non-array field yields an empty
            // array, never null.
            if (obj.TryGetValue(field, out var v) && v is List<object> list) return list.OfType<string>().Where(x => x.Length > 0).ToArray();
            return Array.Empty<string>();
        }

        /// <summary>
        /// For example " de_AT" becomes "de-at". locale must not be null.
        /// </summary>
        public static string Normalize(string locale) { return locale.Trim().Replace('_', '-').ToLowerInvariant(); }

        /// <summary>Aktuelle Sprache mit Fallback-Kette. Doppelte Sprachen werden übersprungen;
        /// bleibt die Kette gleich, passiert nichts.</summary>
        public static void SetLocale(string locale, IEnumerable<string> fallback)
        {
            // Duplicates keep their first position: "de" with fallback ["en", "de", "en"] gives
            // ["de", "en"]. fallback must not be null.
            var c = new List<string> { Normalize(locale) };
            foreach (string f in fallback)
            {
                string n = Normalize(f);
                if (!c.Contains(n)) c.Add(n);
            }
            // An unchanged chain leaves Version and Changed alone, so the UI does not rebuild for
            // nothing.
            if (c.SequenceEqual(chain)) return;
            chain = c.ToArray();
            Version++;
            if (Changed != null) Changed();
        }

        /// <summary>
        /// Aufbau je Sprache: Schichten aufsteigend nach (Priority, Order) sortiert,
        /// die letzte überschreibt.</summary>
        private static void Rebuild()
        {
            var m = new Dictionary<string, Dictionary<string, Entry>>();
            var ui = new Dictionary<string, Dictionary<string, string>>();
            // Ascending order means later layers overwrite earlier ones. A UserFiles layer
            // therefore beats an Api layer no matter which was loaded first.
            foreach (Layer x in layers.OrderBy(x => x.Priority).ThenBy(x => x.Order))
            {
                if (!m.TryGetValue(x.Locale, out var d)) m[x.Locale] = d = new Dictionary<string, Entry>(StringComparer.Ordinal);
                foreach (var kv in x.Entries) d[kv.Key] = kv.Value;
                if (!ui.TryGetValue(x.Locale, out var u)) ui[x.Locale] = u = new Dictionary<string, string>(StringComparer.Ordinal);
                foreach (var kv in x.Ui) u[kv.Key] = kv.Value;
            }
            merged = m;
            mergedUi = ui;
            Version++;
            if (Changed != null) Changed();
        }

        /// <summary>Liefert den besten Eintrag nach Sprach-Kette. Liefert auch die Sprache, aus der er kam.</summary>
        public static bool TryGet(string key, out Entry entry, out string fromLocale)
        {
            // The first locale in the chain that has the key wins. fromLocale lets callers tell
            // when a fallback language was used.
            foreach (string loc in chain)
            {
                if (merged.TryGetValue(loc, out var d) && d.TryGetValue(key, out var e))
                { entry = e; fromLocale = loc; return true; }
            }
            entry = null;
            fromLocale = "";
            return false;
        }

        public static bool Has(string key) { return TryGet(key, out _, out _); }

        /// <summary>Oberfläche-Texte (close, pin, missing, …). Sprach-Fallback: übersetzt,
        /// Basis (en) steht fest im Code. Name unbekannt = Name zurückgeben.</summary>
        public static string Ui(string name)
        {
            foreach (string loc in chain)
            {
                // Per locale, loaded "$ui" texts come before built-in ones. Loaded texts match the
                // exact locale, while built-in ones match the base language, so "de-at" uses the
                // built-in "de".
                if (mergedUi.TryGetValue(loc, out var u) && u.TryGetValue(name, out var a)) return a;
                string lang = loc.Split('-')[0];
                if (DefaultUi.TryGetValue(lang, out var d) && d.TryGetValue(name, out a)) return a;
            }
            // If nothing matches, the name itself is returned, so a missing text stays visible
            // instead of blank.
            return DefaultUi["en"].TryGetValue(name, out string r) ? r : name;
        }

        /// <summary>Alle Einträge der aktuellen Kette (für Liste und Suche), alphabetisch.</summary>
        public static List<Entry> All()
        {
            var seen = new Dictionary<string, Entry>(StringComparer.Ordinal);
            foreach (string loc in chain)
                // Frühere Sprachen der Kette gewinnen, spätere füllen nur Lücken.
                if (merged.TryGetValue(loc, out var d))
                    foreach (var kv in d) if (!seen.ContainsKey(kv.Key)) seen[kv.Key] = kv.Value;
            // Sorted by the displayed title, case-insensitive in the current culture, not by key.
            return seen.Values.OrderBy(e => e.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>Anzahl der Einträge je Sprache.</summary>
        public static string Summary()
        {
            // Counts are summed per layer, so a key defined in several layers of one locale is
            // counted once per layer.
            return string.Join(", ", layers.GroupBy(l => l.Locale).OrderBy(g => g.Key).Select(g => g.Key + ": " + g.Sum(l => l.Entries.Count)));
        }
    }
}
