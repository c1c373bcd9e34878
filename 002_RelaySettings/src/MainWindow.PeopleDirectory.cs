using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Relay.Settings;

public partial class MainWindow
{
    private UIElement ConfiguredPersonDetail(JsonNode person, Func<string, string, string> L, bool observed = false)
    {
        var id = Text(person, "id");
        var page = new StackPanel { Spacing = 12 };
        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, Margin = new Thickness(14, 8, 14, 8) };
        header.Children.Add(DirectoryTitle(Text(person, "name"), 20));
        var edit = Button(L10n.T("common.edit"), () => Nav("person-edit"));
        edit.FontSize = 12;
        edit.Padding = new Thickness(6, 2, 6, 2);
        edit.MinHeight = 24;
        edit.Background = new SolidColorBrush(Colors.Transparent);
        edit.BorderThickness = new Thickness(0);
        edit.Foreground = ThemeBrush("RelayAccentBrush");
        header.Children.Add(edit);
        page.Children.Add(header);

        var draftKey = (observed ? "observed:" : "") + id;
        var notes = new TextBox { Name = "PeoplePreference", Text = peopleNotesDraft is var draft && draft.HasValue && draft.Value.Key == draftKey ? draft.Value.Draft : Text(person, "notes"), PlaceholderText = L10n.T("people.preference.placeholder"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Stretch };
        var preferenceError = Label(L10n.T("people.preference.saveFailed"), 12, true);
        preferenceError.Foreground = ThemeBrush("RelayDangerBrush");
        preferenceError.Visibility = Visibility.Collapsed;
        AutomationProperties.SetAutomationId(preferenceError, "people-preference-save-error");
        var savingPreference = false;
        var savePreference = Button(L10n.T("common.save"), () => Task.CompletedTask);
        AutomationProperties.SetAutomationId(savePreference, "people-preference-save");
        notes.TextChanged += (_, _) => PeopleNotesChanged(notes.Text);
        savePreference.Click += async (_, _) => await SavePersonNotes();
        SyncPeopleNotesState();
        page.Children.Add(DirectoryCard(L10n.T("people.preference.title"), L("directory.preference.caption", L10n.T("people.directory.preference.caption")), notes, preferenceError, DirectoryActions(savePreference)));
        var split = new ToggleSwitch { Name = "PeopleMessageSplit", OnContent = "", OffContent = "", IsOn = Flag(person, "split"), HorizontalAlignment = HorizontalAlignment.Right };
        split.Toggled += (_, _) => Task.Run(() => { try { var response = CallApp("set_person_split", new JsonObject { ["person_id"] = id, ["split"] = split.IsOn }); if (response?["available"] is false) Dispatch(RefreshConfigurationState); } catch { Dispatch(RefreshConfigurationState); } });
        page.Children.Add(DirectoryCard("", "", DirectorySettingRow(L("preference.messageSplit.title", L10n.T("people.preference.messageSplit.title")), L("preference.messageSplit.caption", L10n.T("people.preference.messageSplit.caption")), split)));

        var email = new TextBox { Header = L10n.T("people.directory.email"), PlaceholderText = L10n.T("people.directory.email.placeholder"), Text = Text(person, "email") };
        var phone = new TextBox { Header = L10n.T("people.directory.phone"), PlaceholderText = L10n.T("people.directory.phone.placeholder"), Text = Text(person, "phone") };
        var organization = new TextBox { Header = L10n.T("people.directory.organization"), PlaceholderText = L10n.T("people.directory.organization.placeholder"), Text = Text(person, "organization") };
        var relationship = new TextBox { Header = L10n.T("people.directory.relationship"), PlaceholderText = L10n.T("people.directory.relationship.placeholder"), Text = Text(person, "relationship") };
        var contactNotes = new TextBox { Header = L("directory.notes", L10n.T("people.directory.notes")), PlaceholderText = L("directory.notes.placeholder", L10n.T("people.directory.notes.placeholder")), Text = Text(person, "contact_notes"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 54 };
        var summary = new[] { email.Text, phone.Text, organization.Text, relationship.Text }
            .Where(value => !string.IsNullOrWhiteSpace(value)).Take(2).ToArray();
        var collapsedSummary = summary.Length > 0 ? string.Join(" · ", summary) : L10n.T("people.directory.contactInfo.empty");
        var contactContent = new StackPanel { Spacing = 9 };
        contactContent.Children.Add(email);
        contactContent.Children.Add(phone);
        contactContent.Children.Add(organization);
        contactContent.Children.Add(relationship);
        contactContent.Children.Add(contactNotes);
        contactContent.Children.Add(DirectoryActions(DirectoryPrimaryButton(L("directory.saveInfo", L10n.T("people.directory.saveInfo")), async () =>
        {
            try
            {
                await Task.Run(() => CallApp("update_person_contact", new JsonObject { ["person_id"] = id, ["email"] = email.Text, ["phone"] = phone.Text, ["organization"] = organization.Text, ["relationship"] = relationship.Text, ["notes"] = contactNotes.Text }));
                await RefreshConfigurationState();
            }
            catch { }
        })));
        var contact = new Expander { Name = "PeopleContactInformation", Header = Stack(DirectoryTitle(L("directory.contactInfo", L10n.T("people.directory.contactInfo")), 14), Label(collapsedSummary, 11.5, true)), Content = contactContent, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch, Background = ThemeBrush("RelayCardBrush"), BorderThickness = new Thickness(0), Padding = new Thickness(16, 4, 16, 12) };
        var expanderBrush = ThemeBrush("RelayCardBrush");
        var expanderHoverBrush = ThemeBrush("RelayControlBrush");
        foreach (var key in new[] { "ExpanderHeaderBackground", "ExpanderContentBackground", "ExpanderHeaderDisabledBackground", "ControlFillColorDefaultBrush" })
            contact.Resources[key] = expanderBrush;
        foreach (var key in new[] { "ExpanderHeaderPointerOverBackground", "ExpanderHeaderPressedBackground", "ControlFillColorSecondaryBrush", "ControlFillColorTertiaryBrush" })
            contact.Resources[key] = expanderHoverBrush;
        foreach (var key in new[] { "ExpanderHeaderBorderBrush", "ExpanderContentBorderBrush" })
            contact.Resources[key] = new SolidColorBrush(Colors.Transparent);
        page.Children.Add(contact);

        var identityPage = new StackPanel { Spacing = 8 };
        var identities = person["identities"] as JsonArray ?? new JsonArray();
        if (observed && !string.IsNullOrWhiteSpace(Text(person, "app")))
            identities = new JsonArray(new JsonObject { ["app"] = Text(person, "app"), ["names"] = new JsonArray(new JsonNode?[] { Text(person, "name") }) });
        if (identities.Count == 0)
            identityPage.Children.Add(Label(L10n.T("win.settings.people.identities.empty"), 12, true));
        foreach (var identity in identities)
        {
            var app = Text(identity, "app");
            var names = identity?["names"] as JsonArray ?? new JsonArray();
            foreach (var name in names)
            {
                var label = name?.GetValue<string>() ?? "";
                var rowHost = new Border { Width = 1, Height = 1 };
                var identityRow = DirectoryLeadingSettingRow(AppLogo(app, 20), label, DirectoryAppName(app), rowHost);
                identityRow.MinHeight = 44;
                identityPage.Children.Add(identityRow);
            }
        }
        page.Children.Add(DirectoryCard(L10n.T("people.identities.title"), L10n.T("people.identities.detail"), identityPage));
        var delete = Button(L("delete", L10n.T("people.delete")), async () =>
        {
            try
            {
                var response = await Task.Run(() => CallApp("remove_person", new JsonObject { ["person_id"] = id }));
                if (response?["available"] is not false)
                {
                    state["people"] = response ?? new JsonObject();
                    ShowPersonOverview();
                    return;
                }
                await LoadState();
                RenderHost();
            }
            catch
            {
                try { await LoadState(); RenderHost(); } catch { }
            }
        });
        delete.Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 185, 60, 58));
        page.Children.Add(DirectoryActions(delete));
        return page;
    }
}
