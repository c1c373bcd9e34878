/*
 * Builds the detail pane for one person: rename and delete buttons plus a notes editor with a save
 * button. Unsaved notes live in peopleNotesDraft under a key made from the id and the record's
 * current content, so a draft outlives re-renders only while that record is unchanged. Saving
 * sends "people_promote" for an observed person or "people_notes" otherwise. The reply is checked
 * to contain the record with the new notes, and a receipt is kept that shows a saved tick. The
 * reply is then applied and the window re-rendered.
 */
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
namespace Relay.Settings;

public sealed partial class MainWindow
{
    private void RebuildPeopleDetail(JsonNode person, bool observed, Func<string, string, string> L)
    {
        var id = Text(person, "id");
        // The key is the id plus either PeopleIdentifierDraft(person), when
        // "chat_people_manual_records" is on, or the raw notes JSON.
        var draftKey = id + "\n" + (Flag(Config, "chat_people_manual_records")
            ? PeopleIdentifierDraft(person) : (person["notes"]?.ToJsonString() ?? ""));
        // A draft whose key no longer matches, for example after the stored notes changed, is
        // discarded.
        if (peopleNotesDraft?.Key != draftKey) peopleNotesDraft = null;
        var detail = DetailBody(PeopleApps(person));
        var person_actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        detail.Children.Add(person_actions);

        async Task SaveName(string value)
        {
            // An empty id from ManualPersonIdAsync means no rename request is sent.
            var target = await ManualPersonIdAsync(id, observed);
            if (target.Length > 0)
                await SendAsync(new JsonObject { ["action"] = "people_name", ["id"] = target, ["value"] = value });
        }
        Task Rename() => DirectoryInputAsync(L("directory.displayName", L10n.T("people.directory.displayName")),
            L("directory.displayName.caption", L10n.T("people.directory.displayName.caption")),
            L("directory.displayName", L10n.T("people.directory.displayName")),
            L10n.T("common.save"), SaveName, Text(person, "name"));
        Task Delete() => ConfirmAsync(L("delete", L10n.T("people.delete")),
            L10n.F("people.delete.confirm.message", Text(person, "name")), L10n.T("common.delete"),
            () => SendAsync(new JsonObject { ["action"] = observed ? "people_dismiss" : "people_remove", ["id"] = id }));
        person_actions.Children.Add(SecondaryButton(L("directory.displayName", L10n.T("people.directory.displayName")), Rename));
        person_actions.Children.Add(SecondaryButton(L("delete", L10n.T("people.delete")), Delete));

        var notes = DialogInput(DirectoryRecordLabel("person.notes", L10n.T("settings.people.person.notes")), DirectoryRecordPlaceholder("person.notes", "Send chess requests directly to Ash."));
        // An unsaved draft wins over the stored notes, which win over an empty box.
        notes.Text = peopleNotesDraft?.Notes ?? person["notes"]?.GetValue<string>() ?? "";
        notes.AcceptsReturn = true;
        notes.TextWrapping = TextWrapping.Wrap;
        notes.Height = 156;
        var savePreference = PrimaryButton(L10n.T("common.save"));
        savePreference.HorizontalAlignment = HorizontalAlignment.Left;
        var savingPreference = false;
        var preferenceError = Muted();
        preferenceError.Visibility = Visibility.Collapsed;
        void UpdatePreferenceSave()
        {
            // Counts as saved only if the receipt is for this id and both the editor text and the
            // record's current notes equal the receipt's notes.
            var saved = peoplePreferenceSaveReceipt?.Id == id
                && peoplePreferenceSaveReceipt?.Notes == notes.Text
                && peoplePreferenceSaveReceipt?.Notes == Text(person, "notes");
            savePreference.Content = saved
                ? new TextBlock { Text = "✓ " + L10n.T("common.saved"), Foreground = ThemeBrush("RelaySuccessBrush") }
                : (object)L10n.T("common.save");
            // Enabled only when idle, not just saved, and the trimmed text differs from the stored
            // notes; stored "hi" with text "hi " stays disabled.
            savePreference.IsEnabled = !savingPreference && !saved
                && notes.Text.Trim() != Text(person, "notes");
            savePreference.Background = ThemeBrush(savePreference.IsEnabled ? "RelayBlueBrush" : "RelayControlBrush");
            savePreference.Foreground = savePreference.IsEnabled
                ? new SolidColorBrush(Colors.White)
                : ThemeBrush("RelaySecondaryTextBrush");
        }
        notes.TextChanged += (_, _) => {
            // Text that trims to the stored notes clears the draft; otherwise the untrimmed text
            // is kept under draftKey.
            peopleNotesDraft = notes.Text.Trim() == Text(person, "notes") ? null : (draftKey, notes.Text);
            peoplePreferenceSaveReceipt = null;
            preferenceError.Visibility = Visibility.Collapsed;
            UpdatePreferenceSave();
        };
        savePreference.Click += async (_, _) =>
        {
            // Blocks a second click while a request is running; the box stays read-only until the
            // finally block.
            if (savingPreference) return;
            savingPreference = true;
            notes.IsReadOnly = true;
            UpdatePreferenceSave();
            try
            {
                if (engine == null || closed) throw new InvalidOperationException();
                // Ids are captured before the request so that, for a promotion, the saved record
                // is the first id absent from this set.
                var known = ((state["people"]?["list"] as JsonArray) ?? new JsonArray())
                    .Select(item => Text(item, "id")).ToHashSet();
                var result = await engine.RequestAsync(new JsonObject { ["action"] = observed ? "people_promote" : "people_notes",
                    ["id"] = id, ["value"] = notes.Text });
                if (!Flag(result, "ok")) throw new InvalidOperationException();
                var people = result["people"]?["list"] as JsonArray;
                var saved = people?.FirstOrDefault(p => observed ? !known.Contains(Text(p, "id")) : Text(p, "id") == id);
                // A missing record or notes that differ from the trimmed text count as failure and
                // show the error line.
                if (saved == null || Text(saved, "notes") != notes.Text.Trim()) throw new InvalidOperationException();
                peoplePreferenceSaveReceipt = (Text(saved, "id"), Text(saved, "notes"));
                peopleNotesDraft = null;
                // Moves selection to the saved id, which for a promotion is the new record's id.
                peopleSelected = Text(saved, "id");
                Notice.IsOpen = false;
                Apply(result);
                Render();
            }
            catch (Exception) { preferenceError.Visibility = Visibility.Visible; }
            finally { savingPreference = false; notes.IsReadOnly = false; UpdatePreferenceSave(); }
        };
        var footer = Separated(10);
        footer.Children.Add(notes);
        footer.Children.Add(savePreference);
        footer.Children.Add(preferenceError);
        detail.Children.Add(footer);
        // Sets the initial button text, colours and enabled state.
        UpdatePreferenceSave();
    }
}
