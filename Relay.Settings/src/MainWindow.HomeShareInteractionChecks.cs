/*
 * Drives the home share modal against a fixed set of insight numbers, first in the light theme and
 * then in the dark theme. It checks the buttons, hint styling, backdrop, shadow, card size and
 * text, snapshot freezing, single-overlay entry, PNG export size and small-window fit. Every check
 * goes through the local Require, which counts it and throws on the first failure, so a failing
 * run stops before the log is written. Screenshots, an exported card and a PASS log go into the
 * given directory. The page, theme, appearance setting, insights and client size are captured
 * first and restored in finally, whether the checks pass or throw.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using AutomationHelper = Microsoft.UI.Xaml.Automation.AutomationProperties;
using AppWindow = Microsoft.UI.Windowing.AppWindow;
using Button = Microsoft.UI.Xaml.Controls.Button;
using CheckBox = Microsoft.UI.Xaml.Controls.CheckBox;
using ComboBox = Microsoft.UI.Xaml.Controls.ComboBox;
using ComboBoxItem = Microsoft.UI.Xaml.Controls.ComboBoxItem;
using HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using Image = Microsoft.UI.Xaml.Controls.Image;
using TextAlignment = Microsoft.UI.Xaml.TextAlignment;
using Visibility = Microsoft.UI.Xaml.Visibility;
using HorizontalTextAlignment = Microsoft.UI.Xaml.HorizontalAlignment;
using WindowActivatedEventArgs = Microsoft.UI.Xaml.WindowActivatedEventArgs;

namespace Relay.Settings;

public sealed partial class MainWindow
{
    /// <summary>
    /// Exercises the home share modal and exports its preview images and a check log to the given directory.
    /// </summary>
    private async Task RunHomeShareInteractionChecksAsync(string directory)
    {
        // This is a development-only interaction probe.
        if (!preview || engine != null) throw new InvalidOperationException(
            "Share preview must be isolated from the engine.");

        // The conditional access gives null when there are no insights, and the finally block
        // assigns whatever was captured back.
        var originalInsights = state["insights"]?.DeepClone();
        var originalPage = selected;
        var originalTheme = Root.RequestedTheme;
        var originalAppearance = Config?["appearance"]?.DeepClone();
        // Root's size in logical pixels times the rasterization scale gives the physical client
        // size that ResizeClient expects. For example, 1000×700 at scale 1.5 becomes 1500×1050.
        var originalScale = Root.XamlRoot.RasterizationScale;
        var originalClientSize = new SizeInt32(
            (int)Math.Round(Root.ActualWidth * originalScale),
            (int)Math.Round(Root.ActualHeight * originalScale));
        // Counts every Require call; the total is reported in the log only when all of them
        // passed.
        var checks = 0;

        void Require(bool condition, string message)
        {
            // The increment comes before the condition is tested, so the count includes a failing
            // check, although that count is never written.
            checks++;
            if (!condition) throw new InvalidOperationException(message);
        }

        try
        {
            // The appearance setting and the requested theme are both switched to light so that
            // the first pass compares the light-theme colors.
            Config!["appearance"] = "light";
            Root.RequestedTheme = ElementTheme.Light;
            // The fixture values differ from one another, so the card text checks can find 42, 51
            // and 137 without matching the wrong metric.
            state["insights"] = new JsonObject
            {
                ["direct_sends"] = 42L,
                ["confirmed_sends"] = 51L,
                ["direct_sends_delta"] = -2L,
                ["average_words_per_minute"] = 137L,
                ["voice_minutes"] = 7L,
                ["words"] = 2786L,
                ["saved_minutes"] = 19L,
            };
            // The short wait lets the home page render before the share entry is used.
            NavigateTo("home");
            await Task.Delay(50);

            PreviewShareAction("HomeShareButton");
            // The overlay and its children are looked up by name only after this wait, which gives
            // them time to load.
            await Task.Delay(150);
            Require(homeShareOverlay != null
                && PreviewElement(Root, "HomeShareCopy") is Button
                && PreviewElement(Root, "HomeShareSave") is Button
                && PreviewElement(Root, "HomeShareX") is Button
                && PreviewElement(Root, "HomeShareInstagram") is Button
                && PreviewElement(Root, "HomeShareClose") == null,
                "share opens with four actions and no overlay close button");

            // The direct cast throws if the hint is missing or is not a TextBlock, and that also
            // aborts the run.
            var hint = (TextBlock)PreviewElement(Root, "HomeShareDismissHint");
            Require(hint.Text == L10n.T("win.settings.share.dismissHint"),
                "dismiss hint describes the supported backdrop and Esc actions");
            // The color is compared exactly, so any change to the light hint brush must be matched
            // here.
            Require(PreviewElement(Root, "HomeShareDismissHintSurface") == null
                && hint.Parent is StackPanel
                && !hint.IsHitTestVisible
                && hint.Foreground is SolidColorBrush muted
                && muted.Color == Color.FromArgb(255, 98, 98, 98)
                && hint.FontSize == 12.5
                && hint.FontFamily == (FontFamily)Application.Current.Resources["RelayReadingFont"]
                && hint.TextWrapping == TextWrapping.NoWrap,
                "dismiss hint is plain muted text without a separate surface");

            var shade = (Border)PreviewElement(Root, "HomeShareShade");
            var dim = (Border)PreviewElement(Root, "HomeShareDim");
            // Opacities are doubles, so they are compared within 0.001 rather than for equality.
            Require(Math.Abs(shade.Opacity - 0.6) < 0.001
                && shade.Background is AcrylicBrush acrylic
                && Math.Abs(acrylic.TintOpacity - 0.22) < 0.001
                && acrylic.FallbackColor.A == 190
                && dim.Background is SolidColorBrush gray
                && gray.Color.A == 26,
                "backdrop material opacity and dim match the HTML preview");

            // The Compositor shadow is attached after the preview card is parented. Give it a
            // few render turns before validating the shadow.
            var shadowHost = (Grid)PreviewElement(Root, "HomeShareShadowHost");
            // Polls at most ten times at 50 ms, about half a second in all; if Tag is still null
            // afterward, the next Require fails.
            for (var attempt = 0; attempt < 10 && shadowHost.Tag == null; attempt++) await Task.Delay(50);
            var shadow = shadowHost.Tag as DropShadow;
            Require(shadow is not null
                && Math.Abs(shadow.Opacity - 0.12f) < 0.001
                && Math.Abs(shadow.BlurRadius - 12f) < 0.001
                && shadow.Offset == new System.Numerics.Vector3(0, 4, 0)
                && shadow.Mask is not null,
                "preview card has a masked, restrained shadow");

            var card = PreviewElement(Root, "HomeImpactShareCard");
            card.UpdateLayout();
            // Allows half a pixel of rounding. The message includes the actual card and root sizes
            // and the DPI, so a failure at an unusual scale can be diagnosed.
            Require(Math.Abs(card.ActualWidth - HomeShareWidth) < 0.5
                && Math.Abs(card.ActualHeight - HomeShareHeight) < 0.5,
                "card preserves Mac 540 x 675 logical canvas " +
                $"(actual {card.ActualWidth:R} x {card.ActualHeight:R}; root {Root.ActualWidth:R} x {Root.ActualHeight:R}; DPI {originalScale:R})");
            // The caption is expected through the same localization call with the fixture's 42 and
            // 51, so it matches in any language.
            var cardTexts = SharePreviewTexts(card).ToList();
            Require(cardTexts.Contains("42")
                && cardTexts.Contains("137")
                && cardTexts.Contains(L10n.F("home.insights.directCaption", "42", "51")),
                "card uses the supplied direct/confirmed/WPM metrics, not preset production values");
            Require(!cardTexts.Any(text => text.Contains("Relay Noticed")
                || text.Contains("画像") || text.Contains("布局调试")),
                "only impact card is exposed; no fabricated noticed portrait or layout lab");

            // A live page refresh must not mutate an already-open modal snapshot.
            state["insights"]!["direct_sends"] = 99L;
            // direct_sends was just set to 99. Render and the wait refresh the page behind the
            // modal, and the open card must still show 42.
            Render();
            await Task.Delay(50);
            Require(SharePreviewTexts(card).Contains("42") && !SharePreviewTexts(card).Contains("99"),
                "background page refresh does not mutate an already-open share snapshot");

            // A second call while the modal is open must leave exactly one Grid named
            // HomeShareOverlay under Root.
            ShowHomeShare();
            Require(Root.Children.OfType<Grid>().Count(grid => grid.Name == "HomeShareOverlay") == 1,
                "share entry cannot create stacked overlays");

            // The export is written to disk and then decoded again from memory to read its real
            // pixel size. The expected 1080×1350 is twice the 540×675 canvas.
            var png = await EncodeHomeSharePngAsync(card);
            await File.WriteAllBytesAsync(Path.Combine(directory, "home-share-impact.png"), png);
            using (var stream = new InMemoryRandomAccessStream())
            {
                await stream.WriteAsync(png.AsBuffer());
                // Rewinds after writing, so the decoder reads from the start of the PNG.
                stream.Seek(0);
                var decoder = await BitmapDecoder.CreateAsync(stream);
                Require(decoder.PixelWidth == 1080
                    && decoder.PixelHeight == 1350,
                    "export is a decodable 1080 x 1350 PNG " +
                    $"(actual {decoder.PixelWidth} x {decoder.PixelHeight}; DPI {Root.XamlRoot.RasterizationScale})");
            }
            await SaveHomeSharePreviewAsync(Path.Combine(directory, "home-share-overlay.png"));

            // Requests 600×480 logical pixels at the original scale; the 180 ms wait lets
            // SizeChanged refit the preview.
            AppWindow.ResizeClient(new SizeInt32(
                (int)(600 * originalScale),
                (int)(480 * originalScale)));
            await Task.Delay(180);
            var smallPreview = (Viewbox)PreviewElement(Root, "HomeSharePreview");
            var smallScale = HomeSharePreviewScale(Root.ActualWidth, Root.ActualHeight);
            // The Viewbox size must equal the design size times the scale returned for the current
            // root size, within half a pixel.
            Require(Math.Abs(smallPreview.Width - HomeShareWidth * smallScale) < 0.5
                && Math.Abs(smallPreview.Height - HomeShareHeight * smallScale) < 0.5,
                "small-window preview follows width and height constraints");
            // The preview plus 153 must fit the height and the preview plus 80 must fit the width,
            // each with one pixel of slack.
            Require(smallPreview.Height + 153 <= Root.ActualHeight + 1
                && smallPreview.Width + 80 <= Root.ActualWidth + 1,
                "small-window card, controls, and dismiss hint fit the client area");
            // Encoding lays the card out at its design size, so the small window must still
            // produce 1080×1350.
            var smallPng = await EncodeHomeSharePngAsync(card);
            using (var stream = new InMemoryRandomAccessStream())
            {
                await stream.WriteAsync(smallPng.AsBuffer());
                stream.Seek(0);
                var smallDecoder = await BitmapDecoder.CreateAsync(stream);
                Require(smallDecoder.PixelWidth == 1080
                    && smallDecoder.PixelHeight == 1350,
                    $"small-window export remains 1080 x 1350 (actual {smallDecoder.PixelWidth} x {smallDecoder.PixelHeight})");
            }
            await SaveHomeSharePreviewAsync(Path.Combine(directory, "home-share-small.png"));
            CloseHomeShare();
            await Task.Delay(50);
            // Both the field and the named element must be gone, so no stale reference survives
            // after closing.
            Require(homeShareOverlay == null && PreviewElement(Root, "HomeShareOverlay") == null,
                "closing removes the modal surface");

            // Repeated open/close and a fresh read make sure no component is stored across sessions.
            PreviewShareAction("HomeShareButton");
            await Task.Delay(100);
            // The card must now show 99, the value set earlier, which proves each opening takes a
            // fresh snapshot.
            Require(homeShareOverlay != null && SharePreviewTexts(
                PreviewElement(Root, "HomeImpactShareCard")).Contains("99"),
                "reopening takes a new statistics snapshot");
            CloseHomeShare();
            await Task.Delay(30);
            Require(homeShareOverlay == null, "share can open and close repeatedly");

            // Dark-mode checks use an in-memory/export fixture. Persisted yet-unsaved Settings are
            // untouched because the application appearance setting is restored in finally.
            Root.RequestedTheme = ElementTheme.Dark;
            // The wait lets the theme apply before opening, since the overlay reads the theme only
            // when it is built.
            await Task.Delay(80);
            PreviewShareAction("HomeShareButton");
            await Task.Delay(100);
            var darkShade = (Border)PreviewElement(Root, "HomeShareShade");
            // Checks the actual theme, not the requested one, and expects a black acrylic tint.
            Require(Root.ActualTheme == ElementTheme.Dark
                    && Math.Abs(darkShade.Opacity - 0.6) < 0.001
                    && darkShade.Background is AcrylicBrush darkAcrylic
                    && darkAcrylic.TintColor == Microsoft.UI.Colors.Black,
                "dark mode uses a dark acrylic backdrop");
            var darkHint = (TextBlock)PreviewElement(Root, "HomeShareDismissHint");
            // The dark hint color is compared exactly, like the light one.
            Require(PreviewElement(Root, "HomeShareDismissHintSurface") == null
                    && darkHint.Foreground is SolidColorBrush darkMuted
                    && darkMuted.Color == Color.FromArgb(255, 180, 184, 192),
                "dark mode dismiss hint uses plain muted text");
            await SaveHomeSharePreviewAsync(Path.Combine(directory, "home-share-dark.png"));
            CloseHomeShare();

            // This is reached only after every Require has passed; the text records the count and
            // the behaviors these checks cannot cover.
            await File.WriteAllTextAsync(Path.Combine(directory, "share-interaction-checks.log"),
                $"PASS {checks} share UI checks\nPNG: 1080 x 1350; no overlay close button; " +
                "hint, small-window, and dark layout; frozen live snapshot.\nClipboard and native save " +
                "picker were not invoked. Esc/backdrop pointer dismissal require manual acceptance " +
                "(backdrop has no native Invoke automation pattern).\n");
        }
        finally
        {
            // The overlay is closed first, then the fixture state, the appearance setting, the
            // theme, the client size and the page are restored. The final delay lets the restored
            // page settle before the method returns.
            CloseHomeShare();
            state["insights"] = originalInsights;
            Config!["appearance"] = originalAppearance;
            Root.RequestedTheme = originalTheme;
            AppWindow.ResizeClient(originalClientSize);
            NavigateTo(originalPage);
            await Task.Delay(100);
        }
    }
}
