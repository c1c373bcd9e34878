/*
 * Renders the Relay Q developer page and the rows behind its tabs, all read from the QBle model:
 * device identity and remotes, sync and purge controls, the remote recording test and the
 * diagnostics disclosures. Each tab or disclosure button only updates qDevTab or qDevDiagnostic
 * and calls Render, so the page is rebuilt rather than patched. QFirmwareFocusData folds every
 * firmware-relevant value into one comparable string. SetQFirmwareShell collapses the sidebar for
 * the firmware surface, and RefreshQFirmwarePercentage updates transfer progress in place between
 * renders.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;
namespace Relay.Settings;

public partial class MainWindow : Window
{
    void QDeveloperPage()
    {
        Page.Margin = new(36, 6, 36, 24); Page.Spacing = 16;
        // Going back records in qFirmwareDismissed whether a firmware update is still ongoing,
        // then switches to the home view.
        var back = Button("‹  Relay Q", () => { qFirmwareDismissed = QFirmwareOngoing; ShowQView(QView.Home); return Task.CompletedTask; });
        QQuiet(back); Page.Children.Add(back); Page.Children.Add(QTitle(QT("settings.relayQ.section.developer")));
        var tabs = new WrappingPanel();
        foreach (var tab in Enum.GetValues<QDevTab>())
        {
            var item = Button(QDevTitle(tab), () => { qDevTab = tab; Render(); return Task.CompletedTask; });
            item.Margin = new(0, 0, 6, 6);
            // The selected tab gets accent colours, semibold text and a "selected" item status for
            // accessibility tools; the others are styled quiet with an empty status.
            if (qDevTab == tab)
            {
                item.Background = ThemeBrush("RelayAccentTintBrush");
                item.Foreground = ThemeBrush("RelayAccentBrush");
                item.FontWeight = FontWeights.SemiBold;
            }
            else QQuiet(item);
            AutomationProperties.SetItemStatus(item, qDevTab == tab ? QT("onboarding.skills.card.selected") : "");
            tabs.Children.Add(item);
        }
        Page.Children.Add(tabs);
        switch (qDevTab)
        {
            case QDevTab.Device: Section(QDevTitle(qDevTab), QDeviceInfoRows().ToArray()); break;
            case QDevTab.Firmware: QFirmwareSection(false); Section(QT("settings.relayQ.dev.repair.title"), Row(QT("settings.relayQ.repair.enter.action"), QT("settings.relayQ.dev.repair.caption"), QSafeModeButton(1, "enter"))); break;
            case QDevTab.Stand: QStandPairingSection(); break;
            case QDevTab.Diagnostics:
                QDeviceLogSection();
                // Only one disclosure is open at a time: clicking the open one sets qDevDiagnostic
                // to "" and closes it, and clicking another replaces it. Sessions get their own
                // section, the log uses the diagnostics rows, and the two debug ids go through
                // QDebugRows.
                foreach (var (id, key) in new[] { ("debug_status", "win.q.v4.debug.status.title"), ("debug_conformance", "win.q.v4.debug.conformance.title"), ("debug_sessions", "win.q.v4.debug.sessions.title"), ("log", "win.q.log.title") })
                {
                    var isOpen = qDevDiagnostic == id;
                    Page.Children.Add(QDisclosure(QT(key), () => { qDevDiagnostic = isOpen ? "" : id; Render(); return Task.CompletedTask; }, isOpen));
                    if (isOpen) {
                        if (id == "debug_sessions") {
                            QSessionsSection();
                        } else
                            Page.Children.Add(QRows(id == "log" ? QDiagnosticsRows() : QDebugRows(id, "win.q.v4.debug.status.empty")));
                    }
                }
                break;
            default:
                // The remaining tabs, Sync and Recording, need a ready BLE link. Without one, the
                // page shows only a connection-required message.
                if (!QBleReady) { Page.Children.Add(Label(QFirmwareCopy("connectionRequired"), 14, true)); break; }
                if (qDevTab == QDevTab.Sync) Section(QDevTitle(qDevTab), QSyncRows().ToArray());
                else Section(QDevTitle(qDevTab), QRecordingRow());
                break;
        }
    }
    /// <summary>The paired-information rows owned by Relay Q → Device:
    /// Bluetooth address, advertised name, acoustic mode, compatibility and
    /// encryption notices, and the connection state of each remote.</summary>
    List<UIElement> QDeviceInfoRows()
    {
        var rows = new List<UIElement>();
        var configured = Text(QBle, "paired_address");
        rows.Add(Row(L10n.T("win.q.bluetoothAddress.title"), "", QMono(QBluetoothAddress(configured))));
        var advertisedName = Text(QBle, "paired_name");
        if (advertisedName.Length > 0) rows.Add(Row(QT("settings.relayQ.dev.advertisedName"), "", QMono(advertisedName)));
        var state = Flag(QBle, "capturing") ? "settings.relayQ.acoustic.recording" : "settings.relayQ.acoustic.current";
        // A missing acoustic_mode maps to -1 and so to the unknown label, keeping it apart from
        // mode 0.
        var mode = (QBle?["acoustic_mode"] == null ? -1 : Count(QBle, "acoustic_mode")) switch { 0 => "settings.relayQ.acoustic.gripNear", 1 => "settings.relayQ.acoustic.wearable", 2 => "settings.relayQ.acoustic.dockAlwaysOn", _ => "settings.relayQ.gripState.unknown" };
        // While capturing, the row title switches to the recording label and the caption shows the
        // frozen text.
        rows.Add(Row(L10n.T(state), Flag(QBle, "capturing") ? L10n.T("settings.relayQ.acoustic.frozen") : "", Label(L10n.T(mode), 12, false)));
        var incompatible = Text(QBle, "handshake_failure");
        // A handshake failure takes precedence. The incompatible reason is used only when there is
        // none and readiness is "incompatible".
        if (incompatible.Length == 0 && Text(QBle, "readiness") == "incompatible") incompatible = Text(QBle, "incompatible_reason");
        if (incompatible.Length > 0) rows.Add(QRecorderNotice(L10n.F("win.q.v4.incompatible", incompatible), true));
        if (Flag(QBle, "encryption_problem")) rows.Add(QRecorderNotice(L10n.T("win.q.platform.v4.encryption"), true));
        if (QBle?["accessories"] is JsonArray accessories && accessories.Count > 0)
        {
            var chips = new StackPanel { Spacing = 2 };
            foreach (var item in accessories)
            {
                // Each accessory becomes one line, named stand or grip from its stand flag and
                // connected or away from its connected flag.
                var kind = L10n.T(Flag(item, "stand") ? "win.q.v4.remote.stand" : "win.q.v4.remote.grip");
                var connected = Flag(item, "connected"); var status = L10n.T(connected ? "win.q.v4.remote.connected" : "win.q.v4.remote.away");
                chips.Children.Add(Label(kind + " · " + status, 12, !connected));
            }
            rows.Add(Row(L10n.T("win.q.v4.remote.title"), "", chips));
        }
        return rows;
    }

    /// <summary>The Sync rows: storage, work pending on the device and locally,
    /// a sync request, and the review of an unrecoverable recording removal.
    /// Acoustic capture mode is not listed here; it is shown under Device.</summary>
    List<UIElement> QSyncRows()
    {
        var rows = new List<UIElement>();
        // Storage and pending counts appear only once the device has reported status; the sync and
        // purge actions below are always added.
        if (Flag(QBle, "has_status"))
        {
            var storage = Count(QBle, "storage"); var warning = Flag(QBle, "storage_warning");
            // A negative storage value shows as "—".
            var storageText = Label(storage >= 0 ? storage + "%" : "—", 12, false);
            if (warning) storageText.Foreground = ThemeBrush("RelayDangerBrush");
            rows.Add(Row(L10n.T("win.q.v4.storage.title"), "", storageText));
            if (warning) rows.Add(QRecorderNotice(L10n.T("win.q.v4.storageHigh"), true));
            var pending = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // A missing device count reads as -1 and shows the unavailable text instead of a
            // number.
            var deviceCount = QBle?["sync_device_pending"]?.GetValue<long>() ?? -1;
            pending.Children.Add(Label(deviceCount < 0 ? L10n.T("settings.relayQ.v4.pending.unavailable") : deviceCount.ToString(), 12, false));
            if (Flag(QBle, "sync_receiving"))
                pending.Children.Add(new ProgressRing { Width = 14, Height = 14, IsActive = true });
            rows.Add(Row(L10n.T("settings.relayQ.v4.pending.device"), "", pending));
            var localCount = QBle?["sync_local_pending"]?.GetValue<int>() ?? -1;
            // A missing local count reads as -1 and shows the unknown text. When
            // purge_before_count is set, a known count uses the beforeCount wording instead of a
            // bare number.
            rows.Add(Row(L10n.T("settings.relayQ.v4.pending.local"), QSyncCaption(),
                Label(localCount < 0 ? L10n.T("settings.relayQ.v4.pending.unknown")
                    : Flag(QBle, "purge_before_count") ? L10n.F("settings.relayQ.purge.beforeCount", localCount) : localCount.ToString(), 12, false)));
        }
        var delete = Button(L10n.T("win.q.v4.sync.now"), () => CommandAsync("q_sync_now"));
        // Sync now is blocked in several cases: a purge needs reconnecting, a backfill is not
        // idle, the device is in standby, the purge is in an active phase, or reconciliation is
        // pending with no retry offered.
        delete.IsEnabled = !Flag(QBle, "purge_needs_reconnect") && Text(QBle, "backfill", "idle") == "idle"
            && !Flag(QBle, "standby")
            && Text(QBle, "purge_phase", "idle") is not ("stopping" or "deleting" or "stopped" or "preparing" or "confirmation" or "submitting" or "awaiting_result")
            && (!Flag(QBle, "purge_needs_reconciliation") || Flag(QBle, "purge_retry_reconciliation"));
        rows.Add(QRecorderActions(delete));
        var phase = Text(QBle, "purge_phase");
        // Review and confirmation both offer confirm and cancel, and confirmation uses the
        // scope-changed wording. Confirm sends purge_prepare_id, formatted with the invariant
        // culture, as its id.
        if (phase is "review" or "confirmation")
        {
            var prepareId = Count(QBle, "purge_prepare_id").ToString(System.Globalization.CultureInfo.InvariantCulture);
            rows.Add(QRecorderNotice(phase == "confirmation" ? L10n.F("settings.relayQ.purge.scopeChanged", (long)Count(QBle, "purge_count"))
                : Flag(QBle, "purge_scope_known") ? L10n.F("win.q.purge.scope", Count(QBle, "purge_count")) : L10n.T("settings.relayQ.purge.scopeUnknown"), true));
            var confirm = Button(L10n.T("win.q.purge.confirm"), () => CommandAsync("q_purge_confirm", id: prepareId));
            confirm.Foreground = ThemeBrush("RelayDangerBrush");
            rows.Add(QRecorderActions(confirm, Button(L10n.T("win.q.purge.cancel"), () => CommandAsync("q_purge_cancel"))));
        }
        else
        {
            var prepare = Button(L10n.T("win.q.purge.prepare"), () => CommandAsync("q_purge_prepare"));
            // Preparing needs can_prepare_purge and is blocked only when the local pending count
            // is known to be exactly 0; a missing count leaves it enabled.
            prepare.IsEnabled = Flag(QBle, "can_prepare_purge") && !(QBle?["sync_local_pending"]?.GetValue<int>() is 0);
            rows.Add(QRecorderActions(prepare));
            if (phase is "stopping" or "preparing") rows.Add(QRecorderActions(Button(L10n.T("win.q.purge.cancel"), () => CommandAsync("q_purge_cancel"))));
            if (!Flag(QBle, "purge_stop_supported")) rows.Add(Label(L10n.T("win.q.purge.unsupported"), 12, true));
            // Maps the phase to a status line, and idle or unlisted phases show none. "unknown"
            // shows the unresolved text while reconciliation is still needed, and the reconciled
            // text otherwise.
            var statusKey = phase switch { "stopping" => "win.q.purge.stopping", "stop_failed" => "win.q.purge.stop_failed", "preparing" => "win.q.purge.preparing",
                "awaiting_result" => "settings.relayQ.purge.awaitingResult", "deleting" or "submitting" => "win.q.purge.deleting", "succeeded" => "win.q.purge.succeeded",
                "failed" => "win.q.purge.failed", "expired" => "win.q.purge.expired", "unknown" => Flag(QBle, "purge_needs_reconciliation") ? "win.q.purge.unknown" : "win.q.purge.reconciled", _ => null };
            if (statusKey != null) rows.Add(Label(L10n.T(statusKey), 12, true));
        }
        return rows;
    }
    Grid QRecordingRow()
    {
        var streaming = Flag(QBle, "streaming");
        var button = Button(L10n.T(streaming ? "win.q.remoteTest.stop" : "win.q.remoteTest.start"), () => CommandAsync(streaming ? "q_remote_stop" : "q_remote_start"));
        // A running stream can always be stopped. Starting needs the same purge conditions as Sync
        // now, but not its backfill, standby or reconciliation checks.
        button.IsEnabled = streaming || (!Flag(QBle, "purge_needs_reconnect") && Text(QBle, "purge_phase", "idle") is not ("stopping" or "deleting" or "stopped" or "preparing" or "confirmation" or "submitting" or "awaiting_result"));
        return Row(QT("settings.relayQ.dev.remote.title"), QT("settings.relayQ.dev.remote.caption"), button);
    }

    // Localized firmware copy lookup.
    static string Fw(string key) => QT("settings.relayQ.fw." + key);

    // Joins every firmware-relevant value into one comparable key.
    string QFirmwareFocusData()
    {
        var remotes = QBle?["accessories"] as JsonArray;
        // Values are joined with "|", so comparing two results detects a change in any of them.
        // JSON nodes enter in string form and remotes as type/bound/connected triples. Battery
        // readings join only when firmware_phase is 0 or 7 to 9, so in other phases battery
        // changes alone leave the key unchanged.
        return string.Join("|", Text(QBle, "paired_address"), QBleReady, QFirmwareOngoing,
            QBle?["firmware_connected"], QBle?["firmware_phase"], QBle?["firmware_state"], QBle?["firmware_size"], QBle?["firmware_busy"],
            QBle?["firmware_fetching"], QBle?["firmware_error"], QBle?["firmware_confirming_dock"],
            QBle?["firmware_system_available"], QBle?["firmware_system_state"], QBle?["firmware_system_authorized"], QBle?["firmware_system_actions"], QBle?["firmware_system_block"], QBle?["firmware_system_active_target"], QBle?["firmware_system_included_mask"], QBle?["firmware_system_applicable_mask"], QBle?["firmware_system_confirmed_mask"], QBle?["firmware_system_version"], QBle?["firmware_system_build_version"], QBle?["firmware_selected_system_version"],
            QBle?["firmware_version"], QBle?["firmware_build_version"], QBle?["firmware_notes"], QBle?["firmware_message"],
            QBle?["firmware_manual_package_sha256"], QBle?["firmware_history_url"], QBle?["physical_grip_attached"], Flag(QBle, "has_status"), Flag(QBle, "capturing"), Flag(QBle, "streaming"), Count(QBle, "pending") > 0, QBle?["stand_pairing"]?["blocks_other_operations"], QRepairBoot,
            remotes != null ? string.Join(",", remotes.Select(item => $"{Count(item, "remote_type")}/{Flag(item, "bound")}/{Flag(item, "connected")}")) : "",
            Count(QBle, "firmware_phase") is 0 or (>= 7 and <= 9) ? QBatteryReadingText(1) + "/" + QBatteryReadingText(2) : "");
    }
    // In safe boot the firmware surface is focused while a package is fetched or transferred;
    // otherwise only on the firmware view once an update is submitted or followed, or no version is known.
    bool QFirmwareFocused => QRepairBoot
        ? (Flag(QBle, "firmware_fetching") || (Count(QBle, "firmware_size") > 0 && Count(QBle, "firmware_phase") is >= 1 and <= 6))
        : qView == QView.Firmware && (qFirmwareSubmitted || qFirmwareFollowed || Text(QBle, "firmware_version").Length == 0);

    /// <summary>Collapses the 192pt sidebar column while the firmware surface owns the workspace,
    /// and shifts the title-bar backdrop with it; restoring brings the column back.</summary>
    void SetQFirmwareShell(bool focused)
    {
        var width = focused ? 0 : 192;
        // Layout is touched only when the width actually differs, so repeated calls in the same
        // focus state change nothing.
        if (Root.ColumnDefinitions[0].Width.Value != width)
        {
            Root.ColumnDefinitions[0].Width = new(width);
            SidebarGrid.Visibility = focused ? Visibility.Collapsed : Visibility.Visible;
            TitleBarBackdrop.Margin = new(width, 0, 0, 0);
        }
    }

    /// <summary>Updates the live transfer progress controls from the latest BLE model
    /// without re-rendering the page.</summary>
    void RefreshQFirmwarePercentage()
    {
        // Nothing happens until both controls exist and a positive size is known, which also keeps
        // the division below from dividing by zero.
        if (qFirmwareBar == null || qFirmwarePercentage == null) return;
        var size = Count(QBle, "firmware_size");
        if (size <= 0) return;

        // Received bytes are clamped to 0..size and floored, so the bar never passes 100. For
        // example, 1,500 of 4,000 gives 37.5, shown as 37%.
        var expected = (int)Math.Floor(100d * Math.Clamp(Count(QBle, "firmware_received"), 0, size) / size);
        qFirmwareBar.Value = expected;
        qFirmwarePercentage.Text = $"{expected}%";
    }
}
