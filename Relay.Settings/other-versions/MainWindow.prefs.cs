/*
 * Lists the given executables as tappable rows in a form dialog. Tapping a row records it as
 * chosen, highlights only that row and enables the primary button. The chosen value is returned
 * when FormDialogAsync reports confirmation, and null otherwise.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Relay.Settings;

public sealed partial class MainWindow
{
    private async Task<string?> ChooseMentionExecutable(IEnumerable<string> executables, Button primary)
    {
        var chosen = "";
        var selectable = new List<(string, Border)>();
        void Choose(string executable)
        {
            chosen = executable;
            // An empty name leaves the button disabled.
            primary.IsEnabled = executable.Length > 0;
            foreach (var (candidate, row) in selectable)
                row.Background = candidate == executable
                    ? ThemeBrush("RelayControlBrush")
                    : new SolidColorBrush(Colors.Transparent);
        }
        var list = new StackPanel { Spacing = 4 };
        foreach (var mine in executables)
        {
            var row = new Border { Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(6),
                Child = new TextBlock { Text = mine } };
            row.Tapped += (_, _) => Choose(mine);
            selectable.Add((mine, row));
            list.Children.Add(row);
        }
        // chosen starts empty, so confirming before any tap returns an empty string.
        return await FormDialogAsync(list, primary) ? chosen : null;
    }
}
