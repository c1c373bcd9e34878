/*
 * Builds two Relay screens: the sign-in gate, drawn as a fixed 1100×760 dark page scaled into
 * GateHost, and a collapsible notes panel for a manually chosen firmware package. The notes panel
 * caches its text in fields keyed by a (catalog, language, hash) tuple; a render starts a
 * background fetch when that key changes, and the fetch calls Render again once notes arrive. The
 * history helpers give glyph canvases, theme-dependent brushes and a feathered fade bitmap that is
 * cached per color.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage;

namespace Relay.Settings;

public partial class MainWindow : Window {
  /// <summary>
  /// The notes catalog uses "zh" for Simplified Chinese; every other language code passes through
  /// unchanged.
  /// </summary>
  static string FirmwareNotesLanguage => L10n.Language == "zh-Hans" ? "zh" : L10n.Language;
  /// <summary>
  /// Only these exception types are treated as a failed notes read; any other exception escapes the
  /// catch in the loader.
  /// </summary>
  static bool FirmwareNotesReadError(Exception ex) => ex is HttpRequestException or OperationCanceledException or IOException
    or InvalidDataException or JsonException or InvalidOperationException or ArgumentOutOfRangeException or FormatException;
  (string Catalog, string Language, string Hash) QManualNotesContext() =>
    (Text(QBle, "firmware_history_url", ""), FirmwareNotesLanguage, Text(QBle, "firmware_manual_package_sha256", ""));
  /// <summary>
  /// Matches package_sha256 ignoring case and returns the notes of the first matching object, or an
  /// empty string when none match.
  /// </summary>
  static string QExactPackageNotes(JsonArray entries, string hash) =>
    entries.OfType<JsonObject>().Where(entry => string.Equals(Text(entry, "package_sha256", ""), hash, StringComparison.OrdinalIgnoreCase))
      .Select(entry => Text(entry, "notes", "")).FirstOrDefault() ?? "";
  /// <summary>
  /// Called on each render. The cached notes and expanded state are reset only when the catalog,
  /// language or hash differs from the last render.
  /// </summary>
  void QAddManualFirmwareNotes(Panel panel) {
    var context = QManualNotesContext();
    if (qManualNotesContext != context) {
      qManualNotesContext = context;
      qManualNotes = "";
      qManualNotesExpanded = false;
      // The fetch is started without awaiting it, so the render goes on with empty notes. It
      // starts only for a 64-character hex hash; otherwise the panel stays empty until the context
      // changes.
      if (context.Hash.Length == 64 && context.Hash.All(Uri.IsHexDigit)) QLoadManualFirmwareNotesAsync(context);
    }
    if (string.IsNullOrWhiteSpace(qManualNotes)) return;
    // IsExpanded is taken from the field, and the two handlers below write it back, so the user's
    // choice survives re-renders.
    var notes = new Expander { Header = L10n.T("win.q.firmware.packageNotes"), Content = Label(qManualNotes), IsExpanded = qManualNotesExpanded, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch };
    notes.Expanding += (_, _) => qManualNotesExpanded = true;
    notes.Collapsed += (_, _) => qManualNotesExpanded = false;
    panel.Children.Add(notes);
  }
  async Task QLoadManualFirmwareNotesAsync((string Catalog, string Language, string Hash) context) {
    try {
      // Requests page 0 of the history, passing the hash along, and scans only that page's
      // versions.
      var versions = (await QFirmwareHistoryPageAsync(context.Catalog, context.Language, 0, context.Hash, CancellationToken.None)).Versions;
      // Results are dropped if the window closed or the context changed during the await, checked
      // against both the cached field and a fresh read of QBle.
      if (closed || qManualNotesContext != context || QManualNotesContext() != context) return;
      var notes = QExactPackageNotes(versions, context.Hash);
      // Blank notes leave the cache empty; since the context still matches, no new fetch starts
      // until it changes.
      if (string.IsNullOrWhiteSpace(notes)) return;
      qManualNotes = notes;
      // Re-renders only when the relayQ page is showing, so the new notes appear there.
      if (selected == "relayQ") Render();
    } catch (Exception ex) when (FirmwareNotesReadError(ex)) { }
  }

  void RenderGate(bool visualOnly = false) {
    var ink = new SolidColorBrush(Color.FromArgb(255, 0x04, 0x00, 0x10));
    var heading = new SolidColorBrush(Color.FromArgb(242, 255, 255, 255));
    var muted = new SolidColorBrush(Color.FromArgb(158, 255, 255, 255));

    var page = new Microsoft.UI.Xaml.Controls.Grid { Width = 1100, Height = 760, RequestedTheme = ElementTheme.Dark };
    // The scale center is half the halo's 620×560 size, so AnimateHalo scales it about its middle.
    haloTransform = new ScaleTransform { CenterX = 310, CenterY = 280 };
    haloCore = null;
    halo = new Ellipse {
      Width = 620, Height = 560, IsHitTestVisible = false,
      HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
      Margin = new Thickness(526, 115.2, 0, 0), RenderTransform = haloTransform,
      Fill = new RadialGradientBrush {
        Center = new Windows.Foundation.Point(.5, .5), GradientOrigin = new Windows.Foundation.Point(.5, .5), RadiusX = .5, RadiusY = .5,
        GradientStops = {
          new GradientStop { Color = Color.FromArgb(255, 8, 45, 177), Offset = 0 },
          new GradientStop { Color = Color.FromArgb(255, 3, 19, 75), Offset = .514 },
          new GradientStop { Color = Color.FromArgb(255, 4, 0, 16), Offset = .947 },
          new GradientStop { Color = Color.FromArgb(0, 4, 0, 16), Offset = 1 }
        }
      }
    };
    page.Children.Add(halo);
    // haloWired keeps the Tick handler from being attached again on later renders, while the timer
    // is restarted every time.
    if (!haloWired) {
      haloWired = true;
      haloTimer.Tick += (_, _) => AnimateHalo();
    }
    haloTimer.Start();
    var layout = new Microsoft.UI.Xaml.Controls.Grid { Margin = new Thickness(40, 0, 40, 0) };
    layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    page.Children.Add(layout);

    var panel = new StackPanel { Spacing = 0, MaxWidth = 340, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    var lockup = new Microsoft.UI.Xaml.Controls.Image {
      Width = 214.5, Height = 78, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
      Source = new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource(new Uri("ms-appx:///Assets/RelayLockupDark.svg"))
    };
    AutomationProperties.SetName(lockup, "Relay");
    layout.Children.Add(lockup);
    Microsoft.UI.Xaml.Controls.Grid.SetColumn(panel, 1);
    layout.Children.Add(panel);
    panel.Children.Add(new TextBlock { Text = L10n.T("auth.welcome"), FontSize = 26, FontWeight = Microsoft.UI.Text.FontWeights.Medium, FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["RelayReadingFont"], Foreground = heading, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
    panel.Children.Add(new TextBlock { Text = L10n.T("auth.login.tagline"), FontSize = 14, Foreground = muted, Margin = new Thickness(0, 8, 0, 34), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });

    var busy = Flag(state, "busy");
    var authorizing = Flag(state["account"], "authorizing");
    // Busy while authorizing shows the finishing text. Authorizing alone offers to reopen sign-in.
    // Otherwise the plain login text is used.
    var login = Button(busy && authorizing ? L10n.T("win.settings.gate.finishingSignIn")
      : L10n.T(authorizing ? "auth.login.reopen" : "auth.login.button"), () => CommandAsync("login"));
    login.Name = "GateLogin";
    StyleLightButton(login, 40);
    login.FontSize = 14;
    login.HorizontalAlignment = HorizontalAlignment.Stretch;
    // && binds tighter than ||, so visualOnly forces the enabled look; otherwise an engine must
    // exist and nothing may be busy.
    login.IsEnabled = visualOnly || engine != null && !busy;
    // In visualOnly mode the button looks active but takes no input.
    login.IsHitTestVisible = !visualOnly;
    panel.Children.Add(login);

    var terms = new TextBlock { FontSize = 11.5, Foreground = muted, Margin = new Thickness(0, 12, 0, 0), HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap };
    // Japanese text gets no spaces between the prefix, the links and the joining word.
    var space = L10n.Language == "ja" ? "" : " ";
    terms.Inlines.Add(new Run { Text = L10n.T("auth.terms.prefix") + space });
    terms.Inlines.Add(GateLink(L10n.T("common.termsOfService"), "https://vendor.example/terms", heading));
    terms.Inlines.Add(new Run { Text = space + L10n.T("win.settings.gate.terms.and") + space });
    terms.Inlines.Add(GateLink(L10n.T("common.privacyPolicy"), "https://vendor.example/privacy", heading));
    panel.Children.Add(terms);

    var loginError = Text(state["account"], "login_error");
    if (loginError.Length > 0) {
      panel.Children.Add(new TextBlock {
        Name = "GateLoginError",
        Text = loginError,
        FontSize = 11,
        Foreground = ThemeBrush("RelayDangerBrush"),
        Margin = new Thickness(0, 14, 0, 0),
        TextAlignment = TextAlignment.Center,
        TextWrapping = TextWrapping.Wrap
      });
    }

    // The hint to open from the tray shows only with no engine, outside preview and visualOnly.
    if (engine == null && !preview && !visualOnly)
      panel.Children.Add(new TextBlock { Text = L10n.T("win.settings.gate.openFromTray"), FontSize = 11, Foreground = muted, Margin = new Thickness(0, 14, 0, 0), TextAlignment = TextAlignment.Center });

    GateHost.Background = ink;
    // Viewbox with Uniform stretch scales the fixed-size page to fit the host while keeping its
    // proportions.
    GateHost.Child = new Viewbox { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, Child = page };
    GateHost.Visibility = Visibility.Visible;
  }

  static Hyperlink GateLink(string text, string url, Brush ink) {
    // The link's color comes from its Run; the hyperlink itself sets only the target and the
    // underline.
    var link = new Hyperlink { NavigateUri = new Uri(url), UnderlineStyle = UnderlineStyle.Single };
    link.Inlines.Add(new Run { Text = text, Foreground = ink });
    return link;
  }

  /// <summary>
  /// Origin 0 matches every row, 2 matches only synced rows, and any other value matches only rows
  /// not synced.
  /// </summary>
  static bool HistoryMatchesOrigin(JsonNode row, int origin) =>
    origin == 0 || Flag(row, "synced") == (origin == 2);
  static Brush HistoryDestructiveBrush() => new SolidColorBrush(comfortTheme == "Dark"
    ? Color.FromArgb(255, 255, 84, 104) : Color.FromArgb(255, 191, 41, 41));
  /// <summary>
  /// Destructive actions use the fixed destructive color in the dark theme and the themed danger
  /// brush otherwise; other actions use the accent brush.
  /// </summary>
  static Brush HistoryActionHighlightBrush(bool destructive) => destructive
    ? comfortTheme == "Dark" ? HistoryDestructiveBrush() : ThemeBrush("RelayDangerBrush") : ThemeBrush("RelayAccentBrush");
  static Canvas HistoryGlyph(string kind, bool destructive = false) {
    // Path data is drawn in a 16×16 box to match the canvas below. An unknown kind throws.
    var data = kind switch {
      "waveform" => "M2,6 L2,10 M5,4 L5,12 M8,2 L8,14 M11,4 L11,12 M14,6 L14,10",
      "copy" => "M5,5 L3.5,5 Q2,5 2,6.5 L2,12.5 Q2,14 3.5,14 L9.5,14 Q11,14 11,12.5 M6.5,2 L12.5,2 Q14,2 14,3.5 L14,9.5 Q14,11 12.5,11 L6.5,11 Q5,11 5,9.5 L5,3.5 Q5,2 6.5,2 Z",
      "trash" => "M2,4 L14,4 M5.5,4 L5.5,2 L10.5,2 L10.5,4 M3.5,4 L4.3,13 Q4.4,14 5.4,14 L10.6,14 Q11.6,14 11.7,13 L12.5,4 M6.5,6.5 L6.5,11.5 M9.5,6.5 L9.5,11.5",
      "retry" => "M13,6 A5.3,5.3 0 1 0 13,10 M13,2 L13,6 L9,6",
      "check" => "M2.5,8 L6,11.5 L13.5,4",
      "play" => "M5,3 L12.5,8 L5,13 Z",
      "stop" => "M4.5,4.5 L11.5,4.5 L11.5,11.5 L4.5,11.5 Z",
      "done" => "M8,1.75 A6.25,6.25 0 1 1 7.99,1.75 M5.2,8.2 L7.2,10.2 L10.9,6.3",
      _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };
    // The path is parsed from XAML so the mini-language string in Data becomes a geometry.
    var glyph = (Microsoft.UI.Xaml.Shapes.Path)XamlReader.Load("<Path xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" Data=\"" + data + "\" />");
    glyph.Stroke = destructive ? HistoryDestructiveBrush() : ThemeBrush("RelayTextBrush");
    glyph.StrokeThickness = 1.3; glyph.StrokeStartLineCap = PenLineCap.Round; glyph.StrokeEndLineCap = PenLineCap.Round; glyph.StrokeLineJoin = PenLineJoin.Round;
    return new Canvas { Width = 16, Height = 16, Children = { glyph } };
  }
  static SolidColorBrush HistoryChromeBrush(string key, double opacity) {
    // The shared menu treatment is too strong on the historical Windows page.
    // Preserve the theme color exactly and only reduce its resting opacity.
    var brush = new SolidColorBrush(((SolidColorBrush)ThemeBrush(key)).Color);
    // The color is copied into a new brush first, so changing Opacity here leaves the shared theme
    // brush unchanged.
    brush.Opacity = opacity;
    return brush;
  }
  static Brush HistoryFadeBrush(Brush source) =>
    HistoryFeatheredFadeBrush(((SolidColorBrush)source).Color);
  /// <summary>
  /// Extends the fade 4 pixels past the top, right and bottom edges and not at the left.
  /// </summary>
  static Thickness HistoryFadeMargin => new(0, -4, -4, -4);
  static ImageBrush HistoryFeatheredFadeBrush(Color color) {
    // Smoothstep: clamps to 0..1 and returns 3x²−2x³, so an edge fade starts and ends with zero
    // slope.
    double Smooth(double value) {
      double x = Math.Clamp(value, 0, 1);
      return x * x * (3 - 2 * x);
    }
    // One bitmap per color; a repeat color returns the cached brush without redrawing.
    if (historyFadeCache.TryGetValue(color, out var cached)) return cached;
    const int width = 256, height = 88;
    byte[] pixels = new byte[width * height * 4];
    for (int y = 0; y < height; y++) {
      for (int x = 0; x < width; x++) {
        double unit = x / (double)(width - 1);
        // The base alpha climbs steeply to 0.94 at the middle column, then slowly to 1.0 at the
        // right end (0.94 + 0.5 × 0.12).
        double value = unit <= 0.5 ? unit * 1.88 : .94 + (unit - .5) * .12;
        // The first and last 12 rows are feathered; the right-edge factor below feathers the last
        // 12 columns, so column 255 is fully transparent.
        double sharedVertical = Smooth(y / 12d) * Smooth((height - 1 - y) / 12d);
        double horizontal = Smooth((width - 1 - x) / 12d);
        // Example: row 44, column 128 gives value ≈ 0.9402 with both edge factors 1, so alpha =
        // round(255 × 0.9402) = 240.
        byte premultipliedAlpha = (byte)Math.Round(255 * value * sharedVertical * horizontal);
        int offset = (y * width + x) * 4;
        // Premultiply the straight RGB with rounding.
        pixels[offset] = (byte)((color.B * premultipliedAlpha + 127) / 255);
        pixels[offset + 1] = (byte)((color.G * premultipliedAlpha + 127) / 255);
        pixels[offset + 2] = (byte)((color.R * premultipliedAlpha + 127) / 255);
        pixels[offset + 3] = premultipliedAlpha;
      }
    }
    var bitmap = new Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap(width, height);
    using (var stream = bitmap.PixelBuffer.AsStream()) stream.Write(pixels, 0, pixels.Length);
    // Invalidate makes the bitmap show the pixels just written to its buffer.
    bitmap.Invalidate();
    // The cache keeps the bitmap alive for the process lifetime.
    return historyFadeCache[color] = new ImageBrush { ImageSource = bitmap, Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill };
  }
}
