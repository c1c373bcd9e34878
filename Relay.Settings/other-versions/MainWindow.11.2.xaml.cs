// Code moved out of the build from src/MainWindow.11.2.xaml.cs, kept here (with the fault mends the README lists); the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    private static Border BuildHomeImpactShareCard(JsonNode stats) {
        SolidColorBrush blue = new(Windows.UI.Color.FromArgb(255, 8, 45, 177));
        SolidColorBrush black = new(Windows.UI.Color.FromArgb(255, 51, 52, 58));
        SolidColorBrush secondary = new(Windows.UI.Color.FromArgb(255, 119, 121, 130));
        SolidColorBrush line = new(Windows.UI.Color.FromArgb(255, 217, 218, 222));
        Canvas c = new() { Width = HomeShareWidth, Height = HomeShareHeight };
        Add(new Image { Source = new SvgImageSource(new Uri("ms-appx:///Assets/RelayLockupLight.svg")), Stretch = Stretch.Uniform,
                        HorizontalAlignment = HorizontalAlignment.Left }, 40, 48, 93.5, 34);
        TextBlock month = Text(L10n.T("home.share.card.period"), 12, secondary, false, true);
        month.CharacterSpacing = 292;
        month.TextAlignment = TextAlignment.Right;
        Add(month, 330, 48, 188, 26);
        TextBlock speed = Text(Count(stats, "direct_sends").ToString("N0"), 101, blue, true, false);
        speed.CharacterSpacing = 10;
        Add(new Viewbox { Child = speed, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly,
                          HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top }, 40, 124, 460, 123);
        Add(Text(L10n.T("home.insights.direct"), 23, black, false, true), 47, 246, 450, 34);
        Add(Text(L10n.F("home.insights.directCaption", Count(stats, "direct_sends").ToString("N0"),
            Count(stats, "confirmed_sends").ToString("N0")), 17, secondary, false, false), 47, 280, 450, 27);
        Add(HomeImpactTile("average_words_per_minute", L10n.T("home.share.impact.unit.wpm"),
            L10n.T("home.share.impact.averageSpeed")), 22, 355, 242.5, 90);
        Add(HomeImpactTile("saved_minutes", L10n.T("home.week.unit.minutes"), L10n.T("home.insights.saved")), 275.5, 355, 242.5, 90);
        Add(HomeImpactTile("voice_minutes", L10n.T("home.week.unit.minutes"), L10n.T("home.share.impact.dictated")), 22, 456, 242.5, 90);
        Add(HomeImpactTile("words", null, L10n.T("home.share.impact.characters")), 275.5, 456, 242.5, 90);
        Add(Text("Let your voice become the interface.", 17, secondary, false, false), 26, 610, 366, 27);
        TextBlock brand = Text("yourvoice.example", 18, blue, true, false);
        brand.CharacterSpacing = 44;
        brand.TextAlignment = TextAlignment.Right;
        Add(brand, 408, 610, 110, 27);
        WriteableBitmap background = new(HomeShareBackgroundWidth, HomeShareBackgroundHeight);
        using (Stream output = background.PixelBuffer.AsStream())
            output.Write(HomeShareBackgroundPixels.Value);
        background.Invalidate();
        Border card = new() {
            Name = "HomeImpactShareCard", Width = HomeShareWidth, Height = HomeShareHeight, CornerRadius = new CornerRadius(27),
            Background = new ImageBrush { ImageSource = background, Stretch = Stretch.Fill },
            Child = c };
        AutomationProperties.SetName(card, L10n.T("win.settings.share.card.accessibilityLabel"));
        return card;

    }

    private async Task CopySharePngAsync(byte[] png) {
        var package = new DataPackage();
        var memory = new MemoryStream(png);
        package.SetBitmap(RandomAccessStreamReference.CreateFromStream(memory.AsRandomAccessStream()));
        Clipboard.SetContent(package);
        await ShowComfortMessageAsync("win.copied");
    }

    private static UIElement InstagramGlyph() {
        // Three strokes at the native 16px size, rather than one scaled bitmap.
        Border square = new() { Width = 16, Height = 16, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1.5),
                                BorderBrush = ThemeBrush("RelayAccentBrush") };
        Border lens = new() { Width = 6, Height = 6, CornerRadius = new CornerRadius(3), BorderThickness = new Thickness(1.5),
                                BorderBrush = ThemeBrush("RelayAccentBrush"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        Border dot = new() { Width = 2, Height = 2, CornerRadius = new CornerRadius(1), Background = ThemeBrush("RelayAccentBrush"),
                             HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                             Margin = new Thickness(0, 2, 2, 0) };
        return new Grid { Width = 16, Height = 16, Children = { square, lens, dot } };

    }

    private static async Task<byte[]> EncodeHomeSharePngAsync(FrameworkElement card) {
        RenderTargetBitmap bitmap = new();
        await bitmap.RenderAsync(card, HomeShareBackgroundWidth, HomeShareBackgroundHeight);
        IBuffer pixels = await bitmap.GetPixelsAsync();
        InMemoryRandomAccessStream stream = new();
        BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth,
            (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
        await encoder.FlushAsync();
        byte[] png = new byte[stream.Size];
        stream.Seek(0);
        await stream.ReadAsync(png.AsBuffer(), (uint)png.Length, InputStreamOptions.None);
        return png;
    }

    private async Task VerifyHomeSharePreviewAsync(string directory) {
        if (!preview || engine != null) throw new InvalidOperationException("Home share preview must be isolated.");
        Directory.CreateDirectory(directory);
        ElementTheme oldTheme = Root.RequestedTheme; Windows.Foundation.Size oldSize = Root.XamlRoot.Size; double scale = Root.XamlRoot.RasterizationScale;
        try {
            NavigateTo("home"); Root.Width = 1000; Root.Height = 980; Root.UpdateLayout();
            if (!Regex.IsMatch(state?["overview"]?["title_date_display"]?.GetValue<string>() ?? "",
                    @"^Week of (Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec) \d{2}, \d{4}$"))
                throw new InvalidOperationException("Insight week range has an unexpected format.");
            foreach ((ElementTheme theme, string surface) in new[] { (ElementTheme.Light, "solid"), (ElementTheme.Dark, "solid"), (ElementTheme.Light, "acrylic"), (ElementTheme.Dark, "acrylic") }) {
                Root.RequestedTheme = theme;
                SystemBackdrop = surface == "acrylic" ? new DesktopAcrylicBackdrop() : null;
                Root.UpdateLayout(); await SavePagePreviewAsync("home", Path.Combine(directory, $"{surface}-{theme.ToString().ToLowerInvariant()}.png"));
            }
        } finally { Root.RequestedTheme = oldTheme; SystemBackdrop = new MicaBackdrop(); Root.Width = Math.Max(800, oldSize.Width / scale); Root.Height = Math.Max(620, oldSize.Height / scale); if (state != null) Render(); }
    }

    private static IEnumerable<string> SharePreviewTexts(DependencyObject parent) {
        if (parent is TextBlock text) yield return text.Text;
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            foreach (string value in SharePreviewTexts(VisualTreeHelper.GetChild(parent, index))) yield return value;
    }

    private async Task SaveHomeSharePreviewAsync(string path) {
        using var stream = new FileStream(path, FileMode.Create);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create, true);
        ZipArchiveEntry entry = archive.CreateEntry("Images/image1.png", CompressionLevel.NoCompression);
        using var output = entry.Open();
        await output.WriteAsync(await EncodeHomeSharePngAsync(shareCard!));
    }

    private async Task VerifySheetPreviewAsync(string directory) {
        if (!preview || engine != null) throw new InvalidOperationException("Sheet preview must be isolated.");
        int checks = 0;
        ElementTheme oldTheme = Root.RequestedTheme; Windows.Foundation.Size oldSize = Root.XamlRoot.Size; double scale = Root.XamlRoot.RasterizationScale;
        OverlappedPresenter? presenter = AppWindow.Presenter as OverlappedPresenter;
        int? oldMinimumWidth = presenter?.PreferredMinimumWidth;
        int? oldMinimumHeight = presenter?.PreferredMinimumHeight;

        Task Show(UIElement body) => ComfortSheetAsync("", "", body, "OK", DirectoryPrimaryButton("OK", () => Task.CompletedTask));

        Task Expect(bool passed, string failure) {
            if (!passed) throw new InvalidOperationException(failure);
            checks++;
            return Task.CompletedTask;
        }

        // Opens one sheet, saves its surface and runs the optional check against it.
        async Task Capture(Func<Task> open, string name, Func<Grid, Task>? inspect) {
            Task sheet = open();
            await Task.Delay(150);
            if (activeComfortSheet?.Content is Grid surface) {
                await SaveSheetPreviewAsync(surface, directory, name);
                if (inspect != null) await inspect(surface);
            }
            activeComfortSheet?.Hide();
            await sheet;
        }

        try {
            NavigateTo("account");
            foreach (ElementTheme theme in new[] { ElementTheme.Light, ElementTheme.Dark }) {
                Root.RequestedTheme = theme;
                await Task.Delay(100);
                await Capture(() => Show(FeedbackBody()), "feedback-" + theme.ToString().ToLowerInvariant(),
                    grid => Expect(grid.Children.Count > 0, "Feedback sheet has no content."));
            }

            foreach (ElementTheme theme in new[] { ElementTheme.Light, ElementTheme.Dark }) {
                Root.RequestedTheme = theme;
                await Task.Delay(100);
                UpdateComfortTheme();
                await Capture(() => Show(TextEditor("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAABBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBCCCCCCCCCCCCCCCCCCCCCCCCCCCCC140", "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAABBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBCCCCCCCCCCCCCCCCCCCCCCCCCCCCCxxx140", 140)),
                    "writing-" + theme.ToString().ToLowerInvariant(), null);
                await Capture(() => Show(TextEditor("", "some text", 140)),
                    "writing-empty-" + theme.ToString().ToLowerInvariant(), null);
                await Capture(() => Show(MemoryEditor()), "memory-fact-filled-" + theme.ToString().ToLowerInvariant(),
                    grid => Expect(grid.ActualWidth <= 760, "Long memory text widened the sheet."));
            }

            Root.RequestedTheme = ElementTheme.Light;
            if (presenter != null) {
                presenter.PreferredMinimumWidth = (int)(400 * scale);
                presenter.PreferredMinimumHeight = (int)(340 * scale);
            }
            AppWindow.ResizeClient(new SizeInt32((int)(480 * scale), (int)(360 * scale)));
            await Task.Delay(150);
            await Capture(() => Show(FeedbackBody()), "feedback-small",
                grid => Expect(grid.ActualWidth <= 480, "Feedback sheet overflows the small window."));
            await Capture(() => Show(TextEditor("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAABBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBCCCCCCCCCCCCCCCCCCCCCCCCCCCCC140", "AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAABBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBCCCCCCCCCCCCCCCCCCCCCCCCCCCCCxxx140", 140)), "new-scene-small", null);
            await Capture(() => Show(TextEditor("Release Notes", "", 80, MultilineAcceptsReturn.False)), "new-person-small", null);
            await Capture(() => Show(TextEditor("Relay", "Relay", 80, MultilineAcceptsReturn.False)), "account-name-small", null);
            await Capture(() => Show(MemoryEditor()), "memory-fact-small", null);
            await Capture(() => Show(TextEditor("", "", 1000)), "scene-url-small", null);
            await Capture(() => Show(TextEditor("", "", 80)), "scene-app-small", null);
            await Capture(() => Show(TextEditor("New name", "本地 speech-model-test 文件 と한글", 80)), "rename-small", null);

            AppWindow.ResizeClient(new SizeInt32((int)(1000 * scale), (int)(720 * scale)));
            await Task.Delay(100);
            var completion = new TaskCompletionSource<bool>();
            int calls = 0;
            bool valid = true;
            var primary = DirectoryPrimaryButton("提交", () => Task.CompletedTask);
            await Capture(() => Show(FeedbackSheetBody(
                () => Task.FromResult(calls++ == 0), () => valid, primary, completion)), "submit-state",
                grid => Expect(calls <= 1 && !completion.Task.IsCompleted, "Submit state started more than once."));
            File.WriteAllText(Path.Combine(directory,
                "sheet-interaction-checks.log"), $"PASS {checks} sheet layout and interaction checks; scale={scale}\n");
        } finally {
            activeComfortSheet?.Hide();
            if (presenter != null) {
                if (oldMinimumWidth.HasValue) presenter.PreferredMinimumWidth = oldMinimumWidth.Value;
                if (oldMinimumHeight.HasValue) presenter.PreferredMinimumHeight = oldMinimumHeight.Value;
            }
            Root.RequestedTheme = oldTheme;
            AppWindow.ResizeClient(new SizeInt32((int)(oldSize.Width * scale), (int)(oldSize.Height * scale)));
            await Task.Delay(150);
            Root.UpdateLayout();
        }

    }

    // Routes ordinary comfort editors through one root dialog and theme.
    private async Task<bool> ComfortSheetAsync(string title, string subtitle, UIElement body, string action,
            Button primary, Func<Task<bool>>? submit = null, Func<bool>? canSubmit = null, double width = 520,
            double height = double.NaN) {
        InstallFloatingPanel();
        if (body is FrameworkElement { Parent: ContentControl parent }) parent.Content = null;
        if (body is FrameworkElement { Parent: Panel panel }) panel.Children.Remove(body);
        TextBlock caption = new() { Text = ProductName(subtitle), TextWrapping = TextWrapping.Wrap,
            Style = (Style)Application.Current.Resources["CaptionTextBlockStyle"], Margin = new Thickness(0, 0, 0, 16) };
        Grid content = new() {
            Width = width, MinWidth = 360,
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition { Height = GridLength.Auto },
                               new RowDefinition { Height = GridLength.Auto } } };
        if (height > 0) content.MaxHeight = height;
        if (body is FrameworkElement element) Grid.SetRow(element, 1);
        Grid.SetRow(primary, 2);
        content.Children.Add(caption);
        content.Children.Add(body);
        content.Children.Add(primary);
        ContentDialog dialog = new() {
            Title = ProductName(title),
            Content = content,
            PrimaryButtonText = ProductName(action), CloseButtonText = L10n.T("common.cancel"),
            RequestedTheme = Root.RequestedTheme,
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Root.XamlRoot };
        bool primaryPending = false, submitted = false;

        dialog.PrimaryButtonClick += async (_, a) => {
            if (submit == null) return;
            // Keep the sheet open until the request says it may close; ignore repeated clicks meanwhile.
            a.Cancel = true;
            if (primaryPending || !(canSubmit?.Invoke() ?? true)) return;
            primaryPending = true;
            dialog.IsPrimaryButtonEnabled = false;
            try {
                if (await submit()) { submitted = true; dialog.Hide(); }
            } finally {
                primaryPending = false;
                dialog.IsPrimaryButtonEnabled = true;
            }
        };

        activeComfortSheet = dialog;
        try {
            ContentDialogResult result = await dialog.ShowAsync();
            return submitted || (submit == null && result == ContentDialogResult.Primary && (canSubmit?.Invoke() ?? true));
        } finally {
            if (activeComfortSheet == dialog) activeComfortSheet = null;
            content.Children.Clear();
        }
    }
}
