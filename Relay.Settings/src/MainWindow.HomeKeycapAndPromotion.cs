/*
 * Builds the home page's trigger-key keycap and early-supporter promotion card, along with a
 * white-on-blue fill button used for the card's action. It also exports home page screenshots for
 * a fixed list of themes, widths and trigger keys, and maps a set of held keys to a trigger key
 * id. HomeKeycap and RecordedHotkey share the same id scheme: plain key ids and "ctrl_" chord ids,
 * whose suffix after the prefix names the second key. The export method changes Config, theme,
 * window size and historySearch while it runs, so it expects an isolated preview window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;

namespace Relay.Settings;

public partial class MainWindow : Window, IComponentConnector
{
    private FrameworkElement HomeKeycap(string id)
    {
        var dark = comfortTheme == "Dark";
        // Each cap is a yellow 36-high key with its legend at the bottom left. It is 88 wide if
        // the legend contains "+", 54 for "Caps" or "Scroll", and 36 otherwise. The dark theme
        // drops its 0.75 black outline.
        Border Cap(string legend) => new()
        {
            Child = new Grid { Children =
            {
                new TextBlock
                {
                    Text = legend,
                    FontSize = 10,
                    FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                    FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["RelayReadingFont"],
                    Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    IsTextSelectionEnabled = false
                }
            } },
            Height = 36,
            Width = legend.Contains("+") ? 88 : legend is "Caps" or "Scroll" ? 54 : 36,
            Padding = new Thickness(5, 4, 5, 5),
            CornerRadius = new CornerRadius(4.695652173913044),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 255, 240, 0)),
            BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Black),
            BorderThickness = new Thickness(dark ? 0 : 0.75),
            VerticalAlignment = VerticalAlignment.Center
        };
        FrameworkElement capElement;
        if (id.StartsWith("ctrl_"))
        {
            // The text after the five-character prefix names the second cap, so "ctrl_win" gives
            // "Win" and "ctrl_f24" gives "F24".
            var word = id[5..] switch { "win" => "Win", "shift" => "Shift", var other => other.ToUpperInvariant() };
            // A chord is drawn as two caps with a "+" label between them, laid out in one
            // horizontal row 5 apart.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center, Children = { Cap("Ctrl") } };
            var plus = Label("+", 12, true); plus.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(plus);
            row.Children.Add(Cap(word));
            capElement = row;
        }
        else
        {
            // Known modifier and lock ids get fixed legends, and any other id takes its legend
            // from the first item of KeyFace.
            capElement = id switch
            {
                DefaultTriggerKey or "left_alt" => Cap("Alt"),
                "left_ctrl" or "right_ctrl" => Cap("Ctrl"),
                "right_shift" => Cap("Shift"),
                "caps_lock" => Cap("Caps"),
                "scroll_lock" => Cap("Scroll"),
                "f12" => Cap("F12"),
                _ => Cap(KeyFace(id).Item1)
            };
        }
        // Both a single cap and a chord row get the same name, so the keycap can be looked up by
        // name whichever form was built.
        capElement.Name = "HomeTriggerKeycap";
        // The second item of KeyFace serves as both the tooltip and the accessible name.
        ToolTipService.SetToolTip(capElement, KeyFace(id).Item2);
        AutomationProperties.SetName(capElement, KeyFace(id).Item2);
        return capElement;
    }

    /// <summary>
    /// The artwork grid is handed back through the out parameter as well as being placed inside the
    /// returned card. On the account page the artwork is 120 high, uses a different image and has
    /// no close button; the home version is 160 high.
    /// </summary>
    private Border HomePromotionCard(JsonNode home, out Grid artwork, bool accountPage = false)
    {
        artwork = new Grid { Height = accountPage ? 120 : 160, Background = ThemeBrush("RelayBlueBrush") };
        artwork.Children.Add(new Image
        {
            Source = new BitmapImage(new Uri(accountPage ? "ms-appx:///Assets/HomePromoEarlySupporterHero.jpg" : "ms-appx:///Assets/HomePromoEarlySupporter.jpg")),
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        });
        var eyebrow = Label(L10n.T("promotion.eyebrow"), 10);
        eyebrow.Foreground = new SolidColorBrush(Microsoft.UI.Colors.Black);
        var badge = new Border
        {
            Child = eyebrow,
            Padding = new Thickness(4),
            CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 244, 253, 84)),
            Margin = new Thickness(15, 13, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        // The badge is drawn at z-index 1 and the close button at 2, so both sit above the image
        // and the close button sits above the badge.
        Canvas.SetZIndex(badge, 1);
        artwork.Children.Add(badge);
        var close = IconButton("\uE711", L10n.T("common.close"), () => { DismissHomePromotion(); return Task.CompletedTask; });
        close.Width = 22; close.Height = 22; close.MinWidth = 22; close.MinHeight = 22;
        close.Padding = new Thickness(0);
        close.CornerRadius = new CornerRadius(11);
        close.Foreground = new SolidColorBrush(Microsoft.UI.Colors.White);
        close.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(90, 0, 0, 0));
        close.HorizontalAlignment = HorizontalAlignment.Right;
        close.VerticalAlignment = VerticalAlignment.Top;
        close.Margin = new Thickness(0, 13, 13, 0);
        // The close button starts invisible and not hit-testable, and the pointer handlers below
        // show it only while the pointer is over the card.
        close.Opacity = 0;
        close.IsHitTestVisible = false;
        Canvas.SetZIndex(close, 2);
        if (!accountPage) artwork.Children.Add(close);
        var title = Label(L10n.T("promotion.cardTitle"), 20, false);
        title.FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["RelayDisplayFont"];
        title.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
        title.MaxLines = 1;
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        ToolTipService.SetToolTip(title, title.Text);
        var caption = Label(L10n.T("promotion.caption"), 12, false);
        caption.FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["RelayBodyFont"];
        caption.Opacity = .75;
        caption.MaxLines = 3;
        var copy = new StackPanel { Spacing = 8, Margin = new Thickness(20, 0, 20, 0), Children = { title, caption } };
        var action = BrandFillButton(L10n.T("promotion.actionShort").ToUpperInvariant(), () => Launcher.LaunchUriAsync(new Uri("https://promo.example/promotion/earlySupporter?ref=pathfinder&placement=home_card")).AsTask());
        action.Margin = new Thickness(20, 0, 20, 0);
        var card = HomeSurface(new StackPanel { Spacing = 20, Children = { artwork, copy, action } }, new Thickness(0, 0, 0, 20));
        // Only the home card honours the dismissed flag; the account-page card is always visible.
        card.Visibility = !accountPage && homePromotionDismissed ? Visibility.Collapsed : Visibility.Visible;
        card.PointerEntered += (_, _) => { close.Opacity = 1; close.IsHitTestVisible = true; };
        card.PointerExited += (_, _) => { close.Opacity = 0; close.IsHitTestVisible = false; };
        // Keyboard focus makes the close button visible even without hover, but nothing here hides
        // it again on focus loss.
        close.GotFocus += (_, _) => close.Opacity = 1;
        return card;
    }

    private static Button BrandFillButton(string text, Func<Task> click)
    {
        var label = new TextBlock
        {
            Text = text,
            FontSize = 12,
            FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var button = new Button
        {
            Content = label,
            Background = ThemeBrush("RelayBlueBrush"),
            Foreground = new SolidColorBrush(Microsoft.UI.Colors.White),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4),
            Height = 32,
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center
        };
        // One white brush is used for the foreground in every button state, and the pointer-over
        // and pressed backgrounds are set to the blue brush. These overrides keep the template
        // from changing the label colour or fill on hover or press.
        var textBrush = new SolidColorBrush(Microsoft.UI.Colors.White);
        button.Resources["ButtonForeground"] = textBrush; button.Resources["ButtonForegroundPointerOver"] = textBrush;
        button.Resources["ButtonForegroundPressed"] = textBrush; button.Resources["ButtonForegroundDisabled"] = textBrush;
        button.Resources["ButtonBackgroundPointerOver"] = ThemeBrush("RelayBlueBrush");
        button.Resources["ButtonBackgroundPressed"] = ThemeBrush("RelayBlueBrush");
        button.Click += async (_, _) => await click();
        return button;
    }

    private async Task ExportHomePreviewAsync(string directory)
    {
        // The export runs only in preview mode with no engine, and throws otherwise.
        if (!preview || engine != null) throw new InvalidOperationException("Home preview must be isolated.");
        await VerifyHomeSharePreviewAsync(directory);
        state["version"] = typeof(MainWindow).Assembly.GetName().Version!.ToString(3);
        selected = "home";
        // There are six captures: wide light and dark with the default key, two wide ones with
        // chord and right-Ctrl keycaps, and two 720-wide ones. Each sets the trigger key and theme
        // before rendering.
        foreach (var (name, width, dark, triggerKey) in new[]
        {
            ("home", 1120, false, DefaultTriggerKey),
            ("home-dark", 1120, true, DefaultTriggerKey),
            ("home-ctrl-win", 1120, false, "ctrl_win"),
            ("home-right-ctrl", 1120, false, "right_ctrl"),
            ("home-narrow", 720, false, DefaultTriggerKey),
            ("home-narrow-chord", 720, false, "ctrl_f24")
        })
        {
            Config["trigger_key"] = triggerKey;
            Root.RequestedTheme = dark ? ElementTheme.Dark : ElementTheme.Light;
            var scale = Root.XamlRoot.RasterizationScale;
            // The client size is the width by 800 in view units, scaled to physical pixels, so 720
            // at a scale of 1.25 becomes 900×1000.
            AppWindow.ResizeClient(new((int)(width * scale), (int)(800 * scale)));
            Render();
            await Task.Delay(350);
            // After a 350 ms wait for layout, the page is scrolled to the top without animation
            // and given another 150 ms before it is saved, so each capture starts at the top.
            PageScroll.ChangeView(null, 0, null, true);
            await Task.Delay(150);
            await SaveLaunchPreviewAsync(directory, name);
        }
        // A seventh capture turns history search on at the wide light size and turns it off again
        // after saving.
        historySearch = true;
        Root.RequestedTheme = ElementTheme.Light;
        var widePointScale = Root.XamlRoot.RasterizationScale;
        AppWindow.ResizeClient(new((int)(1120 * widePointScale), (int)(800 * widePointScale)));
        Render();
        await Task.Delay(350); PageScroll.ChangeView(null, 0, null, true); await Task.Delay(150);
        await SaveLaunchPreviewAsync(directory, "home-history-search");
        historySearch = false;
    }

    /// <summary>
    /// Returns a trigger key id, or null when the held keys form no supported shortcut.
    /// </summary>
    private static string? RecordedHotkey(IReadOnlySet<string> keys)
    {
        // A lone key is accepted when it appears in AllKeys and is not a "ctrl_" chord id.
        if (keys.Count == 1)
        {
            var single = keys.First();
            if (AllKeys.Any(key => key.Item1 == single && !single.StartsWith("ctrl_"))) return single;
        }
        bool Ctrl(string key) => key is "left_ctrl" or "right_ctrl";
        // A chord holds Ctrl (either side, in any order) and otherwise only the allowed keys.
        bool CanonicalChordPermutation(string[] allowed) => keys.All(key => Ctrl(key) || allowed.Contains(key));
        // Every chord below needs at least one Ctrl key, and the Win check runs before the Shift
        // check. A set holding both Win and Shift fails both checks and ends up returning null.
        if (!keys.Any(Ctrl)) return null;
        if (keys.Contains("win") && CanonicalChordPermutation(["win"])) return "ctrl_win";
        if (keys.Any(key => key is "left_shift" or "right_shift") && CanonicalChordPermutation(["left_shift", "right_shift"])) return "ctrl_shift";
        // Only "key_" keys and f12 count as the chord's second key, and exactly one may be held.
        // {left_ctrl, key_a} gives "ctrl_a", and {right_ctrl, f12} gives "ctrl_f12".
        var nonModifier = keys.Where(key => key.StartsWith("key_") || key == "f12").ToArray();
        if (nonModifier.Length == 1 && CanonicalChordPermutation([nonModifier[0]])) return "ctrl_" + (nonModifier[0] == "f12" ? "f12" : nonModifier[0][4..]);
        // The default trigger key is accepted together with Ctrl only when the set is exactly it
        // plus left_ctrl.
        if (keys.Contains(DefaultTriggerKey) && keys.SetEquals(["left_ctrl", DefaultTriggerKey])) return DefaultTriggerKey;
        return null;
    }
}
