/*
 * Builds the full-window share overlay for the Home page. A fixed-size card is scaled into a
 * viewbox over a composition drop shadow. A row of action buttons encodes the card to PNG for the
 * clipboard or a save dialog, or copies it before launching an external site. Local closures share
 * a busy flag, a feedback counter and the button list, so only one action runs at a time and stale
 * copy feedback is dropped. OpenHomeShare records the new overlay in homeShareOverlay and returns
 * it; tapping the dimmed backdrop or pressing Escape calls CloseHomeShare. The rest of the file
 * sends portrait actions and holds small check helpers that throw, or report through a callback,
 * when a UI expectation fails.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI.Core;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow
{
    Grid OpenHomeShare()
    {
        // Detaches any previous overlay from its panel first, so reopening never leaves two
        // overlays in the tree.
        if (homeShareOverlay?.Parent is Panel oldParent) oldParent.Children.Remove(homeShareOverlay);
        // The card is laid out at its fixed HomeShareWidth by HomeShareHeight and always left to
        // right, so its layout does not depend on window size or text direction. It ignores hit
        // testing because only the buttons below are interactive.
        Border card = new()
        {
            Width = HomeShareWidth,
            Height = HomeShareHeight,
            UseLayoutRounding = true,
            IsHitTestVisible = false,
            FlowDirection = FlowDirection.LeftToRight,
            Child = new Grid
            {
                Children =
                {
                    new Image { Source = new BitmapImage(new Uri("ms-appx:///Assets/Wallpaper.png")), Stretch = Stretch.UniformToFill },
                    new Rectangle
                    {
                        Fill = new LinearGradientBrush
                        {
                            EndPoint = new(1, 1),
                            GradientStops =
                            {
                                new GradientStop { Color = Windows.UI.Color.FromArgb(54, 255, 255, 255), Offset = 0 },
                                new GradientStop { Color = Windows.UI.Color.FromArgb(24, 255, 255, 255), Offset = 0.52 },
                                new GradientStop { Color = Windows.UI.Color.FromArgb(54, 255, 255, 255), Offset = 1 }
                            }
                        }
                    },
                    new Border
                    {
                        Padding = new(90, 88, 90, 70),
                        Child = new StackPanel
                        {
                            Spacing = 30,
                            Children =
                            {
                                HomeShareLockup(),
                                new TextBlock { Text = homeShareSuccessText, FontSize = 24, FontWeight = Microsoft.UI.Text.FontWeights.Medium, Foreground = ThemeBrush("RelayBlueBrush") },
                                new TextBlock { Text = homeShareCaption, FontSize = 34, FontWeight = Microsoft.UI.Text.FontWeights.Medium, Foreground = ThemeBrush("RelayPrimaryTextBrush"), TextWrapping = TextWrapping.Wrap, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, LineHeight = 46 },
                                new TextBlock { Text = "relay.example/r", FontSize = 34, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Foreground = ThemeBrush("RelayPrimaryTextBrush"), HorizontalAlignment = HorizontalAlignment.Right }
                            }
                        }
                    }
                }
            }
        };
        // The viewbox scales the fixed-size card for display; Fit sets the box size from the
        // viewport scale.
        Viewbox previewBox = new()
        {
            Stretch = Stretch.UniformToFill,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Child = card
        };
        // An opaque rectangle kept the same size as the preview. It serves only as the alpha mask
        // that shapes the shadow, with its corner radius scaled in Fit.
        Rectangle shadowMask = new()
        {
            Fill = new SolidColorBrush(Colors.White)
        };
        Grid shadowHost = new()
        {
            IsHitTestVisible = false,
            Children = { shadowMask }
        };
        // Created on the first Loaded and disposed on Unloaded, then reset so a later load
        // rebuilds them.
        SpriteVisual shadowVisual = null;
        DropShadow shadow = null;
        shadowHost.Loaded += (_, _) =>
        {
            if (shadowVisual != null) return;
            Compositor compositor = ElementCompositionPreview.GetElementVisual(shadowHost).Compositor;
            shadow = compositor.CreateDropShadow();
            shadow.Color = Colors.Black;
            shadow.Opacity = .12f;
            shadow.BlurRadius = 12;
            shadow.Offset = new(0, 4, 0);
            shadow.Mask = shadowMask.GetAlphaMask();
            shadowVisual = compositor.CreateSpriteVisual();
            shadowVisual.RelativeSizeAdjustment = System.Numerics.Vector2.One;
            shadowVisual.Shadow = shadow;
            shadowHost.Tag = shadow;
            ElementCompositionPreview.SetElementChildVisual(shadowHost, shadowVisual);
        };
        shadowHost.Unloaded += (_, _) =>
        {
            ElementCompositionPreview.SetElementChildVisual(shadowHost, null);
            shadowHost.Tag = null;
            shadowVisual?.Dispose();
            shadow?.Dispose();
            shadowVisual = null;
            shadow = null;
        };
        Grid previewChrome = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FlowDirection = FlowDirection.LeftToRight,
            Children = { shadowHost, previewBox }
        };
        StackPanel controls = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 16,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        List<Button> buttons = new();
        TextBlock status = new()
        {
            Height = 30,
            VerticalAlignment = VerticalAlignment.Bottom,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = ThemeBrush("RelaySecondaryTextBrush"),
            LineHeight = 19,
            TextAlignment = TextAlignment.Center
        };
        // State shared by the local closures for the life of this overlay. busy blocks overlapping
        // actions, and feedbackVersion marks the latest successful copy.
        bool busy = false;
        int feedbackVersion = 0;
        // Both are assigned further down, before any handler can run, so the closures always see
        // the real copy button and overlay.
        Button copy = null;
        Grid overlay = null;
        // Creates one 46-pixel square action button and adds it to both the control row and the
        // buttons list used for enabling and Tab order. An empty glyph falls back to the default
        // icon, and textIcon or instagram replace the icon content.
        Button Action(
            string name, string glyph, string caption, bool primary,
            Func<Task> action, bool textIcon = false, bool instagram = false)
        {
            var b = IconButton(glyph.Length > 0 ? glyph : "\uE8B9", caption, action);
            if (textIcon) b.Content = new TextBlock
            {
                Text = glyph,
                FontSize = 17,
                FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            else if (instagram) b.Content = InstagramGlyph();
            b.Name = name;
            b.Width = 46; b.Height = 46;
            b.Padding = new(0); b.CornerRadius = new(8);
            b.Background = primary ? ThemeBrush("RelayBlueBrush") : ThemeBrush("RelayCardBrush");
            b.Foreground = primary ? new SolidColorBrush(Colors.White) : ThemeBrush("RelayAccentBrush");
            b.BorderBrush = ThemeBrush("RelayDividerBrush"); b.BorderThickness = new(primary ? 0 : 1);
            // The caption becomes the automation name because the button itself shows only an
            // icon.
            AutomationProperties.SetName(b, caption);
            buttons.Add(b);
            controls.Children.Add(b);
            return b;
        }
        // Restores the copy button three seconds after a successful copy, unless the overlay was
        // replaced or a newer copy bumped feedbackVersion. For example, after copies numbered 1
        // and 2, only the reset for 2 gets past the check.
        async Task ResetCopyFeedback(int version)
        {
            await Task.Delay(3000);
            if (homeShareOverlay != overlay || version != feedbackVersion) return;
            var cf = copy.Content as FontIcon;
            if (cf != null) cf.Glyph = "\uE8C8";
            copy.Background = ThemeBrush("RelayBlueBrush");
            // Clears the status only if it still shows the copy success text, leaving any later
            // message in place.
            if (status.Text == L10n.T("home.share.copySuccess")) status.Text = "";
        }
        async Task CopyAsync(bool toClipboard)
        {
            // Returns at once while another action runs; otherwise every button stays disabled
            // until the finally block.
            if (busy) return;
            busy = true;
            foreach (var b in buttons) b.IsEnabled = false;
            status.Text = "";
            try
            {
                // The card is encoded afresh for every action, so repeated copies or saves each
                // produce their own PNG.
                var png = await EncodeHomeSharePngAsync(card);
                if (toClipboard)
                {
                    await CopySharePngAsync(png);
                    status.Text = L10n.T("home.share.copySuccess");
                    var cf = copy.Content as FontIcon;
                    if (cf != null) cf.Glyph = "\uE73E";
                    copy.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 31, 124, 75));
                    // Bumping the version before starting the reset invalidates any reset still
                    // waiting from an earlier copy.
                    int version = ++feedbackVersion;
                    // Not awaited, so the finally block re-enables the buttons at once while the
                    // reset waits.
                    _ = ResetCopyFeedback(version);
                    // Returning here still runs the finally block, which clears busy.
                    return;
                }
                var sp = new Windows.Storage.Pickers.FileSavePicker
                {
                    SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
                    SuggestedFileName = "relay-time-back"
                };
                sp.FileTypeChoices.Add(L10n.T("win.settings.share.pngFileType"), new List<string> { ".png" });
                // In a desktop WinUI window, the picker must be given the window handle before it
                // can show its dialog.
                InitializeWithWindow.Initialize(sp, WindowNative.GetWindowHandle(this));
                var f = await sp.PickSaveFileAsync();
                // A cancelled dialog returns null and leaves the status empty.
                if (f != null)
                {
                    await Windows.Storage.FileIO.WriteBytesAsync(f, png);
                    status.Text = L10n.T("home.share.downloadSuccess");
                }
            }
            catch (Exception)
            {
                // A failure in encoding, copying, picking or writing shows the failure text for
                // the chosen target; the finally block still clears busy.
                status.Text = L10n.T(toClipboard
                    ? "win.settings.share.copyFailed"
                    : "win.settings.share.saveFailed");
            }
            finally
            {
                busy = false;
                foreach (var b in buttons) b.IsEnabled = true;
            }
        }
        // Copies the card PNG to the clipboard first, then launches the URL. The status shows ok
        // only when the launch reports success, and any exception shows fail. Only busy guards it;
        // the buttons stay enabled.
        async Task OpenAsync(string url, string ok, string fail)
        {
            if (busy) return;
            busy = true;
            try
            {
                await CopySharePngAsync(await EncodeHomeSharePngAsync(card));
                status.Text = await Launcher.LaunchUriAsync(new Uri(url)) ? ok : fail;
            }
            catch { status.Text = fail; }
            finally { busy = false; }
        }
        // The copy button is created first and styled as primary. Loaded focuses it, and it starts
        // the list that Tab cycles through.
        copy = Action("HomeShareCopy", "\uE8C8", L10n.T("win.settings.share.copy"), true, () => CopyAsync(true));
        Action("HomeShareSave", "\uE896", L10n.T("win.settings.share.save"), false, () => CopyAsync(false));
        // The post text is escaped so it can sit safely in the query value.
        Action("HomeShareX", "𝕏", L10n.T("win.settings.share.post"), false,
            () => OpenAsync("https://x.com/intent/post?text=" + Uri.EscapeDataString(homeShareXPost), L10n.T("home.share.openedX"), L10n.F("win.settings.share.openFailed", "X")), true);
        Action("HomeShareInstagram", "", L10n.T("win.settings.share.instagram"), false,
            () => OpenAsync("https://www.instagram.com/", L10n.T("home.share.openedInstagram"), L10n.F("win.settings.share.openFailed", "Instagram")), false, true);

        StackPanel previewColumn = new()
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Spacing = 14,
            Children = { previewChrome, controls, status }
        };
        Border dim = new()
        {
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(45, 0, 0, 0)),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Child = previewColumn
        };
        // Tapping the dimmed backdrop closes the overlay. The column marks its own taps handled,
        // so taps on the preview or the buttons never reach the backdrop.
        dim.Tapped += (_, _) => CloseHomeShare();
        previewColumn.Tapped += (_, args) => args.Handled = true;
        overlay = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Children = { dim }
        };
        // Scales the preview, chrome and shadow mask together from HomeSharePreviewScale. For
        // example, a scale of 0.5 halves the card's width and height and gives the mask a corner
        // radius of 13.5.
        void Fit(double width, double height)
        {
            double viewportScale = HomeSharePreviewScale(width, height);
            previewBox.Width = HomeShareWidth * viewportScale;
            previewBox.Height = HomeShareHeight * viewportScale;
            previewChrome.Width = shadowMask.Width = previewBox.Width;
            previewChrome.Height = shadowMask.Height = previewBox.Height;
            shadowMask.RadiusX = shadowMask.RadiusY = 27 * viewportScale;
        }
        void Keys(object sender, KeyRoutedEventArgs args)
        {
            if (args.Key == VirtualKey.Escape)
            {
                args.Handled = true;
                CloseHomeShare();
                return;
            }
            if (args.Key == VirtualKey.Tab)
            {
                // Tab is confined to the enabled action buttons, so keyboard focus cannot leave
                // the overlay.
                var order = buttons.Where(button => button.IsEnabled).ToList();
                if (order.Count == 0) return;
                var focused = FocusManager.GetFocusedElement(Root.XamlRoot) as Button;
                int focusIndex = focused == null ? -1 : order.IndexOf(focused);
                var shift = (InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift) & CoreVirtualKeyStates.Down) != 0;
                // Wraps in both directions. For example, with four enabled buttons and focus on
                // index 0, Shift+Tab gives (0 - 1 + 4) % 4 = 3. With no button focused, Tab starts
                // at the first and Shift+Tab at the last.
                focusIndex = focusIndex < 0 ? (shift ? order.Count - 1 : 0) : (focusIndex + (shift ? -1 : 1) + order.Count) % order.Count;
                order[focusIndex].Focus(FocusState.Keyboard);
                args.Handled = true;
            }
        }
        overlay.KeyDown += Keys;
        overlay.SizeChanged += (_, args) => Fit(args.NewSize.Width, args.NewSize.Height);
        overlay.Loaded += (_, _) => copy.Focus(FocusState.Programmatic);
        // Sizes the preview from the current root size before the first SizeChanged arrives.
        Fit(Root.ActualWidth, Root.ActualHeight);
        homeShareOverlay = overlay;
        return overlay;
    }

    /// <summary>
    /// Sends the action with a detached copy of the account generation and, when a version is
    /// given, its generated_at value. A missing generation or version is sent as null.
    /// </summary>
    Task SendPortraitAction(JsonNode generation, string action, JsonNode version = null)
    {
        JsonObject request = new() { ["action"] = action };
        request["account_generation"] = generation?.DeepClone();
        request["generated_at"] = version?["generated_at"]?.DeepClone();
        return SendAsync(request);
    }

    Task RetryPortrait(JsonNode generation) => SendPortraitAction(generation, "portrait_retry");

    /// <summary>
    /// Counts passed checks and throws on the first failed one, with its description in the
    /// message.
    /// </summary>
    sealed class SmokeChecks
    {
        public int Checks;

        public void Check(bool condition, string description)
        {
            if (!condition) throw new InvalidOperationException("UI smoke test: " + description);
            Checks++;
        }
    }

    /// <summary>
    /// True only when the sidebar button is Visible; Collapsed counts as hidden.
    /// </summary>
    bool SidebarButtonVisible(string id) => sidebarButtons[id].Visibility == Visibility.Visible;

    /// <summary>
    /// After a short delay for layout, checks that the popup fits the viewport with 30 and 38 pixel
    /// margins and is below 580 by 660. It then saves the popup under the narrow name and closes
    /// it.
    /// </summary>
    async Task CheckNarrowPlaybookPopupAsync(PlaybookSession session, string directory, Action<bool, string> check)
    {
        await Task.Delay(100);
        check(session.Surface.ActualWidth <= Root.XamlRoot.Size.Width - 30 && session.Surface.ActualHeight <= Root.XamlRoot.Size.Height - 38, "small popup stays inside the available viewport");
        check(session.Surface.ActualWidth < 580 && session.Surface.ActualHeight < 660, "small-window popup actually contracts in both dimensions");
        await SavePlaybookPopupAsync(session, directory, "narrow");
        session.Close();
    }

    /// <summary>
    /// Gives the current playback up to 14 seconds, then checks that voiceEdit ends on turn index
    /// 1, without error, showing the last demo entry's result. It then presses Replay and checks
    /// that the replay count rose by one. The demo and its new playback are returned so the caller
    /// can observe them after the close.
    /// </summary>
    static async Task<(PlaybookDemo Demo, Task Playback)> CheckMultiTurnPlaybookAsync(PlaybookSession session, IEnumerable<JsonNode> plays, Action<bool, string> check)
    {
        await Task.Delay(100);
        PlaybookDemo demo = session.Demo;
        Task running = demo.CurrentPlayback;
        Task finished = await Task.WhenAny(running, Task.Delay(14000));
        check(finished == running, "multi-turn demo completes within its bounded local timeline");
        // Awaited even after the timeout check, so a stalled playback still blocks here and a
        // faulted one rethrows.
        await running;
        check(demo.VisibleTurnIndex == 1 && !demo.IsAnimating && demo.PlaybackError == null,
            "voiceEdit completes both turns without an engine call; "
            + $"turn={demo.VisibleTurnIndex}, animating={demo.IsAnimating}, reducedMotion={demo.ReducedMotion}, "
            + $"replays={demo.ReplayCount}, loaded={demo.Surface.IsLoaded}, samePlayback={running == demo.CurrentPlayback}, "
            + $"result={demo.DisplayedResult}, error={demo.PlaybackError}");
        // First throws if no play has the voiceEdit id.
        var turns = plays.First(play => Text(play, "id", "") == "voiceEdit")?["demo"] as JsonArray;
        string expected = Text(turns?.LastOrDefault(), "result", "");
        check(demo.DisplayedResult == expected, "animated voiceEdit retains the complete second-turn result");
        int previousReplayCount = demo.ReplayCount;
        InvokeButton(demo.ReplayButton);
        await Task.Delay(80);
        // Under reduced motion the turn index is not checked, so only the replay count must
        // change.
        check(demo.ReplayCount == previousReplayCount + 1 && (demo.ReducedMotion || demo.VisibleTurnIndex == 0), "Replay restarts the multi-turn timeline");
        var closing = (demo, demo.CurrentPlayback);
        session.Close();
        return closing;
    }

    /// <summary>
    /// When the saved key is one of the picker's options, the matching row is the saved one. Any
    /// other saved key is expected to select the __custom__ row instead.
    /// </summary>
    static bool IsSavedChoiceRow(RelayPicker picker, Button row, string savedKey)
    {
        if (row.Tag is not Choice option) return false;
        return option.Id == (picker.Options.Any(choice => choice.Id == savedKey) ? savedKey : "__custom__");
    }

    /// <summary>
    /// Each row's grid must hold exactly one FontIcon, or Single throws. The icon must be visible
    /// on the current row and collapsed on all others.
    /// </summary>
    static bool MarksOnlyCurrentRow(Button row, Button current) =>
        ((Grid)row.Content).Children.OfType<FontIcon>().Single().Visibility == (row == current ? Visibility.Visible : Visibility.Collapsed);

    /// <summary>
    /// The returned task completes when the window closes; TrySetResult lets a repeated Closed
    /// event pass without error.
    /// </summary>
    static Task WaitForClosedAsync(Window window)
    {
        TaskCompletionSource finished = new();
        window.Closed += (_, _) => finished.TrySetResult();
        return finished.Task;
    }
}
