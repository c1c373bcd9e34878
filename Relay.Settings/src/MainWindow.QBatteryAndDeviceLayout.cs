/*
 * Two small helpers for the window: one judges whether a battery target counts as low, the other
 * rearranges the device area of a grid whenever its width changes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Relay.Settings;

public partial class MainWindow
{
    private sealed class LowBatteryCheck
    {
        public QPower power;
        public MainWindow owner = null!;

        /// <summary>
        /// Low means the target is not charging and its displayed text, with the trailing %
        /// removed, parses below 20. "19%" is low and "20%" is not. A "—" reading fails the parse,
        /// so an unknown level never counts as low.
        /// </summary>
        internal bool IsLow(int t) =>
            !power.Charging(t) && int.TryParse(owner.QFirmwareBatteryText(t).TrimEnd('%'), out int level) && level < 20;
    }

    private sealed class DeviceLayout
    {
        public Grid grid = null!;
        public Grid device = null!;
        public Grid info = null!;

        internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Below 500 wide, column 1 collapses and the device panel moves under the info in row
            // 1 at a fixed 180 height. Wider, column 1 takes 41% capped at 356: 800 gives 328, and
            // 1000 gives 356.
            bool narrow = e.NewSize.Width < 500;
            grid.ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : Math.Min(356, e.NewSize.Width * .41));
            Grid.SetColumn(device, narrow ? 0 : 1);
            Grid.SetRow(device, narrow ? 1 : 0);
            device.Height = narrow ? 180 : double.NaN;
            device.Margin = new Thickness(narrow ? 18 : 0, 0, 18, 0);
            info.Padding = narrow ? new Thickness(20, 20, 20, 0) : new Thickness(30, 28, 0, 28);
        }
    }
}
