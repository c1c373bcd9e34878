/*
 * Runs a scripted check of the home share overlay inside the preview window. It swaps in a light
 * theme and fixed insights data, opens the overlay through simulated clicks, and checks named
 * elements, brushes, the shadow, the card size, snapshot behaviour and PNG export, with each
 * result counted by Expect in the CheckState. It writes PNGs and a log into directory, then
 * shrinks the window and switches to the dark theme for further checks. Whatever happens, the code
 * after the try closes the overlay and restores insights, appearance, theme, window size and page,
 * then rethrows any captured exception.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Relay.Settings;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Because the method is async void, the rethrow at the end is raised on the UI synchronization
    /// context rather than returned in a task.
    /// </summary>
    private async void ShowHomeShareReviewAsync(CheckState checks, string directory)
    {
        // The method overwrites state and Config, so it runs only when preview is set and engine
        // is null.
        if (!preview || engine != null)
            throw new InvalidOperationException("Share preview must be isolated from the engine.");
        // DeepClone takes a copy because the try later mutates state["insights"] in place; if
        // insights is absent, original is null and null is written back.
        var original = state["insights"]?.DeepClone();
        var originalPage = selected;
        var originalTheme = Root.RequestedTheme;
        var originalAppearance = Config?["appearance"]?.DeepClone();
        var scale = Root.XamlRoot.RasterizationScale;
        // ResizeClient works in physical pixels, so the logical size is multiplied by the scale:
        // 1000 x 700 at 1.5 gives 1500 x 1050, which is restored at the end.
        var size = new SizeInt32((int)Math.Round(Root.ActualWidth * scale), (int)Math.Round(Root.ActualHeight * scale));
        // Resetting the counter makes the log report only this run's checks.
        checks.checks = 0;
        // Holds an exception from the try so the restore steps below still run before it is
        // rethrown.
        Exception? failure = null;
        try
        {
            // Forcing Light makes the light hint colour check (98, 98, 98) apply.
            Config!["appearance"] = "light"; Root.RequestedTheme = ElementTheme.Light;
            // Each metric has a distinct value, so the card's texts can be matched to it: 42
            // direct and 51 confirmed feed the caption check.
            state["insights"] = new JsonObject
            {
                ["direct_sends"] = 42, ["confirmed_sends"] = 51, ["direct_sends_delta"] = -2,
                ["average_words_per_minute"] = 137, ["voice_minutes"] = 7, ["words"] = 2786,
                ["saved_minutes"] = 19
            };
            NavigateTo("home");
            // The short delays give navigation and overlay construction time to lay out before
            // elements are looked up.
            await Task.Delay(50);
            PreviewClick("HomeShareButton");
            await Task.Delay(150);
            Expect(homeShareOverlay != null &&
                PreviewElement(Root, "HomeShareCopy") is Button &&
                PreviewElement(Root, "HomeShareSave") is Button &&
                PreviewElement(Root, "HomeShareX") is Button &&
                PreviewElement(Root, "HomeShareInstagram") is Button &&
                PreviewElement(Root, "HomeShareClose") == null,
                "share opens with four actions and no overlay close button", ref checks);

            // The null-forgiving casts throw if an element is missing, and the catch records that
            // as the failure.
            var hint = (TextBlock)PreviewElement(Root, "HomeShareDismissHint")!;
            Expect(hint.Text == L10n.T("win.settings.share.dismissHint"), "dismiss hint describes the supported backdrop and Esc actions", ref checks);
            Expect(PreviewElement(Root, "HomeShareDismissHintSurface") == null &&
                hint.Parent is StackPanel &&
                !hint.IsHitTestVisible &&
                hint.Foreground is SolidColorBrush muted &&
                muted.Color == Windows.UI.Color.FromArgb(255, 98, 98, 98) &&
                hint.FontSize == 12.5 &&
                hint.FontFamily == (Microsoft.UI.Xaml.Media.FontFamily)Application.Current.Resources["RelayReadingFont"] &&
                hint.TextWrapping == TextWrapping.NoWrap,
                "dismiss hint is plain muted text without a separate surface", ref checks);
            var shade = (Border)PreviewElement(Root, "HomeShareShade")!;
            var dim = (Border)PreviewElement(Root, "HomeShareDim")!;
            // Doubles and floats are compared with a 0.001 tolerance rather than by equality.
            Expect(Math.Abs(shade.Opacity - 0.6) < .001 && shade.Background is AcrylicBrush material &&
                Math.Abs(material.TintOpacity - 0.22) < .001 && material.FallbackColor.A == 190 &&
                dim.Background is SolidColorBrush dimBrush && dimBrush.Color.A == 26,
                "backdrop material opacity and dim match the HTML preview", ref checks);

            var shadowHost = (Grid)PreviewElement(Root, "HomeShareShadowHost")!;
            // Polls Tag up to ten times at 50 ms, about 500 ms in all, because the DropShadow is
            // attached to the host after layout.
            for (var i = 0; i < 10 && shadowHost.Tag == null; i++) await Task.Delay(50);
            Expect(shadowHost.Tag is DropShadow shadow && Math.Abs(shadow.Opacity - 0.12f) < .001 &&
                Math.Abs(shadow.BlurRadius - 12f) < .001 && shadow.Offset == new System.Numerics.Vector3(0, 4, 0) && shadow.Mask != null,
                "preview card has a masked, restrained shadow", ref checks);

            var card = PreviewElement(Root, "HomeImpactShareCard")!;
            // UpdateLayout forces a measure pass so ActualWidth and ActualHeight are current
            // before comparing them to HomeShareWidth and HomeShareHeight within half a pixel.
            card.UpdateLayout();
            Expect(Math.Abs(card.ActualWidth - HomeShareWidth) < .5 && Math.Abs(card.ActualHeight - HomeShareHeight) < .5,
                $"card preserves Mac 540 x 675 logical canvas (actual {card.ActualWidth:R} x {card.ActualHeight:R}; root {Root.ActualWidth:R} x {Root.ActualHeight:R}; DPI {scale:R})", ref checks);
            var texts = SharePreviewTexts(card).ToList();
            Expect(texts.Contains("42") && texts.Contains("137") && texts.Contains(L10n.F("home.insights.directCaption", "42", "51")),
                "card uses the supplied direct/confirmed/WPM metrics, not preset production values", ref checks);
            Expect(!texts.Any(text => text.Contains("Relay Noticed") || text.Contains("画像") || text.Contains("布局调试")),
                "only impact card is exposed; no fabricated noticed portrait or layout lab", ref checks);
            // Changes live data and re-renders; the open card must still show 42, which proves it
            // holds a snapshot.
            state["insights"]!["direct_sends"] = 99; Render(); await Task.Delay(50);
            Expect(SharePreviewTexts(card).Contains("42") && !SharePreviewTexts(card).Contains("99"),
                "background page refresh does not mutate an already-open share snapshot", ref checks);
            // A second ShowHomeShare call while the overlay is open must leave exactly one overlay
            // grid in Root.
            ShowHomeShare();
            Expect(Root.Children.OfType<Grid>().Count(grid => grid.Name == "HomeShareOverlay") == 1,
                "share entry cannot create stacked overlays", ref checks);

            // The bytes are decoded from memory to prove they form a real image; 1080 x 1350 is
            // twice the 540 x 675 card.
            var png = await EncodeHomeSharePngAsync(card);
            var pngBytes = png;
            await File.WriteAllBytesAsync(Path.Combine(directory, "home-share-impact.png"), pngBytes);
            // Writing leaves the stream at its end, so Seek(0) rewinds it before the decoder
            // reads.
            using (var stream = new InMemoryRandomAccessStream()) { await stream.WriteAsync(pngBytes.AsBuffer()); stream.Seek(0);
                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
                Expect(decoder.PixelWidth == 1080 && decoder.PixelHeight == 1350,
                    $"export is a decodable 1080 x 1350 PNG (actual {decoder.PixelWidth} x {decoder.PixelHeight}; DPI {Root.XamlRoot.RasterizationScale})", ref checks); }
            await SaveHomeSharePreviewAsync(Path.Combine(directory, "home-share-overlay.png"));

            // 600 x 480 logical pixels are converted to physical pixels with the scale captured
            // earlier.
            AppWindow.ResizeClient(new SizeInt32((int)(600 * scale), (int)(480 * scale)));
            await Task.Delay(180);
            var previewBox = (Viewbox)PreviewElement(Root, "HomeSharePreview")!;
            // The expected Viewbox size is the card canvas times the factor HomeSharePreviewScale
            // computes for the new root size.
            var scaleFactor = HomeSharePreviewScale(Root.ActualWidth, Root.ActualHeight);
            Expect(Math.Abs(previewBox.Width - HomeShareWidth * scaleFactor) < .5 && Math.Abs(previewBox.Height - HomeShareHeight * scaleFactor) < .5,
                "small-window preview follows width and height constraints", ref checks);
            // The box plus 153 vertical and 80 horizontal allowance must fit in the root, with one
            // pixel of slack.
            Expect(previewBox.Height + 153 <= Root.ActualHeight + 1 && previewBox.Width + 80 <= Root.ActualWidth + 1,
                "small-window card, controls, and dismiss hint fit the client area", ref checks);
            // Exporting again after the resize checks that the PNG size does not depend on the
            // window.
            var smallPng = await EncodeHomeSharePngAsync(card);
            using (var stream = new InMemoryRandomAccessStream()) { await stream.WriteAsync(smallPng.AsBuffer()); stream.Seek(0);
                var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(stream);
                Expect(decoder.PixelWidth == 1080 && decoder.PixelHeight == 1350,
                    $"small-window export remains 1080 x 1350 (actual {decoder.PixelWidth} x {decoder.PixelHeight})", ref checks); }
            await SaveHomeSharePreviewAsync(Path.Combine(directory, "home-share-small.png"));
            CloseHomeShare(); await Task.Delay(50);
            Expect(homeShareOverlay == null && PreviewElement(Root, "HomeShareOverlay") == null, "closing removes the modal surface", ref checks);
            // Reopening must pick up the 99 written earlier, because each open takes a fresh
            // snapshot.
            PreviewClick("HomeShareButton"); await Task.Delay(100);
            Expect(homeShareOverlay != null && SharePreviewTexts(PreviewElement(Root, "HomeImpactShareCard")).Contains("99"), "reopening takes a new statistics snapshot", ref checks);
            CloseHomeShare(); await Task.Delay(30);
            Expect(homeShareOverlay == null, "share can open and close repeatedly", ref checks);
            // The theme is switched before reopening so the new overlay is built with dark
            // brushes.
            Root.RequestedTheme = ElementTheme.Dark; await Task.Delay(80);
            PreviewClick("HomeShareButton"); await Task.Delay(100);
            shade = (Border)PreviewElement(Root, "HomeShareShade")!;
            Expect(Root.ActualTheme == ElementTheme.Dark && Math.Abs(shade.Opacity - 0.6) < .001 &&
                shade.Background is AcrylicBrush darkMaterial && darkMaterial.TintColor == Colors.Black,
                "dark mode uses a dark acrylic backdrop", ref checks);
            var darkHint = (TextBlock)PreviewElement(Root, "HomeShareDismissHint")!;
            Expect(PreviewElement(Root, "HomeShareDismissHintSurface") == null && darkHint.Foreground is SolidColorBrush darkForeground && darkForeground.Color == Windows.UI.Color.FromArgb(255, 180, 184, 192),
                "dark mode dismiss hint uses plain muted text", ref checks);
            await SaveHomeSharePreviewAsync(Path.Combine(directory, "home-share-dark.png"));
            CloseHomeShare();
            // The log is written only if every step of the try completed without throwing.
            await File.WriteAllTextAsync(Path.Combine(directory, "share-interaction-checks.log"),
                $"PASS {checks.checks} share UI checks\nPNG: 1080 x 1350; no overlay close button; hint, small-window, and dark layout; frozen live snapshot.\nClipboard and native save picker were not invoked. Esc/backdrop pointer dismissal require manual acceptance (backdrop has no native Invoke automation pattern).\n");
        }
        catch (Exception exception) { failure = exception; }
        // Cleanup runs on success and on failure alike; CloseHomeShare is called even if the
        // overlay is already closed.
        CloseHomeShare();
        state["insights"] = original; Config["appearance"] = originalAppearance;
        // Restores the physical client size captured before the try.
        Root.RequestedTheme = originalTheme; AppWindow.ResizeClient(size);
        NavigateTo(originalPage); await Task.Delay(100);
        // ExceptionDispatchInfo rethrows with the original stack trace rather than one starting
        // here.
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
