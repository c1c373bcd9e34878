using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Relay.Settings;

public partial class MainWindow
{
    // Below this width for the detail pane, the directory workspace stacks its panes.
    private const double WorkspaceDetailMinWidth = 320;

    // The directory workspace on screen, kept so a change of the page viewport re-fits it.
    private (Grid Grid, FrameworkElement[] Containers)? workspaceBrackets;

    // Shows a short message in the window's notice bar.
    private void Snack(string message)
    {
        Notice.Title = message;
        Notice.IsOpen = true;
    }

    // Re-checks a sheet's submit button whenever one of its inputs changes.
    private static void HookInput(ContentDialog dialog, Action changed)
    {
        dialog.Opened += (_, _) =>
        {
            if (dialog.Content is not DependencyObject content) return;
            foreach (var box in Descendants<TextBox>(content)) box.TextChanged += (_, _) => changed();
            foreach (var picker in Descendants<RelayPicker>(content)) picker.SelectionChanged += (_, _) => changed();
            foreach (var toggle in Descendants<ToggleSwitch>(content)) toggle.Toggled += (_, _) => changed();
        };
    }

    // A resolved executable path, unquoted, or null when no such file exists.
    private static string? NativeExecutablePath(string? path)
    {
        var candidate = path?.Trim().Trim('"');
        return !string.IsNullOrEmpty(candidate) && File.Exists(candidate) ? candidate : null;
    }

    // True when this process runs with a package identity (an MSIX install).
    private static bool IsRunningAsPackagedApplication()
    {
        try
        {
            return Windows.ApplicationModel.Package.Current is not null;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    // Gives a plain ContentDialog the window's canvas colour instead of the system layer colour.
    private static Task ColorDialogSurfaceAsync(ContentDialog dialog)
    {
        dialog.Background = ThemeBrush("RelayCanvasBrush");
        dialog.Resources["ContentDialogTopOverlay"] = ThemeBrush("RelayCanvasBrush");
        return Task.CompletedTask;
    }

    // Side by side, the workspace takes the page viewport left below the page's other content, so
    // its panes scroll inside it. On a narrow page the detail pane moves under the list, into the
    // grid's spare auto row, and the height is released so the page itself scrolls.
    private void ContourWorkspaceContainers(Grid grid, FrameworkElement[] containers)
    {
        if (grid.XamlRoot is null || grid.ActualWidth <= 0) return;
        if (workspaceBrackets is null) PageScroll.SizeChanged += OnWorkspaceViewportChanged;
        workspaceBrackets = (grid, containers);
        FrameworkElement list = containers[0], divider = containers[1], detail = containers[2];
        bool stacked = grid.ActualWidth < grid.ColumnDefinitions[0].Width.Value + grid.ColumnDefinitions[1].Width.Value + WorkspaceDetailMinWidth;
        Grid.SetColumnSpan(list, stacked ? 3 : 1);
        divider.Visibility = stacked ? Visibility.Collapsed : Visibility.Visible;
        Grid.SetRow(detail, stacked ? 1 : 0);
        Grid.SetColumn(detail, stacked ? 0 : 2);
        Grid.SetColumnSpan(detail, stacked ? 3 : 1);
        if (stacked)
        {
            grid.Height = double.NaN;
            return;
        }
        double others = Page.ActualHeight - grid.ActualHeight;
        double height = Math.Max(grid.MinHeight, PageScroll.ViewportHeight - Page.Margin.Top - Page.Margin.Bottom - others);
        if (double.IsNaN(grid.Height) || Math.Abs(grid.Height - height) > 0.5) grid.Height = height;
    }

    private void OnWorkspaceViewportChanged(object sender, SizeChangedEventArgs args)
    {
        if (workspaceBrackets is { } workspace) ContourWorkspaceContainers(workspace.Grid, workspace.Containers);
    }

    private void ClearWorkspaceContainerBrackets()
    {
        if (workspaceBrackets is null) return;
        PageScroll.SizeChanged -= OnWorkspaceViewportChanged;
        workspaceBrackets = null;
    }
}
