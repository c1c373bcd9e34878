/*
 * Builds small Settings UI pieces: hotkey capture text, text-glyph icons, app logos and the
 * internal Lab panels. AppLogo returns a fixed-size grid at once, showing a cached or bundled
 * image. Unless bundled-only mode is on, it also starts LoadAppLogoAsync, which later fills the
 * same Image from a packaged manifest logo or an icon extracted from the executable and caches it
 * under a theme:identifier key. ResolvePackagedAppLogo and ExecutableIconAsync do their file and
 * icon work on worker threads and turn failures into null. Lab helpers read the shared state and
 * Config nodes, gate actions on an internal signed-in account and the busy flag, and append
 * finished cards to Page.
 */
using Windows.Graphics;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Windows.ApplicationModel;
using Microsoft.Win32;

namespace Relay.Settings;

public partial class MainWindow : Window, Microsoft.UI.Xaml.Markup.IComponentConnector
{
    // Turns a pressed key into the config text stored for a custom hotkey.
    private static string CaptureKey(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args)
    {
        // Generic Control, Menu and Shift codes do not say which side was pressed, so the state of
        // the matching right-hand key is queried instead.
        var side = args.Key == Windows.System.VirtualKey.Control ? Windows.System.VirtualKey.RightControl
            : args.Key == Windows.System.VirtualKey.Menu ? Windows.System.VirtualKey.RightMenu
            : args.Key == Windows.System.VirtualKey.Shift ? Windows.System.VirtualKey.RightShift
            : default;
        // toggled is true only when a generic modifier arrived and its right-hand variant is
        // currently down; for example, right Ctrl reported as Control with RightControl down gives
        // true.
        var toggled = side != default
            && (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(side) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
        // Any non-null answer from TriggerKeyFor wins over every fallback below.
        var trigger = TriggerKeyFor(args.Key, args.KeyStatus, toggled);
        if (trigger is not null) return trigger;
        if (args.Key is Windows.System.VirtualKey.LeftWindows or Windows.System.VirtualKey.RightWindows) return "win";
        // When TriggerKeyFor gave no result, both the generic and the left Shift codes end up here
        // as left_shift.
        if (args.Key == Windows.System.VirtualKey.Shift || args.Key == Windows.System.VirtualKey.LeftShift) return "left_shift";
        // Letters and function keys use the lower-cased enum name, so VirtualKey.A gives "key_a"
        // and F13 gives "key_f13".
        if (args.Key is >= Windows.System.VirtualKey.A and <= Windows.System.VirtualKey.Z
            || args.Key is >= Windows.System.VirtualKey.F1 and <= Windows.System.VirtualKey.F24)
            return "key_" + args.Key.ToString().ToLowerInvariant();
        // Any other key keeps its enum name as written after the prefix, for example
        // "unsupported_Tab".
        return "unsupported_" + args.Key;
    }

    // MDL2 stand-ins for SF Symbols — the Settings window renders text icons.
    private static string RelaySymbolGlyph(string symbol, string fallback = "\uE945") => symbol switch
    {
        "house" => "\uE80F",
        "brain" => "\uE950",
        "viewfinder" => "\uE7B3",
        "person" or "person.crop.circle"
            or "person.badge.key" => "\uE77B",
        "person.2" or "person.crop.circle.badge.plus" => "\uE716",
        "slider.horizontal.3" => "\uE713",
        "info.circle" => "\uE946",
        "message" => "\uE8F2",
        "bubble.left.and.bubble.right" => "\uE8BD",
        "envelope" => "\uE715",
        "phone" => "\uE717",
        "calendar" => "\uE787",
        "clock" => "\uE823",
        "checklist" => "\uE9D5",
        "text.quote" or "note.text" => "\uE70B",
        "arrow.turn.down.right" => "\uE72A",
        "doc.text" => "\uE8A5",
        "book.closed" or "character.book.closed" => "\uE82D",
        "folder" => "\uE8B7",
        "shippingbox" => "\uE7B8",
        "tag" => "\uE8EC",
        "tablecells" or "square.grid.2x2" => "\uE80A",
        "terminal" => "\uE756",
    "chevron.left.forwardslash.chevron.right" => "\uE943",
    "keyboard" => "\uE765",
        "app.badge" => "\uE8A7",
        "globe" => "\uE774",
        "link" => "\uE71B",
        "magnifyingglass" => "\uE721",
        "mappin.and.ellipse" => "\uE707",
        "play.rectangle" => "\uE714",
        "creditcard" => "\uE8C7",
    "star.fill" or "star" => "\uE734",
    "sparkles" or "wand.and.stars" => "\uE945",
        _ => fallback,
    };

    /// <summary>
    /// No fallback is passed through, so unknown symbols get RelaySymbolGlyph's default glyph.
    /// </summary>
    private static FontIcon RelaySymbolIcon(string symbol, double size = 16)
        => new() { Glyph = RelaySymbolGlyph(symbol), FontSize = size };

    /// <summary>
    /// Maps a memory fact category to a symbol name for RelaySymbolGlyph; unknown categories use
    /// "tag".
    /// </summary>
    private static string MemoryFactSymbol(string category) => category switch
    {
        "address" => "mappin.and.ellipse",
        "email" => "envelope",
        "phone" => "phone",
        "contact" => "person",
        "account" => "person.badge.key",
        "projectCode" => "shippingbox",
        "term" => "character.book.closed",
        "alias" => "arrow.turn.down.right",
        "template" => "text.quote",
        _ => "tag",
    };

    /// <summary>
    /// Stacks a fallback symbol under an image surface in one size-by-size grid, and decides which
    /// layer shows from the cache, the bundled assets and bundled-only mode.
    /// </summary>
    private static FrameworkElement AppLogo(string identifier, double size = 18)
    {
        // The theme is captured now so LoadAppLogoAsync can tell whether it changed while loading.
        var theme = comfortTheme;
        var cacheKey = AppLogoCacheKey(identifier, theme);
        var root = new Grid { Width = size, Height = size };
        // The inner parts are 4 units smaller than the cell, with floors. For size 18 the symbol
        // font and image are 14 and the corner radius is 3.96. For size 10 the symbol is 11, the
        // image 10 and the radius 3.
        var symbol = RelaySymbolIcon("app.badge", Math.Max(11, size - 4));
        symbol.Foreground = ThemeBrush("RelaySecondaryTextBrush");
        symbol.HorizontalAlignment = HorizontalAlignment.Center;
        symbol.VerticalAlignment = VerticalAlignment.Center;
        var image = new Image
        {
            Width = Math.Max(10, size - 4), Height = Math.Max(10, size - 4),
            Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Opacity = 0
        };
        var imageSurface = new Border
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(Math.Max(3, size * 0.22)),
            Background = ThemeBrush("RelayCardBrush"), Child = image, Visibility = Visibility.Collapsed
        };
        root.Children.Add(symbol);
        root.Children.Add(imageSurface);
        // A cache hit shows the stored bitmap and returns without starting a native load.
        if (appLogoCache.TryGetValue(cacheKey, out var cached))
        {
            image.Source = cached;
            image.Opacity = 1;
            imageSurface.Visibility = Visibility.Visible;
            symbol.Visibility = Visibility.Collapsed;
            return root;
        }
        // A bundled asset is shown right away. The native load below may later replace it, and
        // only the native result is cached.
        var bundledAsset = BundledAppLogo(identifier);
        if (bundledAsset is not null)
        {
            image.Source = BundledAppLogoSource(bundledAsset);
            image.Opacity = 1;
            imageSurface.Background = BundledAppLogoPlate(bundledAsset);
            imageSurface.Visibility = Visibility.Visible;
        }
        // The fallback symbol is hidden here even when no bundled image exists. LoadAppLogoAsync
        // only ever collapses it again.
        symbol.Visibility = Visibility.Collapsed;
        if (appLogoBundledOnly)
        {
            // In bundled-only mode the symbol reappears only when no bundled image was set.
            symbol.Visibility = image.Source is null ? Visibility.Visible : Visibility.Collapsed;
            return root;
        }
        // This is fire-and-forget: the grid is returned at once and the loader updates its Image,
        // Border and symbol later.
        _ = LoadAppLogoAsync(image, imageSurface, symbol, identifier, theme);
        return root;
    }

    /// <summary>
    /// Example: ("claude.exe", "Light") gives "Light:claude.exe".
    /// </summary>
    private static string AppLogoCacheKey(string identifier, string theme) => theme + ":" + identifier;

    /// <summary>
    /// SVG logos sit on a white plate; other bundled images use the card brush.
    /// </summary>
    private static Microsoft.UI.Xaml.Media.Brush BundledAppLogoPlate(string asset) =>
        asset.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
            ? new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.White)
            : ThemeBrush("RelayCardBrush");

    // Bundled assets: SVGs load as vector sources, anything else as a bitmap.
    private static ImageSource BundledAppLogoSource(string asset)
    {
        // Bundled assets are addressed inside the app package under Assets/AppIcons.
        var uri = new Uri("ms-appx:///Assets/AppIcons/" + asset);
        return asset.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
            ? new Microsoft.UI.Xaml.Media.Imaging.SvgImageSource(uri)
            : new BitmapImage(uri);
    }

    private static async Task LoadAppLogoAsync(Image image, Border imageSurface, FrameworkElement fallback, string identifier, string theme)
    {
        var cacheKey = AppLogoCacheKey(identifier, theme);
        // Resolution runs off the UI thread; an empty result leaves the logo as AppLogo set it.
        var executable = NativeExecutablePath(await Task.Run(() => ResolveAppIconSource(identifier)));
        if (string.IsNullOrWhiteSpace(executable)) return;
        // A packaged process uses only the manifest logo and never extracts an executable icon.
        var isPackagedApplication = IsRunningAsPackagedApplication();
        string? packagedLogo;
        try
        {
            // Any failure while reading the manifest counts as "no packaged logo".
            packagedLogo = await Task.Run(() => ResolvePackagedAppLogo(executable, theme));
        }
        catch (Exception)
        {
            packagedLogo = null;
        }
        BitmapImage? bitmap;
        if (isPackagedApplication)
        {
            if (string.IsNullOrWhiteSpace(packagedLogo)) return;
            // ResolvePackagedAppLogo returns a full path from Path.GetFullPath, so this Uri is an
            // absolute file URI.
            bitmap = new BitmapImage(new Uri(packagedLogo));
        }
        else
        {
            bitmap = await ExecutableIconAsync(executable);
        }
        if (bitmap is null) return;
        // If comfortTheme changed during the awaits, this bitmap belongs to the old theme's
        // variant, so it is neither cached nor assigned as the Image source.
        if (comfortTheme == theme)
            appLogoCache[cacheKey] = image.Source = bitmap;
        image.Opacity = 1;
        imageSurface.Visibility = Visibility.Visible;
        fallback.Visibility = Visibility.Collapsed;
    }

    // Extracts an executable's associated large icon as a PNG-decodable source.
    private static async Task<BitmapImage?> ExecutableIconAsync(string path)
    {
        // ExtractIconEx, DestroyIcon and System.Drawing are Windows-only, so other platforms get
        // null at once.
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            return await Task.Run(() =>
            {
                // Index 0 with a count of 1 asks for the file's first icon. A false return or zero
                // large handle yields null bytes.
                if (!ExtractIconEx(path, 0, out var icon, out _, 1) || icon == 0) return null;
                try
                {
                    // The finally block below releases the icon handle even when conversion or
                    // saving throws.
                    using var raw = System.Drawing.Icon.FromHandle(icon);
                    using var bmp = raw.ToBitmap();
                    var pngStream = new MemoryStream();
                    // The icon is re-encoded as PNG bytes so BitmapImageFrom can decode it.
                    bmp.Save(pngStream, System.Drawing.Imaging.ImageFormat.Png);
                    System.Diagnostics.Debug.WriteLine($"[exe-icon] {Path.GetFileName(path)} -> {bmp.Width}x{bmp.Height}");
                    return pngStream.ToArray();
                }
                finally { DestroyIcon(icon); }
            }) is { Length: > 0 } raw ? BitmapImageFrom(raw) : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Square44x44Logo asset from the nearest AppxManifest.xml above the
    // executable; falls back to the first application's asset.
    // Prefers the theme's unplated target-size asset, then scale-200, then the base asset.
    private static string? ResolvePackagedAppLogo(string executable, string? theme = null)
    {
        // Only .exe paths can be matched against a manifest's Executable attribute.
        if (!executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            var dir = Directory.GetParent(executable);
            // Checks the executable's own folder and up to four parents, stopping early at the
            // root.
            for (var depth = 0; depth < 5 && dir is not null; depth += 1, dir = dir.Parent)
            {
                var manifest = Path.Combine(dir.FullName, "AppxManifest.xml");
                // The loop returns from the first folder that has a manifest, so higher manifests
                // are never read.
                if (!File.Exists(manifest)) continue;
                var applications = XDocument.Load(manifest).Descendants()
                    .Where(element => element.Name.LocalName == "Application").ToList();
                // An Application whose Executable attribute resolves to the same full path wins,
                // compared case-insensitively. Otherwise the first Application in the manifest is
                // used.
                var application = applications.FirstOrDefault(element =>
                        element.Attribute("Executable") is { } exeAttr
                        && string.Equals(Path.GetFullPath(Path.Combine(dir.FullName, exeAttr.Value)),
                            Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase))
                    ?? applications.FirstOrDefault();
                var logo = application?.Descendants()
                    .FirstOrDefault(element => element.Name.LocalName == "VisualElements")
                    ?.Attribute("Square44x44Logo")?.Value;
                // A manifest without a Square44x44Logo ends the search with null rather than
                // trying higher folders.
                if (string.IsNullOrWhiteSpace(logo)) return null;
                // Packaged assets usually carry a scale/targetsize qualifier; resolve
                // that contract rather than depending on the base file existing.
                var logoPath = Path.GetFullPath(Path.Combine(dir.FullName, logo));
                // A logo path that escapes the manifest's folder, for example through "..", is
                // rejected.
                if (!logoPath.StartsWith(dir.FullName + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    return null;
                var stem = Path.Combine(Path.GetDirectoryName(logoPath)!, Path.GetFileNameWithoutExtension(logoPath));
                var extension = Path.GetExtension(logoPath);
                // "Dark" selects the unplated variant; any other theme, including a null theme
                // with a non-dark comfortTheme, selects lightunplated.
                var altform = (theme ?? comfortTheme) == "Dark" ? "unplated" : "lightunplated";
                // For Assets\Logo.png in the dark theme, the candidates are
                // Assets\Logo.targetsize-32_altform-unplated.png, then Assets\Logo.scale-200.png,
                // then Assets\Logo.png. The first that exists is returned, or null if none does.
                return new[] { stem + ".targetsize-32_altform-" + altform + extension, stem + ".scale-200" + extension, logoPath }
                    .FirstOrDefault(File.Exists);
            }
        }
        catch (Exception)
        {
        }
        return null;
    }

    /// <summary>
    /// Lab features need a logged-in account with a non-empty id and the internal flag set.
    /// </summary>
    private bool InternalFeatures => Flag(state["account"], "logged_in")
        && Text(state["account"], "id").Length > 0 && Flag(state["account"], "internal");

    // Lab copy falls back to the bundled English labels.
    private string LabText(string key) => L10n.Platformize(Text(state["lab_labels"] ?? bundledLabLabels, key, key));

    /// <summary>
    /// Captions keep 90 units clear on the right and use a fixed 16-unit line height.
    /// </summary>
    private TextBlock LabCaption(string key)
    {
        var caption = Label(LabText(key), 11.5, true);
        caption.Margin = new Thickness(0, 0, 90, 0);
        caption.LineHeight = 16;
        return caption;
    }

    // A titled section card for the Lab.
    private void LabPanel(string id, string title, params UIElement[] rows)
    {
        // Titles are localisation keys passed through LabText. Each card is appended to Page in
        // call order, named by id.
        var heading = Label(LabText(title), 13.5);
        heading.FontWeight = FontWeights.Medium;
        var body = new StackPanel { Spacing = 4 };
        foreach (var row in rows) body.Children.Add(row);
        var panel = Card(new StackPanel { Spacing = 10, Children = { heading, body } });
        panel.Name = id;
        panel.Padding = new Thickness(20);
        Page.Children.Add(panel);
    }

    /// <summary>
    /// Title and caption keys are translated before the shared Toggle builds the row.
    /// </summary>
    private UIElement LabToggle(string key, string title, string caption, bool redraw = false)
        => Toggle(key, LabText(title), LabText(caption), redraw);

    // Disabled substitute for a toggle whose client feature isn't built here yet.
    private UIElement LabUnavailable(string id, string title, string caption, string reason)
    {
        // The switch is fixed off and disabled, with empty On and Off text so only the row's
        // labels show.
        var control = new ToggleSwitch
        {
            Name = id, IsEnabled = false, IsOn = false, OnContent = "", OffContent = "",
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // The switch carries no visible header, so screen readers get the title through
        // AutomationProperties.
        AutomationProperties.SetName(control, LabText(title));
        // The reason goes on its own line under the translated caption.
        return Row(LabText(title), $"{LabText(caption)}\n{reason}", control);
    }

    // A Lab action button; blocked while another action is in flight, same as
    // any command, and ignored outside an internal session.
    private Button LabAction(string id, string title, Action action)
    {
        // Busy and internal status are re-checked at click time, because state can change after
        // the button was built.
        var button = Button(LabText(title), () =>
        {
            if (InternalFeatures && !Flag(state, "busy")) action();
            return Task.CompletedTask;
        });
        button.Name = id;
        button.IsEnabled = !Flag(state, "busy");
        return button;
    }

    private static VariableSizedWrapGrid LabActions(params UIElement[] actions)
    {
        // Actions flow left to right in fixed 180 by 40 cells and wrap to new rows.
        var wrap = new VariableSizedWrapGrid
        {
            Orientation = Orientation.Horizontal,
            ItemHeight = 40,
            ItemWidth = 180,
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        foreach (var button in actions) wrap.Children.Add(button);
        return wrap;
    }

    private void BeginLabOnboarding(bool demo)
    {
        // Records the current account id and demo mode, then re-renders so onboarding replays.
        if (!InternalFeatures) return;
        onboardingReplayAccount = Text(state["account"], "id");
        onboardingDemo = demo;
        Render();
    }

    // Debounced cue volume; saves and previews once the value settles.
    private UIElement RecordingCueVolumeSlider()
    {
        var header = L10n.T("settings.general.triggerCue.volume.title");
        var account = Text(state["account"], "id");
        // The saved volume is clamped to the slider's 0–100 range.
        var slider = new Slider { Minimum = 0, Maximum = 100, StepFrequency = 1, MinWidth = 160, Value = Math.Clamp(Count(Config, "trigger_cue_volume"), 0, 100), HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(slider, header);
        // A one-shot 300 ms timer is restarted by every change, so only the settled value is acted
        // on.
        var debounce = DispatcherQueue.CreateTimer();
        debounce.Interval = TimeSpan.FromMilliseconds(300);
        debounce.IsRepeating = false;
        debounce.Tick += async (_, _) =>
        {
            var value = (long)Math.Round(slider.Value);
            // Saves only if the window is not hydrating, the Lab page is still selected, the same
            // account is signed in, both cue flags are still on, and the value differs from
            // Config. For example, dragging from 40 to 55 gives one save of 55, 300 ms after the
            // last move.
            if (!hydrating && selected == "lab" && InternalFeatures && account == Text(state["account"], "id")
                && Flag(Config, "lab_trigger_cue_settings") && Flag(Config, "trigger_cue")
                && value != Count(Config, "trigger_cue_volume"))
            {
                await CommandAsync("save", "trigger_cue_volume", JsonValue.Create(value));
                // The preview plays only if Config reflects the value just saved.
                if (Count(Config, "trigger_cue_volume") == value) PreviewTriggerCue();
            }
        };
        // Changes made while hydrating do not arm the timer, so refreshing from state does not
        // trigger a save.
        slider.ValueChanged += (_, _) => { if (!hydrating) { debounce.Stop(); debounce.Start(); } };
        // Once the slider leaves the tree, a pending save would commit a stale value later.
        slider.Unloaded += (_, _) => debounce.Stop();
        return Row(header, "", slider);
    }

    // Recording cues Lab panel.
    private void LabRecordingCues()
    {
        // The toggle is created with redraw true, so switching it rebuilds the panel and shows or
        // hides the volume slider.
        var rows = new List<UIElement> { Toggle("lab_trigger_cue_settings",
            L10n.T("settings.lab.triggerCue.toggle"), L10n.T("settings.lab.triggerCue.caption"), true) };
        // The slider appears only when both the Lab setting and the cue itself are on.
        if (Flag(Config, "lab_trigger_cue_settings") && Flag(Config, "trigger_cue")) rows.Add(RecordingCueVolumeSlider());
        LabPanel("LabRecordingCuesPanel", "settings.lab.triggerCue.title", rows.ToArray());
    }
}
