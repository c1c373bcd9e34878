/*
 * Builds the main window of the settings and history app and turns past dictation records into
 * short display notes. The constructor reads the command line to pick one of two sessions. A
 * desktop session configures the window and may open an engine client. A preview session loads a
 * fixed sample state, normalises its history and then either replays the first-run walkthrough
 * with key logging or exports a preview. Timers, activation and close handlers drive refreshes and
 * teardown around the shared `state` JSON, which `Config` exposes. `Recognized` reads each history
 * item through the tolerant `Text`, `Flag` and `Count` readers.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.System;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>
    /// A null node or a missing or null key returns the fallback. A value that is not a JSON string
    /// makes `GetValue&lt;string&gt;` throw.
    /// </summary>
    static string Text(JsonNode node, string key, string fallback = "")
        => node?[key]?.GetValue<string>() ?? fallback;
    /// <summary>
    /// Collects notes for one history item and joins them with " · ". Branches that yield an empty
    /// string are dropped at the end. For example, an item with a partner, `edit` set to
    /// "unmodified" and no confirmed-send evidence gives the partner note followed by the unchanged
    /// note.
    /// </summary>
    string Recognized(JsonNode item)
    {
        var parts = new List<string>();
        // The lane is only shown when internal features are on; the scene is always considered.
        foreach (var key in InternalFeatures ? new[] { "lane", "scene" } : new[] { "scene" })
        {
            var value = Text(item, key);
            if (value?.Length > 0) parts.Add(value);
        }
        // Latency needs both lab flags. Timing version 3 reads `delivery_ms`, any other version
        // reads `latency_ms`; milliseconds become seconds with two decimals, so 1234 shows as
        // "1.23". A zero or missing value adds nothing.
        if (InternalFeatures && Flag(Config, "lab_latency_display") && Flag(Config, "show_latency"))
        {
            var latency = Count(item, Count(item, "timing_version") == 3 ? "delivery_ms" : "latency_ms");
            if (latency > 0) parts.Add(L10n.F(Count(item, "timing_version") == 3
                ? "win.settings.history.deliveryLatency"
                : "win.settings.history.latency", (latency / 1000.0).ToString("0.00")));
        }
        // A `pinned` partner source picks the saved-contact wording. With no partner, a non-empty
        // `partner_rejected` adds the unconfirmed note instead.
        var person = Text(item, "partner");
        if (person?.Length > 0) parts.Add(L10n.F(Text(item, "partner_source") == "pinned"
            ? "win.settings.history.partnerSaved"
            : "win.settings.history.partner", person));
        else if (Text(item, "partner_rejected").Length > 0)
            parts.Add(L10n.T("win.settings.history.partnerUnconfirmed"));
        // The injection error text is shown as stored, without localisation.
        var treated = Text(item, "injection_error");
        if (treated?.Length > 0) parts.Add(treated);
        if (Text(item, "trigger") == "ble") parts.Add(L10n.T("win.settings.history.trigger.recorder"));
        // Only the listed vision values map to a note; any other value maps to "" and is dropped.
        parts.Add(Text(item, "vision") switch
        {
            "scene" => L10n.T("win.settings.history.vision.scene"), "partner" => L10n.T("win.settings.history.vision.partner"),
            "selection" => L10n.T("win.settings.history.vision.selection"), "selection+text" => L10n.T("win.settings.history.vision.selectionText"), "recapture" => L10n.T("win.settings.history.vision.recapture"), _ => "",
        });
        // Split notes appear only for two or more pieces. A `split_sent` of 0 is pending, at least
        // `split` is fully sent, and anything in between is partial; for example, split 3 with 1
        // sent gives the partial note with 1 and 3.
        var split = Count(item, "split");
        if (split >= 2)
        {
            var sent = Count(item, "split_sent");
            parts.Add(sent == 0 ? L10n.F("win.settings.history.split.pending", split)
                : sent >= split ? L10n.F("win.settings.history.split.sent", split)
                : L10n.F("win.settings.history.split.partial", sent, split));
        }
        // Confirmation requires exactly "confirmed-send". The evidence suffix is attached only in
        // the two confirmed branches below.
        bool confirmed = Text(item, "edit_evidence") == "confirmed-send";
        var source = Text(item, "edit_source") switch
        {
            "send-confirmed-bubble" => " · " + L10n.T("win.settings.history.evidence.bubble"),
            "send-confirmed-bubble-crosscheck" => " · " + L10n.T("win.settings.history.evidence.crosscheck"),
            "send-confirmed-screen" => " · " + L10n.T("win.settings.history.evidence.screen"), _ => "",
        };
        // With no known edit state, only `edit_evidence` "abandoned" yields the deleted note;
        // anything else adds nothing.
        parts.Add(Text(item, "edit") switch
        {
            "unmodified" => confirmed ? L10n.T("win.settings.history.edit.sentUnchanged") + source : L10n.T("win.settings.history.edit.unchanged"),
            "modified" => confirmed ? L10n.T("win.settings.history.edit.sentEdited") + source : L10n.T("settings.history.badge.edited"),
            _ => Text(item, "edit_evidence") == "abandoned" ? L10n.T("win.settings.history.edit.deleted") : "",
        });
        return string.Join(" · ", parts.FindAll(part => part.Length > 0));
    }
    /// <summary>
    /// True only when the key holds the JSON boolean true; a null node or a missing key reads as
    /// false.
    /// </summary>
    static bool Flag(JsonNode node, string key) => node?[key]?.GetValue<bool>() == true;
    /// <summary>
    /// Reads an integer from whatever numeric form the JSON holds and returns 0 for anything else.
    /// Doubles count only if they are finite, whole and within ±(2^53−1), the range where a double
    /// holds integers exactly. For example, 3.0 gives 3, while 2.5, NaN, a string or a missing key
    /// give 0.
    /// </summary>
    static long Count(JsonNode node, string key)
    {
        var value = node?[key] as JsonValue;
        if (value is null) return 0;
        if (value.TryGetValue<long>(out var l)) return l;
        if (value.TryGetValue<int>(out var i)) return i;
        return value.TryGetValue<double>(out var d) && double.IsFinite(d) && Math.Abs(d) <= 9007199254740991 && Math.Truncate(d) == d
            ? (long)d : 0;
    }
    /// <summary>
    /// Looked up on every access, so a replaced `state` is seen at once.
    /// </summary>
    JsonNode Config => state["config"]!;
    /// <summary>
    /// Wrapping text in the reading font; `secondary` swaps the theme brush, and the size defaults
    /// to 13.5.
    /// </summary>
    static TextBlock Label(string text, double size = 13.5, bool secondary = false) => new()
    { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, FontFamily = (FontFamily)Application.Current.Resources["RelayReadingFont"], Foreground = ThemeBrush(secondary ? "RelaySecondaryTextBrush" : "RelayTextBrush") };
    /// <summary>
    /// Children are added in argument order with 8 pixels of spacing.
    /// </summary>
    static StackPanel Stack(params UIElement[] children) { var panel = new StackPanel { Spacing = 8 }; foreach (var child in children) panel.Children.Add(child); return panel; }
    static Border Card(UIElement child) => new() { Child = child, Style = (Style)Application.Current.Resources["RelayCardStyle"] };
    /// <summary>
    /// Starts from `Label` at size 20, then switches to the display font at medium weight; the
    /// colour stays the primary text brush.
    /// </summary>
    static TextBlock PageTitle(string title)
    {
        var block = Label(title, 20);
        block.FontFamily = (FontFamily)Application.Current.Resources["RelayDisplayFont"];
        block.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
        return block;
    }
}
