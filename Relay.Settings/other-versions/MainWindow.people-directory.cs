/*
 * Builds the people directory card: a switch for "chat_partner_enabled", a search box, an add
 * button and the list rows. The list joins records from people["list"] (marked Adapter) with
 * manualContacts. It is filtered by peopleQuery, split under section headers and marked with the
 * entry in peopleSelected. peopleSelected and peopleNotesDraft are fields, so selection, search
 * text and draft persist across Render rebuilds. Once the card is registered, the selected
 * person's detail pane is built by RebuildPeopleDetail.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Relay.Settings;

public sealed partial class MainWindow
{
    private void RebuildPeopleDirectory(JsonNode? people)
    {
        // Labels come from people["labels"] when present; otherwise the given localized fallback
        // is used.
        string DirectoryText(string key, string fallback = "") => Text(people?["labels"], key, fallback);

        var peopleToggle = new ToggleSwitch { IsOn = Flag(Config, "chat_partner_enabled") };
        peopleToggle.Toggled += async (_, _) =>
        {
            // Skips the save while hydrating, or when the switch already matches the stored
            // config, so programmatic updates are not sent back.
            if (hydrating || peopleToggle.IsOn == Flag(Config, "chat_partner_enabled")) return;
            await CommandAsync("save", "chat_partner_enabled", JsonValue.Create(peopleToggle.IsOn));
        };

        // The bool marks whether a record came from the adapter list (true) or from
        // manualContacts, which keep their own flag.
        var entries = new List<(JsonNode Record, bool Adapter)>();
        foreach (var record in people?["list"]?.AsArray() ?? new JsonArray())
            entries.Add((record!, true));
        entries.AddRange(manualContacts);
        // If the selected id no longer exists in either source, both selection and notes draft are
        // dropped so no detail is built for a missing person.
        if (peopleSelected != null && entries.All(e => EntryId(e) != peopleSelected))
        {
            peopleSelected = null;
            peopleNotesDraft = null;
        }

        var directoryRows = new StackPanel();
        var search = new SingleLineTextBox { Text = peopleQuery };
        void RebuildPeopleRows()
        {
            directoryRows.Children.Clear();
            var query = peopleQuery.Trim();
            // An empty query keeps every entry; otherwise a case-insensitive match on name, apps,
            // app or the raw identities JSON text keeps it.
            var filtered = entries.Where(e => query.Length == 0
                || Text(e.Record, "name").Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || PeopleApps(e.Record).Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || Text(e.Record, "app").Contains(query, StringComparison.CurrentCultureIgnoreCase)
                || (e.Record?["identities"]?.ToJsonString() ?? "").Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();
            // Null until the first header; a new header is added whenever an entry's Adapter flag
            // differs from the previous one, so the list order decides how many headers appear.
            bool? directorySection = null;
            foreach (var entry in filtered)
            {
                if (directorySection != entry.Adapter)
                {
                    var header = Label(entry.Adapter ? DirectoryText("directory.section.recognized", L10n.T("people.directory.section.recognized")) : DirectoryText("directory.section.customized", L10n.T("people.directory.section.customized")), 11, true);
                    // Only the first header gets a 4px top margin; later ones get 16px to separate
                    // sections.
                    header.Margin = new Thickness(8, directorySection == null ? 4 : 16, 8, 6);
                    directoryRows.Children.Add(header);
                    directorySection = entry.Adapter;
                }
                var id = EntryId(entry);
                var detail = entry.Adapter ? DirectoryAppName(Text(entry.Record, "app")) : PeopleApps(entry.Record);
                // Clicking a different entry selects it, drops any notes draft and re-renders;
                // clicking the current selection does nothing.
                directoryRows.Children.Add(DirectoryEntry(Text(entry.Record, "name"), detail,
                    peopleSelected == id, () => { if (peopleSelected != id) { peopleSelected = id; peopleNotesDraft = null; Render(); } }, ""));
            }
            // With a non-empty query the empty state says no results; otherwise it shows the
            // directory-empty text and hint.
            if (filtered.Count == 0)
                directoryRows.Children.Add(DirectoryEmpty("\uE716", query.Length > 0 ? L10n.T("win.settings.people.search.noResults")
                    : DirectoryText("directory.empty", L10n.T("people.directory.empty")),
                    L10n.T(query.Length > 0 ? "win.settings.people.search.noResultsHint" : "win.settings.people.empty.hint")));
        }
        // Stores the text in the peopleQuery field so the filter survives a full Render, which
        // seeds the box from it.
        search.TextChanged += (_, _) =>
        {
            peopleQuery = search.Text;
            RebuildPeopleRows();
        };

        var directory = new Border { CornerRadius = new CornerRadius(16),
            Background = ThemeBrush("RelayCardBrush"),
            Padding = new Thickness(14) };
        directory.BorderBrush = ThemeBrush("RelayBorderBrush");
        var rows = new StackPanel { Spacing = 8 };
        directory.Child = rows;
        rows.Children.Add(peopleToggle);
        rows.Children.Add(search);
        rows.Children.Add(SecondaryButton(DirectoryText("directory.add", L10n.T("people.add")), () => AddPersonAsync(DirectoryText)));
        rows.Children.Add(directoryRows);
        SettingSurfaces.Add(directory);
        SettingRows["people_people"] = directory;
        // Fills the rows once now; later fills come from search edits.
        RebuildPeopleRows();

        // With no match, FirstOrDefault yields a default tuple whose Record is null, so no detail
        // pane is built.
        var selected = entries.FirstOrDefault(e => EntryId(e) == peopleSelected);
        if (selected.Record != null) RebuildPeopleDetail(selected.Record, selected.Adapter, DirectoryText);
    }
}
