/*
 * Builds the people page of the settings window: a list of saved contacts followed by observed
 * people, a search box that filters it, and an editor for the selected entry.
 * RenderPeopleDirectory merges state["people"] "list" and "observed" into one ordered list, keeps
 * peopleSelected pointing at an existing entry, and hands the chosen person to
 * ConfiguredPersonDetail. ConfiguredPersonDetail stores every editor on a PersonScope so that
 * scope's handlers can read them later. The window fields peopleSelected, peopleNotesDraft and
 * peopleQuery carry the selection, the unsaved notes and the search text across re-renders.
 * PromoteObservedPersonAsync finds a promoted person's new id by diffing contact ids before and
 * after the request.
 */
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Relay.Settings;

public partial class MainWindow
{
    /// <summary>
    /// Builds the editor for one person; observed marks an entry from the observed list, and L
    /// resolves an engine label key with a local fallback.
    /// </summary>
    private UIElement ConfiguredPersonDetail(JsonNode person, Func<string, string, string> L, bool observed = false)
    {
        var id = Text(person, "id");
        var scope = new PersonScope { window = this, id = id, L = L, person = person, observed = observed };
        var page = new StackPanel { Spacing = 12 };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(14, 8, 14, 8) };
        header.Children.Add(DirectoryTitle(Text(person, "name"), 20));
        var edit = Button(L10n.T("common.edit"), scope.RenameAsync);
        edit.FontSize = 12;
        edit.Padding = new Thickness(6, 2, 6, 2);
        edit.MinHeight = 24;
        edit.Background = new SolidColorBrush(Colors.Transparent);
        edit.BorderThickness = new Thickness(0);
        edit.Foreground = ThemeBrush("RelayAccentBrush");
        header.Children.Add(edit);
        page.Children.Add(header);

        // The "observed:" prefix keeps drafts apart when an observed and a saved entry share an
        // id; for example, observed id "p1" gives the key "observed:p1".
        var draftKey = scope.draftKey = (observed ? "observed:" : "") + id;
        // The notes text comes from peopleNotesDraft only when the draft's Person equals draftKey,
        // so unsaved text survives a re-render of the same person and never leaks to another one.
        var notes = scope.notes = new TextBox { Name = "PeoplePreference", Text = peopleNotesDraft is var draft && draft.HasValue && draft.Value.Person == draftKey ? draft.Value.Value : Text(person, "notes"), PlaceholderText = L10n.T("people.preference.placeholder"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Stretch };
        var preferenceError = scope.preferenceError = Label(L10n.T("people.preference.saveFailed"), 12, true);
        preferenceError.Foreground = ThemeBrush("RelayDangerBrush");
        preferenceError.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(preferenceError, "people-preference-save-error");
        // The button's own action does nothing; the real save is attached to Click below as
        // OnSavePreference.
        var savePreference = scope.savePreference = Button(L10n.T("common.save"), () => Task.CompletedTask);
        AutomationProperties.SetAutomationId(savePreference, "people-preference-save");
        notes.TextChanged += scope.OnNotesChanged;
        savePreference.Click += scope.OnSavePreference;
        // Runs once all of notes, savePreference and preferenceError are on the scope, because
        // RefreshSaveButton reads them to set the initial label and enabled state.
        scope.RefreshSaveButton();
        page.Children.Add(DirectoryCard(L10n.T("people.preference.title"), L("directory.preference.caption", L10n.T("people.directory.preference.caption")), notes, preferenceError, DirectoryActions(savePreference)));
        // IsOn is set before Toggled is attached, so building the page sends no split request.
        var split = scope.split = new ToggleSwitch { Name = "PeopleMessageSplit", OnContent = "", OffContent = "", IsOn = Flag(person, "split"), HorizontalAlignment = HorizontalAlignment.Right };
        split.Toggled += scope.OnSplitToggled;
        page.Children.Add(DirectoryCard("", "", DirectorySettingRow(L("preference.messageSplit.title", L10n.T("people.preference.messageSplit.title")), L("preference.messageSplit.caption", L10n.T("people.preference.messageSplit.caption")), split)));

        var email = scope.email = new TextBox { Header = L10n.T("people.directory.email"), PlaceholderText = L10n.T("people.directory.email.placeholder"), Text = Text(person, "email") };
        var phone = scope.phone = new TextBox { Header = L10n.T("people.directory.phone"), PlaceholderText = L10n.T("people.directory.phone.placeholder"), Text = Text(person, "phone") };
        var organization = scope.organization = new TextBox { Header = L10n.T("people.directory.organization"), PlaceholderText = L10n.T("people.directory.organization.placeholder"), Text = Text(person, "organization") };
        var relationship = scope.relationship = new TextBox { Header = L10n.T("people.directory.relationship"), PlaceholderText = L10n.T("people.directory.relationship.placeholder"), Text = Text(person, "relationship") };
        var contactNotes = scope.contactNotes = new TextBox { Header = L("directory.notes", L10n.T("people.directory.notes")), PlaceholderText = L("directory.notes.placeholder", L10n.T("people.directory.notes.placeholder")), Text = Text(person, "contact_notes"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 54 };
        // The collapsed header shows at most the first two non-blank values of email, phone,
        // organization and relationship; contact notes are left out. For example, a blank email,
        // phone "555" and organization "Acme" give "555 · Acme".
        var summary = new[] { email.Text, phone.Text, organization.Text, relationship.Text }
            .Where(value => !string.IsNullOrWhiteSpace(value)).Take(2).ToArray();
        // With no values the header shows the empty contact-info text instead.
        var collapsedSummary = summary.Length > 0 ? string.Join(" · ", summary) : L10n.T("people.directory.contactInfo.empty");
        var contactContent = new StackPanel { Spacing = 9 };
        contactContent.Children.Add(email);
        contactContent.Children.Add(phone);
        contactContent.Children.Add(organization);
        contactContent.Children.Add(relationship);
        contactContent.Children.Add(contactNotes);
        contactContent.Children.Add(DirectoryActions(DirectoryPrimaryButton(L("directory.saveInfo", L10n.T("people.directory.saveInfo")), scope.SaveInfoAsync)));
        var contact = new Expander { Name = "PeopleContactInformation", Header = Stack(DirectoryTitle(L("directory.contactInfo", L10n.T("people.directory.contactInfo")), 14), Label(collapsedSummary, 11.5, true)), Content = contactContent, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Background = ThemeBrush("RelayCardBrush"), BorderThickness = new Thickness(0), Padding = new Thickness(16, 4, 16, 12) };
        var expanderBrush = ThemeBrush("RelayCardBrush");
        var expanderHoverBrush = ThemeBrush("RelayControlBrush");
        // These local resource overrides give the Expander the card brush at rest, the control
        // brush on hover or press, and transparent borders.
        foreach (var key in new[] { "ExpanderHeaderBackground", "ExpanderContentBackground", "ExpanderHeaderDisabledBackground", "ControlFillColorDefaultBrush" })
            contact.Resources[key] = expanderBrush;
        foreach (var key in new[] { "ExpanderHeaderPointerOverBackground", "ExpanderHeaderPressedBackground", "ControlFillColorSecondaryBrush", "ControlFillColorTertiaryBrush" })
            contact.Resources[key] = expanderHoverBrush;
        foreach (var key in new[] { "ExpanderHeaderBorderBrush", "ExpanderContentBorderBrush" })
            contact.Resources[key] = new SolidColorBrush(Colors.Transparent);
        page.Children.Add(contact);

        var identityPage = new StackPanel { Spacing = 8 };
        // A missing identities array counts as empty. An observed person with an app gets one
        // synthetic identity made of that app and the person's name instead.
        var identities = person["identities"] as JsonArray ?? new JsonArray();
        if (observed && !string.IsNullOrWhiteSpace(Text(person, "app")))
            identities = new JsonArray(new JsonObject { ["app"] = Text(person, "app"), ["names"] = new JsonArray(new JsonNode?[] { Text(person, "name") }) });
        if (identities.Count == 0)
            identityPage.Children.Add(Label(L10n.T("win.settings.people.identities.empty"), 12, true));
        foreach (var identity in identities)
        {
            var app = Text(identity, "app");
            var names = identity?["names"] as JsonArray ?? new JsonArray();
            // Each name under an identity gets its own row, so one app with three names yields
            // three rows.
            foreach (var name in names)
            {
                var label = name?.GetValue<string>() ?? "";
                // A 1×1 empty Border fills the row's trailing slot.
                var rowHost = new Border { Width = 1, Height = 1 };
                var identityRow = DirectoryLeadingSettingRow(AppLogo(app, 20), label, DirectoryAppName(app), rowHost);
                identityRow.MinHeight = 44;
                identityPage.Children.Add(identityRow);
            }
        }
        page.Children.Add(DirectoryCard(L10n.T("people.identities.title"), L10n.T("people.identities.detail"), identityPage));
        var delete = Button(L("delete", L10n.T("people.delete")), scope.DeleteAsync);
        // The delete button uses a fixed red foreground rather than a theme brush.
        delete.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 185, 60, 58));
        page.Children.Add(DirectoryActions(delete));
        return page;
    }

    // Saved contacts, then the people Relay has only seen in chats, on the left; the selected
    // person's editor on the right. The list closures live in the scopes of MainWindow.PeopleScopes.cs.
    private void RenderPeopleDirectory()
    {
        var people = state["people"];
        // Labels come from state["people"]["labels"]; a missing key or a missing people node
        // yields the fallback.
        string L(string key, string fallback = "") => Text(people?["labels"], key, fallback);
        var section = new PeopleSectionScope
        {
            window = this,
            peopleToggle = new ToggleSwitch { Name = "PeopleAutoRecognition", OnContent = "", OffContent = "", HorizontalAlignment = HorizontalAlignment.Right },
        };
        section.peopleToggle.Toggled += section.OnPeopleToggled;
        // The switch is registered under chat_partner_enabled, the same config key OnPeopleToggled
        // compares against.
        toggles["chat_partner_enabled"] = section.peopleToggle;
        Header(L10n.T("people.title"), "", CategorySwitch("contacts"));
        Page.Children.Add(DirectoryCard("", "", DirectorySettingRow(L10n.T("win.settings.people.autoRecognition.title"),
            L10n.T("win.settings.people.autoRecognition.caption"), section.peopleToggle)));
        // Saved contacts come first (false) and observed people after (true); ShowRows relies on
        // this grouping to insert at most two section headings.
        var entries = (people?["list"] as JsonArray ?? []).Select(person => (person!, false))
            .Concat((people?["observed"] as JsonArray ?? []).Select(person => (person!, true))).ToList();
        // When the remembered selection no longer exists, the first entry is selected, or "" when
        // there are none. The draft is dropped because it belonged to the vanished entry.
        if (entries.All(entry => EntryKey(entry) != peopleSelected))
        {
            peopleSelected = entries.Count > 0 ? EntryKey(entries[0]) : "";
            peopleNotesDraft = null;
        }
        var listHeader = new Grid { Height = 44, Margin = new Thickness(12, 0, 12, 0) };
        listHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        listHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = DirectoryTitle(L10n.T("people.title"), 14);
        title.VerticalAlignment = VerticalAlignment.Center;
        listHeader.Children.Add(title);
        var add = DirectoryIconButton("\uE710", L("add", L10n.T("people.add")), () => AddPersonAsync(L));
        Grid.SetColumn(add, 1);
        listHeader.Children.Add(add);
        var search = new TextBox { Text = peopleQuery, PlaceholderText = L10n.T("win.settings.people.search.placeholder"), Margin = new Thickness(0, 0, 0, 6) };
        var rows = new StackPanel { Spacing = 2 };
        // Typing filters the rows in place, so the search box keeps its focus.
        void ShowRows()
        {
            // Rebuilds only the rows panel, so the search box is not recreated while typing.
            rows.Children.Clear();
            // A fresh filter is built on each call from the trimmed query, so leading and trailing
            // spaces never affect matching.
            var filter = new PeopleFilterScope { query = peopleQuery.Trim(), section = section };
            bool? observedSection = null;
            foreach (var entry in entries.Where(filter.Matches))
            {
                // observedSection starts null, so the first matching entry always gets a heading,
                // with a top margin of 4; a later section switch uses 16.
                if (observedSection != entry.Item2)
                {
                    var heading = Label(entry.Item2 ? L("directory.section.recognized", L10n.T("people.directory.section.recognized"))
                        : L("directory.section.customized", L10n.T("people.directory.section.customized")), 11, true);
                    heading.Margin = new Thickness(8, observedSection == null ? 4 : 16, 8, 6);
                    rows.Children.Add(heading);
                    observedSection = entry.Item2;
                }
                var choice = new PeopleEntryScope { entryId = EntryKey(entry), filter = filter };
                // Observed entries show their single app name; saved contacts show the text from
                // PeopleApps.
                rows.Children.Add(DirectoryEntry(Text(entry.Item1, "name"),
                    entry.Item2 ? DirectoryAppName(Text(entry.Item1, "app")) : PeopleApps(entry.Item1),
                    choice.entryId == peopleSelected, choice.Select));
            }
            // With a query the empty state reports no results; without one it shows the empty
            // directory message and hint.
            if (rows.Children.Count == 0)
                rows.Children.Add(DirectoryEmpty("\uE716", filter.query.Length > 0 ? L10n.T("win.settings.people.search.noResults")
                    : L("directory.empty", L10n.T("people.directory.empty")),
                    L10n.T(filter.query.Length > 0 ? "win.settings.people.search.noResultsHint" : "win.settings.people.empty.hint")));
        }
        search.TextChanged += (_, _) =>
        {
            // The query is kept on the window, so a later Render restores both the search text and
            // the filter.
            peopleQuery = search.Text;
            ShowRows();
        };
        ShowRows();
        // The detail ignores the search filter, so the selected person stays open even when the
        // filter hides its row. With no match, the default tuple's null Item1 picks the empty
        // placeholder.
        var selected = entries.FirstOrDefault(entry => EntryKey(entry) == peopleSelected);
        UIElement detail = selected.Item1 is null
            ? DirectoryEmpty("\uE716", L("directory.empty", L10n.T("people.directory.empty")), L10n.T("win.settings.people.empty.hint"))
            : ConfiguredPersonDetail(selected.Item1, L, selected.Item2);
        Page.Children.Add(DirectorySurface(DirectoryColumn(listHeader, Stack(search, rows)), detail, true));
    }

    // Saves an observed person as a contact (people_promote with the notes) and selects it for the
    // next render; returns the new contact's id, or "" when the engine added none.
    private async Task<string> PromoteObservedPersonAsync(string id, string notes)
    {
        // Ids are captured before the request so that the new contact can be found afterwards by
        // diffing.
        var known = (state["people"]?["list"] as JsonArray ?? []).Select(person => Text(person, "id")).ToHashSet();
        var reply = await SendAsync(new JsonObject { ["action"] = "people_promote", ["id"] = id, ["value"] = notes });
        // The created entry is the first one in the reply's list whose id was not known; for
        // example, known {p1, p2} and a reply list p1, p2, p7 give p7. A reply that is null or not
        // ok gives null.
        var created = reply is not null && Flag(reply, "ok")
            ? (reply["people"]?["list"] as JsonArray)?.FirstOrDefault(person => !known.Contains(Text(person, "id")))
            : null;
        if (created is null) return "";
        // The assignment both selects the new contact for the next render and returns its id.
        return peopleSelected = Text(created, "id");
    }

    // The section scope of the people page: the window and its automatic-recognition switch.
    private sealed partial class PeopleSectionScope
    {
        /// <summary>
        /// Both fields are set by the object initializer in RenderPeopleDirectory before any
        /// handler runs.
        /// </summary>
        public MainWindow window = null!;
        public ToggleSwitch peopleToggle = null!;
    }
}
