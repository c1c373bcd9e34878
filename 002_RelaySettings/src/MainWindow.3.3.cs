using System;
using System.IO;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Hosting;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Relay.Settings.Protocol;
using Relay.Settings.Transport;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using Path = System.IO.Path;
namespace Relay.Settings;

public partial class MainWindow : Window
{
    private async Task ExportHistoryPreviewAsync(string directory)
    {
        Directory.CreateDirectory(directory);
        await File.WriteAllTextAsync(Path.Combine(directory, "Light.html"),
            "<!doctype html><meta charset=\"utf-8\"><table><thead><tr><th>Time</th><th>Kind</th><th>Status</th><th>Token</th><th>Words</th><th>Context</th><th>Text</th></tr></thead><tbody>" +
"<tr><td>30 Jul 2025, 6:55 pm</td><td>Speech</td><td>Transcribed</td><td>api-platform.en.natural.1.0</td><td>41</td><td>Comments on the EMEA API launch.</td><td>Thanks team, I really appreciate all the hard work you've been putting into our API developer platform and everything that we've shipped in the last couple months.</td></tr>" +
"<tr><td>30 Jul 2025, 6:54 pm</td><td>Audio</td><td>Sent</td><td>api-platform.en.natural.1.0</td><td>20</td><td>Slack message edit in review.</td><td>It turned out there was an inconsistency with the code name again. I will fix that upstream.</td></tr>" +
"<tr><td>30 Jul 2025, 6:51 pm</td><td>Speech</td><td>Copied</td><td>api-platform.en.natural.1.0</td><td>28</td><td>Meeting notes from product review.</td><td>Tomorrow I should set aside time to prepare the notes for the conference management API docs.</td></tr>" +
"<tr><td>30 Jul 2025, 6:51 pm</td><td>Audio</td><td>Transcribed</td><td>api-platform.en.natural.1.0</td><td>12</td><td>Weekly standup recap.</td><td>I actually made good progress this week. I merged in the first PR.</td></tr>" +
"<tr><td>30 Jul 2025, 6:51 pm</td><td>Speech</td><td>Transcribed</td><td>api-platform.en.natural.1.0</td><td>33</td><td>Message draft for Dana.</td><td>Yeah and then there was also an API fix in leasepipe with the descriptions. I'm putting that up for review now.</td></tr>" +
"<tr><td>30 Jul 2025, 6:51 pm</td><td>Audio</td><td>Transcribed</td><td>api-platform.en.natural.1.0</td><td>67</td><td>SBA and conference API docs</td><td>The conference docs require changes to the underlying SBA specs, and I'll try to make as many of those fixes upstream as possible.</td></tr>" +
"</tbody></table>");
        await File.WriteAllTextAsync(Path.Combine(directory, "Dark.html"),
            "<!doctype html><meta charset=\"utf-8\"><table><thead><tr><th>Time</th><th>Destination</th><th>Status</th><th>Token</th><th>Words</th><th>Context</th><th>Text</th></tr></thead><tbody>" +
"<tr><td>30 Jul 2025, 6:55 pm</td><td>WhatsApp</td><td>Sent</td><td>api-platform.en.natural.1.0</td><td>41</td><td>Sending thanks and launch context.</td><td>Thanks team, I really appreciate all the hard work you've been putting into our API developer platform and everything that we've shipped in the last couple months.</td></tr>" +
"<tr><td>30 Jul 2025, 6:54 pm</td><td>Microsoft Outlook</td><td>Sent</td><td>api-platform.en.natural.1.0</td><td>20</td><td>Opened Slack draft before sending.</td><td>It turned out there was an inconsistency with the code name again. I will fix that upstream.</td></tr>" +
"<tr><td>30 Jul 2025, 6:51 pm</td><td>Microsoft Teams</td><td>Copied</td><td>api-platform.en.natural.1.0</td><td>28</td><td>Preparing API docs notes.</td><td>Tomorrow I should set aside time to prepare the notes for the conference management API docs.</td></tr>" +
"<tr><td>30 Jul 2025, 6:51 pm</td><td>Google Chrome</td><td>Sent</td><td>api-platform.en.natural.1.0</td><td>12</td><td>Reading Slack standup context.</td><td>I actually made good progress this week. I merged in the first PR.</td></tr>" +
"<tr><td>30 Jul 2025, 6:51 pm</td><td>Microsoft Outlook</td><td>Sent</td><td>api-platform.en.natural.1.0</td><td>33</td><td>Outlook message to Dana.</td><td>Yeah and then there was also an API fix in leasepipe with the descriptions. I'm putting that up for review now.</td></tr>" +
"<tr><td>30 Jul 2025, 6:51 pm</td><td>Slack</td><td>Sent</td><td>api-platform.en.natural.1.0</td><td>67</td><td>Slack message about SBA docs.</td><td>The conference docs require changes to the underlying SBA specs, and I'll try to make as many of those fixes upstream as possible.</td></tr>" +
"</tbody></table>");
    }

    private string HomePreferencePath()
    {
        var id = Text(state["account"], "id", "");
        var scope = id.Length == 0 ? "guest" : Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(id))).ToLowerInvariant();
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "RelayNext", "settings-ui", scope, "preferences.json");
    }

    private void LoadHomePreferences()
    {
        var path = HomePreferencePath();
        if (path == homePromotionScope) return;
        homePromotionScope = path;
        homePromotionDismissed = false;
        if (preview) return;
        try
        {
            if (File.Exists(path))
                homePromotionDismissed = Flag(JsonNode.Parse(File.ReadAllText(path)), "early_supporter_dismissed");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
        }
    }

    private void DismissHomePromotion()
    {
        try
        {
            if (!preview)
            {
                var path = HomePreferencePath();
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
                try
                {
                    File.WriteAllText(temp, new JsonObject { ["early_supporter_dismissed"] = true }.ToJsonString());
                    File.Move(temp, path, true);
                }
                finally
                {
                    if (File.Exists(temp)) File.Delete(temp);
                }
            }

            homePromotionDismissed = true;
            Render();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Notice.Title = L10n.T("win.settings.home.promotion.dismissFailed");
            Notice.Message = L10n.T("win.settings.notice.tryAgainLater");
            Notice.IsOpen = true;
        }
    }

    private static Border HomeSurface(UIElement child, Thickness? padding = null) => new()
    {
        Child = child,
        Background = ThemeBrush("RelayCardBrush"),
        BorderThickness = new(0),
        CornerRadius = new(8),
        Padding = padding ?? new(20),
        HorizontalAlignment = HorizontalAlignment.Stretch,
    };


    // -- First-run gate ----------------------------------

    /// Dark-themed sign-in gate filling the gate host.
    private void RenderGate(bool visualOnly = false)
    {
        var canvas = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 4, 0, 16));
        var ink = new SolidColorBrush(Windows.UI.Color.FromArgb(242, 255, 255, 255));
        var muted = new SolidColorBrush(Windows.UI.Color.FromArgb(158, 255, 255, 255));
        var scene = new Grid { Width = 1100, Height = 760, RequestedTheme = ElementTheme.Dark };
        haloTransform = new() { CenterX = 310, CenterY = 280 };
        halo = new Ellipse
        {
            Width = 620, Height = 560, IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Margin = new(526, 115.2, 0, 0),
            RenderTransform = haloTransform,
            Fill = new RadialGradientBrush
            {
                Center = new(0.5, 0.5), GradientOrigin = new(0.5, 0.5), RadiusX = .5, RadiusY = .5,
                GradientStops =
                {
                    new() { Color = Windows.UI.Color.FromArgb(255, 8, 45, 177), Offset = 0 },
                    new() { Color = Windows.UI.Color.FromArgb(255, 3, 19, 75), Offset = .514 },
                    new() { Color = Windows.UI.Color.FromArgb(255, 4, 0, 16), Offset = .947 },
                    new() { Color = Windows.UI.Color.FromArgb(0, 4, 0, 16), Offset = 1 },
                },
            },
        };
        scene.Children.Add(halo);
        if (!haloWired) { haloWired = true; haloTimer.Tick += (_, _) => AnimateHalo(); }
        haloTimer.Start();

        var content = new Grid { Margin = new(40, 0, 40, 0) };
        content.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        scene.Children.Add(content);
        var card = new StackPanel
        {
            MaxWidth = 340, Spacing = 0,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
        };
        var lockup = new Microsoft.UI.Xaml.Controls.Image
        {
            Width = 214.5, Height = 78, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Source = new SvgImageSource(new Uri("ms-appx:///Assets/RelayLockupDark.svg")),
        };
        AutomationProperties.SetName(lockup, "Relay");
        content.Children.Add(lockup);
        Grid.SetColumn(card, 1);
        content.Children.Add(card);
        card.Children.Add(new TextBlock
        {
            Text = L10n.T("auth.welcome"), FontSize = 26, FontWeight = FontWeights.Medium,
            FontFamily = (FontFamily)Application.Current.Resources["RelayReadingFont"],
            Foreground = ink, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Left, TextWrapping = TextWrapping.Wrap,
        });
        card.Children.Add(new TextBlock
        {
            Text = L10n.T("auth.login.tagline"), FontSize = 14, Foreground = muted, Margin = new(0, 8, 0, 34),
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Left, TextWrapping = TextWrapping.Wrap,
        });
        var busy = Flag(state, "busy");
        var loginInProgress = busy &&
            Flag(state["account"], "authorizing");
        var loginButton = Button(loginInProgress ? L10n.T("win.settings.gate.finishingSignIn")
                                 : L10n.T(Flag(state["account"], "authorizing")
                                     ? "auth.login.reopen" : "auth.login.button"),
            () => CommandAsync("login"));
        loginButton.Name = "GateLogin";
        StyleLightButton(loginButton, 40);
        loginButton.FontSize = 14;
        loginButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        loginButton.IsEnabled = visualOnly || (engine is not null && !busy);
        loginButton.IsHitTestVisible = !visualOnly;
        card.Children.Add(loginButton);
        var terms = new TextBlock
        {
            FontSize = 11.5, Foreground = muted, Margin = new(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Left, TextWrapping = TextWrapping.Wrap,
        };
        var linkSeparator = L10n.Language == "ja" ? string.Empty : " ";
        terms.Inlines.Add(new Run { Text = L10n.T("auth.terms.prefix") + linkSeparator });
        terms.Inlines.Add(GateLink(L10n.T("common.termsOfService"), "https://vendor.example/terms", ink));
        terms.Inlines.Add(new Run { Text = linkSeparator + L10n.T("win.settings.gate.terms.and") + linkSeparator });
        terms.Inlines.Add(GateLink(L10n.T("common.privacyPolicy"), "https://vendor.example/privacy", ink));
        card.Children.Add(terms);
        var loginError = Text(state["account"], "login_error", "");
        if (loginError is { Length: > 0 })
            card.Children.Add(new TextBlock
            {
                Name = "GateLoginError", Text = loginError, FontSize = 11,
                Foreground = ThemeBrush("RelayDangerBrush"), Margin = new(0, 14, 0, 0),
                TextAlignment = TextAlignment.Left, TextWrapping = TextWrapping.Wrap,
            });
        if (engine is null && !preview && !visualOnly)
            card.Children.Add(new TextBlock
            {
                Text = L10n.T("win.settings.gate.openFromTray"), FontSize = 11, Foreground = muted,
                Margin = new(0, 14, 0, 0), TextAlignment = TextAlignment.Left,
            });

        GateHost.Background = canvas;
        GateHost.Child = new Viewbox
        {
            Stretch = Stretch.Uniform,
            Child = scene,
        };
        GateHost.Visibility = Visibility.Visible;
    }

    private static Hyperlink GateLink(string text, string url, Brush ink) => new()
    {
        NavigateUri = new Uri(url), UnderlineStyle = UnderlineStyle.Single,
        Inlines = { new Run { Text = text, Foreground = ink } },
    };

    private static bool HistoryMatchesOrigin(JsonNode row, int origin) =>
        origin == 0 || Flag(row, "synced") == (origin == 2);

    private static Brush HistoryDestructiveBrush() =>
        new SolidColorBrush(comfortTheme == "Dark"
            ? Windows.UI.Color.FromArgb(255, 255, 84, 104)
            : Windows.UI.Color.FromArgb(255, 191, 41, 41));

    private static Brush HistoryActionHighlightBrush(bool destructive) =>
        !destructive ? ThemeBrush("RelayAccentBrush")
        : comfortTheme == "Dark" ? HistoryDestructiveBrush()
        : ThemeBrush("RelayDangerBrush");

    private static Canvas HistoryGlyph(string kind, bool destructive = false)
    {
        var data = kind switch
        {
            "waveform" => "M2,6 L2,10 M5,4 L5,12 M8,2 L8,14 M11,4 L11,12 M14,6 L14,10",
            "copy" => "M5,5 L3.5,5 Q2,5 2,6.5 L2,12.5 Q2,14 3.5,14 L9.5,14 Q11,14 11,12.5 M6.5,2 L12.5,2 " +
                "Q14,2 14,3.5 L14,9.5 Q14,11 12.5,11 L6.5,11 Q5,11 5,9.5 L5,3.5 Q5,2 6.5,2 Z",
            "trash" => "M2,4 L14,4 M5.5,4 L5.5,2 L10.5,2 L10.5,4 M3.5,4 L4.3,13 Q4.4,14 5.4,14 " +
                "L10.6,14 Q11.6,14 11.7,13 L12.5,4 M6.5,6.5 L6.5,11.5 M9.5,6.5 L9.5,11.5",
            "retry" => "M13,6 A5.3,5.3 0 1 0 13,10 M13,2 L13,6 L9,6",
            "check" => "M2.5,8 L6,11.5 L13.5,4",
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
        var glyph = (Microsoft.UI.Xaml.Shapes.Path)XamlReader.Load($"<Path xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Data=\"{data}\" />");
        glyph.Stroke = destructive ? HistoryDestructiveBrush() : ThemeBrush("RelayTextBrush");
        glyph.StrokeThickness = 1.3;
        glyph.StrokeStartLineCap = glyph.StrokeEndLineCap = PenLineCap.Round;
        glyph.StrokeLineJoin = PenLineJoin.Round;
        return new Canvas { Width = 16, Height = 16, Children = { glyph } };
    }

    /// HistoryChromeBrush returns a new translucent tint each time because
    /// SolidColorBrush is mutable and WinUI brushes are not freezable.
    private static SolidColorBrush HistoryChromeBrush(string key, double opacity)
    {
        // The XAML resource is the theme-specific color authority; only purposeful opacity is applied.
        var source = (SolidColorBrush)ThemeBrush(key);
        var brush = new SolidColorBrush(source.Color) { Opacity = opacity };
        return brush;
    }

    private static Brush HistoryFadeBrush(Brush source) =>
        HistoryFeatheredFadeBrush(((SolidColorBrush)source).Color);

    private static Thickness HistoryFadeMargin => new(0, -4, -4, -4);

    private static ImageBrush HistoryFeatheredFadeBrush(Windows.UI.Color color)
    {
        if (historyFadeCache.TryGetValue(color, out var cached)) return cached;
        static double Smooth(double value)
        {
            var x = Math.Clamp(value, 0, 1);
            return x * x * (3 - 2 * x);
        }

        var width = 256; var height = 88; var pixels = new byte[width * height * 4];
        for (var y = 0; y < height; y++) for (var x = 0; x < width; x++)
        {
            var u = x / (double)(width - 1);
            // Mimic the design's near-linear opaque band, but provide profiled alpha edges.
            var outer = u <= 0.5 ? u * 1.88 : 0.94 + (u - 0.5) * 0.12;
            var vertical = Smooth(y / 12.0) * Smooth((height - 1 - y) / 12.0);
            var horizontal = Smooth((width - 1 - x) / 12.0);
            var alpha = (byte)Math.Round(255 * outer * vertical * horizontal);
            var index = (y * width + x) * 4;
            pixels[index] = (byte)((color.B * alpha + 127) / 255);
            pixels[index + 1] = (byte)((color.G * alpha + 127) / 255);
            pixels[index + 2] = (byte)((color.R * alpha + 127) / 255);
            pixels[index + 3] = alpha;
        }
        var bitmap = new WriteableBitmap(width, height);
        using (var stream = bitmap.PixelBuffer.AsStream()) stream.Write(pixels);
        bitmap.Invalidate();
        var brush = new ImageBrush { ImageSource = bitmap, Stretch = Stretch.Fill };
        historyFadeCache[color] = brush;
        return brush;
    }

    private static Grid HistoryChipChrome(Border chip)
    {
        var host = new Grid { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        var shadowHost = new Grid { IsHitTestVisible = false };
        var surface = new Rectangle
        {
            RadiusX = 15,
            RadiusY = 15,
            Fill = HistoryChromeBrush("RelayCardBrush", .98),
            IsHitTestVisible = false,
        };
        host.Children.Add(shadowHost); host.Children.Add(surface); host.Children.Add(chip);
        host.Children.Add(new Rectangle { RadiusX = 15, RadiusY = 15, Stroke = chip.BorderBrush,
            StrokeThickness = .75, IsHitTestVisible = false });
        SpriteVisual? shadowVisual = null;
        DropShadow? shadow = null;
        host.Loaded += (_, _) =>
        {
            if (shadowVisual is not null) return;
            var compositor = ElementCompositionPreview.GetElementVisual(shadowHost).Compositor;
            shadow = compositor.CreateDropShadow(); shadow.Color = Microsoft.UI.Colors.Black; shadow.Opacity = .14f;
            shadow.BlurRadius = 4; shadow.Offset = new(0, 1, 0);
            shadow.Mask = surface.GetAlphaMask();
            shadowVisual = compositor.CreateSpriteVisual();
            shadowVisual.RelativeSizeAdjustment = Vector2.One; shadowVisual.Shadow = shadow;
            shadowHost.Tag = shadow;
            ElementCompositionPreview.SetElementChildVisual(shadowHost, shadowVisual);
        };
        host.Unloaded += (_, _) =>
        {
            ElementCompositionPreview.SetElementChildVisual(shadowHost, null);
            shadowHost.Tag = null;
            shadowVisual?.Dispose(); shadow?.Dispose();
            shadowVisual = null; shadow = null;
        };
        return host;
    }

}
