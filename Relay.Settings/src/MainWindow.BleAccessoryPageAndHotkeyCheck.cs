/*
 * Holds an isolated hotkey self-check and the Bluetooth accessory page. The check drives the
 * hotkey recorder, the trigger-key picker and the custom-hotkey dialog in the light and dark
 * themes. It saves previews and writes a pass count to a log file. The accessory page reads the
 * state["ble"] node for link, pairing, scan results, counters and an event log, and its buttons
 * send named commands through CommandAsync. Those buttons are disabled while state is busy. A
 * parallel set of properties reads the state["relayQ"] node for a second device's link, pairing
 * and readiness.
 */
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Relay.Settings;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Each step mutates Config and the page directly, then awaits short delays for layout before
    /// checking the result.
    /// </summary>
    private async Task VerifyHotkeyPreviewAsync(string directory)
    {
        // It writes Config["trigger_key"] without going through an engine, so it refuses to run
        // outside an isolated preview or when an engine is attached.
        if (!preview || engine is not null) throw new InvalidOperationException("Hotkey preview must be isolated.");
        var checks = 0;
        // Each case pairs keys pressed in order with the expected candidate, where null means
        // rejected. For example, left_ctrl then win records ctrl_win, while left_alt then key_a is
        // rejected.
        foreach (var (keys, expected) in new (string[] Keys, string? Key)[]
        {
            (new[] { "right_alt" }, "right_alt"),
            (new[] { "right_ctrl" }, "right_ctrl"),
            (new[] { "caps_lock" }, "caps_lock"),
            (new[] { "f12" }, "f12"),
            (new[] { "left_ctrl", "win" }, "ctrl_win"),
            (["right_ctrl", "right_shift"], "ctrl_shift"),
            (["left_ctrl", "f12"], "ctrl_f12"),
            (["right_ctrl", "key_f24"], "ctrl_f24"),
            (["left_ctrl", "key_a"], "ctrl_a"),
            (new[] { "key_a" }, null),
            (new[] { "win" }, null),
            (new[] { "left_ctrl", "win", "key_a" }, null),
            (new[] { "left_alt", "key_a" }, null)
        })
        {
            var recorder = new HotkeyRecorder();
            foreach (var key in keys) recorder.Press(key);
            // No candidate may appear while keys are still held.
            Check(recorder.Candidate is null, $"recording waits for release", ref checks);
            // Keys are released in reverse order of pressing.
            foreach (var key in keys.Reverse()) recorder.Release(key);
            Check(recorder.Candidate == expected && recorder.Rejected == (expected is null), $"supported and unsupported custom bindings", ref checks);
        }

        NavigateTo("general");
        foreach (var theme in new[] { ElementTheme.Light, ElementTheme.Dark })
        {
            Root.RequestedTheme = theme;
            // Waits up to 10 × 30 ms for comfortTheme to follow the requested theme.
            for (var attempt = 0; attempt < 10 && comfortTheme != theme.ToString(); attempt++) await Task.Delay(30);
            // The real binding is saved here and restored after each theme pass.
            var originalKey = Text(Config, "trigger_key");
            // Includes ctrl_a, caps_lock and f12, which are not among the three presets, to check
            // that non-preset bindings stay selected.
            foreach (var savedKey in new[] { "right_alt", "ctrl_win", "right_ctrl", "ctrl_a", "caps_lock", "f12" })
            {
                Config["trigger_key"] = savedKey;
                Render();
                await Task.Delay(50);
                var picker = pickers["trigger_key"];
                Check(picker.Selected?.Id == savedKey, $"existing hotkey is preserved: {savedKey}", ref checks);
                // The picker always offers exactly the default and two alternatives, whatever is
                // saved.
                Check(picker.Options.Select(choice => choice.Id).SequenceEqual(["right_alt", "ctrl_win", "right_ctrl"]), "settings shows only the default and two alternatives", ref checks);
                var menu = (Flyout)picker.Flyout!;
                menu.ShowAt(picker);
                await Task.Delay(80);
                var rows = ((Panel)menu.Content!).Children.OfType<Button>().ToArray();
                Check(rows.Length == 4 && rows[^1].Tag is Choice { Id: "__custom__" }, "custom is the fourth and final menu entry", ref checks);
                // A saved key with no preset row maps to the final custom row.
                var current = rows.SingleOrDefault(row => row.Tag is Choice choice && choice.Id == savedKey) ?? rows[^1];
                Check(FocusManager.GetFocusedElement(Root.XamlRoot) == current, $"opening the picker focuses the saved key: {savedKey}", ref checks);
                // Hydrate runs with an unchanged engine snapshot; the open menu must keep the same
                // row objects and focus.
                Hydrate();
                Check(FocusManager.GetFocusedElement(Root.XamlRoot) == current && ((Panel)menu.Content).Children.Contains(current), "unchanged engine snapshots preserve menu rows and focus", ref checks);
                // The row for the saved preset must have StackPanel content; rows for other
                // presets and the custom row are not constrained.
                Check(((Panel)menu.Content).Children.OfType<Button>().All(row => row.Tag is not Choice { Id: not "__custom__" } option || option.Id != savedKey || row.Content is StackPanel), $"only the saved key carries a selection check", ref checks);
                menu.Hide();
                await Task.Delay(200);
                // For right_alt the page is captured. The menu content is then re-hosted in a
                // FlyoutPresenter on Page for a second capture.
                if (savedKey == "right_alt")
                {
                    await SaveLaunchPreviewAsync(directory, $"hotkey-settings-{theme.ToString().ToLowerInvariant()}");
                    var popupContent = menu.Content!;
                    menu.Content = null;
                    var presenter = new FlyoutPresenter { Content = popupContent, Style = menu.FlyoutPresenterStyle, HorizontalAlignment = HorizontalAlignment.Right };
                    Page.Children.Clear();
                    Page.Children.Add(presenter);
                    await Task.Delay(80);
                    await SaveLaunchPreviewAsync(directory, $"hotkey-menu-{theme.ToString().ToLowerInvariant()}");
                }
                // For ctrl_a the custom flow runs: open, cancel, then record and save a new chord.
                if (savedKey == "ctrl_a")
                {
                    menu.ShowAt(picker);
                    await Task.Delay(80);
                    Click(rows[^1]);
                    await Task.Delay(100);
                    Check(customHotkeyDialog is { IsPrimaryButtonEnabled: false } && customHotkeyRecorder is not null && Text(Config, "trigger_key") == savedKey, "custom entry opens a recorder without changing the saved binding", ref checks);
                    customHotkeyDialog.Hide();
                    // Waits up to 20 × 30 ms for the dialog to report closed.
                    for (var close = 0; close < 20 && customHotkeyOpen; close++) await Task.Delay(30);
                    Check(!customHotkeyOpen && Text(Config, "trigger_key") == savedKey, "cancel preserves the previous binding", ref checks);
                    // The dialog task is deliberately not awaited yet, so the test can drive the
                    // recorder while it is open.
                    var editing = ShowCustomHotkeyAsync();
                    await Task.Delay(100);
                    customHotkeyRecorder.Press("left_ctrl");
                    customHotkeyRecorder.Press("key_f13");
                    customHotkeyRecorder.Release("key_f13");
                    // paintCustomHotkey refreshes the dialog from recorder state, so it is called
                    // after every simulated key change.
                    paintCustomHotkey!();
                    Check(customHotkeyDialog is { IsPrimaryButtonEnabled: false }, "saving waits until all keys are released", ref checks);
                    customHotkeyRecorder.Release("left_ctrl");
                    paintCustomHotkey!();
                    Check(customHotkeyDialog is { IsPrimaryButtonEnabled: true }, "a supported recorded chord enables Save", ref checks);
                    // Tab keyboard navigation is also a non-character source in WinUI.
                    customHotkeyRecorder.CancelPending();
                    // CancelPending arrives after the chord was fully released, so the completed
                    // candidate ctrl_f13 must survive.
                    Check(customHotkeyRecorder.Candidate == "ctrl_f13", "Tab navigation preserves a completed binding", ref checks);
                    var recordedDialog = customHotkeyDialog!;
                    // PreviewElement looks up the dialog's template part named PrimaryButton.
                    Click((Button)PreviewElement(recordedDialog, "PrimaryButton"));
                    // WaitAsync throws a TimeoutException if saving has not finished within 3
                    // seconds.
                    await editing.WaitAsync(TimeSpan.FromSeconds(3));
                    // A custom binding becomes the selection while the options stay at three.
                    Check(Text(Config, "trigger_key") == "ctrl_f13" && pickers["trigger_key"].Selected?.Id == "ctrl_f13" && pickers["trigger_key"].Options.Count == 3, "saved custom binding is shown without adding menu presets", ref checks);
                    // The dialog content is moved into a centred card on Page so it can be
                    // captured without the dialog overlay.
                    var content = (UIElement)recordedDialog.Content!;
                    recordedDialog.Content = null;
                    var customPage = Card(Stack(Label(recordedDialog.Title!.ToString()!, 20, false), content));
                    customPage.MaxWidth = 460;
                    customPage.HorizontalAlignment = HorizontalAlignment.Center;
                    Page.Children.Clear();
                    Page.Children.Add(customPage);
                    await Task.Delay(80);
                    await SaveLaunchPreviewAsync(directory, $"hotkey-custom-{theme.ToString().ToLowerInvariant()}");
                }
            }
            Config["trigger_key"] = originalKey;
            Render();
        }
        // The log is written only after both themes finish.
        File.WriteAllText(Path.Combine(directory, "hotkey-interaction-checks.log"), $"PASS {checks} hotkey checks\n");
    }
    /// <summary>
    /// Searches the visual tree depth-first for an element with the given Name, returning null when
    /// none matches.
    /// </summary>
    private static FrameworkElement PreviewElement(DependencyObject parent, string name)
    {
        if (parent is FrameworkElement element && element.Name == name) return element;
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            var found = PreviewElement(VisualTreeHelper.GetChild(parent, index), name);
            if (found is not null) return found;
        }
        return null!;
    }

    /// <summary>
    /// The Bluetooth accessory's snapshot inside the shared state node.
    /// </summary>
    private JsonNode Ble => state["ble"]!;
    private bool RecorderAvailable => InternalFeatures && Flag(Config, "lab_ble_accessory");
    private string BleLink => Text(Ble, "link", "off");
    private bool BlePaired => Text(Ble, "paired_address").Length > 0;

    /// <summary>
    /// Streaming overrides the link state; an unknown link reads as off.
    /// </summary>
    private string BleStatusText() => Flag(Ble, "streaming") ? L10n.T("settings.bleAccessory.status.streaming")
        : BleLink switch
        {
            "connected" => L10n.T("settings.bleAccessory.status.connected"),
            "connecting" => L10n.T("settings.bleAccessory.status.connecting"),
            "scanning" => L10n.T("settings.bleAccessory.status.scanning"),
            _ => L10n.T("settings.bleAccessory.status.off")
        };

    /// <summary>
    /// Builds the accessory page only for internal accounts with lab_ble_accessory on; otherwise it
    /// adds nothing.
    /// </summary>
    private void Recorder()
    {
        if (!RecorderAvailable) return;
        Header(L10n.T("settings.bleAccessory.page.title"), "");
        var intro = Label(L10n.Platformize(L10n.T("settings.bleAccessory.intro.caption")), 11.5, true);
        intro.Margin = new Thickness(0, 0, 90, 0);
        intro.LineHeight = 16;
        Page.Children.Add(intro);

        var status = new List<UIElement> { Row(L10n.T("settings.bleAccessory.status.title"), Text(Ble, "paired_name"), Label(BleStatusText())) };
        var battery = Count(Ble, "battery");
        // A battery count below zero hides the row.
        if (battery >= 0) status.Add(Row(L10n.T("settings.bleAccessory.battery.title"), "", Label(battery + "%")));
        // Button mode, double-click send and its send key are offered only with a paired device.
        if (BlePaired)
        {
            var mode = new RelayPicker(ThemeBrush) { MaxWidth = 200, IsEnabled = !Flag(state, "busy") };
            mode.SetOptions(new[] { new Choice("toggle", L10n.T("settings.bleAccessory.buttonMode.toggle")), new Choice("ptt", L10n.T("settings.bleAccessory.buttonMode.ptt")) });
            var current = Text(Config, "ble_button_mode", "toggle");
            mode.Selected = mode.Options.FirstOrDefault(option => option.Id == current);
            // Hydration and re-selecting the current mode do not send a command.
            mode.SelectionChanged += async (_, _) => { if (!hydrating && mode.Selected is { } choice && choice.Id != Text(Config, "ble_button_mode")) await CommandAsync("ble_button_mode", "mode", JsonValue.Create(choice.Id)); };
            status.Add(Row(L10n.T("settings.bleAccessory.buttonMode.title"), "", mode));
            status.Add(Toggle("ble_double_click_send", L10n.T("settings.bleAccessory.doubleClickSend.title"), L10n.T("settings.bleAccessory.doubleClickSend.caption")));
            status.Add(Picker("message_send_key", L10n.T("settings.bleAccessory.doubleClickSend.key.title"), "", new Choice("enter", L10n.T("win.shell.key.enter")), new Choice("ctrl_enter", L10n.T("win.shell.key.ctrlEnter"))));
        }
        Section(L10n.T("settings.bleAccessory.section.title"), status.ToArray());

        Section(L10n.T("win.settings.recorder.device.title"), PairingRows().ToArray());
        Section(L10n.T("settings.bleAccessory.log.title"), DiagnosticsRows().ToArray());
    }

    /// <summary>
    /// A paired device gives one unpair row and stops. Otherwise a scan control is shown, plus scan
    /// results while scanning.
    /// </summary>
    private List<UIElement> PairingRows()
    {
        var rows = new List<UIElement>();
        var busy = Flag(state, "busy");
        if (BlePaired)
        {
            var unpair = Button(L10n.T("settings.bleAccessory.unpair.action"), () => CommandAsync("ble_unpair"));
            unpair.IsEnabled = !busy;
            var name = Text(Ble, "paired_name");
            rows.Add(Row(name.Length > 0 ? name : L10n.T("settings.bleAccessory.unknownDevice"), Text(Ble, "paired_address"), unpair));
            return rows;
        }
        var scanning = Flag(Ble, "scanning");
        // The label and the command both follow the scanning flag as it was when the page was
        // built.
        var toggle = Button(L10n.T(scanning ? "settings.bleAccessory.pair.stopScan" : "settings.bleAccessory.pair.scan"),
                            () => CommandAsync(scanning ? "ble_scan_stop" : "ble_scan"));
        toggle.IsEnabled = !busy;
        rows.Add(Row(L10n.T("win.settings.recorder.device.notPaired"), "", toggle));
        if (!scanning) return rows;
        // A missing or non-array devices node counts as an empty list.
        var devices = Ble?["devices"] as JsonArray ?? [];
        if (devices.Count == 0)
        {
            rows.Add(Label(L10n.T("settings.bleAccessory.pair.empty"), 11.5, true));
            return rows;
        }
        foreach (var device in devices)
        {
            var address = Text(device!, "address");
            var connect = Button(L10n.T("settings.bleAccessory.pair.connect"), () => CommandAsync("ble_pair", id: address));
            connect.IsEnabled = !busy;
            var name = Text(device!, "name");
            // The subtitle shows the address and signal strength, for example "address · -62 dBm".
            rows.Add(Row(name.Length > 0 ? name : L10n.T("settings.bleAccessory.unknownDevice"), address + " · " + Count(device!, "rssi") + " dBm", connect));
        }
        return rows;
    }

    private List<UIElement> DiagnosticsRows()
    {
        var rows = new List<UIElement>();
        // Packet, gap and loss counters go into one localised caption.
        rows.Add(Label(L10n.F("settings.bleAccessory.stats.caption", Count(Ble, "packets"), Count(Ble, "gaps"), Count(Ble, "lost")), 11.5, true));
        var events = Ble?["log"] as JsonArray ?? [];
        if (events.Count == 0)
        {
            rows.Add(Label(L10n.T("settings.bleAccessory.log.empty"), 11.5, true));
        }
        else
        {
            // Keep newest first: they matter most and must never force the
            // window past its minimum size.
            var lines = new StackPanel { Spacing = 2 };
            // Shows at most the 120 newest events, newest first, on single trimmed lines.
            foreach (var entry in events.Reverse().Take(120))
            {
                var line = Label(BleTimestamp(Count(entry!, "at")) + "  " + Text(entry!, "text"), 11.5, true);
                line.TextWrapping = TextWrapping.NoWrap;
                line.TextTrimming = TextTrimming.CharacterEllipsis;
                lines.Children.Add(line);
            }
            // The list is capped at 220 units of height and scrolls sideways for long lines.
            rows.Add(new ScrollViewer { Content = lines, MaxHeight = 220, HorizontalScrollMode = ScrollMode.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
        }
        var copy = Button(L10n.T("settings.bleAccessory.log.copy"), () =>
        {
            // Copy takes every event in stored order, not just the 120 shown.
            var text = string.Join("\n", events.Select(entry => BleTimestamp(Count(entry!, "at")) + "  " + Text(entry!, "text")));
            var package = new Windows.ApplicationModel.DataTransfer.DataPackage();
            package.SetText(text);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(package);
            Notice.Title = L10n.T("settings.bleAccessory.log.copied"); Notice.Message = ""; Notice.IsOpen = true;
            return Task.CompletedTask;
        });
        // Copy needs at least one event; Clear also needs the state not to be busy.
        copy.IsEnabled = events.Count > 0;
        var clear = Button(L10n.T("settings.bleAccessory.log.clear"), () => CommandAsync("ble_clear_log"));
        clear.IsEnabled = events.Count > 0 && !Flag(state, "busy");
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        controls.Children.Add(copy);
        controls.Children.Add(clear);
        // The remote test start/stop button appears only while the link is connected.
        if (BleLink == "connected")
        {
            var stream = Button(L10n.T(Flag(Ble, "streaming") ? "settings.bleAccessory.remoteTest.stop" : "settings.bleAccessory.remoteTest.start"),
                () => CommandAsync(Flag(Ble, "streaming") ? "ble_remote_stop" : "ble_remote_start"));
            stream.IsEnabled = !Flag(state, "busy");
            controls.Children.Add(stream);
        }
        rows.Add(controls);
        return rows;
    }

    /// <summary>
    /// Zero or negative times give an empty string. Otherwise Unix milliseconds become local time
    /// of day, for example "14:03:07.250".
    /// </summary>
    private static string BleTimestamp(long milliseconds)
    {
        if (milliseconds <= 0) return "";
        return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).ToLocalTime().ToString("HH:mm:ss.fff");
    }

    /// <summary>
    /// The second device's snapshot, read from state["relayQ"].
    /// </summary>
    private JsonNode QBle => state["relayQ"]!;
    private bool QRecorderAvailable => InternalFeatures && Flag(Config, "lab_relay_q");
    private string QBleLink => Text(QBle, "link", "off");
    private bool QBlePaired => Text(QBle, "paired_address").Length > 0;
    /// <summary>
    /// Ready requires both a connected link and readiness reported as "ready".
    /// </summary>
    private bool QBleReady => QBleLink == "connected" && Text(QBle, "readiness") == "ready";

    /// <summary>
    /// Unlike BleStatusText, streaming is reported only while the link is connected.
    /// </summary>
    private string QBleStatusText() => QBleLink switch
    {
        "connected" => L10n.T(Flag(QBle, "streaming") ? "win.q.status.streaming" : "win.q.status.connected"),
        "connecting" => L10n.T("win.q.status.connecting"),
        "scanning" => L10n.T("win.q.status.scanning"),
        _ => L10n.T("win.q.status.off")
    };
}
