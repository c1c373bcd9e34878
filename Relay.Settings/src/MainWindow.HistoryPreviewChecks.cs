/*
 * Runs a fixed set of layout self-checks on the history list and saves a PNG of each case. The
 * method replaces the history state with two sample entries, then loops over theme, collapsed or
 * expanded body, and button visual state. For each case it renders the page and finds the named
 * preview elements. It compares their measured sizes, brushes, shadow and fade-bitmap alpha
 * against fixed Mac values, and throws on the first mismatch. The pass log is written only after
 * every case has rendered and been saved.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.UI;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    async void PreviewHistoryChecks(string directory)
    {
        // The entry is deep-cloned because a System.Text.Json node can have only one parent, and
        // the original still belongs to the history array being replaced.
        var sample = (state["history"] as JsonArray).First(entry => Text(entry, "id", "") == "demo14").DeepClone();
        // The body is one long sample paragraph repeated four times, so that three lines can never
        // hold it and the collapsed check can expect trimming.
        sample["text"] = string.Concat(Enumerable.Repeat("这次历史记录只展示正文。长文字默认保留三行，点击后可以展开阅读全文，再次点击收起。应用图标来自本机安装的应用，原始语音转写通过波形按钮单独查看。", 4));
        sample["partner"] = "Alex Morgan";
        var historyPreviewAppPath = "飞书";
        // With this flag the sample uses an app whose icon must resolve to an installed package
        // logo, and the run fails early if none is found.
        if (Environment.GetCommandLineArgs().Contains("--preview-history-codex"))
        {
            sample["app"] = "Codex";
            sample["partner"] = "";
            sample["app_process"] = ResolveAppIconSource("Codex") ?? "";
            historyPreviewAppPath = Text(sample, "app_process", "");
            if (historyPreviewAppPath.Length == 0 || ResolvePackagedAppLogo(historyPreviewAppPath, null) == null)
                throw new InvalidOperationException("Codex preview requires the installed desktop package logo.");
        }
        // History is cut down to exactly two entries: the long sample and a short one stamped 60
        // units before it, which serves as the single-line height reference.
        state["history"] = new JsonArray(sample, new JsonObject
        {
            ["id"] = "short",
            ["text"] = "收到，我下午三点前给你回复。",
            ["app"] = "飞书",
            ["at"] = Count(sample, "at") - 60,
            ["has_audio"] = true
        });
        selected = "home";
        // The client size is 900×720 in view units scaled to physical pixels, so at a scale of 1.5
        // the window becomes 1350×1080.
        AppWindow.ResizeClient(new Windows.Graphics.SizeInt32((int)(900 * Root.XamlRoot.RasterizationScale), (int)(720 * Root.XamlRoot.RasterizationScale)));
        var reference = Environment.GetCommandLineArgs().Contains("--preview-history-reference");
        // Reference mode gives one case: one theme chosen by flag, collapsed, Normal state.
        // Otherwise the loops give 2 themes × 2 expansions × 3 states = 12 cases.
        var themes = reference
            ? new[] { Environment.GetCommandLineArgs().Contains("--preview-history-dark") ? ElementTheme.Dark : ElementTheme.Light }
            : new[] { ElementTheme.Light, ElementTheme.Dark };
        foreach (var theme in themes)
        {
            foreach (var expanded in reference ? new[] { false } : new[] { false, true })
            {
                foreach (var historyPreviewState in reference ? new[] { "Normal" } : new[] { "Normal", "PointerOver", "Pressed" })
                {
                    Root.RequestedTheme = theme;
                    await System.Threading.Tasks.Task.Delay(100);
                    // Expansion is keyed by entry id, so clearing the set collapses the sample.
                    if (expanded) historyExpanded.Add("demo14"); else historyExpanded.Clear();
                    Render();
                    // The page is rebuilt with only the history card, so the element lookups below
                    // can only find this card's parts.
                    Page.Children.Clear();
                    HistoryCard((key, fallback) => Text(state["home"]?["labels"], key, fallback));
                    var actions = (Grid)PreviewElement(Page, "HistoryActions_demo14");
                    // The action strip is forced visible and hit-testable so it is laid out and
                    // measurable without a real pointer hover.
                    actions.Opacity = 1;
                    actions.IsHitTestVisible = true;
                    ((Border)PreviewElement(Page, "HistoryHover_demo14")).Background = ThemeBrush("RelayControlBrush");
                    ((Border)PreviewElement(Page, "HistoryFade_demo14")).Background = HistoryFadeBrush(ThemeBrush("RelayControlBrush"));
                    var row = (Grid)PreviewElement(Page, "HistoryRow_demo14");
                    ((Border)((Panel)row).Children[2]).Opacity = 0;
                    await System.Threading.Tasks.Task.Delay(700);
                    // Waits up to 20 × 100 ms = 2 s for the app logo to reach the cache, then goes
                    // on anyway.
                    for (var attempt = 0; attempt < 20 && !appLogoCache.ContainsKey(AppLogoCacheKey(historyPreviewAppPath, comfortTheme)); attempt++)
                        await System.Threading.Tasks.Task.Delay(100);
                    Root.UpdateLayout();
                    var body = (TextBlock)PreviewElement(Page, "HistoryBody_demo14");
                    // A collapsed body must have MaxLines 3 and actually be trimmed; an expanded
                    // body must have MaxLines 0, which leaves lines unlimited.
                    if (body.MaxLines != (expanded ? 0 : 3) || (!expanded && !body.IsTextTrimmed))
                        throw new InvalidOperationException($"History body truncation differs from Mac: expanded={expanded}, maxLines={body.MaxLines}, trimmed={body.IsTextTrimmed}, size={body.ActualWidth}x{body.ActualHeight}, theme={comfortTheme}.");
                    // The body must be the only child of its StackPanel, so no extra inline detail
                    // sits beside it.
                    if (VisualTreeHelper.GetParent(body) is not StackPanel { Children.Count: 1 })
                        throw new InvalidOperationException("History contains extra inline details.");
                    var chip = (Border)PreviewElement(Page, "HistoryChip_demo14");
                    // The chip must be 30 ± 0.1 high with a top-left radius of half its height,
                    // such as 15 for 30, which makes the ends semicircles.
                    if (Math.Abs(chip.ActualHeight - 30) > 0.1 || chip.CornerRadius.TopLeft != chip.ActualHeight / 2)
                        throw new InvalidOperationException("History toolbar must have semicircular ends.");
                    var actionPill = (Grid)actions.Children[1];
                    // The composition shadow is read from the Tag of the pill's first child, and a
                    // missing Tag fails the check below.
                    var shadow = ((FrameworkElement)actionPill.Children[0]).Tag as Microsoft.UI.Composition.DropShadow;
                    if (shadow == null || shadow.Mask == null || shadow.Color != Colors.Black ||
                        Math.Abs(shadow.Opacity - 0.14f) > .0001 || shadow.BlurRadius != 4 || shadow.Offset != new System.Numerics.Vector3(0, 1, 0) ||
                        chip.Shadow != null || Math.Abs(((SolidColorBrush)((Microsoft.UI.Xaml.Shapes.Rectangle)actionPill.Children[1]).Fill).Opacity - .98) > .0001 ||
                        Math.Abs(((SolidColorBrush)chip.BorderBrush).Opacity - .9) > .0001)
                        throw new InvalidOperationException($"History chrome differs from Mac: shadow={shadow != null}, mask={shadow?.Mask != null}, color={shadow?.Color}, opacity={shadow?.Opacity}, blur={shadow?.BlurRadius}, offset={shadow?.Offset}, fill={((SolidColorBrush)((Microsoft.UI.Xaml.Shapes.Rectangle)actionPill.Children[1]).Fill).Opacity}, stroke={((SolidColorBrush)chip.BorderBrush).Opacity}.");
                    var actionButtons = ((StackPanel)chip.Child).Children.OfType<Button>().ToArray();
                    foreach (var button in actionButtons)
                    {
                        // The button's top-left corner is mapped into chip coordinates, and its
                        // far corner must stay inside the chip's size.
                        var bounds = button.TransformToVisual(chip).TransformPoint(new Point());
                        if (bounds.X < 0 || bounds.Y < 0 || bounds.X + button.ActualWidth > chip.ActualWidth || bounds.Y + button.ActualHeight > chip.ActualHeight || button.CornerRadius.TopLeft != 4)
                            throw new InvalidOperationException("History action highlight escapes its capsule.");
                    }
                    var fade = (Border)PreviewElement(Page, "HistoryFade_demo14");
                    var pixels = ((WriteableBitmap)((ImageBrush)fade.Background).ImageSource).PixelBuffer.ToArray();
                    var stride = ((WriteableBitmap)((ImageBrush)fade.Background).ImageSource).PixelWidth * 4;
                    // Alpha is byte 3 of each BGRA pixel at y*stride + x*4 + 3. The last column
                    // must be transparent at rows 0 and 44 and at the bottom row. At 14 pixels
                    // from the right edge, row 6 must be partly transparent and row 44 nearly
                    // opaque (240 or more). With a 36-pixel width, for example, stride is 144 and
                    // row 44 at column 22 reads index 6339.
                    if (fade.Margin != HistoryFadeMargin || pixels[(((WriteableBitmap)((ImageBrush)fade.Background).ImageSource).PixelWidth - 1) * 4 + 3] != 0 ||
                        pixels[(((WriteableBitmap)((ImageBrush)fade.Background).ImageSource).PixelHeight - 1) * stride + (((WriteableBitmap)((ImageBrush)fade.Background).ImageSource).PixelWidth - 1) * 4 + 3] != 0 ||
                        pixels[44 * stride + (((WriteableBitmap)((ImageBrush)fade.Background).ImageSource).PixelWidth - 1) * 4 + 3] != 0 ||
                        pixels[6 * stride + (((WriteableBitmap)((ImageBrush)fade.Background).ImageSource).PixelWidth - 14) * 4 + 3] <= 0 || pixels[6 * stride + (((WriteableBitmap)((ImageBrush)fade.Background).ImageSource).PixelWidth - 14) * 4 + 3] >= 255 ||
                        pixels[44 * stride + (((WriteableBitmap)((ImageBrush)fade.Background).ImageSource).PixelWidth - 14) * 4 + 3] < 240)
                        throw new InvalidOperationException("History fade must have soft vertical edges in both themes and an opaque center.");
                    var shortRow = (Grid)PreviewElement(Page, "HistoryRow_short");
                    var shortText = (StackPanel)VisualTreeHelper.GetParent(body);
                    // The short row must be 46 ± 0.5 high. The sample row must be max(46, text
                    // height + 20), so 60 of text gives 80. The row's first child must be 2 taller
                    // than the row, the actions 36 high with a right margin of 8, and the second
                    // child padded 10 top and bottom.
                    if (Math.Abs(shortRow.ActualHeight - 46) > .5 || Math.Abs(row.ActualHeight - Math.Max(46, shortText.ActualHeight + 20)) > .5 ||
                        Math.Abs(((Border)((Panel)row).Children[0]).ActualHeight - row.ActualHeight - 2) > .5 ||
                        actions.ActualHeight != 36 || actions.Margin.Right != 8 || ((Grid)((Panel)row).Children[1]).Padding != new Thickness(0, 10, 0, 10))
                        throw new InvalidOperationException($"History row spacing differs from Mac: short={shortRow.ActualHeight}, row={row.ActualHeight}, text={shortText.ActualHeight}, hover={((Border)((Panel)row).Children[0]).ActualHeight}.");
                    var delete = (Button)PreviewElement(Page, "HistoryDelete_demo14");
                    // GoToState returns false when the template lacks the named state, which is
                    // treated as a failure.
                    if (!VisualStateManager.GoToState(delete, historyPreviewState, false)) throw new InvalidOperationException("Missing history button state: " + historyPreviewState);
                    await System.Threading.Tasks.Task.Delay(100);
                    var face = PreviewElement(delete, "Face");
                    var hover = (Border)PreviewElement(delete, "HoverFill");
                    // Hover fill opacity must be 0.24 when pressed, 0.14 under the pointer and 0
                    // in Normal.
                    if (face.ActualWidth != 24 || face.ActualHeight != 24 ||
                        Math.Abs(hover.Opacity - (historyPreviewState == "Pressed" ? .24 : historyPreviewState == "PointerOver" ? .14 : 0)) > .0001)
                        throw new InvalidOperationException("History button face differs from Mac.");
                    foreach (var action in actionButtons)
                        if (!VisualStateManager.GoToState(action, historyPreviewState, false)) throw new InvalidOperationException("Missing action state.");
                    await System.Threading.Tasks.Task.Delay(50);
                    foreach (var action in actionButtons)
                        if (((ContentControl)action).Content is Canvas icon && ((SolidColorBrush)((Microsoft.UI.Xaml.Shapes.Path)icon.Children[0]).Stroke).Color !=
                            ((SolidColorBrush)(historyPreviewState == "Normal" ? action == delete ? HistoryDestructiveBrush() : ThemeBrush("RelayTextBrush") : HistoryActionHighlightBrush(action == delete))).Color)
                            throw new InvalidOperationException($"History glyph color does not follow {historyPreviewState} in {comfortTheme}.");
                    // The other actions go back to Normal before the capture, so only the delete
                    // button shows the tested state in the screenshot.
                    foreach (var action in actionButtons.Where(action => action != delete))
                        VisualStateManager.GoToState(action, "Normal", false);
                    await System.Threading.Tasks.Task.Delay(50);
                    var frame = new RenderTargetBitmap();
                    await frame.RenderAsync(Root);
                    var pixelsBuffer = await frame.GetPixelsAsync();
                    // A dark pressed expanded case saves as history-expanded-dark-pressed.png, and
                    // a light Normal collapsed case as history-collapsed.png.
                    var suffix = (theme == ElementTheme.Dark ? "-dark" : "") + (historyPreviewState == "Normal" ? "" : "-" + historyPreviewState.ToLowerInvariant());
                    var path = System.IO.Path.GetFullPath(System.IO.Path.Combine(directory, $"history-{(expanded ? "expanded" : "collapsed")}{suffix}.png"));
                    // An empty file is created first, because GetFileFromPathAsync needs the file
                    // to exist before it can be opened.
                    File.WriteAllBytes(path, Array.Empty<byte>());
                    var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(path);
                    using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.ReadWrite); var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
                    // The pixels are written as premultiplied BGRA at 96 DPI, matching the buffer
                    // that RenderTargetBitmap returns.
                    encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)frame.PixelWidth, (uint)frame.PixelHeight, 96, 96, pixelsBuffer.ToArray());
                    await encoder.FlushAsync();
                }
            }
        }
        // This flag keeps the final state on screen for 60 seconds before the log is written.
        if (Environment.GetCommandLineArgs().Contains("--preview-history-hold")) await System.Threading.Tasks.Task.Delay(60000);
        // Any failed check throws before this line, so the log exists only when all cases passed.
        File.WriteAllText(System.IO.Path.Combine(directory, "history-checks.log"), "PASS history light/dark collapsed/expanded layout, capsule geometry, button bounds, normal/hover/pressed states; Mac row46/padding10/chip30/face24/fade36, shadow black/0.14/radius4/offset(0,1), fill0.98/stroke0.9\n");
    }
}
