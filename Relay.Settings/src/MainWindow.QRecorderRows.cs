/*
 * Builds the recorder rows of the settings page from the QBle JSON snapshot, with Config and state
 * read alongside it. QPairedRecorderRows and QUnpairedRecorderRows return ordered lists of
 * elements for the two pairing states. Their buttons send named commands through CommandAsync and
 * hold no device state of their own, so what they show comes from QBle at build time.
 * QSessionsSection keeps the session list's scroll offset in fields across rebuilds and resets it
 * when the account or paired address changes. QMono, QBluetoothAddress, QDebugRows and
 * QSyncCaption format the individual values these rows show.
 */
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    private void QSessionsSection()
    {
        var emptyText = L10n.T("win.q.v4.debug.sessions.title");
        // The key joins account id and paired address, so a change of either one starts the list
        // at the top. For example, "a1|AAAA" becoming "a1|BBBB" resets the offset to 0.
        var currentDevice = Text(state["account"], "id") + "|" + Text(QBle, "paired_address");
        if (currentDevice != qSessionsDevice)
        {
            qSessionsOffset = 0;
        }

        qSessionsDevice = currentDevice;
        // Cleared before the new viewer exists, so a ViewChanged from the previous viewer fails
        // the ReferenceEquals check below and cannot overwrite the saved offset.
        qSessionsScroll = null;
        var rows = QDebugRows("debug_sessions", "win.q.v4.debug.sessions.empty");
        // Only a non-empty array gets the scrolling panel. A missing key, a non-array value or an
        // empty array falls back to a plain section that shows the empty label from QDebugRows.
        var expanded = QBle["debug_sessions"] is JsonArray sessions && sessions.Count > 0;
        if (!expanded)
        {
            qSessionsOffset = 0;
            Section(emptyText, rows.ToArray());
            return;
        }

        var panel = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        foreach (var row in rows)
        {
            // Dividers go only between rows, never before the first one.
            if (panel.Children.Count > 0)
            {
                panel.Children.Add(Divider());
            }
            panel.Children.Add(row);
        }

        var scroll = new ScrollViewer
        {
            Name = "QSessionsScroll",
            Content = panel,
            MaxHeight = 320,
            VerticalScrollMode = ScrollMode.Enabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Disabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };
        qSessionsScroll = scroll;
        // The saved offset is copied at build time so the Loaded handler restores exactly the
        // position recorded before this rebuild.
        var offset = qSessionsOffset;
        scroll.Loaded += (_, _) =>
        {
            // Clamped because the list may now be shorter. A saved 500 with a ScrollableHeight of
            // 200 scrolls to 200, and the final true makes the jump without animation.
            scroll.ChangeView(null, Math.Min(offset, scroll.ScrollableHeight), null, true);
        };
        scroll.ViewChanged += (_, _) =>
        {
            // Only a loaded viewer that is still the current one records its offset. Events from a
            // replaced viewer or from before load are ignored.
            if (scroll.IsLoaded && ReferenceEquals(qSessionsScroll, scroll))
            {
                qSessionsOffset = scroll.VerticalOffset;
            }
        };
        Section(emptyText, scroll);
    }

    /// <summary>
    /// Each entry of the array under key becomes a row with its "label" on the left and a monospace
    /// value on the right. An empty or missing array gives one empty-state label, or no rows at all
    /// when emptyKey is null.
    /// </summary>
    private List<UIElement> QDebugRows(string key, string? emptyKey)
    {
        var rows = new List<UIElement>();
        var values = (QBle[key] as JsonArray) ?? [];
        if (values.Count == 0)
        {
            if (emptyKey != null) rows.Add(Label(L10n.Platformize(L10n.T(emptyKey)), 11.5, true));
            return rows;
        }
        foreach (var value in values)
        {
            var valueText = QMono(Text(value, "value"));
            // The check is for the key being present, not for its value. With violations 0 the row
            // shows the ok text in the accent brush; with violations 3 and value "x" it formats
            // the failed text with [3, "x"] in the danger brush.
            if (value?["violations"] != null)
            {
                var violations = Count(value, "violations");
                valueText.Text = violations == 0
                    ? L10n.T("win.q.v4.debug.invariants.ok")
                    : L10n.F("win.q.v4.debug.invariants.failed", [violations, Text(value, "value")]);
                valueText.Foreground = ThemeBrush(violations == 0
                    ? "RelayAccentBrush"
                    : "RelayDangerBrush");
            }
            rows.Add(Row(Text(value, "label"), "", valueText));
        }
        return rows;
    }

    // Stable v4 Q rows fit narrow windows and remain copyable for diagnostics.
    private static TextBlock QMono(string text)
    {
        var value = Label(text, 11, true);
        value.FontFamily = new FontFamily("Consolas");
        value.TextAlignment = TextAlignment.Right;
        value.IsTextSelectionEnabled = true;
        return value;
    }

    /// <summary>
    /// Only a 12-character string is regrouped and uppercased, so "a1b2c3d4e5f6" becomes
    /// "A1:B2:C3:D4:E5:F6". Any other length, including an empty string or an address that already
    /// has colons, comes back unchanged and keeps its case.
    /// </summary>
    private static string QBluetoothAddress(string address)
    {
        if (address.Length != 12)
        {
            return address;
        }
        return string.Join(":", Enumerable.Range(0, 6).Select(index => address.Substring(index * 2, 2))).ToUpperInvariant();
    }

    // A bonded peer the user chose.
    private List<UIElement> QPairedRecorderRows()
    {
        // Rows appear in the order added. Status, address, grip, acoustic mode, problem notices
        // and recovery rows come first; device details and actions follow only when QBleReady; the
        // double-click settings, unpair and bond note come last in every link state.
        var rows = new List<UIElement>();
        // Busy disables only the mode picker and the unpair button. The test, sync and purge
        // buttons follow their own QBle conditions.
        var disabled = Flag(state, "busy");
        var recorderName = Text(QBle, "paired_name");
        var link = Label(QBleStatusText(), 12, false);
        if (QBleLink == "connected")
        {
            link.Foreground = ThemeBrush("RelayAccentBrush");
        }
        rows.Add(Row(L10n.T("win.q.status.title"),
            recorderName.Length > 0 ? recorderName : L10n.T("win.q.unknownDevice"), link));
        if (QBleReady && Flag(QBle, "standby"))
        {
            rows.Add(QRecorderNotice(L10n.T("win.q.v4.standby"), true));
        }
        var paired = Text(QBle, "paired_address");
        rows.Add(Row(L10n.T("win.q.bluetoothAddress.title"), "", QMono(QBluetoothAddress(paired))));

        // An absent key gives null here, which selects the unknown text.
        var attached = QBle["physical_grip_attached"]?.GetValue<bool>();
        var gripState = attached switch
        {
            true => "settings.relayQ.gripState.attached",
            false => "settings.relayQ.gripState.detached",
            null => "settings.relayQ.gripState.unknown"
        };
        rows.Add(Row(L10n.T("settings.relayQ.gripState.title"), "",
            Label(L10n.T(gripState), 12, false)));

        // The null check comes first so a missing mode shows unknown. Any value outside 0–2 also
        // falls to the shared unknown string.
        var acoustic = QBle["acoustic_mode"] == null ? -1 : Count(QBle, "acoustic_mode");
        var acousticLabel = acoustic switch
        {
            0 => "settings.relayQ.acoustic.gripNear",
            1 => "settings.relayQ.acoustic.wearable",
            2 => "settings.relayQ.acoustic.dockAlwaysOn",
            _ => "settings.relayQ.gripState.unknown"
        };
        // While capturing, the row title changes and the caption says the mode is frozen. The
        // value still shows the last reported mode.
        rows.Add(Row(
            L10n.T(Flag(QBle, "capturing")
                ? "settings.relayQ.acoustic.recording"
                : "settings.relayQ.acoustic.current"),
            Flag(QBle, "capturing")
                ? L10n.T("settings.relayQ.acoustic.frozen")
                : "",
            Label(L10n.T(acousticLabel), 12, false)));

        // An explicit handshake failure wins. incompatible_reason is used only when there is no
        // failure text and readiness is "incompatible".
        var handshakeFailure = Text(QBle, "handshake_failure");
        if (handshakeFailure.Length == 0 && Text(QBle, "readiness") == "incompatible")
        {
            handshakeFailure = Text(QBle, "incompatible_reason");
        }
        if (handshakeFailure.Length > 0)
        {
            rows.Add(QRecorderNotice(L10n.F("win.q.v4.incompatible", [handshakeFailure]), true));
        }
        if (Flag(QBle, "encryption_problem"))
        {
            rows.Add(QRecorderNotice(L10n.T("win.q.platform.v4.encryption"), true));
        }
        // Recovery rows are added outside the QBleReady block, so they show whether or not the
        // link is ready.
        rows.AddRange(QCorePairingRecoveryRows());

        if (QBleReady)
        {
            rows.Add(Row(L10n.T("win.q.battery.title"), "",
                Label(QFirmwareBatteryText(1), 12, false)));
            if (Flag(QBle, "has_status"))
            {
                var storageRemaining = Count(QBle, "storage");
                var lowStorage = Flag(QBle, "storage_warning");
                // A negative storage count is shown as a dash instead of a percentage.
                var storageText = Label(storageRemaining >= 0 ? $"{storageRemaining}%" : "—", 12, false);
                if (lowStorage) storageText.Foreground = ThemeBrush("RelayDangerBrush");
                rows.Add(Row(L10n.T("win.q.v4.storage.title"), "", storageText));
                if (lowStorage)
                {
                    rows.Add(QRecorderNotice(L10n.T("win.q.v4.storageHigh"), true));
                }
                var pendingPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                pendingPanel.Children.Add(Label(Count(QBle, "pending").ToString(), 12, false));
                // The spinner appears only while sync_receiving is set. The pending count shows
                // either way.
                if (Flag(QBle, "sync_receiving")) pendingPanel.Children.Add(new ProgressRing { Width = 14, Height = 14, IsActive = true });
                rows.Add(Row(L10n.T("win.q.v4.pending.title"), QSyncCaption(), pendingPanel));

            }
            if (QBle["accessories"] is JsonArray accessories && accessories.Count > 0)
            {
                var accessoryPanel = new StackPanel { Spacing = 2 };
                foreach (var accessory in accessories)
                {
                    var position = L10n.T(Flag(accessory, "stand") ? "win.q.v4.remote.stand" : "win.q.v4.remote.grip");
                    var connected = Flag(accessory, "connected");
                    var connectionText = L10n.T(connected ? "win.q.v4.remote.connected" : "win.q.v4.remote.away");
                    var remoteType = Count(accessory, "remote_type");
                    // A battery reading is shown only for a connected, bound accessory whose
                    // remote_type is 1 or 2. Type 2 reads battery slot 3, type 1 reads slot 2, and
                    // everything else gets a dash.
                    var telemetry = connected && Flag(accessory, "bound") && remoteType is 1 or 2
                        ? QFirmwareBatteryText(remoteType == 2 ? 3 : 2)
                        : "—";
                    accessoryPanel.Children.Add(Label(
                        $"{position} · {connectionText} · {telemetry}", 11.5, !connected));
                }
                rows.Add(Row(L10n.T("win.q.v4.remote.title"), "", accessoryPanel));
            }


            var modePicker = new RelayPicker(ThemeBrush) { MaxWidth = 200, IsEnabled = !disabled };
            modePicker.SetOptions([
                new Choice("toggle", L10n.T("win.q.buttonMode.toggle")),
                new Choice("ptt", L10n.T("win.q.buttonMode.ptt"))
            ]);
            var currentMode = Text(Config, "q_button_mode", "toggle");
            // A stored mode that matches no option leaves Selected null.
            modePicker.Selected = modePicker.Options.FirstOrDefault(option => option.Id == currentMode);
            modePicker.SelectionChanged += async (_, _) =>
            {
                // Nothing is sent while hydrating is set, when the selection is cleared, or when
                // the choice already equals the stored mode, so re-selecting the current mode
                // issues no command.
                if (hydrating || modePicker.Selected is not { } selected
                    || selected.Id == Text(Config, "q_button_mode")) return;
                await CommandAsync("q_button_mode", "mode", JsonValue.Create(selected.Id));
            };
            AutomationProperties.SetName(modePicker, L10n.T("win.q.buttonMode.title"));
            rows.Add(Row(L10n.T("win.q.buttonMode.title"), "", modePicker));

            var streaming = Flag(QBle, "streaming");
            // streaming is captured at build time, so the label and the command chosen on click
            // come from this snapshot until the next rebuild.
            var testButton = Button(L10n.T(streaming ? "win.q.remoteTest.stop" : "win.q.remoteTest.start"),
                () => CommandAsync(streaming ? "q_remote_stop" : "q_remote_start"));
            // Stop is always allowed while streaming. Start is blocked while a purge needs
            // reconnecting or is in an active phase.
            testButton.IsEnabled = streaming || (!Flag(QBle, "purge_needs_reconnect")
                && Text(QBle, "purge_phase", "idle") is not ("stopping" or "stopped" or "preparing" or "confirmation" or "deleting"));
            var syncButton = Button(L10n.T("win.q.v4.sync.now"), () => CommandAsync("q_sync_now"));
            // Sync needs all of the following: no pending reconnect, backfill "idle", no standby,
            // no active purge phase and no pending reconciliation.
            syncButton.IsEnabled = !Flag(QBle, "purge_needs_reconnect") && Text(QBle, "backfill", "idle") == "idle"
                && !Flag(QBle, "standby")
                && Text(QBle, "purge_phase", "idle") is not ("stopping" or "stopped" or "preparing" or "confirmation" or "deleting")
                && !Flag(QBle, "purge_needs_reconciliation");
            rows.Add(QRecorderActions(testButton, syncButton));

            var phase = Text(QBle, "purge_phase", "idle");
            if (phase == "confirmation")
            {
                // Formatted with the invariant culture so the id string carries no locale-specific
                // formatting.
                var consentId = Count(QBle, "purge_prepare_id").ToString(System.Globalization.CultureInfo.InvariantCulture);
                rows.Add(QRecorderNotice(L10n.F("win.q.purge.scope", [Count(QBle, "purge_count")]), true));
                // The prepare id read at build time travels with the confirm command, tying
                // consent to the purge that was shown.
                var confirm = Button(L10n.T("win.q.purge.confirm"), () => CommandAsync("q_purge_confirm", id: consentId));
                confirm.Foreground = ThemeBrush("RelayDangerBrush");
                rows.Add(QRecorderActions(confirm, Button(L10n.T("win.q.purge.cancel"), () => CommandAsync("q_purge_cancel"))));
            }
            else
            {
                var prepare = Button(L10n.T("win.q.purge.prepare"), () => CommandAsync("q_purge_prepare"));
                // Prepare needs both the device capability flag and at least one pending
                // recording.
                prepare.IsEnabled = Flag(QBle, "can_prepare_purge") && Count(QBle, "pending") > 0;
                rows.Add(QRecorderActions(prepare));
                // During stopping or preparing a cancel button is added below the prepare button.
                if (phase is "stopping" or "preparing") rows.Add(QRecorderActions(Button(L10n.T("win.q.purge.cancel"), () => CommandAsync("q_purge_cancel"))));
                if (!Flag(QBle, "purge_stop_supported")) rows.Add(Label(L10n.T("win.q.purge.unsupported"), 12, true));
                // For "unknown", the text depends on whether reconciliation is still needed.
                // Phases not listed here, such as idle, add no status line.
                string? purgeText = phase switch
                {
                    "stopping" => "win.q.purge.stopping", "stop_failed" => "win.q.purge.stop_failed",
                    "preparing" => "win.q.purge.preparing", "deleting" => "win.q.purge.deleting",
                    "succeeded" => "win.q.purge.succeeded", "failed" => "win.q.purge.failed", "expired" => "win.q.purge.expired",
                    "unknown" => Flag(QBle, "purge_needs_reconciliation") ? "win.q.purge.unknown" : "win.q.purge.reconciled",
                    _ => null
                };
                if (purgeText != null) rows.Add(Label(L10n.T(purgeText), 12, true));
            }

        }
        // These rows and the unpair action are added whatever the link state. The key picker
        // appears only while the double-click option is on in Config.
        rows.Add(Toggle("q_double_click_send", L10n.T("win.q.doubleClickSend.title"),
            L10n.T("win.q.doubleClickSend.caption"), true));
        if (Flag(Config, "q_double_click_send"))
        {
            rows.Add(Picker("q_send_key", L10n.T("win.q.doubleClickSend.key.title"), "",
                [new Choice("enter", L10n.T("win.shell.key.enter")),
                 new Choice("ctrl_enter", L10n.T("win.shell.key.ctrlEnter"))]));
        }
        var unpairButton = Button(L10n.T("win.q.unpair.action"), () =>
        {
            // pending is read when clicked, not at build time. Zero or less unpairs at once;
            // otherwise a confirmation opens whose title is formatted with the count, for example
            // 4, and its action runs the same unpair command.
            var pending = Count(QBle, "pending");
            return pending <= 0
                ? CommandAsync("q_unpair")
                : ConfirmAsync(L10n.F("win.q.v4.unpair.confirm.title", [pending]),
                    L10n.Platformize(L10n.T("win.q.v4.unpair.confirm.message")),
                    L10n.T("win.q.v4.unpair.confirm.action"), () => CommandAsync("q_unpair"));
        });
        unpairButton.Foreground = ThemeBrush("RelayDangerBrush");
        unpairButton.IsEnabled = !disabled;
        rows.Add(QRecorderActions(unpairButton));
        rows.Add(Label(L10n.T("win.q.platform.v4.bondNote"), 11.5, true));
        return rows;
    }

    private string QSyncCaption()
    {
        var phase = Text(QBle, "sync_phase", "idle");
        var number = Count(QBle, "sync_recording_number");
        // A negative frame count is clamped to 0, so it never produces progress text.
        var receivedFrames = Math.Max(0, Count(QBle, "sync_received_frames"));
        var totalFrames = Count(QBle, "sync_total_frames");
        var caption = phase switch
        {
            "listing" => L10n.T("win.q.v4.sync.listing"),
            "waiting" => number > 0
                ? L10n.F("win.q.v4.sync.waitingFile", [number])
                : L10n.T("win.q.v4.sync.waiting"),
            "transferring" => L10n.F("win.q.v4.sync.transferring", [number]),
            "repairing" => L10n.F("win.q.v4.sync.repairing", [number]),
            "paused_live" => L10n.T("win.q.v4.sync.pausedLive"),
            "paused" => L10n.T("win.q.v4.sync.paused"),
            "waiting_active" => L10n.T("win.q.v4.sync.waitingActive"),
            "verifying" => L10n.F("win.q.v4.sync.verifying", [number]),
            "confirming" => L10n.F("win.q.v4.sync.confirming", [number]),
            "retry_wait" => number > 0
                ? L10n.F("win.q.v4.sync.retryFile", [number])
                : Count(QBle, "sync_retry_seconds") > 0
                    ? L10n.F("win.q.v4.sync.retryList", [Count(QBle, "sync_retry_seconds")])
                    : L10n.T("win.q.v4.sync.retryManual"),
            "failed" => L10n.F("win.q.v4.sync.failed", [number]),
            "completed" => L10n.F("win.q.v4.sync.done", [Count(QBle, "sync_completed")]),
            "no_recordings" => L10n.T("win.q.v4.sync.empty"),
            _ => ""
        };
        // Progress is appended only for waiting, transferring or repairing with a file number and
        // at least one received frame. With a known total, 150 of 600 gives 25; integer division
        // floors 1 of 3 to 33, and Math.Min caps the value at 100. Without a total, the raw frame
        // count is shown instead.
        if (number > 0 && phase is "waiting" or "transferring" or "repairing")
        {
            caption += receivedFrames > 0
                ? " · " + (totalFrames > 0
                    ? L10n.F("win.q.v4.sync.progress", [Math.Min(100, receivedFrames * 100 / totalFrames)])
                    : L10n.F("win.q.v4.sync.receivedFrames", [receivedFrames]))
                : "";
        }
        return caption;
    }

    // No paired peer yet.
    private List<UIElement> QUnpairedRecorderRows()
    {
        // The intro and any failure or encryption notices come first. Discovered devices are
        // listed only while scanning, and the scan button always comes last.
        var rows = new List<UIElement>();
        var disabled = Flag(state, "busy");
        var intro = Label(
            L10n.Platformize(L10n.T("win.q.v4.intro.caption")),
            11.5, true);
        intro.LineHeight = 16;
        rows.Add(intro);

        // A non-empty pairing_failure text is shown inside the notice as its argument.
        var failure = Text(QBle, "pairing_failure");
        if (failure.Length > 0)
        {
            rows.Add(QRecorderNotice(L10n.F("win.q.v4.pair.failed", [failure]), true));
        }
        if (Flag(QBle, "encryption_problem"))
        {
            rows.Add(QRecorderNotice(L10n.T("win.q.platform.v4.encryption"), true));
        }

        var scanning = Flag(QBle, "scanning");
        if (scanning)
        {
            // With scanning on but no devices yet, a spinner row shows instead of the list.
            var devices = (QBle["devices"] as JsonArray) ?? [];
            if (devices.Count == 0)
            {
                var searching = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
                searching.Children.Add(new ProgressRing { Width = 14, Height = 14, IsActive = true });
                searching.Children.Add(Label(L10n.T("win.q.pair.empty"), 11.5, true));
                rows.Add(searching);
            }
            else
            {
                foreach (var device in devices)
                {
                    rows.Add(DiscoveredRow(device, disabled));
                }
                rows.Add(Label(L10n.T("win.q.platform.v4.pairPrompt"), 11.5, true));
            }
        }

        // scanning is captured at build time, so the same button starts or stops the scan
        // according to this snapshot.
        var scanButton = Button(L10n.T(scanning ? "win.q.pair.stopScan" : "win.q.pair.scan"),
            () => CommandAsync(scanning ? "q_scan_stop" : "q_scan"));
        scanButton.IsEnabled = !disabled;
        rows.Add(QRecorderActions(scanButton));
        return rows;
    }

    private StackPanel DiscoveredRow(JsonNode device, bool busy)
    {
        // A missing compatibility value counts as "legacy". Only "compatible" enables the connect
        // button; every other value also dims the rows to 0.6.
        var compatibility = Text(device, "compatibility", "legacy");
        var compatible = compatibility == "compatible";
        var name = Text(device, "name");
        var note = compatibility switch
        {
            "legacy" => L10n.T("win.q.v4.pair.legacy"),
            "incompatible" => L10n.F("win.q.v4.pair.incompatible", [Text(device, "revision")]),
            _ => Flag(device, "has_pending") ? L10n.T("win.q.v4.pair.hasPending") : ""
        };
        // Empty parts are dropped so no stray separator appears. A compatible device with no
        // pending recordings and an rssi of -62 shows just "-62 dBm".
        var status = string.Join(" · ",
            new[] { note, Count(device, "rssi") + " dBm" }.Where(part => part.Length > 0));
        var address = Text(device, "address");
        // The advertised address is sent as the id of the pair command.
        var connect = Button(L10n.T("win.q.pair.connect"), () => CommandAsync("q_pair", id: address));
        connect.IsEnabled = compatible && !busy;
        var device_rows = new StackPanel();
        device_rows.Children.Add(Row(name.Length > 0 ? name : L10n.T("win.q.unknownDevice"),
            status, connect));
        device_rows.Children.Add(Row(L10n.T("win.q.bluetoothAddress.title"), "", QMono(QBluetoothAddress(address))));
        if (!compatible)
        {
            device_rows.Opacity = 0.6;
        }
        return device_rows;
    }
}
