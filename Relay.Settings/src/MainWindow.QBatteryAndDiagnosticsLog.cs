/*
 * Builds the Relay Q battery and diagnostics pieces from the QBle model: a newest-first event log
 * with copy and clear actions, cached per-target battery texts, shared row helpers and the
 * release-notes card. Battery text goes through UpdateQBatteryDisplay, which keeps three slots in
 * qBatteryDisplay. A slot changes only on a sample, on a pairing identity change, or on a move to
 * or from "—". RefreshQBatteryDisplay is the sampling entry point and re-renders only when a slot
 * changed while the relayQ page is selected.
 */
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.Win32;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage.Pickers;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    private List<UIElement> QDiagnosticsRows()
    {
        var rows = new List<UIElement>();
        // A missing or non-array "log" counts as empty, so the empty label shows and both buttons
        // below stay disabled.
        var events = QBle?["log"] as JsonArray ?? new JsonArray();
        if (events.Count == 0) rows.Add(Label(L10n.T("win.q.log.empty"), 11.5, true));
        else
        {
            var log = new StackPanel { Spacing = 2 };
            // Shows at most the 120 newest entries, newest first. Each is one non-wrapping line
            // trimmed with an ellipsis, inside a scroller capped at 220 high.
            foreach (var entry in events.Reverse().Take(120))
            {
                var line = Label(QBleTimestamp(Count(entry, "at")) + "  " + Text(entry, "text"), 11.5, true);
                line.TextWrapping = TextWrapping.NoWrap; line.TextTrimming = TextTrimming.CharacterEllipsis;
                log.Children.Add(line);
            }
            rows.Add(new ScrollViewer { Content = log, MaxHeight = 220, HorizontalScrollMode = ScrollMode.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
        }
        var copy = Button(L10n.T("win.q.log.copy"), () =>
        {
            // Copy takes every event in stored order, oldest first, not just the 120 shown.
            var text = string.Join("\n", events.Select(entry => QBleTimestamp(Count(entry, "at")) + "  " + Text(entry, "text")));
            var package = new DataPackage(); package.SetText(text); Clipboard.SetContent(package);
            Notice.Title = L10n.T("win.q.log.copied"); Notice.Message = ""; Notice.IsOpen = true; return Task.CompletedTask;
        });
        copy.IsEnabled = events.Count > 0;
        var clear = Button(L10n.T("win.q.log.clear"), () => CommandAsync("q_clear_log"));
        // Clearing is also held back while state reports busy.
        clear.IsEnabled = events.Count > 0 && !Flag(state, "busy");
        rows.Add(QRecorderActions(copy, clear));
        return rows;
    }

    private void RefreshQBatteryDisplay()
    {
        if (closed || preview) return;
        // Passing true forces a sample, so any reading that differs replaces its cached slot.
        if (UpdateQBatteryDisplay(true) && selected == "relayQ") Render();
    }

    private bool UpdateQBatteryDisplay(bool sample)
    {
        // Account id, paired address and firmware target form an identity. When it changes, the
        // pass is forced to sample, so readings cached for the previous device or account are
        // replaced.
        var identity = Text(state["account"], "id") + "|" + Text(QBle, "paired_address") + "|" + Count(QBle, "firmware_target");
        if (identity != qBatteryDisplayIdentity) { qBatteryDisplayIdentity = identity; sample = true; }
        var changed = false;
        for (var target = 1; target <= 3; target++)
        {
            var next = QBatteryReadingText(target);
            var current = qBatteryDisplay[target - 1];
            // Without a sample, a slot changes only to or from "—". A cached "80%" stays while the
            // live value is "78%", but it turns into "—" once the reading is lost. A cached "—"
            // takes "78%" at once.
            if ((sample || next == "—" || current == "—") && next != current)
            {
                qBatteryDisplay[target - 1] = next;
                changed = true;
            }
        }
        return changed;
    }

    private string QFirmwareBatteryText(int target)
    {
        // Reads without sampling, so callers such as the low-battery check see the steadied value
        // rather than each live change.
        UpdateQBatteryDisplay(false);
        return qBatteryDisplay[target - 1];
    }

    private string QBatteryReadingText(int target)
    {
        if (!QBleReady) return "—";
        if (target == 1) return QBatteryText(QBle, Flag(QBle, "has_status"));
        // Target 1 is the device's own status. Target 2 looks for remote_type 1 and target 3 for
        // remote_type 2, using the first accessory that is both bound and connected.
        var remoteType = target == 3 ? 2 : 1;
        var record = (QBle?["accessories"] as JsonArray)?.FirstOrDefault(item => Count(item, "remote_type") == remoteType && Flag(item, "bound") && Flag(item, "connected"));
        return QBatteryText(record, record != null);
    }

    private static string QBatteryText(JsonNode? record, bool connected)
    {
        // Battery may be stored as long or int. Any other value, a missing record or a
        // disconnected one gives -1, and anything outside 0–100 shows as "—".
        var number = connected && record?["battery"] is JsonValue value ? value.TryGetValue<long>(out var longValue) ? longValue : value.TryGetValue<int>(out var intValue) ? intValue : -1L : -1L;
        return number is >= 0 and <= 100 ? number + "%" : "—";
    }

    private static TextBlock QRecorderNotice(string text, bool alert)
    {
        var label = Label(text, 11.5, !alert);
        if (alert) label.Foreground = ThemeBrush("RelayDangerBrush");
        return label;
    }

    private static StackPanel QRecorderActions(params Button[] buttons)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var button in buttons) panel.Children.Add(button);
        return panel;
    }

    private static string QBleTimestamp(long milliseconds)
    {
        // Zero or negative times, such as from an entry without "at", give an empty timestamp
        // instead of the Unix epoch.
        if (milliseconds <= 0) return "";
        var value = DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).ToLocalTime();
        return value.ToString("HH:mm:ss.fff");
    }
    private Border ReleaseNotesCard(string version, string notes)
    {
        var title = Label(L10n.F("win.settings.about.whatsNew.title", version), 16, false); title.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        var content = new StackPanel { Spacing = 22, MaxWidth = 680, HorizontalAlignment = HorizontalAlignment.Left }; content.Children.Add(title);
        foreach (var note in ReleaseNotes.Parse(notes))
        {
            var row = new Grid { ColumnSpacing = 14 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The auto-width first column is filled only when the note has an icon. The glyph is
            // set to the raw accessibility view, so assistive tools read only the title and body.
            if (note.Icon.Length > 0) { var icon = Label(note.Icon, 20, false); icon.Width = 28; icon.Margin = new Thickness(0, 1, 0, 0); AutomationProperties.SetAccessibilityView(icon, AccessibilityView.Raw); row.Children.Add(icon); }
            var text = new StackPanel { Spacing = 6 };
            if (note.Title.Length > 0) { var heading = Label(note.Title, 14, false); heading.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold; heading.IsTextSelectionEnabled = true; text.Children.Add(heading); }
            var body = Label(note.Body, 13.5, true); body.LineHeight = 22; body.IsTextSelectionEnabled = true; text.Children.Add(body); Grid.SetColumn(text, 1); row.Children.Add(text); content.Children.Add(row);
        }
        var card = Card(content);
        // The name lets this card be located by name in the visual tree.
        card.Name = "ReleaseNotesCard";
        return card;
    }
}
