// Code moved out of the build from src/MainWindow_Quest.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    /// <summary>
    /// Builds the clickable card for one firmware target. The name and battery text come from
    /// per-target helpers, and a click sends the "q_firmware_inspect" command with the target
    /// number. The selected target gets a checkmark and a thicker accent border.
    /// </summary>
    private Microsoft.UI.Xaml.Controls.Button QFirmwareDeviceCard(
        int target, bool selectedTarget, bool enabled)
    {
        var name = QFirmwareDeviceName(target);
        var battery = QFirmwareBatteryText(target);
        var nameLabel = Label(name, 13, false);
        nameLabel.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        // The star column gives the name the spare width, and the auto column keeps the checkmark
        // against the right edge.
        var identity = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 8 };
        identity.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
        {
            Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star),
        });
        identity.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
        {
            Width = Microsoft.UI.Xaml.GridLength.Auto,
        });
        identity.Children.Add(nameLabel);
        if (selectedTarget)
        {
            var checkmark = Label("✓", 14, false);
            checkmark.Foreground = ThemeBrush("RelayAccentBrush");
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(checkmark, 1);
            identity.Children.Add(checkmark);
        }
        var batteryLabel = Label(Relay.Shared.Locale.L10n.T("win.q.battery.title") + "  " + battery, 12, true);
        // The battery text loses its trailing percent sign before parsing, so "15%" becomes 15 and
        // turns red. Text that doesn't parse keeps the default colour.
        if (int.TryParse(battery.TrimEnd('%'), out var level) && level < 20)
        {
            batteryLabel.Foreground = ThemeBrush("RelayDangerBrush");
        }
        var card = Button("", () => CommandAsync("q_firmware_inspect", "target", JsonValue.Create(target)!));
        // The element name includes the target number, for example "QFirmwareTarget2", so each
        // card can be told apart.
        card.Name = "QFirmwareTarget" + target;
        card.Content = Stack(identity, batteryLabel);
        card.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        card.HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        card.Padding = new Microsoft.UI.Xaml.Thickness(14, 12, 14, 12);
        card.MinHeight = 76;
        card.CornerRadius = new Microsoft.UI.Xaml.CornerRadius(6);
        card.BorderThickness = new Microsoft.UI.Xaml.Thickness(selectedTarget ? 2 : 1);
        card.BorderBrush = ThemeBrush(selectedTarget ? "RelayAccentBrush" : "RelayDividerBrush");
        card.Background = ThemeBrush("RelayFieldBrush");
        card.IsEnabled = enabled;
        // Setting the disabled-state resources to the current brushes keeps a disabled card's
        // border and background looking the same as when it is enabled.
        card.Resources["ButtonBorderBrushDisabled"] = card.BorderBrush;
        card.Resources["ButtonBackgroundDisabled"] = card.Background;
        // Screen readers hear the name, the battery and, on the selected card only, the selected
        // wording.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(
            card, name + ", " + Relay.Shared.Locale.L10n.T("win.q.battery.title") + " " + battery +
                (selectedTarget ? ", " + QFirmwareCopy("selected") : ""));
        return card;
    }

    /// <summary>
    /// Values below 1 MiB show as whole KiB from 1024 bytes upward, or as raw bytes below that. For
    /// example, 500 gives "500 B", 3000 gives "3 KiB" and 5242880 gives "5.0 MiB".
    /// </summary>
    private static string QFirmwareBytes(long bytes)
    {
        const double mib = 1024 * 1024;
        if (bytes < (int)mib)
        {
            return bytes >= 1024 ? (bytes / 1024.0).ToString("0") + " KiB" : bytes + " B";
        }
        return (bytes / mib).ToString("0.0") + " MiB";
    }
}
