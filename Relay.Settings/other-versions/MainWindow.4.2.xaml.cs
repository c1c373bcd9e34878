// Code moved out of the build from src/MainWindow.4.2.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    /// <summary>
    /// Turns a key event into a capture id. For a generic Control, Alt or Shift event, the live
    /// state of the right-hand variant is read so TriggerKeyFor can tell the sides apart. When
    /// TriggerKeyFor yields nothing, the Windows keys, left Shift, letters and F1–F24 get fixed
    /// ids, and any other key gets an "unsupported_" id.
    /// </summary>
    private static string? CaptureKey(Microsoft.UI.Xaml.Input.KeyRoutedEventArgs args)
    {
        // Every other key maps to default (VirtualKey.None), which skips the state query.
        var undecoratedKey = args.Key switch
        {
            Windows.System.VirtualKey.Control => Windows.System.VirtualKey.RightControl,
            Windows.System.VirtualKey.Menu => Windows.System.VirtualKey.RightMenu,
            Windows.System.VirtualKey.Shift => Windows.System.VirtualKey.RightShift,
            _ => default
        };
        var rightSideDown = undecoratedKey != default &&
            (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(undecoratedKey) & Windows.UI.Core.CoreVirtualKeyStates.Down) != 0;
        // Any non-null id from TriggerKeyFor wins over the fixed mappings below.
        if (TriggerKeyFor(args.Key, args.KeyStatus, rightSideDown) is { } trigger) return trigger;
        if (args.Key is Windows.System.VirtualKey.LeftWindows or Windows.System.VirtualKey.RightWindows) return "win";
        if (args.Key is Windows.System.VirtualKey.Shift or Windows.System.VirtualKey.LeftShift) return "left_shift";
        // Example: VirtualKey.F13 gives "key_f13", because the enum name is lowercased.
        if (args.Key is >= Windows.System.VirtualKey.A and <= Windows.System.VirtualKey.Z or >= Windows.System.VirtualKey.F1 and <= Windows.System.VirtualKey.F24) return "key_" + args.Key.ToString().ToLowerInvariant();
        // The enum name is kept as is, for example "unsupported_Number1" for the 1 key.
        return "unsupported_" + args.Key;
    }

    /// <summary>
    /// Matching is exact and case-sensitive, and several names share one glyph. An unknown name
    /// returns fallback, whose default is the same glyph as "sparkles".
    /// </summary>
    private static string RelaySymbolGlyph(string symbol, string fallback = "\uE945") => symbol switch
    {
        "house" => "\uE80F",
        "brain" => "\uE950",
        "viewfinder" => "\uE7B3",
        "person" or "person.crop.circle" or "person.badge.key" => "\uE77B",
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
        _ => fallback
    };

    private static FontIcon RelaySymbolIcon(string symbol, double size = 16) => new()
    {
        Glyph = RelaySymbolGlyph(symbol), FontSize = size
    };

    /// <summary>
    /// Every symbol name returned here has its own case in RelaySymbolGlyph, so no category falls
    /// through to the glyph fallback. Unknown categories use "tag".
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
        _ => "tag"
    };

    /// <summary>
    /// Returns a size-by-size grid at once. A cached source for the captured theme is shown and
    /// ends the work. Otherwise a bundled asset, if there is one, is shown, and an async lookup may
    /// later replace it. The placeholder icon is added first, so the image surface draws over it.
    /// </summary>
    private static FrameworkElement AppLogo(string identifier, double size = 18)
    {
        var theme = comfortTheme;
        var cacheKey = AppLogoCacheKey(identifier, theme);
        var host = new Grid { Width = size, Height = size };
        // The icon is four smaller than the box, with a floor of 11: size 18 gives 14, and size 12
        // gives 11.
        var initial = RelaySymbolIcon("app.badge", Math.Max(11, size - 4));
        initial.Foreground = ThemeBrush("RelaySecondaryTextBrush");
        initial.HorizontalAlignment = HorizontalAlignment.Center;
        initial.VerticalAlignment = VerticalAlignment.Center;
        var image = new Image { Width = Math.Max(10, size - 4), Height = Math.Max(10, size - 4), Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Opacity = 0 };
        // The radius is 22% of the box and at least 3, so size 18 gives 3.96.
        var imageSurface = new Border { Width = size, Height = size, CornerRadius = new CornerRadius(Math.Max(3, size * .22)), Background = ThemeBrush("RelayCardBrush"), Child = image, Visibility = Visibility.Collapsed };
        host.Children.Add(initial); host.Children.Add(imageSurface);

        if (appLogoCache.TryGetValue(cacheKey, out var cachedLogo))
        {
            image.Source = cachedLogo; image.Opacity = 1; imageSurface.Visibility = Visibility.Visible; initial.Visibility = Visibility.Collapsed;
            return host;
        }

        // The bundled asset is only a first picture. The lookup below still runs and overwrites it
        // if it finds an image.
        if (BundledAppLogo(identifier) is { } bundledAsset)
        {
            image.Source = BundledAppLogoSource(bundledAsset);
            image.Opacity = 1;
            imageSurface.Visibility = Visibility.Visible;
            initial.Visibility = Visibility.Collapsed;
        }
        _ = LoadAppLogoAsync(image, imageSurface, initial, identifier, theme);
        return host;
    }

    /// <summary>
    /// Example: theme "Dark" and identifier "abc" give "Dark:abc", so each theme caches its own
    /// logo.
    /// </summary>
    private static string AppLogoCacheKey(string identifier, string theme) => theme + ":" + identifier;

    private static ImageSource BundledAppLogoSource(string asset)
    {
        var uri = new Uri("ms-appx:///Assets/AppIcons/" + asset);
        // The extension check ignores case, so ".SVG" also gets the vector source.
        return asset.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
            ? new SvgImageSource(uri)
            : new BitmapImage(uri);
    }

    /// <summary>
    /// Caches the resolved source under the theme the caller captured, and shows it only if that
    /// theme is still current. A null URI leaves the current picture and caches nothing, and any
    /// exception is swallowed.
    /// </summary>
    private static async Task LoadAppLogoAsync(Image image, FrameworkElement imageSurface, FrameworkElement fallback, string identifier, string theme)
    {
        try
        {
            if (await AppLogoResolver.ImageUriAsync(identifier, image.ActualWidth, image.ActualHeight,
                fileExists: path => File.Exists(path)) is not { } uri) return;
            ImageSource source = uri.AbsoluteUri.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
                ? new SvgImageSource(uri)
                : new BitmapImage(uri);
            // The source is cached before the theme check, so a result for an outdated theme still
            // serves a later AppLogo call under that theme.
            appLogoCache[AppLogoCacheKey(identifier, theme)] = source;
            if (comfortTheme != theme) return;
            image.Source = source;
            image.Opacity = 1;
            imageSurface.Visibility = Visibility.Visible;
            fallback.Visibility = Visibility.Collapsed;
        }
        catch
        {
        }
    }
}

partial class MainWindow
{
    /// <summary>
    /// Records a chord hotkey in a dialog. The old hotkey and timeout are kept, the capture
    /// sentinel and capture timeout are saved, and key events in a read-only box track the keys
    /// being held. The dialog hides when a chord or the default trigger is complete, or when the
    /// last held key is released. The Closed handler restores the old values where needed, saves,
    /// and completes finish, which this method awaits.
    /// </summary>
    private async Task ShowCustomHotkeyAsync()
    {
        var old = Config["chord_hotkey"]?.GetValue<string>();
        // Defaults to 1500 ms; this is the value written back on close.
        var timeout = (int)Config.Int("chord_hotkey_timeout_ms", 1_500);
        Config["chord_hotkey"] = TriggerCaptureProtocol.CaptureSentinel;
        Config["chord_hotkey_timeout_ms"] = TriggerCaptureProtocol.TimeoutMilliseconds;
        await state.SaveConfig(engine!);
        SetStatus(L10n.T("hotkeys.status.recordingShort"));
        var recorded = new HashSet<string>(StringComparer.Ordinal);

        double controlWidth = 0;
        // This search is skipped when the window id is 0. Otherwise the last element named
        // HomeTriggerPanel sets the width to the larger of its actual and minimum width, less 16,
        // so 560 gives 544. With no match the box is 400 wide.
        foreach (var item in Root.XamlRoot.ContentIslandEnvironment.AppWindowId.Value == 0
            ? Array.Empty<FrameworkElement>() : WindowContentRoot().Descendants().OfType<FrameworkElement>())
            if (item.Name == "HomeTriggerPanel") controlWidth = Math.Max(item.ActualWidth, item.MinWidth) - 16;
        var box = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 140,
            Width = controlWidth > 0 ? controlWidth : 400,
            Margin = new Thickness(0, 10, 0, 16),
            FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["RelayCodeFont"],
            Text = L10n.T("hotkeys.capture"),
            MaxHeight = 320
        };
        ContentDialog? settingsDialog = null;
        var keepRecorded = false;
        // Shared by both close paths: it empties the held-key set and records whether the recorded
        // value should be kept.
        void Retire(bool keepValue)
        {
            if (box.XamlRoot != null && box.XamlRoot != settingsDialog?.XamlRoot) box.Resources.Clear();
            recorded.Clear();
            keepRecorded = keepValue;
        }
        box.KeyDown += (_, args) =>
        {
            string? key;
            try { key = CaptureKey(args); } catch (NotSupportedException ex) { ShowError(ex); return; }
            if (key is null) return;
            args.Handled = true;
            recorded.Add(key);
            box.Text = DisplayTriggerKey(key);
            PageScroll.ChangeView(null, null, null, true);
            // Hiding is queued so that it runs after this handler returns. Otherwise the box shows
            // a progress line, unless the key's display text is the unsupported message, which
            // gets its own line.
            if (recorded.Contains(DefaultTriggerKey) || RecordedHotkey(recorded) is not null) box.DispatcherQueue.TryEnqueue(() => settingsDialog?.Hide());
            else if (box.Text != L10n.T("hotkeys.unsupported")) box.Text = L10n.T("hotkeys.captureCount", RecordedHotkey(recorded) ?? "...", box.Text);
            else box.Text = L10n.T("hotkeys.unsupportedCapture");
        };
        box.KeyUp += (_, args) =>
        {
            try
            {
                // Remove returns false for a key that is not in the set, so only releasing the
                // last tracked key hides the dialog.
                if (recorded.Remove(CaptureKey(args)!) && recorded.Count == 0)
                    box.DispatcherQueue.TryEnqueue(() => settingsDialog?.Hide());
            }
            catch (NotSupportedException) { }
        };
        // Only the Closed handler sets this, after restoring and saving, so awaiting it covers the
        // save and rethrows any failure.
        var finish = new TaskCompletionSource();
        settingsDialog = new ContentDialog
        {
            Title = L10n.T("hotkeys.addLine"),
            Content = new StackPanel
            {
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                Children = { Page("home.trigger.help", false), box }
            },
            CloseButtonText = L10n.T("common.close"),
            XamlRoot = Root.XamlRoot,
            Resources = { ["ContentDialogMaxWidth"] = 620d }
        };
        settingsDialog.CloseButtonClick += (dialog, _) => Retire(false);
        settingsDialog.Closed += async (_, _) =>
        {
            Retire(false);
            try
            {
                var current = Config["chord_hotkey"]?.GetValue<string>();
                if (!keepRecorded)
                {
                    // Only a missing value or the sentinel is replaced, so another value written
                    // during capture stays. A missing old hotkey becomes "".
                    if (current is null or TriggerCaptureProtocol.CaptureSentinel) Config["chord_hotkey"] = old ?? "";
                    Config["chord_hotkey_timeout_ms"] = timeout;
                    await state.SaveConfig(engine!);
                }
                SetStatus(L10n.T("status.settingsSaved")); finish.TrySetResult();
            }
            catch (Exception ex) { finish.TrySetException(ex); }
        };
        // Not awaited first, so the dialog runs while this method waits on finish.
        var shown = settingsDialog.ShowAsync();
        await finish.Task;
        await shown;
    }
}
