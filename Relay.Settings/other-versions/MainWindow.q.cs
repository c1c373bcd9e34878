// Code moved out of the build from src/MainWindow.q.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    private void QSessionsSection()
    {
        var device = Text(state["account"], "id") + "|" + Text(QBle, "paired_address");
        if (device != qSessionsDevice) qSessionsOffset = 0;
        qSessionsDevice = device;
        // Scrolling to an empty result leaves Content without a composed
        // scroll participant. Retire the stale reference once it is removed.
        qSessionsScroll = null;
        var body = QDebugRows("debug_sessions", "win.q.v4.debug.sessions.empty");
        if (QBle?["debug_sessions"] is not JsonArray sessions || sessions.Count == 0)
        {
            // Port's debug page returns to the top after a refresh that leaves
            // the session list empty, instead of preserving scrollable height.
            qSessionsOffset = 0;
            Page.Children.Add(QRows(body)); return;
        }
        var rows = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        foreach (var row in body)
        {
            if (rows.Children.Count > 0) rows.Children.Add(Divider(0));
            rows.Children.Add(row);
        }
        ScrollViewer? scroll = null;
        var offset = qSessionsOffset;
        scroll = new ScrollViewer
        {
            Name = "QSessionsScroll", Content = rows, MaxHeight = 320,
            VerticalScrollMode = ScrollMode.Enabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        qSessionsScroll = scroll;
        // Restore once after composition, clamped to the new list's scrollable
        // height, so a refresh keeps VerticalOffset instead of resetting to the top.
        scroll.Loaded += (_, _) => scroll.ChangeView(
            null, Math.Min(offset, scroll.ScrollableHeight), null, true);
        scroll.ViewChanged += (_, _) =>
        {
            if (scroll.IsLoaded && qSessionsScroll == scroll)
                qSessionsOffset = scroll.VerticalOffset;
        };
        Page.Children.Add(Card(scroll));
    }

    private List<UIElement> QDebugRows(string key, string? emptyKey)
    {
        var rows = new List<UIElement>();
        var values = QBle?[key] as JsonArray ?? new JsonArray();
        if (values.Count == 0)
        {
            if (emptyKey != null) rows.Add(Label(L10n.Platformize(L10n.T(emptyKey)), 11.5, dim: true));
            return rows;
        }
        foreach (var item in values)
        {
            var value = QMono(Text(item, "value"));
            if (item?["violations"] != null)
            {
                // Invariants returns a Boolean, but the shared resource has a
                // failure-count contract; recover the count from that boundary.
                var violations = Count(item, "violations");
                value.Text = violations == 0
                    ? L10n.T("win.q.v4.debug.invariants.ok")
                    : L10n.F("win.q.v4.debug.invariants.failed", violations, Text(item, "value"));
                value.Foreground = ThemeBrush(violations == 0 ? "RelayAccentBrush" : "RelayDangerBrush");
            }
            var grid = QInlineRow(Text(item, "label"), "", value);
            // Wrapped device facts need an explicit two-line composition; without
            // it the grid grows to its own unbounded height and the first wide
            // TextBlock erases the label.
            grid.ColumnDefinitions[1].Width = new GridLength(1.7, GridUnitType.Star);
            value.TextWrapping = TextWrapping.Wrap;
            rows.Add(grid);
        }
        return rows;
    }

    private static TextBlock QMono(string text)
    {
        var label = Label(text, 11, dim: true);
        label.FontFamily = new FontFamily("Consolas");
        label.TextAlignment = TextAlignment.Right;
        label.IsTextSelectionEnabled = true;
        return label;
    }

    private static string QBluetoothAddress(string address) =>
        // Q V3 displays paired addresses as colon-separated pairs in every
        // supported language rather than the colon-free scanner address.
        address.Length == 12
            ? string.Join(":", Enumerable.Range(0, 6).Select(i => address.Substring(i * 2, 2))).ToUpperInvariant()
            : address;

    /// <summary>Port's syncStatusText.</summary>
    private string QSyncCaption()
    {
        var phase = Text(QBle, "sync_phase", "idle");
        var interruptedNumber = Count(QBle, "sync_recording_number");
        var receivedFrames = Math.Max(0, Count(QBle, "sync_received_frames"));
        var totalFrames = Count(QBle, "sync_total_frames");
        var status = phase switch
        {
            "listing" => L10n.T("win.q.v4.sync.listing"),
            "waiting" => interruptedNumber > 0
                ? L10n.F("win.q.v4.sync.waitingFile", interruptedNumber)
                : L10n.T("win.q.v4.sync.waiting"),
            "transferring" => L10n.F("win.q.v4.sync.transferring", interruptedNumber),
            "repairing" => L10n.F("win.q.v4.sync.repairing", interruptedNumber),
            "paused_live" => L10n.T("win.q.v4.sync.pausedLive"),
            "paused" => L10n.T("win.q.v4.sync.paused"),
            "waiting_active" => L10n.T("win.q.v4.sync.waitingActive"),
            "verifying" => L10n.F("win.q.v4.sync.verifying", interruptedNumber),
            "confirming" => L10n.F("win.q.v4.sync.confirming", interruptedNumber),
            "retry_wait" => interruptedNumber > 0
                ? L10n.F("win.q.v4.sync.retryFile", interruptedNumber)
                : Count(QBle, "sync_retry_seconds") > 0
                    ? L10n.F("win.q.v4.sync.retryList", Count(QBle, "sync_retry_seconds"))
                    : L10n.T("win.q.v4.sync.retryManual"),
            "failed" => L10n.F("win.q.v4.sync.failed", interruptedNumber),
            "completed" => L10n.F("win.q.v4.sync.done", Count(QBle, "sync_completed")),
            "no_recordings" => L10n.T("win.q.v4.sync.empty"),
            _ => ""
        };
        if (interruptedNumber > 0 && phase is "waiting" or "transferring" or "repairing" &&
            receivedFrames > 0)
            status += " · " + (totalFrames > 0
                ? L10n.F("win.q.v4.sync.progress", Math.Min(100, receivedFrames * 100 / totalFrames))
                : L10n.F("win.q.v4.sync.receivedFrames", receivedFrames));
        return status;
    }

    /// <summary>Developer diagnostics remain native Q controls/log rows, not a
    /// WebView.</summary>
    private List<UIElement> QDiagnosticsRows()
    {
        var rows = new List<UIElement>();
        var events = QBle?["log"] as JsonArray ?? new JsonArray();
        if (events.Count == 0) rows.Add(Label(L10n.T("win.q.log.empty"), 11.5, dim: true));
        else
        {
            var entries = new StackPanel { Spacing = 2 };
            // Port's debug log is silently capped at its newest 120 indexed
            // Q BLE events; keep the same transient truncation without
            // rewriting the settings.json event array for unseen history.
            foreach (var entry in events.Reverse().Take(120))
            {
                var text = Label(QBleTimestamp(Count(entry, "at")) + "  " + Text(entry, "text"), 11.5, dim: true);
                text.TextWrapping = TextWrapping.NoWrap;
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                entries.Children.Add(text);
            }
            rows.Add(new ScrollViewer { Content = entries, MaxHeight = 220,
                HorizontalScrollMode = ScrollMode.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
        }
        var copy = Button(L10n.T("win.q.log.copy"), () =>
        {
            var lines = string.Join("\n", events.Select(entry =>
                QBleTimestamp(Count(entry, "at")) + "  " + Text(entry, "text")));
            var package = new DataPackage();
            package.SetText(lines);
            Clipboard.SetContent(package);
            Notice.Title = L10n.T("win.q.log.copied");
            Notice.Message = "";
            Notice.IsOpen = true;
            return Task.CompletedTask;
        });
        copy.IsEnabled = events.Count > 0;
        var clear = Button(L10n.T("win.q.log.clear"), () => CommandAsync("q_clear_log"));
        clear.IsEnabled = events.Count > 0 && !Flag(state, "busy");
        rows.Add(QRecorderActions(copy, clear));
        return rows;
    }

    private void RefreshQBatteryDisplay()
    {
        if (closed || preview || selected != "relayQ" || NeedsOnboarding || qView != QView.Home) return;
        if (UpdateQBatteryDisplay(true) && selected == "relayQ") Render();
    }

    /// <summary>Sampling latch: a new reading only replaces a shown one on a
    /// sample, while a reading that appears or disappears (or a changed paired
    /// identity) updates immediately.</summary>
    private bool UpdateQBatteryDisplay(bool sample)
    {
        // A changed paired identity forces a fresh sample of all three cells.
        var identity = Text(state["account"], "id") + "|" + Text(QBle, "paired_address") + "|" +
            Count(QBle, "firmware_target");
        if (identity != qBatteryDisplayIdentity)
        {
            qBatteryDisplayIdentity = identity;
            sample = true;
        }
        var changed = false;
        for (var target = 1; target <= 3; target++)
        {
            var next = QBatteryReadingText(target);
            var displayed = qBatteryDisplay[target - 1];
            if (sample || next == "—" || displayed == "—")
            {
                if (next != displayed)
                {
                    qBatteryDisplay[target - 1] = next;
                    changed = true;
                }
            }
        }
        return changed;
    }

    private string QFirmwareBatteryText(int target)
    {
        UpdateQBatteryDisplay(false);
        return qBatteryDisplay[target - 1];
    }

    private string QBatteryReadingText(int target) => !QBleReady ? "—"
        : target == 1 ? QBatteryText(QBle, Flag(QBle, "has_status"))
            : QBatteryText(QOnlineAccessory(target - 1), true);

    private static string QBatteryText(JsonNode? record, bool connected)
        => connected && QBatteryPercent(record) is { } percent ? percent + "%" : "—";

    private static TextBlock QRecorderNotice(string text, bool alert)
    {
        var label = Label(text, 11.5, !alert);
        if (alert) label.Foreground = ThemeBrush("RelayDangerBrush");
        return label;
    }

    private static StackPanel QRecorderActions(params Button[] buttons)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right
        };
        foreach (var button in buttons) row.Children.Add(button);
        return row;
    }

    private static string QBleTimestamp(long milliseconds) => milliseconds > 0
        ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).ToLocalTime().ToString("HH:mm:ss.fff")
        : "";
}
