// Code moved out of the build from src/MainWindow.10.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    /// <summary>
    /// Builds a settings row with the title, and an optional caption under it, in a star-width
    /// column and the control in a fixed 200 px column, both vertically centred. Two auto rows are
    /// defined, but both children sit in the first. A caption that is null, empty or whitespace
    /// adds nothing.
    /// </summary>
    private static Grid Row(string title, string caption, FrameworkElement control) {
        var row = new Grid { MinHeight = 48, ColumnSpacing = 14, Padding = new(0, 12, 0, 12) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var text = Stack(Label(title, 13.5));
        text.Spacing = 4;
        if (!string.IsNullOrWhiteSpace(caption)) text.Children.Add(Label(caption, 11.5, soft: true));
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(text);
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        return row;
    }
}
