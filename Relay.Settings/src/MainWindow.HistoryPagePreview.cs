/*
 * Renders the home history card for each combination of theme, body expansion and button chrome
 * state. Each render is checked against fixed sizes, colours, shadow values and fade alpha, and
 * the first mismatch throws InvalidOperationException. Each passing render is saved as a PNG in
 * the given directory, and a pass log is written at the end. The method replaces state["history"]
 * with two demo rows and resizes the window first. Command-line switches narrow the run to one
 * reference render, change the app row, or hold the window open afterward.
 */
using System;
using System.Linq;

namespace Relay.Settings
{
    public partial class MainWindow : Microsoft.UI.Xaml.Window
    {
        async System.Threading.Tasks.Task PreviewHistoryPageAsync(string directory)
        {
            // First throws if no row has id "demo14". The clone keeps later edits off the original
            // row.
            System.Text.Json.Nodes.JsonNode historyCopy = System.Linq.Enumerable.First((state["history"] as System.Text.Json.Nodes.JsonArray)!, row => Text(row, "id", "") == "demo14")!
                .DeepClone();

            // The text is repeated four times so that, collapsed, the body exceeds three lines and
            // must be trimmed.
            historyCopy["text"] = string.Concat(System.Linq.Enumerable.Repeat("这次历史记录只展示正文。长文字默认保留三行，点击后可以展开阅读全文，再次点击收起。应用图标来自本机安装的应用，原始语音转写通过波形按钮单独查看。", 4));
            historyCopy["partner"] = "Jordan Lee";

            // appSource is also the logo-cache key that the wait loop polls.
            string appSource = "飞书";

            // That switch swaps the row's app and icon source and fails early unless an installed
            // packaged logo resolves for it.
            if (System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "--preview-history-codex"))
            {
                historyCopy["app"] = "Codex"; historyCopy["partner"] = ""; historyCopy["app_process"] = ResolveAppIconSource("Codex", false) ?? "";
                appSource = Text(historyCopy, "app_process", ""); if (appSource.Length == 0 || ResolvePackagedAppLogo(appSource, null) == null) throw new System.InvalidOperationException("Codex preview requires the installed desktop package logo.");
            }

            // History becomes exactly two rows: the long demo row and a short row timestamped 60
            // less than it.
            state["history"] = new System.Text.Json.Nodes.JsonArray(historyCopy, new System.Text.Json.Nodes.JsonObject
            {
                ["id"] = "short", ["text"] = "收到，我下午三点前给你回复。", ["app"] = "飞书", ["at"] = Count(historyCopy, "at") - 60L, ["has_audio"] = true
            });

            // Sets the client area to 900×720 scaled by the rasterization scale; at 1.5 that is
            // 1350×1080 pixels.
            selected = "home"; AppWindow.ResizeClient(new Windows.Graphics.SizeInt32((int)(900 * Root.XamlRoot.RasterizationScale), (int)(720 * Root.XamlRoot.RasterizationScale)));
            // Reference mode renders once: collapsed, Normal, and light unless
            // --preview-history-dark is given. Otherwise the loops run 2 themes × 2 expansions × 3
            // states = 12 renders.
            bool referenceOnly = System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "--preview-history-reference");
            Microsoft.UI.Xaml.ElementTheme[] themes = referenceOnly
                ? new[] { System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "--preview-history-dark") ? Microsoft.UI.Xaml.ElementTheme.Dark : Microsoft.UI.Xaml.ElementTheme.Light }
                : new[] { Microsoft.UI.Xaml.ElementTheme.Light, Microsoft.UI.Xaml.ElementTheme.Dark };
            foreach (Microsoft.UI.Xaml.ElementTheme theme in themes) foreach (bool expanded in referenceOnly ? new[] { false } : new[] { false, true }) foreach (string chromeState in referenceOnly ? new[] { "Normal" } : new[] { "Normal", "PointerOver", "Pressed" })
                    {
                        Root.RequestedTheme = theme;
                        await System.Threading.Tasks.Task.Delay(100);
                        // Membership in historyExpanded decides whether the demo body is expanded.
                        if (expanded) historyExpanded.Add("demo14"); else historyExpanded.Clear();
                        Render();
                        // A full Render runs first, then Page is emptied and only the history card
                        // is rebuilt, with labels read from the home labels.
                        Page.Children.Clear(); HistoryCard((key, fallback) => Text(state["home"]?["labels"], key, fallback));
                        var actions = (Microsoft.UI.Xaml.Controls.Grid)PreviewElement(Page, "HistoryActions_demo14");
                        // Forces the hovered look: actions visible and clickable, plus hover
                        // background and fade brushes built from the control brush.
                        actions.Opacity = 1; actions.IsHitTestVisible = true; ((Microsoft.UI.Xaml.Controls.Border)PreviewElement(Page, "HistoryHover_demo14")).Background = ThemeBrush("RelayControlBrush");
                        ((Microsoft.UI.Xaml.Controls.Border)PreviewElement(Page, "HistoryFade_demo14")).Background = HistoryFadeBrush(ThemeBrush("RelayControlBrush"));
                        var row = (Microsoft.UI.Xaml.Controls.Grid)PreviewElement(Page, "HistoryRow_demo14");
                        ((Microsoft.UI.Xaml.Controls.Border)row.Children[2]).Opacity = 0;
                        await System.Threading.Tasks.Task.Delay(700);
                        // After the 700 ms pause, polls up to 20 × 100 ms for the app logo to
                        // enter the cache for the current theme. It continues even if the logo
                        // never appears.
                        for (int retry = 0; retry < 20 && !appLogoCache.ContainsKey(AppLogoCacheKey(appSource, comfortTheme)); retry++) await System.Threading.Tasks.Task.Delay(100);
                        Root.UpdateLayout();
                        var body = (Microsoft.UI.Xaml.Controls.TextBlock)PreviewElement(Page, "HistoryBody_demo14");
                        // Collapsed requires MaxLines 3 with text actually trimmed. Expanded
                        // requires MaxLines 0 (no line limit).
                        if (body.MaxLines != (expanded ? 0 : 3) || (!expanded && !body.IsTextTrimmed)) throw new System.InvalidOperationException($"History body truncation differs from Mac: expanded={expanded}, maxLines={body.MaxLines}, trimmed={body.IsTextTrimmed}, size={body.ActualWidth}x{body.ActualHeight}, theme={comfortTheme}.");
                        if (Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(body) is not Microsoft.UI.Xaml.Controls.StackPanel detailHost || detailHost.Children?.Count != 1) throw new System.InvalidOperationException("History contains extra inline details.");
                        // The chip must be 30 (±0.1) high with a top-left radius of half its
                        // height, giving semicircular ends.
                        var chip = (Microsoft.UI.Xaml.Controls.Border)PreviewElement(Page, "HistoryChip_demo14"); if (Math.Abs(chip.ActualHeight - 30) > .1 || chip.CornerRadius.TopLeft != chip.ActualHeight / 2) throw new System.InvalidOperationException("History toolbar must have semicircular ends.");
                        var container = (Microsoft.UI.Xaml.Controls.Grid)actions.Children[1]; var shadow = ((Microsoft.UI.Xaml.Controls.Grid)container.Children[0]).Tag as Microsoft.UI.Composition.DropShadow;
                        // The shadow is read from the Tag of the container's first child, and the
                        // chip itself must carry no Shadow. The fill rectangle and chip border
                        // opacities are checked too.
                        if (shadow?.Mask == null || shadow.Color != Microsoft.UI.Colors.Black || Math.Abs(shadow.Opacity - .14f) > .0001 || shadow.BlurRadius != 4 || shadow.Offset != new System.Numerics.Vector3(0, 1, 0) || chip.Shadow != null || Math.Abs(((Microsoft.UI.Xaml.Media.SolidColorBrush)((Microsoft.UI.Xaml.Shapes.Rectangle)container.Children[1]).Fill).Opacity - .98) > .0001 || Math.Abs(chip.BorderBrush.Opacity - .9) > .0001)
                            throw new System.InvalidOperationException($"History chrome differs from Mac: shadow={shadow != null}, mask={shadow?.Mask != null}, color={shadow?.Color}, opacity={shadow?.Opacity}, blur={shadow?.BlurRadius}, offset={shadow?.Offset}, fill={((Microsoft.UI.Xaml.Shapes.Rectangle)container.Children[1]).Fill.Opacity}, stroke={chip.BorderBrush.Opacity}.");
                        var actionButtons = System.Linq.Enumerable.ToArray(((Microsoft.UI.Xaml.Controls.StackPanel)chip.Child).Children.OfType<Microsoft.UI.Xaml.Controls.Button>());
                        // Each button's origin is mapped into chip coordinates, and the whole
                        // button rectangle must fall inside the chip with corner radius 4.
                        foreach (var button in actionButtons) { var point = button.TransformToVisual(chip).TransformPoint(new Windows.Foundation.Point()); if (point.X < 0 || point.Y < 0 || point.X + button.ActualWidth > chip.ActualWidth || point.Y + button.ActualHeight > chip.ActualHeight || button.CornerRadius.TopLeft != 4) throw new System.InvalidOperationException("History action highlight escapes its capsule."); }
                        var fade = (Microsoft.UI.Xaml.Controls.Border)PreviewElement(Page, "HistoryFade_demo14");
                        var fadeBitmap = (Microsoft.UI.Xaml.Media.Imaging.WriteableBitmap)((Microsoft.UI.Xaml.Media.ImageBrush)fade.Background).ImageSource;
                        // Pixels are 4 bytes with alpha at offset 3. firstAlpha is the last column
                        // and secondAlpha the 14th column from the right; for a 36-pixel-wide
                        // bitmap they are 143 and 91.
                        var pixels = System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.ToArray(fadeBitmap.PixelBuffer); int stride = fadeBitmap.PixelWidth * 4; int firstAlpha = (fadeBitmap.PixelWidth - 1) * 4 + 3; int secondAlpha = (fadeBitmap.PixelWidth - 14) * 4 + 3;
                        // The last column must be transparent at top, bottom and row 44. The 14th
                        // column from the right must be partly transparent at row 6 and at least
                        // 240 at row 44, so the bitmap needs at least 45 rows.
                        if (fade.Margin != HistoryFadeMargin || pixels[firstAlpha] != 0 || pixels[(fadeBitmap.PixelHeight - 1) * stride + firstAlpha] != 0 || pixels[44 * stride + firstAlpha] != 0 || pixels[6 * stride + secondAlpha] <= 0 || pixels[6 * stride + secondAlpha] >= 255 || pixels[44 * stride + secondAlpha] < 240) throw new System.InvalidOperationException("History fade must have soft vertical edges in both themes and an opaque center.");
                        var shortRow = (Microsoft.UI.Xaml.Controls.Grid)PreviewElement(Page, "HistoryRow_short"); var stack = (Microsoft.UI.Xaml.Controls.StackPanel)Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(body);
                        // The short row must be 46 high and the long row max(46, text height +
                        // 20), matching its 10/10 padding. The hover border is 2 taller than the
                        // row; actions are 36 high with right margin 8.
                        if (Math.Abs(shortRow.ActualHeight - 46) > .5 || Math.Abs(row.ActualHeight - Math.Max(46, stack.ActualHeight + 20)) > .5 || Math.Abs(((Microsoft.UI.Xaml.Controls.Border)row.Children[0]).ActualHeight - row.ActualHeight - 2) > .5 || actions.ActualHeight != 36 || actions.Margin.Right != 8 || ((Microsoft.UI.Xaml.Controls.Grid)row.Children[1]).Padding != new Microsoft.UI.Xaml.Thickness(0, 10, 0, 10))
                            throw new System.InvalidOperationException($"History row spacing differs from Mac: short={shortRow.ActualHeight}, row={row.ActualHeight}, text={stack.ActualHeight}, hover={((Microsoft.UI.Xaml.Controls.Border)row.Children[0]).ActualHeight}.");
                        var delete = (Microsoft.UI.Xaml.Controls.Button)PreviewElement(Page, "HistoryDelete_demo14");
                        // GoToState returns false when the template lacks the state, which is
                        // treated as a failure.
                        if (!Microsoft.UI.Xaml.VisualStateManager.GoToState(delete, chromeState, false)) throw new System.InvalidOperationException("Missing history button state: " + chromeState);
                        await System.Threading.Tasks.Task.Delay(100);
                        var face = PreviewElement(delete, "Face"); var faceFill = (Microsoft.UI.Xaml.Controls.Border)PreviewElement(delete, "HoverFill");
                        // The delete button's face must be 24×24, with HoverFill opacity 0, .14 or
                        // .24 for Normal, PointerOver or Pressed.
                        if (face.ActualWidth != 24 || face.ActualHeight != 24 || Math.Abs(faceFill.Opacity - (chromeState == "Pressed" ? .24 : chromeState == "PointerOver" ? .14 : 0)) > .0001)
                            throw new System.InvalidOperationException("History button face differs from Mac.");
                        foreach (var button in actionButtons) if (!Microsoft.UI.Xaml.VisualStateManager.GoToState(button, chromeState, false)) throw new System.InvalidOperationException("Missing action state.");
                        await System.Threading.Tasks.Task.Delay(50);
                        // Only Canvas icons are checked. Normal expects the destructive brush on
                        // delete and the text brush elsewhere; other states expect the highlight
                        // brush.
                        foreach (var button in actionButtons) if (button.Content is Microsoft.UI.Xaml.Controls.Canvas icon)
                            {
                                var stroke = ((Microsoft.UI.Xaml.Shapes.Path)icon.Children[0]).Stroke; bool destructive = button == delete;
                                var expected = (Microsoft.UI.Xaml.Media.SolidColorBrush)(chromeState == "Normal" ? destructive ? HistoryDestructiveBrush() : ThemeBrush("RelayTextBrush") : HistoryActionHighlightBrush(destructive));
                                if (((Microsoft.UI.Xaml.Media.SolidColorBrush)stroke).Color != expected.Color) throw new System.InvalidOperationException("History glyph color does not follow " + chromeState + " in " + comfortTheme + ".");
                            }
                        // Every button except delete goes back to Normal, so the capture shows the
                        // state on delete alone.
                        foreach (var button in actionButtons.Where(candidate => candidate != delete)) Microsoft.UI.Xaml.VisualStateManager.GoToState(button, "Normal", false);
                        await System.Threading.Tasks.Task.Delay(50);
                        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.RenderTargetBitmap();
                        await bitmap.RenderAsync(Root); var pixelBuffer = await bitmap.GetPixelsAsync();
                        // Names follow the loop values: expanded, dark, Pressed gives
                        // "history-expanded-dark-pressed.png"; collapsed, light, Normal gives
                        // "history-collapsed.png".
                        var renderPath = System.IO.Path.GetFullPath(System.IO.Path.Combine(directory, "history-" + (expanded ? "expanded" : "collapsed") + (theme == Microsoft.UI.Xaml.ElementTheme.Dark ? "-dark" : "") + (chromeState == "Normal" ? "" : "-" + chromeState.ToLowerInvariant()) + ".png"));
                        // Creates or empties the file first, so GetFileFromPathAsync finds it and
                        // no bytes from an older, longer image remain.
                        System.IO.File.WriteAllBytes(renderPath, System.Array.Empty<byte>());
                        var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(renderPath);
                        using var stream = await file.OpenAsync(Windows.Storage.FileAccessMode.ReadWrite);
                        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, stream);
                        // Writes the captured BGRA8 premultiplied pixels at 96 DPI.
                        encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth, (uint)bitmap.PixelHeight, 96, 96, System.Runtime.InteropServices.WindowsRuntime.WindowsRuntimeBufferExtensions.ToArray(pixelBuffer));
                        await encoder.FlushAsync();
                    }
            // With --preview-history-hold, the window stays open for 60 s after the last capture.
            if (System.Linq.Enumerable.Contains(System.Environment.GetCommandLineArgs(), "--preview-history-hold")) await System.Threading.Tasks.Task.Delay(60000);
            // Reached only when every check in every pass succeeded, since any mismatch throws
            // before this point.
            System.IO.File.WriteAllText(System.IO.Path.Combine(directory, "history-checks.log"), "PASS history light/dark collapsed/expanded layout, capsule geometry, button bounds, normal/hover/pressed states; Mac row46/padding10/chip30/face24/fade36, shadow black/0.14/radius4/offset(0,1), fill0.98/stroke0.9\n");
        }
    }
}
