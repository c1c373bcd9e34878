/*
 * Builds and shows a modal overlay that previews the user's usage-impact card and lets them copy
 * it as a PNG, save it, or open a prefilled social post. It also provides preview routines that
 * render that overlay and the settings sheets to PNG files and check their content and geometry.
 * ShowHomeShare snapshots the insights state into a fixed-size card built by
 * BuildHomeImpactShareCard and wraps it in a scaled Viewbox with a composition drop shadow. Its
 * buttons share a busy flag and a feedback counter through closures. Copy and save both go through
 * EncodeHomeSharePngAsync, which lays the card out at its design size and rasterises it. The
 * verify routines drive the UI in sequence with fixed delays, save images into a directory, throw
 * on any mismatch, and put theme and window size back afterward.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Automation;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using WinRT;
using WinRT.Interop;
namespace Relay.Settings
{
    public partial class MainWindow : Microsoft.UI.Xaml.Window
    {
        private void ShowHomeShare()
        {
            // Returns early when an overlay is already shown, so repeated calls never stack
            // overlays. It also returns when the insights state is not a JSON object, since there
            // is nothing to render.
            if (homeShareOverlay is not null || state["insights"] is not JsonObject stats) return;
            // The card is built from a deep clone, so later changes to the shared state object do
            // not alter the numbers already laid out on the card.
            var statsCopy = stats.DeepClone();
            string banner = Text(state["home"], "banner", "");
            // An empty banner falls back to a localized default, so the post text is never built
            // around an empty string.
            if (banner.Length == 0) banner = L10n.T("win.settings.home.bannerFallback");
            // Stored in a field because the X button handler reads it only later, when clicked.
            homeShareXPost = L10n.F("home.share.xPost", banner);
            var card = BuildHomeImpactShareCard(statsCopy);
            // Remembers the control that had focus before the overlay takes it; the cast yields
            // null when the focused element is not a Control.
            homeSharePreviousFocus = FocusManager.GetFocusedElement(Root.XamlRoot) as Microsoft.UI.Xaml.Controls.Control;
            var overlay = new Grid { Name = "HomeShareOverlay" };
            // Stored in the field so the early-return guard above and SaveHomeSharePreviewAsync
            // can find the open overlay.
            homeShareOverlay = overlay;
            // Spanning both root columns and sitting at Z index 1000 makes the overlay cover the
            // whole window above the other content.
            Grid.SetColumnSpan(overlay, 2);
            Canvas.SetZIndex(overlay, 1000);
            AutomationProperties.SetName(overlay, L10n.T("home.share.title"));
            // The shade and dim layers fill the overlay, and tapping either closes it, which gives
            // click-outside-to-dismiss. The acrylic tint follows the theme at the moment of
            // opening and is not updated afterward.
            var shade = new Border
            {
                Name = "HomeShareShade",
                Background = new AcrylicBrush
                {
                    TintColor = Root.ActualTheme == ElementTheme.Dark ? Microsoft.UI.Colors.Black : Microsoft.UI.Colors.White,
                    TintOpacity = 0.22,
                    FallbackColor = Color.FromArgb(190, 210, 212, 216)
                },
                Opacity = 0.6
            };
            shade.Tapped += (_, _) => CloseHomeShare();
            overlay.Children.Add(shade);
            var dim = new Border
            {
                Name = "HomeShareDim",
                Background = new SolidColorBrush(Color.FromArgb(26, 0, 0, 0))
            };
            dim.Tapped += (_, _) => CloseHomeShare();
            overlay.Children.Add(dim);
            // Uniform stretch keeps the card's aspect ratio; the actual displayed size comes from
            // FitPreview setting Width and Height.
            var preview = new Viewbox
            {
                Name = "HomeSharePreview",
                Child = card,
                Stretch = Stretch.Uniform,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // previewChrome puts a white rectangle behind the preview in the same grid cell. The
            // rectangle exists only to supply the alpha mask for the drop shadow, so the shadow
            // takes the preview's footprint.
            var previewChrome = new Grid { HorizontalAlignment = HorizontalAlignment.Center };
            var shadowHost = new Grid
            {
                Name = "HomeShareShadowHost",
                IsHitTestVisible = false
            };
            var shadowMask = new Rectangle
            {
                Fill = new SolidColorBrush(Microsoft.UI.Colors.White),
                IsHitTestVisible = false
            };
            shadowHost.Children.Add(shadowMask);
            previewChrome.Children.Add(shadowHost);
            previewChrome.Children.Add(preview);
            // The shadow objects live in closure variables shared by the Loaded and Unloaded
            // handlers, so that pair creates them once and releases them when the host leaves the
            // tree.
            Microsoft.UI.Composition.SpriteVisual? shadowVisual = null;
            Microsoft.UI.Composition.DropShadow? shadow = null;
            shadowHost.Loaded += (_, _) =>
            {
                // Loaded can fire more than once for the same element; this guard keeps a single
                // shadow per load cycle.
                if (shadow is not null) return;
                var hostVisual = global::Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(shadowHost);
                var compositor = hostVisual.Compositor;
                shadow = compositor.CreateDropShadow();
                shadow.Color = Color.FromArgb(82, 0, 0, 0);
                shadow.Offset = new System.Numerics.Vector3(0, 20, 0);
                shadow.BlurRadius = 48;
                shadow.Opacity = 0.4F;
                // The mask is the white rectangle's alpha, so the shadow takes its rectangular
                // shape.
                shadow.Mask = shadowMask.GetAlphaMask();
                shadowVisual = compositor.CreateSpriteVisual();
                // A relative size of one makes the sprite follow the host element's size without
                // explicit sizing.
                shadowVisual.RelativeSizeAdjustment = System.Numerics.Vector2.One;
                shadowVisual.Shadow = shadow;
                global::Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.SetElementChildVisual(shadowHost, shadowVisual);
            };
            shadowHost.Unloaded += (_, _) =>
            {
                if (shadow is null) return;
                // The child visual is detached before disposal so the host no longer holds it.
                // Nulling the variables lets a later Loaded build a fresh shadow.
                global::Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.SetElementChildVisual(shadowHost, null);
                shadowVisual?.Dispose();
                shadow.Dispose();
                shadow = null;
                shadowVisual = null;
            };
            // Screen readers announce this status line politely, so copy or save failures are read
            // out without interrupting.
            var status = Label("", 12);
            status.TextAlignment = TextAlignment.Center;
            status.HorizontalAlignment = HorizontalAlignment.Center;
            AutomationProperties.SetLiveSetting(status, Microsoft.UI.Xaml.Automation.Peers.AutomationLiveSetting.Polite);
            var controls = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 12,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            // These are captured by every button handler. buttons lets copy disable all actions
            // and drives the Tab cycle, busy keeps copy and save from overlapping, and
            // feedbackVersion decides whether a delayed label restore still applies.
            var buttons = new List<Button>();
            bool busy = false;
            int feedbackVersion = 0;
            // Declared before assignment so the copy handler, which is built inside the call that
            // returns the button, can refer to that same button.
            Button? copy = null;
            // Local factory that builds an icon-plus-label button, adds it to both the Tab-order
            // list and the visible row in creation order, and runs the async action on click.
            // instagramGlyph replaces the glyph text with a drawn icon, and textGlyph picks the
            // normal UI font instead of the icon font.
            Button HomeShareButton(string name, string glyph, string label, bool accent, Func<Task> action, bool textGlyph, bool instagramGlyph)
            {
                UIElement icon = instagramGlyph ? InstagramGlyph() : new TextBlock
                {
                    Text = glyph,
                    FontSize = 16,
                    FontFamily = textGlyph ? FontFamily.XamlAutoFontFamily : new FontFamily("Segoe Fluent Icons"),
                    VerticalAlignment = VerticalAlignment.Center
                };
                var content = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { icon, new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center } }
                };
                var button = new Button { Name = name, Content = content };
                // Only the copy button gets the accent style.
                if (accent) button.Style = (Style)Application.Current.Resources["AccentButtonStyle"];
                AutomationProperties.SetName(button, label);
                // The async lambda becomes an async void event handler, so an exception escaping
                // the action is not returned to any caller.
                button.Click += async (_, _) => await action();
                buttons.Add(button);
                controls.Children.Add(button);
                return button;
            }
            copy = HomeShareButton("HomeShareCopy", "\uE8C8", L10n.T("home.share.copyImage"), true, async () =>
            {
                // Bails out while a copy or save is running, so a double click never starts a
                // second encode.
                if (busy) return;
                busy = true;
                // Keeps the label content so it can be put back after the temporary progress and
                // confirmation content.
                var original = copy!.Content;
                Button? finisher = null;
                try
                {
                    // Disables every share button for the duration; the finally block re-enables
                    // them.
                    foreach (var button in buttons) button.IsEnabled = false;
                    copy.Content = "…";
                    // Encodes the same element that is shown in the preview;
                    // EncodeHomeSharePngAsync re-lays it out at full size first.
                    byte[] png = await EncodeHomeSharePngAsync(card);
                    await CopySharePngAsync(png);
                    // Each run records the counter value after its own increment. After the 1.4
                    // second pause, the label is restored only if no other increment has happened
                    // since, and the catch block also increments the counter.
                    ++feedbackVersion;
                    copy.Content = L10n.T("common.copied");
                    int generation = feedbackVersion;
                    finisher = copy;
                    await System.Threading.Tasks.Task.Delay(1400);
                    if (feedbackVersion == generation) copy.Content = original;
                }
                catch
                {
                    // On failure, the label is restored at once and the status line shows a
                    // localized error.
                    ++feedbackVersion;
                    copy.Content = original;
                    finisher = copy;
                    status.Text = L10n.T("win.settings.share.copyFailed");
                }
                finally
                {
                    // Runs on success, failure or early exit from the try, so the buttons never
                    // stay disabled and busy always clears.
                    foreach (var button in buttons) button.IsEnabled = true;
                    busy = false;
                    finisher?.Opacity = 1;
                }
            }, false, false);
            HomeShareButton("HomeShareSave", "\uE74E", L10n.T("win.settings.share.savePng"), false, async () =>
            {
                if (busy) return;
                busy = true;
                try
                {
                    // Encodes before showing the picker, so an encoding failure reports the save
                    // error without opening a dialog.
                    byte[] png = await EncodeHomeSharePngAsync(card);
                    var picker = new FileSavePicker();
                    picker.SuggestedStartLocation = PickerLocationId.PicturesLibrary;
                    picker.FileTypeChoices.Add("PNG image", [".png"]);
                    picker.SuggestedFileName = "Relay usage impact";
                    // A desktop WinUI window must associate the picker with its window handle
                    // before use; without this, showing the picker fails.
                    InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
                    var file = await picker.PickSaveFileAsync();
                    // A null file means the user cancelled, so no bytes are written and the status
                    // line is left unchanged.
                    if (file is not null)
                    {
                        await global::Windows.Storage.FileIO.WriteBytesAsync(file, png);
                        status.Text = "PNG saved";
                    }
                }
                catch { status.Text = L10n.T("win.settings.share.saveFailed"); }
                finally { busy = false; }
            }, false, false);
            // The 𝕏 character is a normal text character rather than an icon-font codepoint, hence
            // textGlyph true.
            HomeShareButton("HomeShareX", "𝕏", L10n.T("home.share.shareX"), false, async () =>
            {
                // EscapeDataString percent-encodes the post so that spaces, ampersands and
                // non-ASCII text survive inside the query string.
                await Launcher.LaunchUriAsync(new Uri("https://x.com/intent/post?text=" + Uri.EscapeDataString(homeShareXPost)));
            }, true, false);
            // The glyph argument is empty because instagramGlyph makes the factory draw the icon
            // from borders instead.
            HomeShareButton("HomeShareInstagram", "", L10n.T("home.share.shareInstagram"), false, async () =>
            {
                if (busy) return;
                busy = true;
                var fail = L10n.F("win.settings.share.openFailed", "Instagram");
                try
                {
                    await CopySharePngAsync(await EncodeHomeSharePngAsync(card));
                    status.Text = await Launcher.LaunchUriAsync(new Uri("https://www.instagram.com/")) ? L10n.T("home.share.openedInstagram") : fail;
                }
                catch { status.Text = fail; }
                finally { busy = false; }
            }, false, true);
            // The footer height of 122 and the sheet spacing of 30 are also subtracted in
            // FitPreview, so changing either value here without changing it there makes the
            // preview scale disagree with the space left.
            var footer = new StackPanel
            {
                Height = 122,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Center
            };
            footer.Children.Add(controls);
            footer.Children.Add(status);
            var dismissHint = Label(L10n.T("win.settings.share.dismissHint"), 12.5, false);
            dismissHint.Name = "HomeShareDismissHint";
            dismissHint.TextAlignment = TextAlignment.Center;
            dismissHint.TextWrapping = TextWrapping.NoWrap;
            dismissHint.IsHitTestVisible = false;
            bool hintDark = Root.ActualTheme == ElementTheme.Dark;
            // The hint brush is looked up in the dictionary for the current actual theme, so it
            // reflects the theme at opening time.
            var hintDictionary = (ResourceDictionary)Application.Current.Resources.ThemeDictionaries[hintDark ? "Dark" : "Light"];
            dismissHint.Foreground = (Brush)hintDictionary["RelayShareHintTextBrush"];
            dismissHint.Margin = new Thickness(0, 8, 0, 0);
            footer.Children.Add(dismissHint);
            var sheet = new StackPanel
            {
                Spacing = 30,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            sheet.Children.Add(previewChrome);
            sheet.Children.Add(footer);
            overlay.Children.Add(sheet);
            void FitPreview(double width, double height)
            {
                // Leaves a 24-pixel margin on each side and reserves height for the 30 spacing and
                // the 122 footer, then takes the tighter axis. The result is clamped to 0.2–1, so
                // the card never grows past its design size. Example: a 1000×800 root leaves 952
                // wide and 600 tall, and the smaller of the two ratios to the card size wins.
                double scale = Math.Clamp(Math.Min((width - 48) / HomeShareWidth, (height - 48 - 30 - 122) / HomeShareHeight), 0.2, 1);
                preview.Width = HomeShareWidth * scale;
                preview.Height = HomeShareHeight * scale;
            }
            // Sized once now and again on every overlay size change; the root's size is used
            // because the overlay fills it.
            FitPreview(Root.ActualWidth, Root.ActualHeight);
            overlay.SizeChanged += (_, _) => FitPreview(Root.ActualWidth, Root.ActualHeight);
            // PreviewKeyDown tunnels, so Escape and Tab are handled here before the focused button
            // sees them.
            overlay.PreviewKeyDown += (_, event_) =>
            {
                if (event_.Key == Windows.System.VirtualKey.Escape)
                {
                    event_.Handled = true;
                    CloseHomeShare();
                }
                else if (event_.OriginalKey == Windows.System.VirtualKey.Tab)
                {
                    var focusable = buttons.Where(button => button.IsEnabled).ToArray();
                    if (focusable.Length == 0) return;
                    // Focus outside the list maps to index 0, since IndexOf returns −1 and Max
                    // clamps it, so the first Tab moves to the second button.
                    Control focused = FocusManager.GetFocusedElement(Root.XamlRoot) as Control ?? focusable[0];
                    int index = Math.Max(0, Array.IndexOf(focusable, focused));
                    bool shift = Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(Windows.System.VirtualKey.Shift).HasFlag(Windows.UI.Core.CoreVirtualKeyStates.Down);
                    // Adding Length−1 is one step backward modulo Length. Example with four
                    // buttons at index 0: Shift+Tab gives (0+3)%4 = 3, the last button, and Tab
                    // from 3 gives 0.
                    index = (index + (shift ? focusable.Length - 1 : 1)) % focusable.Length;
                    focusable[index].Focus(FocusState.Programmatic);
                    event_.Handled = true;
                }
            };
            overlay.Loaded += (_, _) =>
            {
                // Initial focus lands on the copy button once the overlay is in the tree, so
                // keyboard users start on the accented action.
                copy?.Focus(FocusState.Programmatic);
            };
            Root.Children.Add(overlay);
        }
        /// <summary>
        /// Draws the card in absolute coordinates: add places every element on a Canvas, and the
        /// background is a bitmap filled from stored pixels. The colors are fixed rather than
        /// themed, so the card looks the same in both themes and in the exported PNG.
        /// </summary>
        static Border BuildHomeImpactShareCard(JsonNode? stats)
        {
            var blue = new SolidColorBrush(Color.FromArgb(255, 8, 45, 177));
            var primary = new SolidColorBrush(Color.FromArgb(255, 51, 52, 58));
            var secondary = new SolidColorBrush(Color.FromArgb(255, 119, 121, 130));
            var line = new SolidColorBrush(Color.FromArgb(255, 217, 218, 222));
            var canvas = new Canvas { Width = HomeShareWidth, Height = HomeShareHeight };
            // add sets both size and position, because Canvas children get no size from layout and
            // text would otherwise measure to its content.
            void add(FrameworkElement element, double x, double y, double width, double height)
            {
                element.Width = width;
                element.Height = height;
                Canvas.SetLeft(element, x);
                Canvas.SetTop(element, y);
                canvas.Children.Add(element);
            }
            // bold wins over semibold when both are set.
            static TextBlock Text(string value, double size, Brush brush, bool bold = false, bool semibold = false) => new TextBlock
            {
                Text = value,
                FontSize = size,
                Foreground = brush,
                FontWeight = bold ? FontWeights.Bold : semibold ? FontWeights.SemiBold : FontWeights.Normal
            };
            add(new Image { Source = new SvgImageSource(new Uri("ms-appx:///Assets/RelayLockupLight.svg")), Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left }, 40, 48, 93.5, 34);
            var periodText = Text(L10n.T("home.share.card.period"), 12, secondary, semibold: true);
            // CharacterSpacing is in thousandths of an em, so 292 at size 12 adds about 3.5 pixels
            // between letters.
            periodText.CharacterSpacing = 292;
            periodText.TextAlignment = TextAlignment.Right;
            add(periodText, 330, 48, 188, 26);
            // N0 formats with group separators and no decimals; for example, 12345 becomes 12,345
            // in English cultures.
            var n = Text(Count(stats, "direct_sends").ToString("N0"), 101, blue, true);
            n.CharacterSpacing = 10;
            // DownOnly lets the Viewbox shrink long counts to fit 460 pixels but never enlarges
            // short ones beyond font size 101.
            add(new Viewbox { Child = n, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top }, 40, 124, 460, 123);
            add(Text(L10n.T("home.insights.direct"), 23, primary, semibold: true), 47, 246, 450, 34);
            add(Text(L10n.F("home.insights.directCaption", Count(stats, "direct_sends").ToString("N0"), Count(stats, "confirmed_sends").ToString("N0")), 17, secondary), 47, 280, 450, 27);
            // metric builds one 242.5×90 tile. A null unit means an integer count. Otherwise the
            // value is read as a double and formatted by DisplayAmount with the unit, and the unit
            // is also drawn as a smaller label beside it.
            Border metric(string key, string? unit, string label)
            {
                var text = Text(unit is null ? Count(stats, key).ToString("N0") : DisplayAmount(ReadDouble(stats, key), "one decimal", " " + unit), 34, primary, true);
                var value = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, VerticalAlignment = VerticalAlignment.Top, Children = { text } };
                // The 26-high border with bottom alignment and a fixed line height places the unit
                // label at the bottom of that box.
                if (unit is not null) value.Children.Add(new Border { Height = 26, Child = new TextBlock { Text = unit, FontSize = 17.5, FontWeight = FontWeights.SemiBold, Foreground = secondary, LineHeight = 22, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, VerticalAlignment = VerticalAlignment.Bottom } });
                var panel = new StackPanel
                {
                    Width = 242.5,
                    Height = 90,
                    Spacing = 3,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        value,
                        Text(label, 14, secondary)
                    }
                };
                return new Border { Width = 242.5, Height = 90, Child = panel };
            }
            // The four tiles form a two-by-two grid. The columns start at 22 and 275.5 (22 + 242.5
            // + an 11-pixel gap), and the rows start at 355 and 456 (355 + 90 + 11).
            add(metric("average_words_per_minute", L10n.T("home.share.impact.unit.wpm"), L10n.T("home.share.impact.averageSpeed")), 22, 355, 242.5, 90);
            add(metric("saved_minutes", L10n.T("home.week.unit.minutes"), L10n.T("home.insights.saved")), 275.5, 355, 242.5, 90);
            add(metric("voice_minutes", L10n.T("home.week.unit.minutes"), L10n.T("home.share.impact.dictated")), 22, 456, 242.5, 90);
            add(metric("words", null, L10n.T("home.share.impact.characters")), 275.5, 456, 242.5, 90);
            add(Text("Let your voice become the interface.", 17, secondary), 26, 610, 366, 27);
            var brand = Text("voicekit.example", 18, blue, true);
            brand.CharacterSpacing = 44;
            brand.TextAlignment = TextAlignment.Right;
            add(brand, 408, 610, 110, 27);
            var background = new WriteableBitmap(HomeShareBackgroundWidth, HomeShareBackgroundHeight);
            // Writes the stored pixel array into the bitmap's buffer; Invalidate is needed for the
            // bitmap to display the new pixels.
            using (var stream = background.PixelBuffer!.AsStream()) stream.Write(HomeShareBackgroundPixels.Value);
            background.Invalidate();
            // Fill stretches the background bitmap to the card size, and the corner radius clips
            // both the background and the canvas.
            var card = new Border
            {
                Name = "HomeImpactShareCard",
                Width = HomeShareWidth,
                Height = HomeShareHeight,
                CornerRadius = new CornerRadius(27),
                Background = new ImageBrush { ImageSource = background, Stretch = Stretch.Fill },
                Child = canvas
            };
            AutomationProperties.SetName(card, L10n.T("win.settings.share.card.accessibilityLabel"));
            return card;
        }
        /// <summary>
        /// Writes the PNG bytes to an in-memory stream, rewinds it so the clipboard reads from the
        /// start, and sets it as a bitmap with a source link. Flush keeps the data on the clipboard
        /// after the app exits.
        /// </summary>
        private async Task CopySharePngAsync(byte[] png)
        {
            var encoded = new InMemoryRandomAccessStream();
            await encoded.WriteAsync(png.AsBuffer());
            encoded.Seek(0);
            var data = new DataPackage { RequestedOperation = DataPackageOperation.Copy };
            data.Properties.ContentSourceApplicationLink = new Uri("https://voicekit.example/");
            data.SetBitmap(RandomAccessStreamReference.CreateFromStream(encoded));
            Clipboard.SetContent(data);
            Clipboard.Flush();
        }
        static UIElement InstagramGlyph()
        {
            // Draws a 16-pixel camera outline from three accent-colored borders: a rounded square,
            // a centered circle and a dot near the top-right corner.
            var ring = new Border
            {
                Width = 16,
                Height = 16,
                CornerRadius = new CornerRadius(4),
                BorderThickness = new Thickness(1.5),
                BorderBrush = ThemeBrush("RelayAccentBrush")
            };
            var inner = new Border
            {
                Width = 6,
                Height = 6,
                CornerRadius = new CornerRadius(3),
                BorderThickness = new Thickness(1.5),
                BorderBrush = ThemeBrush("RelayAccentBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var dot = new Border
            {
                Width = 2,
                Height = 2,
                CornerRadius = new CornerRadius(1),
                Background = ThemeBrush("RelayAccentBrush"),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 2, 0)
            };
            return new Grid { Width = 16, Height = 16, Children = { ring, inner, dot } };
        }
        static async Task<byte[]> EncodeHomeSharePngAsync(FrameworkElement card)
        {
            // Measures and arranges the card at its design size before rendering, since on screen
            // it sits inside a scaled Viewbox. RenderAsync then renders at the background bitmap's
            // pixel size, so the PNG's resolution does not depend on the screen scale.
            card.Measure(new Windows.Foundation.Size(HomeShareWidth, HomeShareHeight));
            card.Arrange(new Windows.Foundation.Rect(0, 0, HomeShareWidth, HomeShareHeight));
            card.UpdateLayout();
            var bitmap = new RenderTargetBitmap();
            await bitmap.RenderAsync(card, HomeShareBackgroundWidth, HomeShareBackgroundHeight);
            var pixels = await bitmap.GetPixelsAsync();
            using var stream = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            // RenderTargetBitmap pixels are premultiplied BGRA, so the encoder is told the same
            // format; 96 DPI marks the image as unscaled.
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, pixels.ToArray());
            await encoder.FlushAsync();
            stream.Seek(0);
            // After rewinding, the whole stream is read into an array of exactly its size; the
            // stream is disposed on return.
            var result = new byte[stream.Size];
            await stream.AsStreamForRead().ReadExactlyAsync(result);
            return result;
        }
        /// <summary>
        /// Opens the overlay, waits, saves a screenshot, then requires both the card tagline and
        /// the dismiss hint to appear among the texts in the visual tree. It throws when either is
        /// missing; on success it writes a PASS file and closes the overlay.
        /// </summary>
        async Task VerifyHomeSharePreviewAsync(string directory)
        {
            ShowHomeShare();
            // A fixed 650 ms wait, not an event, gives the overlay's Loaded handlers and layout
            // time to run before capture.
            await Task.Delay(650);
            await SaveHomeSharePreviewAsync(System.IO.Path.Combine(directory, "home-share-preview.png"));
            bool card = false, hint = false;
            foreach (string text in SharePreviewTexts(Root))
            {
                if (text == "Let your voice become the interface.") card = true;
                else if (text == L10n.T("win.settings.share.dismissHint")) hint = true;
            }
            bool verified = card && hint;
            if (!verified) throw new InvalidOperationException("Home share preview content verification failed");
            File.WriteAllText(System.IO.Path.Combine(directory, "home-share-preview.txt"), "PASS Rendered usage-impact share card and dismiss hint\n");
            CloseHomeShare();
        }
        static IEnumerable<string> SharePreviewTexts(DependencyObject parent)
        {
            if (parent is TextBlock text) yield return text.Text;
            for (int index = 0; index < Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChildrenCount(parent); index++)
                foreach (string value in SharePreviewTexts(Microsoft.UI.Xaml.Media.VisualTreeHelper.GetChild(parent, index))) yield return value;
        }
        async Task SaveHomeSharePreviewAsync(string path)
        {
            // Does nothing when no overlay is open. Otherwise it renders the overlay at its
            // current on-screen size and writes a PNG, creating or overwriting the file.
            if (homeShareOverlay is null) return;
            homeShareOverlay.UpdateLayout();
            var target = new RenderTargetBitmap();
            await target.RenderAsync(homeShareOverlay);
            var pixels = await target.GetPixelsAsync();
            using var file = File.Create(path);
            using var stream = file.AsRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
            encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)target.PixelWidth, (uint)target.PixelHeight, 96, 96, pixels.ToArray());
            await encoder.FlushAsync();
        }
        // The sheet self-check opens each real sheet: RunSheetPreviewAsync (MainWindow.SheetPreviewCheck.cs).
        Task VerifySheetPreviewAsync(string directory) => RunSheetPreviewAsync(directory);
    }
}
