// Code moved out of the build from src/MainWindow.10.2.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    /// <summary>
    /// Drives the home page at a fixed 720×720 logical size through cursor movement, a programmatic
    /// scroll and a real wheel notch, checking after each whether the page scroll bars show. It
    /// saves two screenshots and writes the sum of the Check results to scrollbar-checks.txt.
    /// </summary>
    private async Task VerifyScrollBarPreviewAsync(string directory)
    {
        var checks = 0;
        selected = "home";
        var scale = Root.XamlRoot.RasterizationScale;
        // ResizeClient takes physical pixels, so the logical 720 is multiplied by the
        // rasterization scale; at scale 1.25 the client becomes 900×900.
        AppWindow.ResizeClient(new Windows.Graphics.SizeInt32((int)(720 * scale), (int)(720 * scale)));
        Render(); await Task.Delay(600);
        // The page must overflow at this size, or the wheel and fade checks below would have
        // nothing to scroll.
        checks += Check(PageScroll.ScrollableHeight > 0, "home scrolls at 720x720");
        checks += Check(ScrollBarAutoHide.Bars(PageScroll).Count == 2, "page scroll bars found");
        checks += Check(!BarsVisible(), "bar hidden before any scrolling");
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        // The page centre is taken in window-relative logical units, scaled to client pixels and
        // then passed to ClientToScreen, because SetCursorPos works in screen pixels. Example: a
        // centre of (360, 300) at scale 1.5 becomes client (540, 450) before the window origin is
        // added.
        var center = PageScroll.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(PageScroll.ActualWidth / 2, PageScroll.ActualHeight / 2));
        var screen = new ScreenPoint { X = (int)(center.X * scale), Y = (int)(center.Y * scale) };
        ClientToScreen(hwnd, ref screen);
        const int phase = 12;
        // Moves the cursor in 12 steps of 6 px right and 3 px down, 40 ms apart, so the pointer
        // hovers across the page; the last position is 66 px right and 33 px below the centre.
        for (var step = 0; step < phase; step++) { SetCursorPos(screen.X + (step * 6), screen.Y + (step * 3)); await Task.Delay(40); }
        await Task.Delay(200);
        checks += Check(!BarsVisible(), "mouse movement alone keeps the bar hidden");
        // Scrolls with animation disabled and then returns to the top, so the wheel check starts
        // at offset 0 and any later nonzero offset can only come from the wheel.
        PageScroll.ChangeView(null, 200, null, true); await Task.Delay(200);
        checks += Check(PageScroll.VerticalOffset > 0 && !BarsVisible(), "programmatic scroll keeps the bar hidden");
        PageScroll.ChangeView(null, 0, null, true); await Task.Delay(200);
        // Sends one wheel notch at the cursor through mouse_event: 0x0800 is the wheel flag and a
        // delta of -120 is one notch toward the user, which scrolls the page down.
        mouse_event(0x0800, 0, 0, -120, UIntPtr.Zero); await Task.Delay(300);
        checks += Check(PageScroll.VerticalOffset > 0, "wheel scrolls the page");
        checks += Check(BarsVisible(), "wheel scrolling shows the bar");
        // This screenshot is taken while the bar should still show; the 1.5 second wait gives it
        // time to fade before the idle check and the second screenshot.
        await SaveLaunchPreviewAsync(directory, "scrollbar-scrolling"); await Task.Delay(1500);
        checks += Check(!BarsVisible(), "bar fades after scrolling stops");
        await SaveLaunchPreviewAsync(directory, "scrollbar-idle");
        File.WriteAllText(Path.Combine(directory, "scrollbar-checks.txt"), $"PASS: {checks} scroll bar checks");
    }

    /// <summary>
    /// Fits the share card into the space left after reserving 80 px across and 184 px down, taking
    /// the smaller of the two fits so both dimensions fit, then capping at 0.76 and flooring at 0.
    /// Example: a width fit of 0.9 and a height fit of 0.6 give 0.6; a window under 80 px wide
    /// gives a negative fit, which is clamped to 0.
    /// </summary>
    private static double HomeSharePreviewScale(double width, double height) =>
        Math.Max(0, Math.Min(.76, Math.Min((width - 80) / HomeShareWidth, (height - 184) / HomeShareHeight)));
    private void CloseHomeShare()
    {
        // Returns at once when no overlay is open, so a repeated tap or Escape does nothing.
        if (homeShareOverlay == null) return;
        Root.Children.Remove(homeShareOverlay); homeShareOverlay = null; homeShareXPost = "";
        // Focus goes back to the control that had it when the overlay opened; if there was none,
        // or it cannot take focus, the home sidebar button receives it.
        if (homeSharePreviousFocus?.Focus(FocusState.Programmatic) != true && sidebarButtons.TryGetValue("home", out var homeButton)) homeButton.Focus(FocusState.Programmatic);
        homeSharePreviousFocus = null;
    }

    private void ShowHomeShare()
    {
        // Does nothing while an overlay is already showing or when the state has no insights
        // object, so at most one overlay exists at a time.
        if (homeShareOverlay != null || state["insights"] is not JsonObject insights) return;
        // The card is built from a deep copy of the insights, so it is detached from the state
        // tree.
        var shared = insights.DeepClone();
        var banner = Text(state["home"], "banner"); if (banner.Length == 0) banner = L10n.T("win.settings.home.bannerFallback");
        homeShareXPost = L10n.F("home.share.xPost", banner);
        var card = BuildHomeImpactShareCard(shared);
        // Captured before the overlay takes focus so that CloseHomeShare can hand focus back.
        homeSharePreviousFocus = Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(Root.XamlRoot) as Control;
        var overlay = new Grid { Name = "HomeShareOverlay" }; homeShareOverlay = overlay;
        // Spans both root columns at z-index 1000 so that it covers the sidebar as well as the
        // page.
        Grid.SetColumnSpan(overlay, 2); Canvas.SetZIndex(overlay, 1000);
        AutomationProperties.SetName(overlay, L10n.T("home.share.title"));
        var shade = new Border { Name = "HomeShareShade", Background = new AcrylicBrush
        {
            TintColor = Root.ActualTheme == ElementTheme.Dark ? Colors.Black : Colors.White,
            TintOpacity = .22, FallbackColor = Windows.UI.Color.FromArgb(190, 210, 212, 216)
        }, Opacity = .6 };
        // Both backdrop layers, the acrylic shade and the light dim above it, close the overlay
        // when tapped.
        shade.Tapped += (_, _) => CloseHomeShare(); overlay.Children.Add(shade);
        var dim = new Border { Name = "HomeShareDim", Background = new SolidColorBrush(Windows.UI.Color.FromArgb(26, 0, 0, 0)) };
        dim.Tapped += (_, _) => CloseHomeShare(); overlay.Children.Add(dim);
        var previewBox = new Viewbox { Name = "HomeSharePreview", Child = card, Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center };
        var previewChrome = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
        var shadowHost = new Grid { Name = "HomeShareShadowHost", IsHitTestVisible = false };
        var shadowMask = new Microsoft.UI.Xaml.Shapes.Rectangle { Fill = new SolidColorBrush(Colors.White), IsHitTestVisible = false };
        shadowHost.Children.Add(shadowMask);
        previewChrome.Children.Add(shadowHost); previewChrome.Children.Add(previewBox);
        Microsoft.UI.Composition.Visual? shadowVisual = null; Microsoft.UI.Composition.DropShadow? shadow = null;
        shadowHost.Loaded += (_, _) => AttachShareShadowTo(shadowHost); shadowHost.Unloaded += (_, _) => { shadow = null; shadowVisual = null; };
        var status = Label("", 12, false); status.TextAlignment = TextAlignment.Center; status.HorizontalAlignment = HorizontalAlignment.Center; AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center };
        // busy is shared by every action button, so only one action runs at a time.
        var buttons = new List<Button>(); var busy = false; var feedbackVersion = 0; Button? copy = null;
        // Act builds one action button and adds it to the footer row and the shared list. Its
        // click handler drops clicks while any action runs and disables every button for the
        // duration. On failure it shows the message both in a message box and in the status line,
        // using the danger brush. Buttons are re-enabled and busy is cleared however the work
        // ends.
        Button Act(string name, string glyph, string label, bool primary, Func<Task> work, bool brandGlyph, bool brandImage)
        {
            // Brand buttons get an empty Symbol in place of a glyph icon.
            var button = Button(brandGlyph || brandImage ? new Symbol() : Ico(glyph), label, async () =>
            {
                if (busy) return; busy = true; feedbackVersion++; foreach (var item in buttons) item.IsEnabled = false;
                status.Text = ""; try { await work(); }
                catch (Exception exception) { var message = NativeShareMessage(exception); LifecycleMessageBox.Show(message, L10n.T("win.settings.restore.error.title"), this); status.Text = message; status.Foreground = ThemeBrush("RelayDangerBrush"); }
                finally { foreach (var item in buttons) item.IsEnabled = true; busy = false; }
            });
            button.Name = name;
            if (primary) button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
            controls.Children.Add(button); buttons.Add(button); return button;
        }
        copy = Act("HomeShareCopy", "\uE8C8", L10n.T("home.share.copyImage"), true, async () =>
        {
            status.Text = L10n.T("win.settings.share.copying"); status.Foreground = ThemeBrush("RelayTextSecondaryBrush");
            await CopyShareImageAsync(previewBox);
            // copy is read here only when the button is clicked, by which time Act has returned
            // and the variable has been assigned.
            status.Text = L10n.T("win.settings.share.copied"); status.Foreground = ThemeBrush("RelayAccentBrush"); PulseHomeShareConfirmation(copy, status);
        }, false, false);
        // The saved status is set only when SaveShareImageAsync returns true; otherwise the status
        // stays cleared.
        Act("HomeShareSave", "\uE74E", L10n.T("win.settings.share.savePng"), false, async () => { if (await SaveShareImageAsync(previewBox)) status.Text = L10n.T("win.settings.share.saved"); }, false, false);
        Act("HomeShareX", "𝕏", L10n.T("home.share.shareX"), false, () =>
        {
            try
            {
                var url = "https://x.com/intent/tweet?text=" + Uri.EscapeDataString(homeShareXPost);
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true });
                return Task.CompletedTask;
            }
            catch (Exception exception) when (exception is not (UnauthorizedAccessException or System.ComponentModel.Win32Exception))
            {
                throw new InvalidOperationException(exception.Message, exception);
            }
        }, true, false);
        Act("HomeShareInstagram", "", L10n.T("home.share.shareInstagram"), false, async () =>
        {
            await ShareToInstagramAsync(previewBox);
        }, false, true);
        // The fixed height keeps the footer the same size whether the status line is empty or
        // filled, so the preview above does not move.
        var footer = new StackPanel { Height = 122, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Center };
        footer.Children.Add(controls); footer.Children.Add(status);
        var dismissHint = Label(L10n.T("win.settings.share.dismissHint"), 12.5, false);
        dismissHint.Name = "HomeShareDismissHint";
        dismissHint.TextAlignment = TextAlignment.Center;
        dismissHint.TextWrapping = TextWrapping.NoWrap;
        dismissHint.IsHitTestVisible = false;
        var darkTheme = Root.ActualTheme == ElementTheme.Dark;
        // The hint brush is read once from the theme dictionary matching the current actual theme,
        // so it does not follow a theme change while the overlay is open.
        var sharedResources = (ResourceDictionary)Application.Current.Resources.ThemeDictionaries[darkTheme ? "Dark" : "Light"];
        dismissHint.Foreground = (Brush)sharedResources["RelayShareHintTextBrush"];
        dismissHint.Margin = new Thickness(0, 8, 0, 0);
        footer.Children.Add(dismissHint);
        var content = new StackPanel { Spacing = 30, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(previewChrome); content.Children.Add(footer); overlay.Children.Add(content);
        // Sized once from the current root size, then again whenever the overlay itself resizes.
        ApplyHomeSharePreviewSize(Root.ActualWidth, Root.ActualHeight);
        overlay.SizeChanged += (_, args) => ApplyHomeSharePreviewSize(args.NewSize.Width, args.NewSize.Height);
        overlay.PreviewKeyDown += (_, args) => { if (args.Key == Windows.System.VirtualKey.Escape) { CloseHomeShare(); args.Handled = true; } };
        // Initial focus goes to the copy button once the overlay enters the tree.
        overlay.Loaded += (_, _) => copy.Focus(FocusState.Programmatic);
        Root.Children.Add(overlay);
    }
}
