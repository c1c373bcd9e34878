/*
 * Handles edits to a person's details in the settings window and sends each change to the backend
 * as an action message. When the person is only observed, it is first promoted to get a real id,
 * and an empty id stops the send. TogglePersonSplit and SavePersonAsync both take that path, and
 * CurrentPersonIdAsync is the promotion step with empty notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.Resources;

namespace Relay.Settings;

public partial class MainWindow
{
    async void TogglePersonSplit(object? sender, RoutedEventArgs e)
    {
        // The person entry is looked up in the shared state by id, and the `person` field is used
        // when the list or the entry is missing.
        var people = state["people"]?["list"] as JsonArray;
        var person = people?.FirstOrDefault(p => Text(p, "id") == id) ?? this.person;
        // Nothing is sent while hydrating, when an observed person is switched off, or when the
        // switch already equals the stored "split" flag.
        if (hydrating || (observed && !split.IsOn) || split.IsOn == Flag(person, "split")) return;
        var desired = split.IsOn;
        var personId = observed ? await PromoteObservedPersonAsync(id, notes.Text) : id;
        // An empty id means promotion failed, so the switch is put back to off for an observed
        // person.
        if (personId.Length == 0) { if (observed) split.IsOn = false; return; }
        await SendAsync(new JsonObject { ["action"] = "people_split", ["id"] = personId, ["enabled"] = desired });
        if (observed) Render();
    }

    async Task SavePersonAsync()
    {
        // If any of these five contact fields has non-blank text, the person has profile data
        // worth saving.
        var hasProfile = new[] { email.Text, phone.Text, organization.Text, relationship.Text, contactNotes.Text }
            .Any(value => !string.IsNullOrWhiteSpace(value));
        if (observed && !hasProfile && string.IsNullOrWhiteSpace(notes.Text)) return;
        var personId = await CurrentPersonIdAsync();
        if (personId.Length == 0) return;
        // Notes go in their own "people_notes" message because CurrentPersonIdAsync promotes with
        // empty notes.
        if (observed && !string.IsNullOrWhiteSpace(notes.Text))
            await SendAsync(new JsonObject { ["action"] = "people_notes", ["id"] = personId, ["value"] = notes.Text });
        await SendAsync(new JsonObject { ["action"] = "people_info", ["id"] = personId,
            ["email"] = email.Text, ["phone"] = phone.Text, ["organization"] = organization.Text,
            ["relationship"] = relationship.Text, ["notes"] = contactNotes.Text });
    }

    async Task<string> CurrentPersonIdAsync() => observed ? await PromoteObservedPersonAsync(id, "") : id;

    /// <summary>
    /// For an observed person, any entry whose id is not in `known` counts as a match. Otherwise
    /// only an exact id match counts.
    /// </summary>
    bool MatchesPerson(JsonNode? p, HashSet<string> known) =>
        observed ? !known.Contains(Text(p, "id")) : Text(p, "id") == id;
}
