/*
 * Drives the people section of the settings window. A filter decides which person entries show,
 * and selecting a different entry drops any unsaved notes draft and re-renders. A per-person scope
 * wires that person's editors and switches to engine requests. Observed people are first promoted
 * to obtain an id, and an empty returned id stops the step. Saving notes waits for the engine
 * reply, finds the saved entry in the returned list, and stores a receipt so the save button shows
 * a saved state until the text changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Relay.Settings;

public partial class MainWindow
{
    private sealed partial class PeopleSectionScope
    {
        internal async void OnPeopleToggled(object sender, RoutedEventArgs e)
        {
            // Returns while the hydrating flag is set or when the switch already equals the stored
            // chat_partner_enabled value, so a save is sent only when the switch differs from the
            // stored value.
            if (window.hydrating || peopleToggle.IsOn == Flag(window.Config, "chat_partner_enabled"))
            {
                return;
            }

            await window.CommandAsync(
                "save",
                "chat_partner_enabled",
                JsonValue.Create(peopleToggle.IsOn));
        }
    }

    private sealed class PeopleFilterScope
    {
        public string query;

        public PeopleSectionScope section;

        /// <summary>
        /// An empty query matches every entry. Otherwise the query must appear, ignoring case under
        /// the current culture, in the name, the apps text, the app field or the raw JSON of
        /// identities; for example, "ann" matches the name "Joanna".
        /// </summary>
        internal bool Matches(ValueTuple<JsonNode, bool> e)
        {
            if (query.Length != 0
                && !Text(e.Item1, "name").Contains(query, StringComparison.CurrentCultureIgnoreCase)
                && !PeopleApps(e.Item1).Contains(query, StringComparison.CurrentCultureIgnoreCase)
                && !Text(e.Item1, "app").Contains(query, StringComparison.CurrentCultureIgnoreCase))
            {
                return (e.Item1?["identities"]?.ToJsonString()
                    ?? "").Contains(query, StringComparison.CurrentCultureIgnoreCase);
            }

            return true;
        }
    }


    private sealed class PeopleEntryScope
    {
        public string entryId;

        public PeopleFilterScope filter;

        internal void Select()
        {
            // Reselecting the current entry returns early, so its in-progress notes draft is kept.
            if (filter.section.window.peopleSelected == entryId)
            {
                return;
            }

            filter.section.window.peopleSelected = entryId;
            filter.section.window.peopleNotesDraft = null;
            filter.section.window.Render();
        }
    }


    private sealed class PersonScope
    {
        /// <summary>
        /// When true, this person is observed rather than known: the actions below promote first,
        /// or send people_promote or people_dismiss instead of the known-person actions.
        /// </summary>
        public bool observed;

        public MainWindow window;

        public string id;

        public Func<string, string, string> L;

        public JsonNode person;

        public TextBox notes;

        public Button savePreference;

        public bool savingPreference;

        public string draftKey;

        public TextBlock preferenceError;

        public ToggleSwitch split;

        public TextBox email;

        public TextBox phone;

        public TextBox organization;

        public TextBox relationship;

        public TextBox contactNotes;

        /// <summary>
        /// Known people keep their id; observed people are promoted with empty notes and the
        /// returned id is used. Callers treat an empty string as failure.
        /// </summary>
        internal async Task<string> ResolveIdAsync()
        {
            if (!observed)
            {
                return id;
            }

            return await window.PromoteObservedPersonAsync(id, "");
        }

        internal Task RenameAsync()
        {
            return window.DirectoryInputAsync(
                L("directory.displayName", L10n.T("people.directory.displayName")),
                L("directory.displayName.caption", L10n.T("people.directory.displayName.caption")),
                L("directory.displayName", L10n.T("people.directory.displayName")),
                L10n.T("common.save"),
                SaveNameAsync,
                Text(person, "name"));
        }

        internal async Task SaveNameAsync(string value)
        {
            string resolved = await ResolveIdAsync();
            // An empty id means no person to rename, so nothing is sent.
            if (resolved.Length <= 0)
            {
                return;
            }

            await window.SendAsync(new JsonObject
            {
                ["action"] = "people_name",
                ["id"] = resolved,
                ["value"] = value
            });
        }

        internal void RefreshSaveButton()
        {
            // Shows saved only when the receipt is for this id and its notes equal both the editor
            // text and the stored notes; for example, receipt ("p1", "call after 5") with the same
            // editor text shows the check and disables the button.
            bool flag = window.peoplePreferenceSaveReceipt is ValueTuple<string, string> valueTuple
                && valueTuple.Item1 == id
                && valueTuple.Item2 == notes.Text
                && valueTuple.Item2 == Text(person, "notes");
            savePreference.Content = flag ? new TextBlock
            {
                Text = "✓ " + L10n.T("common.saved"),
                Foreground = ThemeBrush("RelaySuccessBrush")
            } : L10n.T("common.save");
            // Whitespace-only edits leave the button disabled, because the comparison uses the
            // trimmed text.
            savePreference.IsEnabled = !savingPreference && !flag && notes.Text.Trim() != Text(person, "notes");
            savePreference.Background = ThemeBrush(savePreference.IsEnabled ? "RelayBlueBrush" : "RelayControlBrush");
            savePreference.Foreground = savePreference.IsEnabled
                ? new SolidColorBrush(Microsoft.UI.Colors.White)
                : ThemeBrush("RelaySecondaryTextBrush");
        }

        internal void OnNotesChanged(object sender, TextChangedEventArgs e)
        {
            // A draft is kept only while the trimmed text differs from the stored notes, and it is
            // tagged with draftKey. Any edit also drops the receipt, so the saved mark disappears.
            window.peopleNotesDraft = notes.Text.Trim() == Text(person, "notes") ? null : ((string, string)?)(draftKey, notes.Text);
            window.peoplePreferenceSaveReceipt = null;
            preferenceError.Visibility = Visibility.Collapsed;
            RefreshSaveButton();
        }

        internal async void OnSavePreference(object sender, RoutedEventArgs e)
        {
            if (savingPreference)
            {
                return;
            }

            // The flag and the read-only editor block a second save and any edits during the
            // request; finally restores both, even after a failure.
            savingPreference = true;
            notes.IsReadOnly = true;
            RefreshSaveButton();
            try
            {
                if (window.engine == null || window.closed)
                {
                    throw new InvalidOperationException();
                }

                SavedPersonMatch match = new SavedPersonMatch();
                match.owner = this;
                // Known ids are captured before the request so that, for an observed person, the
                // saved entry can be found as the one whose id was not in the list before.
                match.known = (window.state["people"]?["list"] as JsonArray ?? new JsonArray()).Select((JsonNode p) => Text(p, "id")).ToHashSet();
                JsonObject response = await window.engine.RequestAsync(new JsonObject
                {
                    ["action"] = observed ? "people_promote" : "people_notes",
                    ["id"] = id,
                    ["value"] = notes.Text
                });
                // A reply that is not ok, a missing saved entry, or stored notes that differ from
                // the trimmed text all land in the catch, which shows the error and applies
                // nothing.
                if (!Flag(response, "ok"))
                {
                    throw new InvalidOperationException();
                }

                JsonNode saved = (response["people"]?["list"] as JsonArray)?.FirstOrDefault(match.IsSaved);
                if (saved == null || Text(saved, "notes") != notes.Text.Trim())
                {
                    throw new InvalidOperationException();
                }

                // The receipt and the selection use the saved id, which for a promoted person is
                // the new id, so the next render matches this person.
                window.peoplePreferenceSaveReceipt = (Text(saved, "id"), Text(saved, "notes"));
                window.peopleNotesDraft = null;
                window.peopleSelected = Text(saved, "id");
                window.Notice.IsOpen = false;
                window.Apply(response);
                window.Render();
            }
            catch (Exception)
            {
                preferenceError.Visibility = Visibility.Visible;
            }
            finally
            {
                savingPreference = false;
                notes.IsReadOnly = false;
                RefreshSaveButton();
            }
        }

        internal async void OnSplitToggled(object sender, RoutedEventArgs e)
        {
            // Reads the latest entry from state and falls back to the captured person, so the
            // check sees split changes made after this scope was built.
            JsonNode current = (window.state["people"]?["list"] as JsonArray)?.FirstOrDefault((JsonNode p) => Text(p, "id") == id) ?? person;
            // An observed person can only be switched on; switching one off sends nothing.
            if (window.hydrating || (observed && !split.IsOn) || split.IsOn == Flag(current, "split"))
            {
                return;
            }

            bool enabled = split.IsOn;
            // The current notes text is passed to promotion along with the person.
            string target = observed ? await window.PromoteObservedPersonAsync(id, notes.Text) : id;
            if (target.Length == 0)
            {
                if (observed)
                {
                    // Resetting the switch raises this handler again, and the observed-and-off
                    // check then returns at once.
                    split.IsOn = false;
                }

                return;
            }

            await window.SendAsync(new JsonObject
            {
                ["action"] = "people_split",
                ["id"] = target,
                ["enabled"] = enabled
            });
            if (observed)
            {
                window.Render();
            }
        }

        internal bool IsPerson(JsonNode p)
        {
            return Text(p, "id") == id;
        }

        internal async Task SaveInfoAsync()
        {
            // True when any of the five contact fields has non-blank text.
            bool hasInfo = new string[5]
            {
                email.Text,
                phone.Text,
                organization.Text,
                relationship.Text,
                contactNotes.Text
            }.Any((string value) => !string.IsNullOrWhiteSpace(value));
            // An observed person with no contact info and no notes is not promoted.
            if (observed && !hasInfo && string.IsNullOrWhiteSpace(notes.Text))
            {
                return;
            }

            string target = await ResolveIdAsync();
            if (target.Length == 0)
            {
                return;
            }

            // ResolveIdAsync promotes with empty notes, so an observed person's notes are sent
            // separately before the contact info.
            if (observed && !string.IsNullOrWhiteSpace(notes.Text))
            {
                await window.SendAsync(new JsonObject
                {
                    ["action"] = "people_notes",
                    ["id"] = target,
                    ["value"] = notes.Text
                });
            }

            await window.SendAsync(new JsonObject
            {
                ["action"] = "people_info",
                ["id"] = target,
                ["email"] = email.Text,
                ["phone"] = phone.Text,
                ["organization"] = organization.Text,
                ["relationship"] = relationship.Text,
                ["notes"] = contactNotes.Text
            });
        }

        internal Task DeleteAsync()
        {
            // RemoveAsync is passed along rather than called here.
            return window.ConfirmAsync(
                L("delete", L10n.T("people.delete")),
                L10n.F("people.delete.confirm.message", Text(person, "name")),
                L10n.T("common.delete"),
                RemoveAsync);
        }

        internal Task RemoveAsync()
        {
            // Observed people are dismissed, and known people are removed.
            return window.SendAsync(new JsonObject
            {
                ["action"] = observed ? "people_dismiss" : "people_remove",
                ["id"] = id
            });
        }
    }

    private sealed class SavedPersonMatch
    {
        public HashSet<string> known;

        public PersonScope owner;

        internal bool IsSaved(JsonNode p)
        {
            // Observed: the new entry whose id was not known before the request. Known: the entry
            // with the same id.
            return owner.observed ? !known.Contains(Text(p, "id")) : (Text(p, "id") == owner.id);
        }
    }

    private sealed partial class SceneSectionScope
    {
        public JsonNode scenes;

        public MainWindow window;

        /// <summary>
        /// Looks up key under the labels of scenes with the given fallback; when scenes is null, a
        /// null node is passed.
        /// </summary>
        internal string Label(string key, string fallback = "")
        {
            return Text(scenes?["labels"], key, fallback);
        }

        internal Task CreateSceneAsync()
        {
            // Label is passed as the lookup delegate.
            return window.NewSceneAsync(Label);
        }
    }
}
