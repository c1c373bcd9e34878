// Code moved out of the build from src/MainWindow.10.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
        async Task VerifySheetPreviewAsync(string directory)
        {
            // Refuses to run unless in preview mode with no engine. It then opens sheets in light
            // and dark themes and at a small window size, saves each as a PNG, checks geometry on
            // some of them, and counts the checks for the log.
            if (!preview || engine is not null) throw new InvalidOperationException("Sheet preview must be isolated.");
            int checks = 0;
            var oldTheme = Root.RequestedTheme;
            // The XamlRoot size is in device-independent pixels while ResizeClient takes physical
            // pixels, so sizes are multiplied by the rasterization scale. Example: at scale 1.5, a
            // 480×360 request becomes 720×540.
            var oldSize = Root.XamlRoot.Size;
            double scale = Root.XamlRoot.RasterizationScale;
            var oldPresenter = AppWindow.Presenter as OverlappedPresenter;
            int? oldMinimumWidth = oldPresenter?.PreferredMinimumWidth;
            int? oldMinimumHeight = oldPresenter?.PreferredMinimumHeight;
            // Verify opens a sheet, waits, confirms it attached to this window's XAML root, and
            // saves its picture. It then optionally runs an interaction on the sheet's root Grid
            // and hides the sheet. Each call adds one check, and interactions add their own.
            async Task Verify(Func<Task> open, string name, Func<Grid, Task>? interact = null)
            {
                open();
                ++checks;
                await Task.Delay(150);
                if (activeComfortSheet?.XamlRoot is null) throw new InvalidOperationException($"{name} did not open in this window.");
                await SaveSheetPreviewAsync(System.IO.Path.Combine(directory, name + ".png"));
                if (interact is not null) await interact(activeComfortSheet.Content as Grid ?? throw new InvalidOperationException($"{name} has no layout root."));
                activeComfortSheet.Hide();
                await Task.Delay(50);
            }
            try
            {
                NavigateTo("account");
                foreach (var theme in new[] { ElementTheme.Light, ElementTheme.Dark })
                {
                    Root.RequestedTheme = theme;
                    await Task.Delay(100);
                    await Verify(() => ShowFeedbackSheet(), "feedback-" + theme.ToString().ToLowerInvariant(), async sheet =>
                    {
                        // The child indexes follow the feedback sheet's layout order: 3 is the
                        // refreshing checkbox, 4 the content region and 6 the diagnostic log.
                        // Reordering that sheet breaks these casts.
                        var fields = (sheet.Children[1] as StackPanel)!.Children;
                        var refreshing = fields[3] as CheckBox;
                        refreshing!.IsChecked = true;
                        await Task.Delay(80);
                        ++checks;
                        var content = (ScrollViewer)fields[4];
                        var log = (ScrollViewer)fields[6];
                        // Positions are measured relative to the sheet: the log must start at or
                        // below the content's bottom and end inside the sheet.
                        double contentBottom = content.TransformToVisual(sheet).TransformPoint(default).Y + content.ActualHeight;
                        double logTop = log.TransformToVisual(sheet).TransformPoint(default).Y;
                        if (logTop < contentBottom || logTop + log.ActualHeight > sheet.ActualHeight)
                            throw new InvalidOperationException("Feedback sheet geometry changed while verifying its refreshing state.");
                        refreshing.IsChecked = false;
                        await Task.Delay(50);
                    });
                }
                foreach (var theme in new[] { ElementTheme.Light, ElementTheme.Dark })
                {
                    Root.RequestedTheme = theme;
                    await Task.Delay(100);
                    UpdateComfortTheme();
                    await Verify(() => ShowWritingScopeSheet("chat"), "writing-" + theme.ToString().ToLowerInvariant());
                    await Verify(() => ShowWritingScopeSheet("normal"), "writing-empty-" + theme.ToString().ToLowerInvariant());
                    await Verify(() => ShowMemoryFactSheet("", ""), "memory-fact-filled-" + theme.ToString().ToLowerInvariant(), interact: async sheet =>
                    {
                        // Reaches the text box as the second child of the sheet body panel,
                        // wrapped in a scroll viewer.
                        var box = (TextBox)((ScrollViewer)((StackPanel)sheet.Children[1]).Children[1]).Content;
                        double beforeHint = box.ActualHeight;
                        // Typing a non-ASCII name must leave the text unchanged and the box height
                        // equal to its empty-state height; the text is cleared afterward.
                        box.Text = "夏目";
                        await Task.Delay(80);
                        ++checks;
                        if (box.Text != "夏目" || box.ActualHeight != beforeHint)
                            throw new InvalidOperationException("Name hint changed the editable field or layout geometry.");
                        box.Text = "";
                    });
                }
                // The small-size pass runs in light theme only. The preferred minimum is lowered
                // first so the window can shrink to 480×360 logical pixels instead of being held
                // at the old minimum.
                Root.RequestedTheme = ElementTheme.Light;
                if (oldPresenter is not null)
                {
                    oldPresenter.PreferredMinimumWidth = (int)(400.0 * scale);
                    oldPresenter.PreferredMinimumHeight = (int)(340.0 * scale);
                }
                AppWindow.ResizeClient(new SizeInt32((int)(480.0 * scale), (int)(360.0 * scale)));
                await Task.Delay(150);
                await Verify(() => ShowFeedbackSheet(), "feedback-small", async sheet =>
                {
                    ++checks;
                    var fields = (sheet.Children[1] as StackPanel)!.Children;
                    var message = (TextBox)((ScrollViewer)fields[0]).Content;
                    message.Text = "Relay";
                    var refreshing = fields[3] as CheckBox;
                    refreshing!.IsChecked = true;
                    var content = (ScrollViewer)fields[4];
                    var log = (ScrollViewer)fields[6];
                    var contentText = (TextBlock)content.Content;
                    var logText = (TextBlock)log.Content;
                    // 2,500 and 60,000 characters push both scroll regions to their largest size,
                    // and the log's bottom must still fall inside the sheet.
                    contentText.Text = new string('y', 2500);
                    logText.Text = new string('z', 60000);
                    await Task.Delay(80);
                    ++checks;
                    double logBottom = log.TransformToVisual(sheet).TransformPoint(default).Y + log.ActualHeight;
                    if (logBottom > sheet.ActualHeight)
                        throw new InvalidOperationException("Diagnostic scroll regions left the small feedback sheet's fixed footer gap.");
                    message.Text = "";
                    refreshing.IsChecked = false;
                });
                await Verify(() => ShowNewSceneSheet(true), "new-scene-small");
                await Verify(() => ShowCreatePersonSheet(), "new-person-small");
                await Verify(() => ShowAccountNameSheet(), "account-name-small");
                await Verify(() => ShowMemoryFactSheet("", ""), "memory-fact-small");
                await Verify(() => ShowSceneUrlSheet(), "scene-url-small");
                await Verify(() => ShowSceneAppSheet(), "scene-app-small");
                await Verify(() => ShowRenameSheet(), "rename-small");
                // Returns to a larger window before the confirmation sheet check.
                AppWindow.ResizeClient(new SizeInt32((int)(1000.0 * scale), (int)(720.0 * scale)));
                await Task.Delay(100);
                // choice and calls record whether either confirm callback ran. The check passes
                // only if neither has run after keyboard focus moves to a separately built primary
                // button.
                TaskCompletionSource<bool> choice = new();
                int calls = 0;
                bool valid = true;
                Button primary = DirectoryPrimaryButton("提交", () => Task.CompletedTask);
                await Verify(() =>
                {
                    // Assigned to activeComfortSheet because Verify reads that field to find, save
                    // and hide the sheet.
                    activeComfortSheet = DirectoryConfirmSheet("Delete?", "restore your backup", "Cancel", "Delete", out _, out _, out _, () =>
                    {
                        calls++;
                        choice.TrySetResult(true);
                        return Task.CompletedTask;
                    }, () =>
                    {
                        calls++;
                        choice.TrySetResult(false);
                        return Task.CompletedTask;
                    }, () => valid);
                    return Task.CompletedTask;
                }, "submit-state", sheet =>
                {
                    ++checks;
                    primary.Focus(FocusState.Keyboard);
                    if (calls != 0 || choice.Task.IsCompleted) throw new InvalidOperationException("The non-destructive sheet operation ran without an explicit invocation.");
                    return Task.CompletedTask;
                });
                // Written only after every check passes; it records the total count and the scale
                // used.
                File.WriteAllText(System.IO.Path.Combine(directory, "sheet-interaction-checks.log"), $"PASS {checks} sheet layout and interaction checks; scale={scale}\n");
            }
            finally
            {
                // Runs whether the checks passed or threw: it hides any open sheet, reapplies the
                // saved minimums, restores the theme and resizes back to the saved logical size
                // times the scale.
                activeComfortSheet?.Hide();
                if (oldPresenter is not null)
                {
                    if (oldMinimumWidth is int width) oldPresenter.PreferredMinimumWidth = width;
                    if (oldMinimumHeight is int height) oldPresenter.PreferredMinimumHeight = height;
                }
                Root.RequestedTheme = oldTheme;
                AppWindow.ResizeClient(new SizeInt32((int)(oldSize.Width * scale), (int)(oldSize.Height * scale)));
                await Task.Delay(150);
                Root.UpdateLayout();
            }
        }
}
