/*
 * Runs the recorder pairing page and switches between Q views. Signature methods turn the relevant
 * `QBle` state into strings, so a change in any listed value gives a different signature.
 * `ChangeQView` handles enter and leave side effects, including resetting firmware request fields
 * and starting or stopping the pairing loop. `BeginQPair` starts `RunQPairAsync`, which starts a
 * scan and polls every 650 ms. The loop auto-pairs a lone compatible device once, raises a trouble
 * flag after ten seconds and navigates on once paired and ready. `QPairContent` renders from the
 * same state plus the loop's `qPairTried` and `qTrouble`.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.System;
using Automation = Microsoft.UI.Xaml.Automation;
using Controls = Microsoft.UI.Xaml.Controls;
using Media = Microsoft.UI.Xaml.Media;

namespace Relay.Settings;

public sealed partial class MainWindow : Window
{

    // Capability and per-device diagnostics are part of the signature,
    // so a capability or diagnosis change alone still re-renders the open page.
    private string QPairPageData()
    {
        // A missing pairing_recovery yields a null element, which string.Join writes as an empty
        // field.
        string[] scalars =
        [
            QBlePaired.ToString(), QBleReady.ToString(), QBleLink,
            Flag(QBle, "scanning").ToString(), QRepairBoot.ToString(), Flag(QBle, "bluetooth_unavailable").ToString(),
            Flag(QBle, "encryption_problem").ToString(),
            QBle?["pairing_recovery"]?.ToJsonString(), Text(QBle, "pairing_failure", ""),
        ];
        var lines = QPairCandidates().Select(d => string.Join(',',
            Text(d, "address", ""), Text(d, "name", ""), Text(d, "compatibility", ""), Flag(d, "needs_repair").ToString(),
            QSignalLevel(d))); // banded, not raw rssi, so the byproduct tremor cannot redraw the picker
        // Scalars are joined with "|" and devices with ";", in QPairCandidates order, so a
        // reordering also changes the signature.
        return string.Join('|', scalars) + "|" + string.Join(";", lines);
    }

    private string QSettingsPageData()
    {
        // Priority: the firmware view (outside repair boot), then repair boot's whole QBle JSON,
        // then the developer view for developers, then the pairing signature while unpaired or on
        // the pair view. Only otherwise does the paired-settings signature below apply.
        if (qView == QView.Firmware && !QRepairBoot) return QFirmwareFocusData();
        if (QRepairBoot) return QBle?.ToJsonString() ?? "";
        if (qView == QView.Developer && QDeveloper) return QDeveloperData();
        if (!QBlePaired || qView == QView.Pair) return QPairPageData();
        string[] values =
        [
            Text(QBle, "paired_address", ""), Text(QBle, "paired_name", ""), QBleLink,
            QBleReady.ToString(), Flag(QBle, "has_status").ToString(), QBle?["physical_grip_attached"]?.ToString() ?? "",
            Flag(QBle, "streaming").ToString(), Flag(QBle, "standby").ToString(),
            Flag(QBle, "encryption_problem").ToString(), Text(QBle, "handshake_failure", ""), Text(QBle, "readiness", ""),
            QBle?["pairing_recovery"]?.ToJsonString() ?? "", QInstalledVersion, Text(QBle, "firmware_version", ""),
            Text(QBle, "firmware_build_version", ""),
            QFirmwareOngoing.ToString(), Flag(QBle, "firmware_connected").ToString(), Flag(QBle, "firmware_fetching").ToString(),
            Flag(QBle, "firmware_busy").ToString(), Text(QBle, "firmware_message", ""),
            Flag(QBle?["stand_pairing"], "blocks_other_operations").ToString(),
            QChargingState().ToString(), QFirmwareBatteryText(1), QFirmwareBatteryText(2), QFirmwareBatteryText(3),
        ];
        return string.Join('|', values);
    }

    /// <summary>Recorder background at the same height in every pose, transparent outside it.</summary>
    private Controls.Image QDevicePoster(string pose, bool dark)
    {
        // Bitmaps are cached by pose and theme. Example: pose "upright" in dark mode uses key
        // "upright-dark" and loads the PNG of that name from the RelayQ assets once. The image
        // ignores input and is hidden from the control view of accessibility tools.
        string key = pose + (dark ? "-dark" : "-light");
        if (!qPosters.TryGetValue(key, out var bitmap)) qPosters[key] = bitmap = new Media.Imaging.BitmapImage(new Uri("ms-appx:///Assets/RelayQ/" + key + ".png"));
        var image = new Controls.Image { Source = bitmap, Stretch = Stretch.Uniform, IsHitTestVisible = false };
        Automation.AutomationProperties.SetAccessibilityView(image, Automation.Peers.AccessibilityView.Raw);
        return image;
    }

    /// <summary>
    /// Wraps the poster for the pose in QStage, passing the stage options through unchanged.
    /// </summary>
    private Controls.Grid? QDeviceStage(string pose, double height, bool dark, bool breathing = false, bool fillHeight = false, string cue = "", QPower power = default)
        => QStage(QDevicePoster(pose, dark), pose, dark, height, breathing, fillHeight, cue, power);

    /// <summary>
    /// The poster is positioned manually on a canvas each time the canvas resizes. Its optional
    /// hold cue is pinned to fixed fractions of the poster's size.
    /// </summary>
    private Controls.Grid QPairingIllustration(bool showButtonCue)
    {
        var root = new Controls.Grid { Name = "QPairingIllustration", IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Top };
        var canvas = new Controls.Canvas();
        var poster = QDevicePoster("standing", comfortTheme == "Dark");
        canvas.Children.Add(poster);
        root.Children.Add(canvas);
        var cue = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal, Spacing = 5 };
        if (showButtonCue)
        {
            cue.Children.Add(new Controls.Border { Width = 22, Height = 1, VerticalAlignment = VerticalAlignment.Center, Background = ThemeBrush("RelayAccentBrush") });
            cue.Children.Add(Label(QT("settings.relayQGuideV2.hot.fn.hold"), 12, false));
            canvas.Children.Add(cue);
        }
        // Frame the stretched recorder directly.
        canvas.SizeChanged += (_, e) =>
        {
            double width = e.NewSize.Width, height = e.NewSize.Height;
            // The side is 1.35 times the smaller canvas dimension, capped at 520, and centred, so
            // it can overflow the edges. Example: on a 400×300 canvas, size is 405, left is -2.5
            // and top is -52.5.
            double size = Math.Min(520, Math.Min(width, height) * 1.35);
            double left = (width - size) / 2, top = (height - size) / 2;
            poster.Width = poster.Height = size;
            Controls.Canvas.SetLeft(poster, left);
            Controls.Canvas.SetTop(poster, top);
            if (showButtonCue)
            {
                // Measured with unbounded space to learn its natural size. That size then clamps
                // the cue's left edge so it never runs past the canvas's right side, and centres
                // it vertically on its anchor.
                cue.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
                Controls.Canvas.SetLeft(cue, Math.Clamp(left + size * 0.467, 0, Math.Max(0, width - cue.DesiredSize.Width)));
                Controls.Canvas.SetTop(cue, top + size * 0.707 - cue.DesiredSize.Height / 2);
            }
        };
        return root;
    }

    /// <summary>
    /// Content goes on the left and the device stage plus optional actions on the right. The column
    /// weights are 0.9:1 for onboarding and 1.35:1 otherwise. Onboarding always uses the dark
    /// poster.
    /// </summary>
    private Controls.Grid QDeviceLayout(
        Controls.StackPanel content,
        bool onboarding = false,
        FrameworkElement? actions = null,
        string cue = "")
    {
        var stage = QDeviceStage("upright", onboarding ? 380 : 380, onboarding || comfortTheme == "Dark", fillHeight: true, cue: cue);
        var device = new Controls.StackPanel { Spacing = 22, VerticalAlignment = VerticalAlignment.Center };
        device.Children.Add(stage!);
        if (actions is not null) device.Children.Add(actions);
        var layout = new Controls.Grid { ColumnSpacing = 20, RowSpacing = 8 };
        layout.ColumnDefinitions.Add(new() { Width = new GridLength(onboarding ? .9 : 1.35, GridUnitType.Star) });
        layout.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new() { Height = GridLength.Auto });
        content.VerticalAlignment = VerticalAlignment.Center;
        Controls.Grid.SetColumn(device, 1);
        layout.Children.Add(content);
        layout.Children.Add(device);
        // Below the informational column's two-column minimum, keep each region intact and stack
        // the artwork above its explanation instead of crushing both beside one another.
        layout.SizeChanged += (_, e) =>
        {
            // Below 480 px, the device moves to row 1 spanning both columns, the content spans
            // both as well, and the stage shrinks from 380 to 180.
            bool narrow = e.NewSize.Width < 480;
            Controls.Grid.SetColumn(device, narrow ? 0 : 1);
            Controls.Grid.SetColumnSpan(device, narrow ? 2 : 1);
            Controls.Grid.SetRow(device, narrow ? 1 : 0);
            Controls.Grid.SetColumnSpan(content, narrow ? 2 : 1);
            stage!.Height = narrow ? 180 : 380;
        };
        return layout;
    }

    private void ChangeQView(QView next)
    {
        // Re-selecting the current view does nothing, so enter and leave side effects run only on
        // a real change.
        if (qView == next) return;
        // Set only when arriving home from the guide, pair or talk views.
        qGuideLanding = next == QView.Home && qView is QView.Guide or QView.Pair or QView.Talk;
        // Runs before qView changes, so EndQPair can still stop the scan while the old view is
        // current.
        if (qView == QView.Pair) EndQPair();
        if (qView is QView.Pair or QView.Talk or QView.Send && next is not (QView.Pair or QView.Talk)) EndQPractice();
        // Entering or leaving Firmware drops any recorded request, expected version and progress
        // references, so each visit starts from no submitted update.
        if (next == QView.Firmware || qView == QView.Firmware)
        {
            qFirmwareCommitted = qFirmwareSubmitted = qFirmwareFollowed = false;
            qFirmwareExpected = qFirmwareTarget = "";
            qFirmwareBar = null;
            qFirmwarePercentage = null;
        }
        qView = next;
        // New activities start only after qView holds the new value.
        if (next == QView.Pair) BeginQPair();
        if (next == QView.Talk) BeginQPractice();
    }

    private void ShowQView(QView next)
    {
        ChangeQView(next);
        Render();
        // Scrolls back to the top without animation after the new page is rendered.
        PageScroll.ChangeView(null, 0, null, true);
    }

    private void BeginQPair()
    {
        // Any earlier loop is cancelled first. Clearing the tried addresses and the trouble flag
        // gives the new run a fresh ten-second window and one new auto-pair attempt per address.
        qPairRun?.Cancel();
        qPairRun?.Dispose();
        qPairRun = new CancellationTokenSource();
        qPairTried.Clear();
        qTrouble = false;
        _ = RunQPairAsync(qPairRun.Token);
    }

    private void EndQPair(bool stopScan = true)
    {
        // Nothing to stop when no loop is running.
        if (qPairRun is null) return;
        qPairRun.Cancel();
        qPairRun.Dispose();
        qPairRun = null;
        // The scan is stopped only while a recorder is available and unpaired. In repair boot it
        // is stopped only when the firmware is neither busy nor fetching.
        if (stopScan && QRecorderAvailable && !QBlePaired && (!QRepairBoot
            || (!Flag(QBle, "firmware_busy") && !Flag(QBle, "firmware_fetching"))))
            _ = CommandAsync("q_scan_stop");
    }

    private async Task RunQPairAsync(CancellationToken token)
    {
        try
        {
            // Scanning starts only when not paired and not in repair boot.
            if (!QBlePaired && !QRepairBoot) await CommandAsync("q_scan");
            var started = Environment.TickCount64;
            while (!token.IsCancellationRequested && !closed)
            {
                // Repair boot only idles, polling until it ends or the loop is cancelled.
                if (QRepairBoot)
                {
                    await Task.Delay(650, token);
                    continue;
                }
                if (QBlePaired && QBleReady)
                {
                    // Waits 1600 ms and checks again, so a momentary ready state does not trigger
                    // navigation. The loop ends after moving on to the onboarding test or the talk
                    // view.
                    await Task.Delay(1600, token);
                    if (!QBleReady || !QBlePaired) continue;
                    if (NeedsOnboarding)
                    {
                        SetQWelcome(QWelcome.Test);
                        break;
                    }
                    ShowQView(QView.Talk);
                    break;
                }
                // Connect once, silently, to the only compatible recorder. Nearby devices are
                // not an invitation for this window to take ownership of the wrong one.
                if (QBle?["devices"] is JsonArray { Count: 1 } devices
                    && Flag(QBle, "scanning") && QBleLink == "scanning"
                    && !Flag(state, "busy")
                    && !Flag(QBle, "bluetooth_unavailable") && Text(QBle, "pairing_failure", "").Length == 0
                    && QPairable(devices[0]!))
                {
                    var address = Text(devices[0], "address", "");
                    // HashSet.Add returns false for a repeat, so each address gets one automatic
                    // attempt per run; BeginQPair clears the set.
                    if (address.Length > 0 && qPairTried.Add(address)) await CommandAsync("q_pair", "only_candidate", JsonValue.Create(true), address);
                }
                // Ten seconds after the loop starts, the trouble flag is set once and the page
                // re-renders to show help.
                if (!qTrouble && Environment.TickCount64 - started >= 10_000)
                { qTrouble = true; Render(); }
                await Task.Delay(650, token);
            }
        }
        catch (OperationCanceledException) { }
    }

    private static bool QPairable(JsonNode device)
        => Text(device, "compatibility", "") == "compatible" && !Flag(device, "needs_repair");

    private Controls.StackPanel QPairContent()
    {
        var panel = new Controls.StackPanel { Spacing = 12 };
        var devices = QBle?["devices"] as JsonArray ?? [];
        bool blocked = Flag(QBle, "bluetooth_unavailable");
        string failure = Text(QBle, "pairing_failure", "");
        // Connecting means the single listed device has already been tried and the trouble timeout
        // has not fired.
        bool connecting = devices.Count == 1 && qPairTried.Contains(Text(devices[0], "address", "")) && !qTrouble;
        bool recordingConnection = QBleLink is "connecting" or "connected" || QBlePaired;
        // Title priority runs from Bluetooth unavailable, to connected and ready, to failure, to
        // connection under way, to a lone unpairable device (repair or firmware issue), to found
        // and connecting, and finally to the generic title.
        string title = blocked ? "win.q.bluetooth.unavailable"
            : QBleReady && QBlePaired ? "settings.relayQGuideV2.pair.connected"
            : failure.Length > 0 ? "settings.relayQGuideV2.pair.failed.title"
            : recordingConnection ? "onboarding.relayQ.pair.status.connecting"
            : devices.Count == 1 && !QPairable(devices[0]!)
                ? (Flag(devices[0], "needs_repair") ? "settings.relayQ.repair.title" : "onboarding.relayQ.pair.issue.firmware.title")
            : connecting ? "settings.relayQGuideV2.pair.title.found"
            : "settings.relayQGuideV2.pair.title";
        // When every listed device is pairable and no other state applies, the title shows the
        // device count instead.
        panel.Children.Add(QTitle(devices.Count > 0 && !connecting && !blocked && !recordingConnection && failure.Length == 0
            && devices.All(QPairable)
            ? L10n.F("settings.relayQGuideV2.pair.title.several", devices.Count) : QT(title)));
        if (blocked)
        {
            panel.Children.Add(Button(QT("settings.relayQ.bluetooth.off.action"), async () => await Launcher.LaunchUriAsync(new("ms-settings:bluetooth"))));
        }
        else if (failure.Length > 0)
        {
            panel.Children.Add(Label(Flag(QBle, "encryption_problem") ? QT("win.q.platform.v4.encryption") : QT("settings.relayQGuideV2.pair.red"), 14, true));
        }
        else if (QBleReady && QBlePaired)
        {
            panel.Children.Add(Label(QT("settings.relayQGuideV2.pair.body.connected"), 14, false));
        }
        else if (recordingConnection)
        {
            panel.Children.Add(Label(QT("win.q.platform.v4.pairPrompt"), 14, false));
            // Recovery rows appear only while a connection is under way.
            foreach (var row in QCorePairingRecoveryRows()) panel.Children.Add(row);
        }
        else if (devices.Count > 0)
        {
            if (devices.Count > 1) panel.Children.Add(Label(QT("settings.relayQGuideV2.pair.several"), 15, true));
            var rows = new List<UIElement>();
            foreach (var device in QPairCandidates())
            {
                var address = Text(device, "address", "");
                bool repair = Flag(device, "needs_repair");
                // Repair is offered directly only outside onboarding and for a compatible device.
                // While state is busy, every connect button is disabled.
                bool directRepair = repair && !NeedsOnboarding && Text(device, "compatibility", "") == "compatible";
                var button = Button(QT(repair ? "settings.relayQ.repair.connect" : "settings.relayQGuideV2.pair.connect"), () => CommandAsync(repair ? "q_repair_connect" : "q_pair", id: address));
                button.IsEnabled = (directRepair || QPairable(device)) && !Flag(state, "busy");
                // Unpairable devices explain why: repair needed (worded differently during
                // onboarding), legacy, or mismatched. A single pairable device shows the prompt,
                // and several show the last four address characters (shorter addresses in full).
                var detail = !QPairable(device)
                    ? QT(Flag(device, "needs_repair") ? (NeedsOnboarding ? "onboarding.relayQ.pair.issue.repair.body" : "settings.relayQ.repair.caption")
                        : Text(device, "compatibility", "") == "legacy" ? "win.q.v4.pair.legacy" : "settings.relayQGuideV2.pair.mismatch")
                    : devices.Count <= 1 ? QT("win.q.platform.v4.pairPrompt")
                    : L10n.F("settings.relayQGuideV2.pair.id", address.Length < 4 ? address : address[^4..]);
                FrameworkElement action = button;
                // Signal bars appear only when choosing among several devices and the level is
                // known (above 0). There are four bars of heights 5, 7, 9 and 11, filled up to the
                // level, with the raw rssi in dBm as tooltip and accessible name.
                if (devices.Count > 1)
                {
                    int level = QSignalLevel(device);
                    if (level > 0)
                    {
                        var band = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                        for (int ordinal = 1; ordinal <= 4; ordinal++)
                            band.Children.Add(new Controls.Border
                            {
                                Width = 3, Height = 3 + ordinal * 2, VerticalAlignment = VerticalAlignment.Bottom, CornerRadius = new(1),
                                Background = ThemeBrush(ordinal <= level ? "RelaySecondaryTextBrush" : "RelayDividerBrush"),
                            });
                        var spoken = $"{Count(device, "rssi")} dBm";
                        Automation.AutomationProperties.SetName(band, spoken);
                        Controls.ToolTipService.SetToolTip(band, spoken);
                        action = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal, Spacing = 8, Children = { band, button } };
                    }
                }
                // An empty device name falls back to a fixed display name.
                rows.Add(QInlineRow(Text(device, "name", "") is { Length: > 0 } n ? n : "Relay Q", detail, action));
            }
            panel.Children.Add(QRows(rows));
        }
        else
        {
            panel.Children.Add(Label(QT("settings.relayQGuideV2.pair.lead"), 15, true));
            var searching = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal, Spacing = 8, Margin = new(0, 8, 0, 0) };
            if (Flag(QBle, "scanning"))
            {
                searching.Children.Add(new Controls.ProgressRing { IsActive = true, Width = 16, Height = 16, Foreground = ThemeBrush("RelayAccentBrush")! });
                searching.Children.Add(Label(QT("settings.relayQGuideV2.pair.searching"), 13, true));
                panel.Children.Add(searching);
            }
            if (qTrouble)
            {
                var trouble = new Controls.StackPanel { Spacing = 8 };
                trouble.Children.Add(Label(QT("settings.relayQGuideV2.pair.trouble.title"), 13, false));
                foreach (var key in new[] { "key", "light", "power" }) trouble.Children.Add(Label(QT("settings.relayQGuideV2.pair.trouble." + key), 12, true));
                panel.Children.Add(Card(trouble));
            }
        }
        // Rescan appears only while unpaired and Bluetooth is blocked, pairing failed, or the
        // trouble timeout fired with no connection under way. It restarts the pairing loop and
        // re-renders at once.
        if (!QBlePaired && (blocked || failure.Length > 0 || (qTrouble && !recordingConnection)))
            panel.Children.Add(Button(QT("settings.relayQGuideV2.pair.rescan"), () => { BeginQPair(); Render(); return Task.CompletedTask; }));
        return panel;
    }
}
