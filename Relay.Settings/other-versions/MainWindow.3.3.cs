// Code moved out of the build from src/MainWindow.3.3.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{


    // -- First-run gate ----------------------------------

    /// Dark-themed sign-in gate filling the gate host.
    private void RenderGate(bool visualOnly = false)
    {
        // The canvas colour matches the last two gradient stops of the halo, so the halo's outer
        // edge blends into the background.
        var canvas = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 4, 0, 16));
        var ink = new SolidColorBrush(Windows.UI.Color.FromArgb(242, 255, 255, 255));
        var muted = new SolidColorBrush(Windows.UI.Color.FromArgb(158, 255, 255, 255));
        var scene = new Grid { Width = 1100, Height = 760, RequestedTheme = ElementTheme.Dark };
        // The centre is half of the ellipse's 620×560 size, so the transform pivots around the
        // middle of the halo.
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
        // RenderGate can run more than once, so the flag keeps the Tick handler from being
        // attached twice. The timer is started again on every call.
        if (!haloWired) { haloWired = true; haloTimer.Tick += (_, _) => AnimateHalo(); }
        haloTimer.Start();

        // The lockup stays in column 0 and the card goes into column 1, so each takes half of the
        // scene width.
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
        // Busy while authorizing shows "finishing sign-in". Authorizing without busy shows the
        // reopen label, and the normal login label is shown otherwise.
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
        // In visual-only mode the button is drawn as enabled but cannot be hit, so it looks live
        // but takes no clicks. Otherwise it needs an engine and must not be busy.
        loginButton.IsEnabled = visualOnly || (engine is not null && !busy);
        loginButton.IsHitTestVisible = !visualOnly;
        card.Children.Add(loginButton);
        var terms = new TextBlock
        {
            FontSize = 11.5, Foreground = muted, Margin = new(0, 12, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Left, TextWrapping = TextWrapping.Wrap,
        };
        // Japanese text gets no spaces around the links; every other language gets single spaces.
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
        // The tray hint appears only when there is no engine and the gate is neither a preview nor
        // visual-only.
        if (engine is null && !preview && !visualOnly)
            card.Children.Add(new TextBlock
            {
                Text = L10n.T("win.settings.gate.openFromTray"), FontSize = 11, Foreground = muted,
                Margin = new(0, 14, 0, 0), TextAlignment = TextAlignment.Left,
            });

        GateHost.Background = canvas;
        // The scene has a fixed 1100×760 size, and the Viewbox scales it uniformly to whatever
        // size the gate host has.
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

    /// <summary>
    /// Origin 0 matches every row, origin 2 matches synced rows, and any other origin, such as 1,
    /// matches rows that are not synced.
    /// </summary>
    private static bool HistoryMatchesOrigin(JsonNode row, int origin) =>
        origin == 0 || Flag(row, "synced") == (origin == 2);

    /// <summary>
    /// A new brush is made on each call. The Dark theme gets one fixed colour and any other theme
    /// gets the other.
    /// </summary>
    private static Brush HistoryDestructiveBrush() =>
        new SolidColorBrush(comfortTheme == "Dark"
            ? Windows.UI.Color.FromArgb(255, 255, 84, 104)
            : Windows.UI.Color.FromArgb(255, 191, 41, 41));

    /// <summary>
    /// Destructive highlights use the fixed dark colour only in the Dark theme and the theme's
    /// danger resource otherwise. Non-destructive highlights always use the accent resource.
    /// </summary>
    private static Brush HistoryActionHighlightBrush(bool destructive) =>
        !destructive ? ThemeBrush("RelayAccentBrush")
        : comfortTheme == "Dark" ? HistoryDestructiveBrush()
        : ThemeBrush("RelayDangerBrush");

    private static Canvas HistoryGlyph(string kind, bool destructive = false)
    {
        // Any kind not listed throws ArgumentOutOfRangeException, so callers may pass only these
        // five names.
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
        // The path coordinates fit inside the 16×16 canvas, and round caps and joins are set on
        // the path before it is returned.
        return new Canvas { Width = 16, Height = 16, Children = { glyph } };
    }

    /// HistoryChromeBrush returns a new translucent tint each time because
    /// SolidColorBrush is mutable and WinUI brushes are not freezable.
    private static SolidColorBrush HistoryChromeBrush(string key, double opacity)
    {
        // The XAML resource is the theme-specific color authority; only purposeful opacity is applied.
        var source = (SolidColorBrush)ThemeBrush(key);
        // The cast throws if the resource is not a SolidColorBrush. Only the colour is copied, and
        // the opacity is set on the new brush.
        var brush = new SolidColorBrush(source.Color) { Opacity = opacity };
        return brush;
    }

    private static Brush HistoryFadeBrush(Brush source) =>
        HistoryFeatheredFadeBrush(((SolidColorBrush)source).Color);

    /// <summary>
    /// The negative margins push the fade 4 pixels past the top, right and bottom edges of its
    /// host.
    /// </summary>
    private static Thickness HistoryFadeMargin => new(0, -4, -4, -4);

    private static ImageBrush HistoryFeatheredFadeBrush(Windows.UI.Color color)
    {
        // One brush is built per colour and reused on later calls, so the bitmap below is computed
        // once per colour.
        if (historyFadeCache.TryGetValue(color, out var cached)) return cached;
        // This is the smoothstep curve 3x² − 2x³ after clamping to 0..1; for example, 0 → 0, 0.5 →
        // 0.5 and 1 → 1.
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
            // The top and bottom 12 rows fade out. Row 0 and row 87 give 0, and rows 12 through 75
            // give 1.
            var vertical = Smooth(y / 12.0) * Smooth((height - 1 - y) / 12.0);
            // Only the right edge fades, over the last 12 columns, and column 255 gives 0.
            var horizontal = Smooth((width - 1 - x) / 12.0);
            var alpha = (byte)Math.Round(255 * outer * vertical * horizontal);
            var index = (y * width + x) * 4;
            // WriteableBitmap stores premultiplied BGRA, so each channel is scaled by alpha with
            // rounding; for example, 255 at alpha 128 gives (32640 + 127) / 255 = 128.
            pixels[index] = (byte)((color.B * alpha + 127) / 255);
            pixels[index + 1] = (byte)((color.G * alpha + 127) / 255);
            pixels[index + 2] = (byte)((color.R * alpha + 127) / 255);
            pixels[index + 3] = alpha;
        }
        var bitmap = new WriteableBitmap(width, height);
        using (var stream = bitmap.PixelBuffer.AsStream()) stream.Write(pixels);
        // Invalidate makes the bitmap redraw with the pixels just written into its buffer.
        bitmap.Invalidate();
        var brush = new ImageBrush { ImageSource = bitmap, Stretch = Stretch.Fill };
        historyFadeCache[color] = brush;
        return brush;
    }
}
