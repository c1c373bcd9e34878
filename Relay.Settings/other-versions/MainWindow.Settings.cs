// Code moved out of the build from src/MainWindow.Settings.cs, kept here (with the fault mends the README lists); the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    private async Task VerifyHotkeyPreviewAsync(string directory)
    {
        // The check rewrites `Config` and replaces page content, so it refuses to run unless the
        // window is in preview and no engine is attached.
        if (!this.preview || this.engine != null)
        {
            throw new InvalidOperationException("Hotkey preview must be isolated.");
        }

        int checks = 0;
        // Any failed expectation throws at once, so the pass log at the end is only written when
        // every check has passed. The counter records how many checks ran.
        void Check(bool ok, string description)
        {
            if (!ok)
            {
                throw new InvalidOperationException($"Hotkey check failed: {description}");
            }
            checks += 1;
        }

        string[][] examples =
        [
            ["right_alt"],
            ["right_ctrl"],
            ["caps_lock"],
            ["f12"],
            ["left_ctrl", "win"],
            ["right_ctrl", "right_shift"],
            ["left_ctrl", "f12"],
            ["right_ctrl", "key_f24"],
            ["left_ctrl", "key_a"],
            ["key_a"],
            ["win"],
            ["left_ctrl", "win", "key_a"],
            ["left_alt", "key_a"],
        ];
        // `expected` lines up with `examples` by index. A null entry means the chord must be
        // rejected: a lone letter, a lone Win key, three keys, or Alt with a letter.
        string[] expected = ["right_alt", "right_ctrl", "caps_lock", "f12", "ctrl_win", "ctrl_shift", "ctrl_f12", "ctrl_f24", "ctrl_a", null, null, null, null];
        for (int index = 0; index < examples.Length; index += 1)
        {
            HotkeyRecorder recorder = new();
            foreach (string key in examples[index])
            {
                recorder.Press(key);
            }
            // A candidate must not appear while any key is still held.
            Check(recorder.Candidate == null, "recording waits for release");
            foreach (string key in Enumerable.Reverse(examples[index]))
            {
                recorder.Release(key);
            }
            // Keys are released in reverse press order. For example, pressing `left_ctrl` then
            // `f12` and releasing both must give `ctrl_f12` with `Rejected` false, while `key_a`
            // alone must give null with `Rejected` true.
            Check(recorder.Candidate == expected[index] && recorder.Rejected == (expected[index] == null), "supported and unsupported custom bindings");
        }

        NavigateTo("general");
        ElementTheme[] themes = [ElementTheme.Light, ElementTheme.Dark];
        string[] keys = [DefaultTriggerKey, "ctrl_win", "right_ctrl", "ctrl_a", "caps_lock", "f12"];
        foreach (ElementTheme theme in themes)
        {
            this.Root.RequestedTheme = theme;
            // Polls up to 10 times at 30 ms, about 300 ms in all, for `comfortTheme` to match the
            // requested theme's name. It carries on after the last attempt whether or not they
            // match.
            for (int attempt = 0; attempt < 10 && comfortTheme != theme.ToString(); attempt += 1)
            {
                await Task.Delay(30);
            }
            // The original binding is restored after each theme pass, so both themes start from
            // the same saved key.
            string originalKey = Text(this.Config, "trigger_key");
            foreach (string savedKey in keys)
            {
                this.Config["trigger_key"] = savedKey;
                this.Render();
                await Task.Delay(50);
                RelayPicker picker = this.pickers["trigger_key"];
                Check(picker.Selected?.Id == savedKey, "existing hotkey is preserved: " + savedKey);
                // The preset list must stay at the default plus two alternatives even when the
                // saved key is a non-preset such as `ctrl_a` or `f12`.
                Check(picker.Options.Select(choice => choice.Id).SequenceEqual([DefaultTriggerKey, "ctrl_win", "right_ctrl"]), "settings shows only the default and two alternatives");
                Flyout menu = (Flyout)picker.Flyout;
                menu.ShowAt(picker);
                await Task.Delay(80);
                Button[] rows = [.. ((Panel)menu.Content).Children.OfType<Button>()];
                Check(rows.Length == 4 && rows[^1].Tag is Choice choice && choice.Id == "__custom__", "custom is the fourth and final menu entry");
                // A saved key that no preset row carries, such as `ctrl_a` or `f12`, is shown on
                // the custom row, the last one.
                Button current = rows.SingleOrDefault(button => (button.Tag as Choice)?.Id == savedKey) ?? rows[^1];
                Check(FocusManager.GetFocusedElement(this.Root.XamlRoot) == current, "opening the picker focuses the saved key: " + savedKey);
                // Re-hydrating while the menu is open must keep the same button instances and keep
                // focus. Rebuilt rows would fail the reference comparison.
                this.Hydrate();
                Check(FocusManager.GetFocusedElement(this.Root.XamlRoot) == current && ((Panel)menu.Content).Children.Contains(current), "unchanged engine snapshots preserve menu rows and focus");
                // A row's image is fully opaque exactly when its id is the saved key, so exactly
                // one row shows the check mark.
                Check(((Panel)menu.Content).Children.OfType<Button>().All(button => ((button.Tag as Choice)?.Id == savedKey) == ((button.Content as Microsoft.UI.Xaml.Controls.Image)?.Opacity == 1)), "only the saved key carries a selection check");
                menu.Hide();
                await Task.Delay(200);
                if (savedKey == DefaultTriggerKey)
                {
                    await SaveLaunchPreviewAsync(directory, "hotkey-settings-" + theme.ToString().ToLowerInvariant());
                    // A UIElement can have only one parent, so the menu content is detached from
                    // the flyout before it is placed in a standalone presenter for the screenshot.
                    UIElement menuContent = menu.Content;
                    menu.Content = null;
                    FlyoutPresenter menuPresenter = new()
                    {
                        Content = menuContent,
                        Style = menu.FlyoutPresenterStyle,
                        HorizontalAlignment = HorizontalAlignment.Right
                    };
                    Page.Children.Clear();
                    Page.Children.Add(menuPresenter);
                    await Task.Delay(80);
                    await SaveLaunchPreviewAsync(directory, "hotkey-menu-" + theme.ToString().ToLowerInvariant());
                }
                if (savedKey == "ctrl_a")
                {
                    menu.ShowAt(picker);
                    await Task.Delay(80);
                    InvokePreviewButton(rows[^1]);
                    await Task.Delay(100);
                    // Opening the custom entry must show a dialog with Save disabled and must
                    // leave `trigger_key` unchanged until something is saved.
                    Check(this.customHotkeyDialog != null && !this.customHotkeyDialog.IsPrimaryButtonEnabled && this.customHotkeyRecorder != null && Text(this.Config, "trigger_key") == savedKey, "custom entry opens a recorder without changing the saved binding");
                    this.customHotkeyDialog.Hide();
                    // Hiding the dialog closes it asynchronously, so this polls up to 20 times at
                    // 30 ms for `customHotkeyOpen` to clear.
                    for (int attempt = 0; attempt < 20 && this.customHotkeyOpen; attempt += 1)
                    {
                        await Task.Delay(30);
                    }
                    Check(!this.customHotkeyOpen && Text(this.Config, "trigger_key") == savedKey, "cancel preserves the previous binding");
                    // The dialog task is not awaited here, so the recorder can be driven while the
                    // dialog is open. It is awaited after Save, with a 3-second limit that throws
                    // `TimeoutException` if the dialog never completes.
                    Task editing = this.ShowCustomHotkeyAsync();
                    await Task.Delay(100);
                    this.customHotkeyRecorder.Press("left_ctrl");
                    this.customHotkeyRecorder.Press("key_f13");
                    this.customHotkeyRecorder.Release("key_f13");
                    // `paintCustomHotkey` pushes the recorder state into the dialog. With
                    // `left_ctrl` still held, Save must stay disabled even though `f13` was
                    // released.
                    this.paintCustomHotkey();
                    Check(this.customHotkeyDialog != null && !this.customHotkeyDialog.IsPrimaryButtonEnabled, "saving waits until all keys are released");
                    this.customHotkeyRecorder.Release("left_ctrl");
                    this.paintCustomHotkey();
                    Check(this.customHotkeyDialog != null && this.customHotkeyDialog.IsPrimaryButtonEnabled, "a supported recorded chord enables Save");
                    // Cancelling pending input after the chord is complete must keep `ctrl_f13` as
                    // the candidate.
                    this.customHotkeyRecorder.CancelPending();
                    Check(this.customHotkeyRecorder.Candidate == "ctrl_f13", "Tab navigation preserves a completed binding");
                    ContentDialog recordedDialog = this.customHotkeyDialog;
                    // The primary button comes from the dialog's visual tree by its template name
                    // and is clicked through the preview helper rather than by setting `Config`
                    // directly.
                    Button primaryButton = (Button)PreviewElement(recordedDialog, "PrimaryButton");
                    InvokePreviewButton(primaryButton);
                    await editing.WaitAsync(TimeSpan.FromSeconds(3));
                    // The saved custom key becomes the selection, while the picker keeps exactly
                    // three preset options.
                    Check(Text(this.Config, "trigger_key") == "ctrl_f13" && this.pickers["trigger_key"].Selected?.Id == "ctrl_f13" && this.pickers["trigger_key"].Options.Count == 3, "saved custom binding is shown without adding menu presets");
                    // The dialog content is detached and wrapped in a card so the recorded state
                    // can be captured as a page screenshot.
                    UIElement recordedContent = recordedDialog.Content as UIElement;
                    recordedDialog.Content = null;
                    var page = Card(Stack(Label(recordedDialog.Title.ToString(), 20, false), recordedContent));
                    page.MaxWidth = 460;
                    page.HorizontalAlignment = HorizontalAlignment.Center;
                    this.Page.Children.Clear();
                    this.Page.Children.Add(page);
                    await Task.Delay(80);
                    await SaveLaunchPreviewAsync(directory, "hotkey-custom-" + theme.ToString().ToLowerInvariant());
                }
            }
            this.Config["trigger_key"] = originalKey;
            this.Render();
        }
        File.WriteAllText(Path.Combine(directory, "hotkey-interaction-checks.log"), $"PASS {checks} hotkey checks\n");
    }

    /// <summary>
    /// Searches the visual tree depth-first and returns the first element with a matching `Name`,
    /// checking a node before its children. It returns null when nothing matches.
    /// </summary>
    private static FrameworkElement PreviewElement(DependencyObject parent, string name)
    {
        if (parent is FrameworkElement element && element.Name == name)
        {
            return element;
        }
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index += 1)
        {
            FrameworkElement found = PreviewElement(VisualTreeHelper.GetChild(parent, index), name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }

    private JsonNode Ble => this.state["ble"];
    private bool RecorderAvailable => this.InternalFeatures && Flag(this.Config, "lab_ble_accessory");
    private string BleLink => Text(this.Ble, "link", "off");
    /// <summary>
    /// An accessory counts as paired whenever `paired_address` is non-empty, whatever the link
    /// state.
    /// </summary>
    private bool BlePaired => Text(this.Ble, "paired_address").Length > 0;

    private string BleStatusText()
    {
        // Streaming wins over the link value. Any link value not listed below, including the
        // default "off", shows the off text.
        if (Flag(this.Ble, "streaming"))
        {
            return L10n.T("settings.bleAccessory.status.streaming");
        }

        return this.BleLink switch
        {
            "connected" => L10n.T("settings.bleAccessory.status.connected"),
            "connecting" => L10n.T("settings.bleAccessory.status.connecting"),
            "scanning" => L10n.T("settings.bleAccessory.status.scanning"),
            _ => L10n.T("settings.bleAccessory.status.off"),
        };
    }

    /// <summary>
    /// Appends the accessory page to `Page`: a header, an intro, and then the status, device and
    /// log sections. It adds nothing unless the internal feature and the lab flag are both on.
    /// </summary>
    private void Recorder()
    {
        if (!this.RecorderAvailable)
        {
            return;
        }
        this.Header(L10n.T("settings.bleAccessory.page.title"));

        var intro = this.Label(L10n.Platformize(L10n.T("settings.bleAccessory.intro.caption")), 11.5, true);
        intro.Margin = new Thickness(0, 0, 90, 0);
        intro.LineHeight = 16;
        this.Page.Children.Add(intro);

        var battery = Count(this.Ble, "battery");
        List<UIElement> status =
        [
            this.Row(L10n.T("settings.bleAccessory.status.title"), Text(this.Ble, "paired_name"),
                this.Label(this.BleStatusText(), 13.5, false)),
        ];
        // A negative battery count hides the battery row entirely.
        if (battery >= 0)
        {
            status.Add(this.Row(L10n.T("settings.bleAccessory.battery.title"), "",
                this.Label(battery + "%", 13.5, false)));
        }

        if (this.BlePaired)
        {
            // The button-mode controls exist only once a device is paired, and the picker is
            // disabled while `state.busy` is set.
            var mode = new RelayPicker(this.ThemeBrush) { MaxWidth = 200, IsEnabled = !Flag(this.state, "busy") };
            mode.SetOptions([
                new("toggle", L10n.T("settings.bleAccessory.buttonMode.toggle")),
                new("ptt", L10n.T("settings.bleAccessory.buttonMode.ptt")),
            ]);
            var current = Text(this.Config, "ble_button_mode", "toggle");
            // A saved mode other than `toggle` or `ptt` leaves the picker with no selection.
            mode.Selected = mode.Options.FirstOrDefault(option => option.Id == current);
            mode.SelectionChanged += async (_, _) =>
            {
                // Changes made while `hydrating` is set, changes to no selection, and changes that
                // only restate the saved mode send no command.
                if (this.hydrating || mode.Selected is not { } option ||
                    option.Id == Text(this.Config, "ble_button_mode"))
                {
                    return;
                }
                await this.CommandAsync("ble_button_mode", "mode", JsonValue.Create(option.Id));
            };
            status.Add(this.Row(L10n.T("settings.bleAccessory.buttonMode.title"), "", mode));
            status.Add(this.Toggle("ble_double_click_send", L10n.T("settings.bleAccessory.doubleClickSend.title"), L10n.T("settings.bleAccessory.doubleClickSend.caption"), false));
            status.Add(this.Picker("message_send_key", L10n.T("settings.bleAccessory.doubleClickSend.key.title"), "", [
                new("enter", L10n.T("win.shell.key.enter")),
                new("ctrl_enter", L10n.T("win.shell.key.ctrlEnter")),
            ]));
        }

        this.Section(L10n.T("settings.bleAccessory.section.title"), [.. status]);
        this.Section(L10n.T("win.settings.recorder.device.title"), [.. this.PairingRows()]);
        this.Section(L10n.T("settings.bleAccessory.log.title"), [.. this.DiagnosticsRows()]);
    }

    /// <summary>
    /// A paired device yields a single row with an Unpair button. Otherwise there is a scan row,
    /// and discovered devices are listed only while `ble.scanning` is set. An empty list during a
    /// scan shows a placeholder.
    /// </summary>
    private List<UIElement> PairingRows()
    {
        List<UIElement> rows = [];
        var busy = Flag(this.state, "busy");

        if (this.BlePaired)
        {
            var unpair = this.Button(L10n.T("settings.bleAccessory.unpair.action"),
                () => this.CommandAsync("ble_unpair"));
            unpair.IsEnabled = !busy;
            var name = Text(this.Ble, "paired_name");
            rows.Add(this.Row(name.Length > 0 ? name : L10n.T("settings.bleAccessory.unknownDevice"),
                Text(this.Ble, "paired_address"), unpair));
            return rows;
        }

        var scanning = Flag(this.Ble, "scanning");
        var scan = this.Button(L10n.T(scanning ? "settings.bleAccessory.pair.stopScan" : "settings.bleAccessory.pair.scan"),
            () => this.CommandAsync(scanning ? "ble_scan_stop" : "ble_scan"));
        scan.IsEnabled = !busy;
        rows.Add(this.Row(L10n.T("win.settings.recorder.device.notPaired"), "", scan));
        if (!scanning)
        {
            return rows;
        }

        var devices = this.Ble?["devices"] as JsonArray ?? [];
        if (devices.Count == 0)
        {
            rows.Add(this.Label(L10n.T("settings.bleAccessory.pair.empty"), 11.5, true));
            return rows;
        }
        foreach (var device in devices)
        {
            var address = Text(device, "address");
            var connect = this.Button(L10n.T("settings.bleAccessory.pair.connect"),
                () => this.CommandAsync("ble_pair", address: address));
            connect.IsEnabled = !busy;
            var deviceName = Text(device, "name");
            rows.Add(this.Row(deviceName.Length > 0 ? deviceName : L10n.T("settings.bleAccessory.unknownDevice"),
                address + " · " + Count(device, "rssi") + " dBm", connect));
        }

        return rows;
    }

    private List<UIElement> DiagnosticsRows()
    {
        List<UIElement> rows = [];
        // The stats caption fills its format string with the packet, gap and lost counts, in that
        // order.
        rows.Add(this.Label(L10n.F("settings.bleAccessory.stats.caption",
            Count(this.Ble, "packets"), Count(this.Ble, "gaps"), Count(this.Ble, "lost")), 11.5, true));

        var events = this.Ble?["log"] as JsonArray ?? [];
        if (events.Count == 0)
        {
            rows.Add(this.Label(L10n.T("settings.bleAccessory.log.empty"), 11.5, true));
        }
        else
        {
            StackPanel list = new() { Spacing = 2 };
            // The display reverses the stored order and keeps at most 120 entries, so the last
            // stored entries appear first.
            foreach (var entry in events.Reverse().Take(120))
            {
                var text = this.Label(BleTimestamp(Count(entry, "at")) + "  " + Text(entry, "text"), 11.5, true);
                text.TextWrapping = TextWrapping.NoWrap;
                text.TextTrimming = TextTrimming.CharacterEllipsis;
                list.Children.Add(text);
            }
            rows.Add(new ScrollViewer { Content = list, MaxHeight = 220, HorizontalScrollMode = ScrollMode.Auto, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto });
        }

        var copy = this.Button(L10n.T("settings.bleAccessory.log.copy"), () =>
        {
            // The copied text covers every stored entry in stored order, not just the 120 shown.
            var log = string.Join("\n", events.Select(entry =>
                BleTimestamp(Count(entry, "at")) + "  " + Text(entry, "text")));
            var package = new DataPackage();
            package.SetText(log);
            Clipboard.SetContent(package);
            this.Notice.Title = L10n.T("settings.bleAccessory.log.copied");
            this.Notice.Message = "";
            this.Notice.IsOpen = true;
            return Task.CompletedTask;
        });
        // Copy needs at least one entry. Clear also needs the backend not to be busy.
        copy.IsEnabled = events.Count > 0;
        var clear = this.Button(L10n.T("settings.bleAccessory.log.clear"), () => this.CommandAsync("ble_clear_log"));
        clear.IsEnabled = events.Count > 0 && !Flag(this.state, "busy");
        StackPanel actions = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
        };
        actions.Children.Add(copy);
        actions.Children.Add(clear);
        if (this.BleLink == "connected")
        {
            var streaming = Flag(this.Ble, "streaming");
            var start = this.Button(
                L10n.T(streaming ? "settings.bleAccessory.remoteTest.stop" : "settings.bleAccessory.remoteTest.start"),
                () => this.CommandAsync(Flag(this.Ble, "streaming") ? "ble_remote_stop" : "ble_remote_start"));
            start.IsEnabled = !Flag(this.state, "busy");
            actions.Children.Add(start);
        }
        rows.Add(actions);
        return rows;
    }

    /// <summary>
    /// Non-positive values give an empty string. Otherwise the value is read as Unix milliseconds
    /// and shown in local time. For example, 1500 becomes the local clock time 1.5 seconds after
    /// the epoch, ending in ".500".
    /// </summary>
    private static string BleTimestamp(long milliseconds)
    {
        return milliseconds <= 0
            ? ""
            : DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).ToLocalTime().ToString("HH:mm:ss.fff");
    }

    private JsonNode QBle => this.state["relayQ"];
    /// <summary>
    /// `&amp;&amp;` binds tighter than `||`. The entry shows whenever the backend sets
    /// `entry_visible`, or in preview with internal features and either Q lab flag.
    /// </summary>
    private bool QRecorderAvailable => Flag(this.QBle, "entry_visible") ||
        this.preview && this.InternalFeatures && (Flag(this.Config, "lab_relay_q") || Flag(this.Config, "lab_relay_q_dev"));
    private string QBleLink => Text(this.QBle, "link", "off");
    private bool QBlePaired => Text(this.QBle, "paired_address").Length > 0;

    /// <summary>
    /// Ready requires all three conditions: no `QRepairBoot`, a connected link, and a `readiness`
    /// value of "ready".
    /// </summary>
    private bool QBleReady => !this.QRepairBoot && this.QBleLink == "connected" && Text(this.QBle, "readiness") == "ready";

    private string QBleStatusText()
    {
        // Unlike the other accessory, streaming is reported only while the link is connected.
        return this.QBleLink switch
        {
            "connected" when Flag(this.QBle, "streaming") => L10n.T("win.q.status.streaming"),
            "connected" => L10n.T("win.q.status.connected"),
            "connecting" => L10n.T("win.q.status.connecting"),
            "scanning" => L10n.T("win.q.status.scanning"),
            _ => L10n.T("win.q.status.off"),
        };
    }
}
