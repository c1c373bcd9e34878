// Code moved out of the build from src/MainWindow.15.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    private FrameworkElement PrivacyNote(string text) {
        Grid dot = new() { Width = 20, Height = 20, VerticalAlignment = VerticalAlignment.Center };
        dot.Children.Add(new Ellipse { Fill = ThemeBrush("RelaySuccessBrush") });
        dot.Children.Add(new Image { Source = new SvgImageSource(new("ms-appx:///Assets/HomePrivacyLocal.svg")), Width = 13, Height = 13, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
        TextBlock caption = Label(text, 11, false);
        caption.Foreground = ThemeBrush("RelaySuccessBrush");
        caption.VerticalAlignment = VerticalAlignment.Center;
        caption.TextWrapping = TextWrapping.Wrap;
        return new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, VerticalAlignment = VerticalAlignment.Center, Children = { dot, caption } };
    }

    private TextBox Field(TextBox box) {
        // WinUI TextBox keeps a focus border wider than its normal border. Keep
        // both states the same width so the focused 12px input does not expand
        // inward over its own text.
        box.BorderThickness = new(1);
        box.CornerRadius = new(4);
        box.Resources["TextControlBorderBrush"] = ThemeBrush("RelayDividerBrush");
        box.Resources["TextControlBorderBrushPointerOver"] = ThemeBrush("RelayDividerBrush");
        box.Resources["TextControlBorderBrushFocused"] = ThemeBrush("RelayAccentBrush");
        box.Resources["TextControlBorderThemeThicknessFocused"] = new Thickness(1);
        box.Resources["TextControlBackgroundFocused"] = ThemeBrush("RelayFieldBrush");
        return box;
    }

    private static Button IconButton(string glyph, string tooltip, Func<Task> click) {
        Button btn = new() { Content = new FontIcon { Glyph = glyph, FontSize = 14 }, Background = null, BorderThickness = new(0), Padding = new Thickness(8, 6, 8, 6) };
        ToolTipService.SetToolTip(btn, tooltip);
        btn.Click += async (_, _) => await click();
        return btn;
    }

    private static string Format2(string pattern, string value) => pattern.Length == 0 ? value : pattern.Replace("%@", value);

    private void Account() => RenderAccountPage();

    private void About() => RenderAboutPage();
}
