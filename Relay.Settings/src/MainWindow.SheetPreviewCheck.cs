/*
 * Runs a UI self-check that opens each comfort sheet in turn and checks it while it is still on
 * screen. Each sheet task is started but not awaited, so the dialog stays open. The helper then
 * waits for activeComfortSheet to load and checks viewport fit, field padding, focused borders,
 * button widths and footer visibility. It also runs any per-sheet exercise, saves a preview into
 * the directory and cancels the sheet. Every passing check bumps a shared counter, the first
 * failure throws, and the final total must reach 150.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;

namespace Relay.Settings;

public partial class MainWindow
{
    async Task RunSheetPreviewAsync(string directory)
    {
        // Counts passed checks; the closing threshold proves the per-field and per-button loops
        // actually ran.
        int checks = 0;
        // Throws on the first failed condition, so a passing run means every check before the
        // final tally held.
        void Check(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException("Sheet UI: " + message);
            checks++;
        }
        async Task Open(Func<Task> open, string name, Func<Grid, Task> exercise = null)
        {
            // The sheet task completes only when the dialog closes, so it is kept pending while
            // the open dialog is inspected.
            var pending = open();
            try
            {
                // The sheet fades in asynchronously; a single post-completion
                // animation frame is not a reliable mounted-state barrier
                // under a parallel default run (wms.opengeometry.006).
                for (var attempt = 0;
                     attempt < 40 && activeComfortSheet?.IsLoaded != true;
                     attempt++) await Task.Delay(25);
                // Polling allows up to 40 × 25 ms, about one second, for the sheet to load before
                // this check fails.
                Check(activeComfortSheet?.IsLoaded == true, name + " opens the real dialog");
                await Task.Delay(150);
                var surface = (Grid)activeComfortSheet.Content;
                surface.UpdateLayout();
                // The sheet must be at least 46 pixels narrower and shorter than the window.
                Check(surface.ActualWidth <= Root.XamlRoot.Size.Width - 46
                      && surface.ActualHeight <= Root.XamlRoot.Size.Height - 46, name + " fits viewport");
                var body = (ScrollViewer)PreviewElement(surface, "ComfortSheetScroll");
                // Only text boxes that are visible and have a size are checked; each must sit 19
                // pixels inside both side edges. It must then keep a 1-pixel border on all sides
                // once focused.
                foreach (var field in Descendants<TextBox>(surface)
                    .Where(field => field.Visibility == Visibility.Visible
                        && field.ActualWidth > 0 && field.ActualHeight > 0))
                {
                    var point = field.TransformToVisual(surface).TransformPoint(new Point());
                    Check(point.X >= 19 && point.X + field.ActualWidth <= surface.ActualWidth - 19,
                        name + " field right and left borders remain inside content padding");
                    field.Focus(FocusState.Programmatic);
                    await Task.Delay(25);
                    Check(PreviewElement(field, "BorderElement") is Border border
                          && border.BorderThickness == new Thickness(1),
                        name + " uniform focused field border");
                }
                var cancel = (Button)PreviewElement(surface, "ComfortSheetCancel");
                // Every visible button with a width must lie within the surface width, allowing 1
                // pixel for rounding.
                foreach (var button in Descendants<Button>(surface)
                    .Where(button => button.Visibility == Visibility.Visible && button.ActualWidth > 0))
                {
                    var point = button.TransformToVisual(surface).TransformPoint(new Point());
                    Check(point.X >= 0 && point.X + button.ActualWidth <= surface.ActualWidth + 1,
                        name + " button fits width: " + button.Content?.ToString());
                }
                var cancelPoint = cancel.TransformToVisual(surface).TransformPoint(new Point());
                // The cancel button's bottom edge must sit at least 16 pixels above the surface's
                // bottom, so the footer is not clipped.
                Check(cancelPoint.Y + cancel.ActualHeight <= surface.ActualHeight - 16,
                    name + " footer is visible");
                if (exercise is not null) await exercise(surface);
                await SaveSheetPreviewAsync(surface, directory, name);
                // Cancelling closes the dialog, and awaiting the pending task lets the sheet
                // method finish before the next sheet opens.
                ClickButton(cancel);
                await pending;
            }
            finally
            {
                // If a check throws, the sheet is hidden and its task awaited, so no dialog is
                // left open when the exception propagates.
                activeComfortSheet?.Hide();
                await pending;
            }
        }

        // The feedback form must measure 560 × 400 within 2 pixels. Submit must stay disabled and
        // dimmed below half opacity until both fields hold text other than whitespace.
        await Open(async () => await FeedbackSheetAsync(), "feedback", async surface =>
        {
            Check(Math.Abs(surface.ActualWidth - 560) < 2
                  && Math.Abs(surface.ActualHeight - 400) < 2,
                "feedback matches 560 x 400 Mac geometry");
            var title = (TextBox)PreviewElement(surface, "FeedbackTitle");
            var detail = (TextBox)PreviewElement(surface, "FeedbackDetail");
            var submit = (Button)PreviewElement(surface, "ComfortSheetPrimary");
            Check(!submit.IsEnabled && submit.Opacity < 0.5,
                $"empty feedback visibly disabled (enabled={submit.IsEnabled}, opacity={submit.Opacity})");
            title.Text = " ";
            detail.Text = "\n";
            await Task.Delay(30);
            Check(!submit.IsEnabled, "whitespace cannot submit");
            title.Text = "边框与布局反馈";
            await Task.Delay(30);
            Check(!submit.IsEnabled, "both fields required");
            detail.Text = "多行内容\n第二行";
            await Task.Delay(30);
            // Composition binds opacity on the first frame; UpdateLayout and
            // even a fixed delay are weaker per run/parallel (wms.opengeometry.006).
            for (var attempt = 0; attempt < 20 && (!submit.IsEnabled || submit.Opacity != 1); attempt++)
                await Task.Delay(25);
            Check(submit.IsEnabled && submit.Opacity == 1,
                $"valid feedback enables submission (enabled={submit.IsEnabled}, opacity={submit.Opacity})");
            // Maximum lengths of 200 for the title and 10000 for the detail are checked after the
            // filled form has shown its enabled state.
            Check(title.MaxLength == 200 && detail.MaxLength == 10000, "feedback respects server limits");
            title.Text = "";
            detail.Text = "";
            title.Focus(FocusState.Programmatic);
            // After both fields are cleared, submit is polled for up to 20 × 25 ms until it is
            // disabled and dimmed again.
            for (var attempt = 0; attempt < 20 && (submit.IsEnabled || submit.Opacity >= 0.5); attempt++)
                await Task.Delay(25);
            Check(!submit.IsEnabled && submit.Opacity < 0.5, "clearing a valid form restores disabled appearance");
        });
        // A single memory-fact entry should give exactly two sized text boxes, a multiline content
        // field and a single-line note. They are filled and focused so the saved preview shows a
        // populated form.
        await Open(() => EditMemoryFactAsync([new("phone", "电话")]), "account", surface =>
        {
            var fields = Descendants<TextBox>(surface).Where(field =>
                field.ActualWidth > 0).ToArray();
            Check(fields.Length == 2, "memory fact has content and optional note fields");
            Check(fields[0].AcceptsReturn && !fields[1].AcceptsReturn,
                "memory fact content is multiline, the note stays one line");
            fields[0].Text = "18888888888";
            fields[1].Text = "工作电话";
            fields[0].Focus(FocusState.Programmatic);
            surface.UpdateLayout();
            return Task.CompletedTask;
        });
        // A deliberately short window makes scrolling visible; the footer
        // must still be reachable below the form.
        AppWindow.Resize(new Windows.Graphics.SizeInt32(500, 360));
        // The pause gives the resize time to apply, so the next sheet is measured against the
        // shorter window.
        await Task.Delay(250);
        await Open(async () => await FeedbackSheetAsync(), "feedback-short", surface =>
        {
            var scroll = (ScrollViewer)PreviewElement(surface, "ComfortSheetScroll");
            // At 500 × 360 the form must have scrollable height, which shows that it scrolls while
            // the footer stays in place.
            Check(scroll.ScrollableHeight > 0, "short window scrolls form and keeps footer reachable");
            return Task.CompletedTask;
        });
        // These sheets run only the shared checks in Open, with no extra per-sheet exercise.
        await Open(() => NewSceneAsync(PreviewText), "scenes-create");
        await Open(() => AddPersonAsync(PreviewText), "people-create");
        await Open(EditAccountNameAsync, "account-rename");
        await Open(() => EditMemoryFactAsync([new("other", "其他")]), "memory-facts-create");
        await Open(() => AddSceneUrlAsync("wechat", PreviewText), "scenes-url");
        await Open(() => AddSceneAppAsync("wechat", PreviewText), "scenes-app");
        // The save callbacks do nothing, so these input sheets are only measured, previewed and
        // cancelled. Style-create passes one more trailing argument than style-empty.
        await Open(() => DirectoryInputAsync("重命名", "编辑名称", "名称", "保存",
            _ => Task.CompletedTask), "people-rename");
        await Open(() => DirectoryInputAsync("写法", "记录你稳定的写法偏好，比如短消息不加句号、正式文档保留完整标点。",
            "输入写法偏好", "保存", _ => Task.CompletedTask, "句末一般不加句号"), "style-create");
        await Open(() => DirectoryInputAsync("写法", "记录你稳定的写法偏好。", "输入写法偏好", "保存",
            _ => Task.CompletedTask), "style-empty");
        Check(checks >= 150, $"sheet preview performed complete behavior and geometry checks ({checks})");
    }
}
