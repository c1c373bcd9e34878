/*
 * Holds a wrapping layout panel, the Escape handling for the lab layout preview, and helpers for
 * scripted UI checks that build, find and press controls. Each check helper throws on its first
 * failing condition, adding a prefix that names the area under test. A passing check adds one to
 * the count in a smoke struct passed by `ref`, so the caller's own copy is updated. The pairing
 * helpers write a device into `state`, then rebuild the page so that later element lookups find
 * controls built from that device.
 */
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow : Window,
    Microsoft.UI.Xaml.Markup.IComponentConnector
{

    /// <summary>
    /// Places children left to right and starts a new row when the next child would pass the
    /// available width; each row is as tall as its tallest child.
    /// </summary>
    private sealed class WrappingPanel : Panel
    {
        protected override Size MeasureOverride(Size size)
        {
            // With a width of 100 and children 60, 50 and 30 wide, 50 wraps (60 + 50 > 100), 30
            // joins it (50 + 30 = 80), and the desired width is max(60, 80) = 80.
            var x = 0.0; var y = 0.0; var rowHeight = 0.0; var width = 0.0;
            foreach (UIElement child in Children)
            {
                // Each child gets the full width and unlimited height, so rows never constrain a
                // child's height.
                child.Measure(new Size(size.Width, double.PositiveInfinity));
                var desired = child.DesiredSize;
                // The `x > 0` test keeps the first child of a row from wrapping, so an overwide
                // child sits alone on its row instead of leaving an empty row.
                if (x > 0 && x + desired.Width > size.Width) { width = Math.Max(width, x); y += rowHeight; x = 0; rowHeight = 0; }
                x += desired.Width; rowHeight = Math.Max(rowHeight, desired.Height);
            }
            return new Size(Math.Max(width, x), y + rowHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var x = 0.0; var y = 0.0; var rowHeight = 0.0;
            foreach (UIElement child in Children)
            {
                var desired = child.DesiredSize;
                // Uses the same break rule on the sizes from the measure pass, but with
                // `finalSize.Width`, so a different final width can move the breaks.
                if (x > 0 && x + desired.Width > finalSize.Width) { y += rowHeight; x = 0; rowHeight = 0; }
                // The arranged width is capped at the panel width, but `x` still advances by the
                // full desired width.
                child.Arrange(new Rect(x, y, Math.Min(desired.Width, finalSize.Width), desired.Height));
                x += desired.Width; rowHeight = Math.Max(rowHeight, desired.Height);
            }
            return finalSize;
        }
    }

    private void OnNavKeyDown(object _, KeyRoutedEventArgs key)
    {
        // Escape acts only while the top-layout preview is on and the lab page is not already
        // selected; marking it handled stops further routing.
        if (key.Key != VirtualKey.Escape || !labTopLayoutPreview || selected == "lab") return;
        key.Handled = true; labTopLayoutPreview = false; NavigateTo("lab");
    }

    private static void CheckHotkeyPreview(bool condition, string description, ref HotkeyPreviewSmoke smoke)
    {
        if (!condition) throw new InvalidOperationException("Hotkey preview: " + description);
        smoke.checks++;
    }

    private static void CheckDiagnostic(bool condition, string description, ref DiagnosticSmoke smoke)
    {
        if (!condition) throw new InvalidOperationException("Diagnostic UI: " + description);
        smoke.checks++;
    }

    /// <summary>
    /// Renders, then polls every 100 ms up to 100 times (about 10 seconds) until the section is
    /// collapsed or has children; the cast throws if its content is not a `StackPanel`.
    /// </summary>
    private async Task<ScrollViewer> PreviewSceneSection()
    {
        Render();
        for (var attempt = 0; attempt < 100; attempt++)
        {
            await Task.Delay(100);
            if (PreviewElement(Page, "SceneBindings") is ScrollViewer ready &&
                (ready.Visibility == Visibility.Collapsed || ((StackPanel)ready.Content).Children.Count > 0))
                return ready;
        }
        throw new InvalidOperationException("Scene binding discovery did not finish.");
    }

    /// <summary>
    /// Presses the button through its automation invoke pattern, which raises `Click` as a user
    /// press would.
    /// </summary>
    internal static void SelectPreviewButton(Button button) =>
        ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();

    private void CheckPreview(bool value, string message, ref HotkeySmoke smoke)
    {
        if (!value) throw new InvalidOperationException(message);
        smoke.checks++;
    }

    private bool PageScrollBarsVisible(ref HotkeySmoke smoke)
    {
        return ScrollBarAutoHide.Bars(PageScroll).Any(static bar => bar.Opacity > 0 && bar.IsHitTestVisible);
    }

    /// <summary>
    /// The child is sized and placed before it is added to the smoke canvas.
    /// </summary>
    private static void SetCanvasBox(FrameworkElement child, double x, double y,
                                     double width, double height, ref MemoryStatsCanvas smoke)
    {
        child.Width = width;
        child.Height = height;
        Canvas.SetLeft(child, x);
        Canvas.SetTop(child, y);
        smoke.canvas.Children.Add(child);
    }

    internal static TextBlock ThemedText(
        string value,
        double size,
        Brush brush,
        bool display = false,
        bool bodyMedium = false)
    {
        var text = Label(value, size, false);
        text.Foreground = brush;
        // `display` takes priority, so passing both flags selects the display font.
        text.FontFamily = (FontFamily)Application.Current.Resources[
            display ? "RelayDisplayFont"
                    : bodyMedium
                        ? "RelayBodyMediumFont"
                        : "RelayBodyFont"];
        text.FontWeight = FontWeights.Normal;
        text.TextWrapping = TextWrapping.Wrap;
        return text;
    }

    private static Border StatTile(string field, string unit, string label, ref MemoryStatsCanvas smoke)
    {
        var value = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7
        };
        // `N0` groups digits by the current culture with no decimals, e.g. 12345 becomes "12,345"
        // in en-US.
        value.Children.Add(ThemedText(Count(smoke.stats, field).ToString("N0"), 41, smoke.blue, true));
        if (unit != null)
        {
            var suffix = ThemedText(unit, 15, smoke.secondary, bodyMedium: true);
            suffix.VerticalAlignment = VerticalAlignment.Bottom;
            suffix.Margin = new Thickness(0, 0, 0, 9);
            value.Children.Add(suffix);
        }
        var content = new Grid { Padding = new Thickness(18, 5, 18, 9) };
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // `DownOnly` shrinks a long value to fit the 50-pixel row and the tile width but never
        // enlarges a short one.
        content.Children.Add(new Viewbox
        {
            Child = value, Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            MaxHeight = 50
        });
        var caption = ThemedText(label, 17, smoke.secondary, bodyMedium: false);
        caption.Margin = new Thickness(7, 0, 0, 0);
        caption.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetRow(caption, 1);
        content.Children.Add(caption);
        return new Border
        {
            Child = content,
            BorderBrush = smoke.line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12)
        };
    }

    private static void CheckShare(bool value, string message, ref ResumeAccountSmoke smoke)
    {
        if (!value) throw new InvalidOperationException("Share smoke test: " + message);
        smoke.checks++;
    }

    private void PreviewShareAction(string name)
    {
        // Throws when the named element is missing or is not a `Button`.
        SelectPreviewButton(PreviewElement(Root, name) as Button
            ?? throw new InvalidOperationException("Missing share control: " + name));
    }

    internal static void InvokeButton(Button button) =>
        ((IInvokeProvider)new ButtonAutomationPeer(button)
            .GetPattern(PatternInterface.Invoke)).Invoke();

    internal static string PlaybookLabel(string key, string fallback) => fallback;

    private void CheckPairing(bool value, string reason, ref DevicePairingSmoke smoke)
    {
        if (!value) throw new InvalidOperationException("Stand pairing UI: " + reason);
        smoke.checks++;
    }

    /// <summary>
    /// Clearing `Page` before rebuilding keeps stale pairing controls out of later `PreviewElement`
    /// lookups.
    /// </summary>
    private void SetDevice(JsonObject device, ref DevicePairingSmoke smoke)
    {
        state["relayQ"] = device;
        Page.Children.Clear();
        QStandPairingSection();
    }

    private bool EnabledButton(string name, ref DevicePairingSmoke smoke)
    {
        // False both when the button is missing and when it is disabled.
        return PreviewElement(Page, name) is Button { IsEnabled: true };
    }

    private string StandPairingStatus(ref DevicePairingSmoke smoke)
    {
        // Throws if the status element is not present on the page.
        return ((TextBlock)PreviewElement(Page, "QStandPairingStatus")).Text;
    }
}
