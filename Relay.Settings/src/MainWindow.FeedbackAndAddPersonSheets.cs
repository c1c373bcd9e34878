/*
 * Builds the modal sheets that add a running app to a scene, create a scene, add a person and send
 * feedback, each shown through ComfortSheetAsync, which reports whether the user confirmed.
 * Confirmed input goes out as a JSON action through SendAsync, and the code then reads the shared
 * state right after the await, relying on its lists being refreshed by then. The add actions echo
 * no id, so each create path snapshots the list's ids before sending and selects the first id that
 * appears afterwards, then calls Render. Feedback goes out as send_feedback too, and on failure it
 * shows the returned error inside the sheet.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;

namespace Relay.Settings;

public partial class MainWindow : Window {

    /// <summary>
    /// The optional subject prefills the title field, and the method returns whatever
    /// ComfortSheetAsync reports.
    /// </summary>
    async Task<bool> FeedbackSheetAsync(string subject = "") {
        var title = Field(new TextBox { Name = "FeedbackTitle", Text = subject, MaxLength = 200, PlaceholderText = L10n.T("account.feedback.subject.placeholder") });
        var detail = Field(new TextBox { Name = "FeedbackDetail", MaxLength = 10_000, PlaceholderText = L10n.T("account.feedback.placeholder"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 170, Padding = new Thickness(13, 12, 13, 12) });
        var content = new StackPanel { Spacing = 10, Children = { title, detail } };
        var error = Label("", 11.5);
        error.Foreground = ThemeBrush("RelayDangerBrush");
        error.TextWrapping = TextWrapping.Wrap;
        error.Visibility = Visibility.Collapsed;
        content.Children.Add(error);
        Button primary = DirectoryPrimaryButton(L10n.T("account.feedback.send"), (() => Task.CompletedTask));
        primary.IsEnabled = false;
        // Send is enabled when either field has non-whitespace text; both handlers compute the
        // same rule, so a title alone or a body alone is enough.
        title.TextChanging += (_, _) => primary.IsEnabled = !string.IsNullOrWhiteSpace(title.Text) || !string.IsNullOrWhiteSpace(detail.Text);
        detail.TextChanging += (_, _) => primary.IsEnabled = !string.IsNullOrWhiteSpace(title.Text) || !string.IsNullOrWhiteSpace(detail.Text);
        title.Loaded += (_, _) => title.Focus(FocusState.Programmatic);
        // The send callback returns true only when the reply has ok set to true. A null reply, or
        // one without ok, falls through: it shows the reply's error text, or the generic
        // unavailable text when there is none, and returns false. The trailing lambda repeats the
        // enable rule.
        return await ComfortSheetAsync(L10n.T("account.feedback.title"), L10n.T("account.feedback.caption"), content, L10n.T("account.feedback.send"), primary, async () => {
            JsonObject? result = await SendAsync(new JsonObject { ["action"] = "send_feedback", ["subject"] = title.Text.Trim(), ["body"] = detail.Text.Trim() });
            if (result?["ok"]?.GetValue<bool>() == true) { return true; }
            error.Text = result?["error"]?.GetValue<string>() ?? L10n.T("state.unavailable.body");
            error.Visibility = Visibility.Visible;
            return false;
        }, () => !string.IsNullOrWhiteSpace(title.Text) || !string.IsNullOrWhiteSpace(detail.Text), 560, 400);
    }

    async Task AddPersonAsync(Func<string, string, string> L) {
        var name = Field(new TextBox { PlaceholderText = L10n.T("people.name.placeholder") });
        var app = new ComboBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        foreach (var choice in PeopleAppChoices()) { app.Items.Add(choice); }
        // Index 0 preselects the no-app choice.
        app.SelectedIndex = 0;
        var nameCard = DirectoryCard(L10n.T("people.name.label"), "", name);
	        var appCard = DirectoryCard(L("directory.add.app", L10n.T("people.directory.add.app")), L("directory.add.app.caption", L10n.T("people.directory.add.app.caption")), app);
	        var content = new StackPanel { Spacing = 12, Children = { nameCard, appCard } };
	        Button primary = DirectoryPrimaryButton(L10n.T("people.add.short"), (() => Task.CompletedTask));
	        primary.IsEnabled = false;
	        name.TextChanged += (_, _) => primary.IsEnabled = !string.IsNullOrWhiteSpace(name.Text);
	        name.Loaded += (_, _) => name.Focus(FocusState.Programmatic);
	        // Cancelling returns before the snapshot, so nothing is sent.
	        if (!await ComfortSheetAsync(L("add", L10n.T("people.add")), "", content, L10n.T("people.add.short"), primary, null, null, 520)) { return; }
        // Same before and after id diff as CreateDirectoryEntryAsync, but here the chosen app's
        // executable travels with the name.
        JsonArray before = state["people"]?["list"] as JsonArray ?? new JsonArray();
        HashSet<string> known = before.Select(item => Text(item, "id", "")).ToHashSet();
        // If no Choice is selected, app falls back to "", the same value as the no-app choice.
        await SendAsync(new JsonObject { ["action"] = "people_add", ["value"] = name.Text.Trim(), ["app"] = (app.SelectedItem as Choice)?.Id ?? "" });
        JsonArray after = state["people"]?["list"] as JsonArray ?? new JsonArray();
        JsonNode? created = after.FirstOrDefault(item => !known.Contains(Text(item, "id", "")));
        if (created is null) { return; }
        peopleSelected = Text(created, "id", "");
        peopleQuery = "";
        Render();
	    }
}
