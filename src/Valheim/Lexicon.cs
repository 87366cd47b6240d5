using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DeepTip.Core;
using DeepTip.UI;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace DeepTip.Valheim
{
    /// <summary>The in-game glossary: a page in the Compendium / Texts dialog,
    /// built from the catalog.</summary>
    internal static class Lexicon
    {
        /// <summary>Marks the Lexicon page in TextsDialog's list. A control
        /// character, so no ordinary page text collides with it.</summary>
        internal const string Marker = "\u0001deeptip.lexicon";

        static TMP_InputField search;
        static TextsDialog dialog;

        /// <summary>True while the search field has focus.</summary>
        internal static bool Typing => search != null && search.isFocused;

        /// <summary>Append the Lexicon page to a dialog's pages.</summary>
        internal static void AddPage(List<TextsDialog.TextInfo> texts)
        {
            // Without the UI, with the option off, or with nothing in the glossary, no page is
            // added, so no empty Lexicon appears in the list.
            if (!Settings.Lexicon.Value || !Plugin.HasUi || Glossary.All().Count == 0) return;

            // The marker stands as the page's text, and Shown tests that text to tell this page
            // from the game's.
            var page = new TextsDialog.TextInfo(Glossary.Ui("lexicon"), Marker);
            if (Settings.LexiconFirst.Value) texts.Insert(0, page);
            else texts.Add(page);
        }

        /// <summary>TextsDialog.ShowText: render the Lexicon for its marker,
        /// relink an ordinary page, or leave the text alone.</summary>
        internal static void Shown(TextsDialog d, TextsDialog.TextInfo text)
        {
            dialog = d;
            Theme.Ensure();

            if (text.m_text == Marker)
            {
                // The page is attached before rendering so the links drawn into the text area can
                // be hovered.
                if (Manager.Active) UI.Manager.AttachPage(d.m_textArea);
                EnsureSearch(d);
                search?.gameObject.SetActive(true);
                Render();
            }
            else
            {
                // The search field sits on the shared title, so it must be hidden on every other
                // page or it would linger there.
                if (search != null) search.gameObject.SetActive(false);
                if (!Manager.Active) return;

                UI.Manager.AttachPage(d.m_textArea);
                // Ordinary pages are relinked on every show, because the game sets their plain
                // text again each time.
                d.m_textArea.text = AutoLink.Process(
                    d.m_textArea.text, Settings.AutoLinkTerms.Value, Theme.Style);
            }
        }

        /// <summary>Draw the listing into TextsDialog's own text area. TMPro
        /// rich text gives size, colour, bold and the links.</summary>
        static void Render()
        {
            var td = dialog;
            if (td == null) return;

            var style = Theme.Style;
            // An empty or all-blank query lists every entry.
            var q = query.Trim();

            var all = Glossary.All();
            var entries = q.Length == 0
                ? all
                : all.Where(e => Has(e.Title, q) || Has(e.Short, q) || Has(e.Key, q)
                    || e.Aliases.Any(a => Has(a, q))).ToList();

            var s = new StringBuilder();
            // The note is written only on no match; the group loop then adds nothing after it.
            if (entries.Count == 0) s.Append(Markup.Plain(Glossary.Ui("empty")));

            // The game's own terms first, then DeepTip's; within each, by area.
            foreach (var group in entries.GroupBy(Group)
                                         .OrderBy(g => g.Key == "deeptip" ? 1 : 0)
                                         .ThenBy(g => g.Key, StringComparer.OrdinalIgnoreCase))
            {
                // A blank line separates groups, but none comes before the first.
                if (s.Length > 0) s.Append('\n');
                s.Append("<b>").Append(Markup.Plain(GroupTitle(group.Key))).Append("</b>\n");

                foreach (var e in group)
                {
                    s.Append("• ").Append(Markup.Wrap(e.Key, Markup.Plain(e.Title), style));
                    if (!string.IsNullOrEmpty(e.Short)) s.Append(" – ").Append(Markup.Plain(e.Short));
                    s.Append('\n');
                }
            }

            var body = s.ToString();

            td.m_textAreaTopic.text = Glossary.Ui("lexicon");
            td.m_textArea.richText = true;
            // Localize runs only when a '$' token is present and a localization instance exists;
            // otherwise the body is kept as built.
            td.m_textArea.text = body.IndexOf('$') >= 0 && Localization.instance != null
                ? Localization.instance.Localize(body) : body;
        }

        /// <summary>Case-insensitive containment, the way the search filter reads.</summary>
        static bool Has(string text, string q) =>
            text != null && text.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0;

        /// <summary>The part of the key before its first dot is the group;
        /// a key without one is its own group.</summary>
        static string Group(Entry e)
        {
            var dot = e.Key.IndexOf('.');
            // The dot must come after the first character: a key starting with "." is its own
            // group, so the group is never empty.
            return dot > 0 ? e.Key.Substring(0, dot) : e.Key;
        }

        static string GroupTitle(string group) => group switch
        {
            "valheim" => "Valheim",
            "deeptip" => "DeepTip",
            _ => group.Length > 3
                ? char.ToUpperInvariant(group[0]) + group.Substring(1)
                : group.ToUpperInvariant(),
        };

        /// <summary>A search field on the right of the page title.</summary>
        static void EnsureSearch(TextsDialog d)
        {
            // The field is created once and kept; later shows reuse it, even for another dialog.
            if (search != null) return;

            try
            {
                var go = TMP_DefaultControls.CreateInputField(new TMP_DefaultControls.Resources());
                go.name = "DeepTip Search";
                go.transform.SetParent(d.m_textAreaTopic.transform, false);

                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
                rt.pivot = new Vector2(1f, 0.5f);
                rt.anchoredPosition = Vector2.zero;
                rt.sizeDelta = new Vector2(260f, 30f);

                // The image becomes the field's background, not its placeholder.
                var img = go.GetComponent<Image>();
                img.sprite = Theme.Background;
                img.type = Theme.Background != null ? Theme.BackgroundType : Image.Type.Simple;
                img.color = new Color(0f, 0f, 0f, .6f);

                search = go.GetComponent<TMP_InputField>();
                // A rebuilt dialog gets a new field; it shows the query that still filters.
                search.text = query;

                // Style both text children; the placeholder gets its own colour and text.
                foreach (var tmp in go.GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    if (Theme.Font != null) tmp.font = Theme.Font;
                    tmp.fontSize = Theme.TextSize;
                    tmp.color = tmp.name == "Placeholder"
                        ? new Color(.6f, .6f, .6f) : Theme.TextColor;
                    if (tmp.name == "Placeholder") tmp.text = Glossary.Ui("search");
                }

                // Every keystroke re-renders the whole listing from the full glossary.
                search.onValueChanged.AddListener(value => { query = value ?? ""; Render(); });
            }
            catch (Exception ex)
            {
                // A failed field only costs the search; the page still renders unfiltered.
                Plugin.Log.LogWarning("Lexicon search field not created: " + ex.Message);
            }
        }

        /// <summary>
        /// The query outlives the dialog, so reopening the page keeps the last filter.
        /// </summary>
        static string query = "";
    }

    /// <summary>TextsDialog builds its page list in UpdateTextsList; the
    /// Lexicon page is appended there and rendered from ShowText.</summary>
    [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.UpdateTextsList))]
    internal static class CompendiumListPatch
    {
        static void Postfix(TextsDialog __instance) => Lexicon.AddPage(__instance.m_texts);
    }

    [HarmonyPatch(typeof(TextsDialog), nameof(TextsDialog.ShowText), new Type[] { typeof(TextsDialog.TextInfo) })]
    internal static class CompendiumShowPatch
    {
        static void Postfix(TextsDialog __instance, TextsDialog.TextInfo text)
        {
            Lexicon.Shown(__instance, text);
        }
    }
}
