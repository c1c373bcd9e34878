/*
 * Builds, in code rather than markup, the parts of a directory-style settings page: a column with
 * a header, divider and scrolling body, cards, right-aligned action rows, a filled primary button,
 * labelled setting rows with optional leading icons, icon-only buttons, selectable list entries
 * and an empty-state placeholder. Each method returns a new element tree and keeps no state
 * between calls. The methods build on each other: icon setting rows wrap leading setting rows,
 * which wrap plain setting rows, which use the shared title style. Colours come from theme brush
 * keys, and text is made through the class's Label and Button helpers.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using global::Windows.System;
using global::Windows.UI.Popups;
using global::WinRT.Interop;
using Collections = System.Collections.Generic;
using ThreadingTimer = System.Threading.Timer;
using WindowsPoint = global::Windows.Foundation.Point;
using TextAlignment = Microsoft.UI.Xaml.TextAlignment;

namespace Relay.Settings;

public sealed partial class MainWindow : Window, IComponentConnector
{
    /// <summary>
    /// Lays out three rows: header (auto height), a one-pixel divider, and the scrolling content,
    /// which takes all remaining height. The header is never given a row, so it defaults to row 0.
    /// When showHeader is false, rows 0 and 1 collapse to zero height, so the header and divider
    /// stay in the tree but take no space.
    /// </summary>
    private static Grid DirectoryColumn(UIElement header, UIElement content, bool showHeader = true)
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = showHeader ? GridLength.Auto : new GridLength(0) });
        // The divider Border has no height of its own, so this row's height sets how thick it is.
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(showHeader ? 1 : 0) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(header);
        var divider = new Border { Background = ThemeBrush("RelayDividerBrush"), Margin = new Thickness(12, 0, 12, 0) };
        Grid.SetRow(divider, 1);
        grid.Children.Add(divider);
        // Turning off horizontal scrolling limits the content to the column's width, so wide
        // children are sized to fit instead of scrolling sideways.
        var scroll = new ScrollViewer
        {
            Content = content,
            Padding = new Thickness(8),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        Grid.SetRow(scroll, 2);
        grid.Children.Add(scroll);
        return grid;
    }

    private static TextBlock DirectoryTitle(string text, double size = 14)
    {
        var block = Label(text, size);
        block.FontWeight = FontWeights.Medium;
        return block;
    }

    /// <summary>
    /// An empty title or caption adds no element for it. The children follow in the order given,
    /// all in one stack with 9 px spacing inside a padded, rounded card.
    /// </summary>
    private static Border DirectoryCard(string title, string caption, params UIElement[] children)
    {
        var stack = new StackPanel { Spacing = 9 };
        if (title.Length > 0)
        {
            stack.Children.Add(DirectoryTitle(title));
        }
        if (caption.Length > 0)
        {
            stack.Children.Add(Label(caption, 12, true));
        }
        foreach (var child in children)
        {
            stack.Children.Add(child);
        }
        return new Border
        {
            Child = stack,
            Padding = new Thickness(14),
            CornerRadius = new CornerRadius(8),
            Background = ThemeBrush("RelayCardBrush"),
        };
    }

    /// <summary>
    /// Lines the buttons up in the order passed, right-aligned, with 8 px gaps.
    /// </summary>
    private static StackPanel DirectoryActions(params Button[] buttons)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var button in buttons)
        {
            stack.Children.Add(button);
        }
        return stack;
    }

    /// <summary>
    /// Maps the hover, pressed and disabled brush keys to the same blue and white, so the button
    /// keeps its colour in every state. A disabled button is shown only by dropping opacity to
    /// 0.45.
    /// </summary>
    private static Button DirectoryPrimaryButton(string title, Func<Task> action)
    {
        var button = Button(title, action);
        var white = new SolidColorBrush(Colors.White);
        button.Background = ThemeBrush("RelayBlueBrush");
        button.Foreground = white;
        button.Resources["ButtonBackgroundPointerOver"] = ThemeBrush("RelayBlueBrush");
        button.Resources["ButtonBackgroundPressed"] = ThemeBrush("RelayBlueBrush");
        button.Resources["ButtonForegroundPointerOver"] = white;
        button.Resources["ButtonForegroundPressed"] = white;
        button.Resources["ButtonBackgroundDisabled"] = ThemeBrush("RelayBlueBrush");
        button.Resources["ButtonForegroundDisabled"] = white;
        // Opacity is synced three times: when built, on every IsEnabled change, and again on
        // Loaded. The enabled state can change before the handler is attached, and Loaded picks up
        // any such change.
        button.Opacity = button.IsEnabled ? 1 : 0.45;
        button.IsEnabledChanged += (_, args) => button.Opacity = (bool)args.NewValue ? 1 : 0.45;
        button.Loaded += (_, _) => button.Opacity = button.IsEnabled ? 1 : 0.45;
        return button;
    }

    /// <summary>
    /// Puts the title and optional caption in a stretching left column and the control in an
    /// auto-width right column. The passed control is changed in place: it gets column 1, vertical
    /// centring and an automation name equal to the title, so assistive tools announce it by the
    /// row's title.
    /// </summary>
    private static Grid DirectorySettingRow(string title, string caption, FrameworkElement control)
    {
        var grid = new Grid
        {
            MinHeight = 44,
            ColumnSpacing = 14,
        };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(DirectoryTitle(title));
        if (caption.Length > 0)
        {
            text.Children.Add(Label(caption, 11.5, true));
        }
        grid.Children.Add(text);

        Grid.SetColumn(control, 1);
        control.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(control);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(control, title);
        return grid;
    }

    // Leading icon for a settings row. "brain" draws the stroked brain outline, any other symbol a
    // font icon; both stay in the secondary text colour.
    private static Grid DirectoryIconSettingRow(string symbol, string title, string caption, FrameworkElement control)
    {
        // The match is exact and case-sensitive; any other string, including "Brain", goes to the
        // font-icon path.
        if (symbol == "brain")
        {
            var badge = StrokeIcon(BrainPathData, 14, 1.7);
            // The width of 20 matches the leading column's fixed width. The next line's cast
            // assumes the badge's child is a Path.
            badge.Width = 20;
            ((Microsoft.UI.Xaml.Shapes.Path)badge.Child).Stroke = ThemeBrush("RelaySecondaryTextBrush");
            return DirectoryLeadingSettingRow(badge, title, caption, control);
        }
        var icon = RelaySymbolIcon(symbol, 13);
        icon.Foreground = ThemeBrush("RelaySecondaryTextBrush");
        return DirectoryLeadingSettingRow(icon, title, caption, control);
    }

    // Places a leading element in a narrow column, top-aligned, beside a regular settings row.
    private static Grid DirectoryLeadingSettingRow(FrameworkElement leading, string title, string caption, FrameworkElement control)
    {
        var grid = new Grid { ColumnSpacing = 10 };
        // A fixed 20 px column keeps the text of every leading-icon row lined up, whatever the
        // icon's own size.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        leading.HorizontalAlignment = HorizontalAlignment.Center;
        leading.VerticalAlignment = VerticalAlignment.Top;
        // Top alignment with a 4 px offset keeps the icon beside the title instead of centring it
        // when a caption makes the row taller.
        leading.Margin = new Thickness(0, 4, 0, 0);
        grid.Children.Add(leading);
        var row = DirectorySettingRow(title, caption, control);
        Grid.SetColumn(row, 1);
        grid.Children.Add(row);
        return grid;
    }

    /// <summary>
    /// Builds a 30×30 icon-only button. It is made with empty text and its content is then replaced
    /// by the glyph, so the tooltip and automation name are the only places the name appears.
    /// </summary>
    private static Button DirectoryIconButton(string glyph, string name, Func<Task> action)
    {
        var button = Button("", action);
        button.Content = new FontIcon { Glyph = glyph, FontSize = 12 };
        button.Width = 30;
        button.Height = 30;
        button.Padding = new Thickness(0);
        button.CornerRadius = new CornerRadius(6);
        button.Background = ThemeBrush("RelayControlBrush");
        button.BorderThickness = new Thickness(0);
        ToolTipService.SetToolTip(button, name);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, name);
        return button;
    }

    /// <summary>
    /// Draws an entry as a full-width button. `selected` is fixed when the entry is built and the
    /// button holds no selection state of its own, so showing a different selection means building
    /// the entries again with new flags.
    /// </summary>
    private static Button DirectoryEntry(string title, string caption, bool selected, Action select, string glyph = "")
    {
        var selectedForeground = new SolidColorBrush(Colors.White);
        var textColor = selected ? selectedForeground : ThemeBrush("RelayTextBrush");
        var subColor = selected ? selectedForeground : ThemeBrush("RelayTertiaryTextBrush");
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        var name = DirectoryTitle(title);
        name.Foreground = textColor;
        name.TextWrapping = TextWrapping.NoWrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        text.Children.Add(name);
        if (caption.Length > 0)
        {
            var address = Label(caption, 11);
            address.Foreground = subColor;
            // The caption shares the title's white when selected, so it is dimmed to 0.74 to stay
            // visually below the title.
            address.Opacity = selected ? 0.74 : 1;
            address.TextWrapping = TextWrapping.NoWrap;
            address.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(address);
        }
        // Rows with a caption need two lines of text, hence 36 versus 24.
        var grid = new Grid { ColumnSpacing = 10, MinHeight = caption.Length > 0 ? 36 : 24 };
        // Without a glyph the first column is 0 px wide and has no icon, so the text column takes
        // the rest of the width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = glyph.Length > 0 ? new GridLength(20) : new GridLength(0) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (glyph.Length > 0)
        {
            grid.Children.Add(new FontIcon { Glyph = glyph, FontSize = 16, Foreground = subColor });
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        var button = new Button
        {
            Content = grid,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(8, 6, 8, 6),
            // When selected, the background flips together with the text foregrounds above,
            // else the white text would sit on a transparent background.
            Background = selected ? ThemeBrush("RelayBlueBrush") : new SolidColorBrush(Colors.Transparent),
            Foreground = textColor,
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(6),
        };
        if (selected)
        {
            // Keep the selected colours while the entry is hovered or pressed.
            button.Resources["ButtonBackgroundPointerOver"] = ThemeBrush("RelayBlueBrush");
            button.Resources["ButtonBackgroundPressed"] = ThemeBrush("RelayBlueBrush");
            button.Resources["ButtonForegroundPointerOver"] = selectedForeground;
            button.Resources["ButtonForegroundPressed"] = selectedForeground;
        }
        // With a caption, both parts are joined through the localized format string; otherwise the
        // title alone names the entry.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(button, caption.Length > 0
            ? L10n.F("win.settings.directory.entry.accessibilityLabel", title, caption)
            : title);
        // The click only calls the caller's callback; any restyling of the entries is left to the
        // caller.
        button.Click += (_, _) => select();
        return button;
    }

    /// <summary>
    /// Centres an icon, heading and optional caption in a stack at most 300 px wide. The 64 px top
    /// margin pushes the placeholder down from the column's top edge.
    /// </summary>
    private static UIElement DirectoryEmpty(string glyph, string title, string caption)
    {
        var stack = new StackPanel
        {
            Spacing = 10,
            MaxWidth = 300,
            Margin = new Thickness(18, 64, 18, 24),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new FontIcon { Glyph = glyph, FontSize = 28, Foreground = ThemeBrush("RelayTertiaryTextBrush") },
            },
        };
        var heading = DirectoryTitle(title);
        heading.TextAlignment = TextAlignment.Center;
        stack.Children.Add(heading);
        if (caption.Length > 0)
        {
            var text = Label(caption, 12, true);
            text.TextAlignment = TextAlignment.Center;
            stack.Children.Add(text);
        }
        return stack;
    }
}
