using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;

namespace Relay.Settings;

/// The Settings window's dropdown control: a Button over a Flyout,
/// drawn in the window's own palette instead of the stock ComboBox.
internal sealed class RelayPicker : Button
{
    private readonly Func<string, Brush> theme;
    private MainWindow.Choice? selected;
    private bool opening;

    // A row the control can offer at the end, under its own
    // identifier so a real choice can never collide with it, and the
    // action it runs when picked.
    internal const string CustomActionId = "__custom__";
    private MainWindow.Choice? customAction;
    private Func<Task>? requestCustom;

    public RelayPicker(Func<string, Brush> theme)
    {
        this.theme = theme;

        // A Button over a Flyout takes the theme's brushes and gets
        // dismissal and keyboard handling from the platform.
        Style = (Style)Application.Current.Resources["RelayPickerButtonStyle"];

        caption = new TextBlock
        {
            FontSize = 12.5,
            FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        chevron = new FontIcon
        {
            Glyph = "\uE70D",
            FontSize = 9,
            VerticalAlignment = VerticalAlignment.Center,
        };
        rows = new StackPanel { Spacing = 1 };
        flyout = new Flyout();
        Content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Children = { caption, chevron },
        };
        Padding = new Thickness(10, 6, 10, 6);

        // A standalone button defaults to 120 wide and 32 tall; the
        // width default is given back and the height trimmed to 30.
        MinHeight = 30;
        MinWidth = 0;
        BorderThickness = new Thickness(0);
        CornerRadius = new CornerRadius(4);
        HorizontalAlignment = HorizontalAlignment.Right;

        // The menu: the canvas tone, a one-pixel border in the
        // divider tone and rounded corners.
        var presenter = new Style(typeof(FlyoutPresenter));
        presenter.Setters.Add(new Setter(BackgroundProperty, theme("RelayCanvasBrush")));
        presenter.Setters.Add(new Setter(BorderBrushProperty, theme("RelayDividerBrush")));
        presenter.Setters.Add(new Setter(BorderThicknessProperty, new Thickness(1)));
        presenter.Setters.Add(new Setter(CornerRadiusProperty, new CornerRadius(8)));
        presenter.Setters.Add(new Setter(PaddingProperty, new Thickness(4)));
        presenter.Setters.Add(new Setter(MinWidthProperty, 160d));
        presenter.Setters.Add(new Setter(MaxHeightProperty, 280d));
        presenter.Setters.Add(new Setter(ScrollViewer.VerticalScrollBarVisibilityProperty,
            ScrollBarVisibility.Auto));
        flyout.FlyoutPresenterStyle = presenter;
        flyout.Placement = FlyoutPlacementMode.BottomEdgeAlignedRight;
        flyout.Content = rows;

        // Focusing the selected row on open starts keyboard navigation
        // at the current choice and scrolls it into view.
        flyout.Opened += (_, _) =>
        {
            var current = rows.Children.OfType<Button>()
                .FirstOrDefault(row => row.Tag is MainWindow.Choice choice && IsSelected(choice));
            if (current is not null)
            {
                current.Focus(FocusState.Programmatic);
                current.StartBringIntoView();
            }
        };
        Flyout = flyout;

        Background = theme("RelayControlBrush");
        chevron.Foreground = theme("RelayTextBrush");
        caption.Foreground = theme("RelayTextBrush");
    }

    private readonly TextBlock caption;
    private readonly FontIcon chevron;
    private readonly StackPanel rows;
    private readonly Flyout flyout;

    public bool IsOpen => flyout.IsOpen;

    public void ClosePicker() => flyout.Hide();

    private readonly List<MainWindow.Choice> options = new();

    /// The current options.
    public IReadOnlyList<MainWindow.Choice> Options => options;

    /// Detaches the flyout from the button; a click then runs the
    /// refresh first and opens the menu once it has finished.
    public void RefreshBeforeOpen(Func<Task> refresh)
    {
        Flyout = null;
        Click += async (_, _) =>
        {
            if (opening)
            {
                return;
            }
            opening = true;
            try
            {
                await refresh();
                if (XamlRoot is not null)
                {
                    flyout.ShowAt(this);
                }
            }
            finally
            {
                opening = false;
            }
        };
    }

    /// The selector is a Button, which has no ItemsSource to key on,
    /// so the chosen value lives here.
    public MainWindow.Choice? Selected
    {
        get => selected;
        set
        {
            if (selected == value)
            {
                return;
            }
            selected = value;
            caption.Text = value?.Name ?? "";
            Rebuild();
        }
    }

    public void SetOptions(IEnumerable<MainWindow.Choice> next)
    {
        options.Clear();
        options.AddRange(next);
        Rebuild();
    }

    /// Whether a row shows its check: matched by id, and the custom
    /// row when the selection is none of the ordinary options.
    private bool IsSelected(MainWindow.Choice choice) =>
        selected is not null &&
        (selected.Id == choice.Id ||
         (choice.Id == CustomActionId && !options.Any(option => option.Id == selected.Id)));

    /// Sets the row offered at the end of the list and the action it
    /// runs when picked.
    public void SetCustomAction(string label, Func<Task> action)
    {
        customAction = new MainWindow.Choice(CustomActionId, label);
        requestCustom = action;
        Rebuild();
    }

    private void Rebuild()
    {
        rows.Children.Clear();
        var inkBrush = theme("RelayTextBrush");
        foreach (var choice in customAction is null ? options : options.Append(customAction))
        {
            var optionChoice = choice;
            var chosen = IsSelected(choice);
            var name = new TextBlock
            {
                Text = choice.Name,
                FontSize = 12.5,
                Foreground = inkBrush,
                VerticalAlignment = VerticalAlignment.Center,
                FontWeight = chosen ? FontWeights.Medium : FontWeights.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var check = new FontIcon
            {
                Glyph = "\uE73E",
                FontSize = 11,
                Foreground = inkBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = chosen ? Visibility.Visible : Visibility.Collapsed,
            };
            var content = new Grid { ColumnSpacing = 8 };
            content.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.Children.Add(name);
            Grid.SetColumn(check, 1);
            content.Children.Add(check);
            var row = new Button
            {
                Style = (Style)Application.Current.Resources["RelayPickerButtonStyle"],
                Content = content,
                Tag = optionChoice,
                Padding = new Thickness(10, 6, 10, 6),
                MinHeight = 0,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Colors.Transparent),
            };
            AutomationProperties.SetName(row, choice.Name);
            row.Click += async (_, _) =>
            {
                flyout.Hide();
                if (optionChoice.Id == CustomActionId)
                {
                    if (requestCustom is not null)
                    {
                        await requestCustom();
                    }
                    return;
                }
                if (selected is not null && selected.Id == optionChoice.Id)
                {
                    return;
                }
                Selected = optionChoice;
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            };
            rows.Children.Add(row);
        }
    }

    public event EventHandler? SelectionChanged;
}
