// Code moved out of the build from src/MainWindow.3.2.xaml.cs, kept here (with the fault mends the README lists); the README says why.
namespace Relay.Settings;

partial class MainWindow
{
  void QFirmwareSection() {
    var phase = (int)Count(QBle, "firmware_phase");
    var firmwareState = Count(QBle, "firmware_state");
    var target = Math.Clamp((int)Count(QBle, "firmware_target"), 1, 3);
    var firmwareConnected = Flag(QBle, "firmware_connected");
    var firmwareBusy = Flag(QBle, "firmware_busy");
    var firmwareFetching = Flag(QBle, "firmware_fetching");
    var lastResultCode = Count(QBle, "firmware_error");
    var transferBytes = Count(QBle, "firmware_size");
    var firmwarePolicy = new FirmwareViewPolicy(phase, firmwareState, lastResultCode,
      transferBytes, firmwareConnected, firmwareBusy, firmwareFetching);
    var canSelectTarget = firmwarePolicy.CanSelect;
    var standPairing = Flag(QBle?["stand_pairing"], "blocks_other_operations");
    var canCheck = firmwarePolicy.CanStart && !standPairing;
    var active = firmwarePolicy.Active;
    var transferred = Math.Clamp(Count(QBle, "firmware_received"),
      0, Math.Max(0, transferBytes));
    var canPause = firmwarePolicy.CanPause;
    var canCancel = firmwarePolicy.CanCancel;
    var device = Text(QBle, "firmware_device_version", "");
    var available = Text(QBle, "firmware_version", "");
    var canInstall = available.Length > 0 && !active &&
      phase is not 7;
    var content = new StackPanel {
      Spacing = 16, Padding = new Thickness(0, 12, 0, 12),
    };
    content.Children.Add(Label(QFirmwareCopy("devices"), 12, true));
    var devices = new Grid { ColumnSpacing = 8, RowSpacing = 8, Name = "QFirmwareDevices" };
    for (var i = 0; i < 3; i++) {
      devices.ColumnDefinitions.Add(new ColumnDefinition {
        Width = new GridLength(1, GridUnitType.Star),
      });
      devices.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      var card = QFirmwareDeviceCard(i + 1, target == i + 1, canSelectTarget);
      Grid.SetColumn(card, i);
      devices.Children.Add(card);
    }
    devices.SizeChanged += (_, e) => {
      var stacked = e.NewSize.Width < 560;
      for (var i = 1; i < 3; i++) devices.ColumnDefinitions[i].Width = stacked
        ? new GridLength(0)
        : new GridLength(1, GridUnitType.Star);
      for (var i = 0; i < 3; i++) Grid.SetColumn((FrameworkElement)devices.Children[i], stacked ? 0 : i);
      for (var i = 0; i < 3; i++) Grid.SetRow((FrameworkElement)devices.Children[i], stacked ? i : 0);
      for (var i = 1; i < 3; i++) Grid.SetRowSpan((FrameworkElement)devices.Children[i], stacked ? 1 : 2);
    };
    content.Children.Add(devices);
    var status = new StackPanel { Spacing = 8 };
    if (firmwareConnected) {
      var branded = Label(QFirmwareDeviceName(target), 15, false);
      branded.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
      status.Children.Add(branded);
      if (device.Length > 0)
        status.Children.Add(Label(QFirmwareCopy("currentVersion") + "  " + device, 12, true));
    }
    var lastResult = lastResultCode;
    var statusText = phase switch {
      1 => "checking",
      2 => "transferring",
      3 => "verifying",
      4 => "restarting",
      5 => lastResult == 39
        ? "pending" : "waiting",
      6 => "paused",
      7 => "confirmed",
      8 => "failed",
      9 => "cancelled",
      _ => "ready",
    };
    var text = firmwarePolicy.QueryFailed
      ? L10n.T("win.q.firmware.queryFailed")
      : firmwarePolicy.QueryWaiting ? QFirmwareCopy(firmwareConnected ? "status.checking" : "connectionRequired")
      : phase == 5 && lastResult == 39 ? QFirmwareCopy("status.pending")
      : firmwareFetching ? QFirmwareCopy("status.preparing")
      : lastResult == 13 ? L10n.T("settings.firmware.lowPower")
      : !firmwareConnected && phase is 0 or 1 ? QFirmwareCopy("connectionRequired")
      : QFirmwareCopy("status." + statusText);
    var statusLabel = Label(text, 13, false);
    statusLabel.Name = "QFirmwareStatus";
    statusLabel.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
    // Failure, low power, and queryFailed use the danger tone;
    // confirmed completion uses the accent tone.
    if (!firmwareFetching && (firmwarePolicy.QueryFailed
        || phase == 8 || lastResult == 13))
      statusLabel.Foreground = ThemeBrush("RelayDangerBrush");
    else
    if (!firmwareFetching && phase == 7)
      statusLabel.Foreground = ThemeBrush("RelayAccentBrush");
    status.Children.Add(statusLabel);
    // Determinate progress when the transfer has real byte totals;
    // indeterminate while information is being fetched or the device is busy;
    // otherwise nothing.
    if (phase == 2 && transferBytes > 0) {
      var percent = Math.Floor((double)transferred / transferBytes * 100);
      var progress = new ProgressBar {
        Name = "QFirmwareTransferProgress", Minimum = 0, Maximum = 100,
        Value = percent, Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch,
      };
      AutomationProperties.SetName(progress, QFirmwareCopy("status.transferring"));
      status.Children.Add(progress);
      status.Children.Add(Label(
        $"{percent:0}%  ·  {QFirmwareBytes(transferred)} / {QFirmwareBytes(transferBytes)}",
        12, true));
    } else if (firmwareFetching
        || firmwareConnected
          && phase is 1 or 3 or 4 || phase == 2 && transferBytes <= 0) {
      status.Children.Add(new ProgressBar {
        Name = "QFirmwareWorking", IsIndeterminate = true, Height = 5,
      });
    }
    if (canInstall) {
      status.Children.Add(Label(
        QFirmwareCopy("availableVersion") + "  " + available, 13, false));
      // Release notes when they are supplied.
      var notes = Text(QBle, "firmware_notes", "");
      if (!string.IsNullOrWhiteSpace(notes))
        status.Children.Add(Label(notes, 12, true));
    }
    var updateMessage = Text(QBle, "firmware_message", "");
    if (updateMessage.Length > 0)
      status.Children.Add(QRecorderNotice(updateMessage,
        updateMessage != L10n.T("settings.firmware.current")));
    content.Children.Add(status);
    if (!active) {
      var primaryActions = new StackPanel {
        Orientation = Orientation.Horizontal, Spacing = 8,
      };
      var needsInfo = firmwarePolicy.NeedsInfo || device.Length == 0;
      var checkText = firmwarePolicy.QueryFailed ? L10n.T("win.q.firmware.retryInfo")
        : QFirmwareCopy(needsInfo ? "action.inspect" : "check");
      var check = canInstall ? Button(checkText, async () => await CommandAsync("q_firmware_check", null, null))
        : DirectoryPrimaryButton(checkText, async () => await CommandAsync("q_firmware_check", null, null));
      check.Name = "QFirmwareCheck";
      check.IsEnabled = canCheck;
      if (canInstall) {
        var install = DirectoryPrimaryButton(
          QFirmwareCopy("install"), async () => await Install());
        install.Name = "QFirmwareInstall";
        install.IsEnabled = canCheck;
        primaryActions.Children.Add(install);
      }
      primaryActions.Children.Add(check);
      content.Children.Add(primaryActions);
    }
    var controls = new StackPanel {
      Orientation = Orientation.Horizontal, Spacing = 8,
    };
    if (canPause) {
      var pause = Button(QFirmwareCopy("pause"), async () => await Pause());
      pause.Name = "QFirmwarePause";
      controls.Children.Add(pause);
    }
    if (firmwarePolicy.ShowResume) {
      var resume = Button(QFirmwareCopy("resume"), async () => await Resume());
      resume.Name = "QFirmwareResume";
      resume.IsEnabled = firmwareConnected && !firmwareFetching && !standPairing;
      controls.Children.Add(resume);
    }
    if (canCancel) {
      var cancel = Button(QFirmwareCopy("cancel"), async () => await Cancel());
      cancel.Name = "QFirmwareCancel";
      controls.Children.Add(cancel);
    }
    if (controls.Children.Count > 0) content.Children.Add(controls);
    content.Children.Add(Label(L10n.T("settings.firmware.powerRequirement"), 11.5, true));
    var advanced = new StackPanel { Spacing = 12 };
    var open = Button(QFirmwareCopy("open"), async () => await OpenFirmware());
    open.Name = "QFirmwareOpen";
    open.IsEnabled = canCheck;
    advanced.Children.Add(open);
    if (firmwarePolicy.ShowSavedResume) {
      var savedResume = Button(QFirmwareCopy("resume"),
        async () => await LoadSavedFirmware());
      savedResume.Name = "QFirmwareSavedResume";
      savedResume.IsEnabled = firmwareConnected && !firmwareFetching && !standPairing;
      advanced.Children.Add(savedResume);
    }
    advanced.Children.Add(Label(QFirmwareCopy("caption"), 11.5, true));
    // Byte progress and the raw result code.
    if (transferBytes > 0 || lastResultCode != 0) {
      advanced.Children.Add(Label(QFirmwareCopy("details"), 12, false));
      if (transferBytes > 0)
        advanced.Children.Add(Label(L10n.F(
          target == 1 ? "win.q.firmware.progress" : "win.q.firmware.progressSaved",
          Count(QBle, "firmware_received"), transferBytes,
          Count(QBle, "firmware_durable")), 11.5, true));
      if (lastResultCode != 0)
        advanced.Children.Add(QMono($"DFU 0x{lastResultCode:X4}"));
    }
    var options = new Expander {
      Name = "QFirmwareOptions", Header = QFirmwareCopy("moreOptions"),
      Content = advanced, IsExpanded = qFirmwareOptionsExpanded,
      HorizontalAlignment = HorizontalAlignment.Stretch,
      HorizontalContentAlignment = HorizontalAlignment.Stretch,
    };
    options.Expanding += (_, _) => qFirmwareOptionsExpanded = true;
    options.Collapsed += (_, _) => qFirmwareOptionsExpanded = false;
    content.Children.Add(options);
    Section(QFirmwareCopy("title"), content);
  }

  Microsoft.UI.Xaml.Controls.Button QFirmwareDeviceCard(
      int target, bool selectedTarget, bool enabled) {
    var number = QFirmwareDeviceName(target);
    var batteryValue = QFirmwareBatteryText(target);
    var name = Label(number, 13, false);
    name.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
    var header = new Grid { ColumnSpacing = 8 };
    header.ColumnDefinitions.Add(new ColumnDefinition {
      Width = new GridLength(1, GridUnitType.Star),
    });
    header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    header.Children.Add(name);
    if (selectedTarget) {
      var check = Label("✓", 14, false);
      check.Foreground = ThemeBrush("RelayAccentBrush");
      Grid.SetColumn(check, 1);
      header.Children.Add(check);
    }
    var batteryText = Label(L10n.T("win.q.battery.title") + "  " + batteryValue, 12, true);
    if (int.TryParse(batteryValue.TrimEnd('%'), out var percent) && percent < 20)
      batteryText.Foreground = ThemeBrush("RelayDangerBrush");
    var button = Button("", async () => await CommandAsync("q_firmware_inspect",
      "target", JsonValue.Create(target)));
    button.Name = "QFirmwareTarget" + target;
    button.Content = Stack(header, batteryText);
    button.HorizontalAlignment = HorizontalAlignment.Stretch;
    button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
    button.Padding = new Thickness(14, 12, 14, 12);
    button.MinHeight = 76;
    button.CornerRadius = new CornerRadius(6);
    button.BorderThickness = new Thickness(selectedTarget ? 2 : 1);
    button.BorderBrush = ThemeBrush(
      selectedTarget ? "RelayAccentBrush" : "RelayDividerBrush");
    button.Background = ThemeBrush("RelayFieldBrush");
    button.IsEnabled = enabled;
    button.Resources["ButtonBorderBrushDisabled"] = button.BorderBrush;
    button.Resources["ButtonBackgroundDisabled"] = button.Background;
    AutomationProperties.SetName(button,
      number + ", " + L10n.T("win.q.battery.title") + " " + batteryValue
      + (selectedTarget ? ", " + QFirmwareCopy("selected") : ""));
    return button;
  }

}
