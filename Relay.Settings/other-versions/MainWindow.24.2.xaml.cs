// Code moved out of the build from src/MainWindow.24.2.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    /// <summary>
    /// Captures a custom trigger key in a dialog. It first pauses the timer and asks the engine to
    /// hold an active probe, then shows the dialog. Afterwards it releases the probe and restarts
    /// the timer, and finally saves the captured key if one was accepted.
    /// </summary>
    private async Task EditCustomHotkeyAsync()
    {
        // customHotkeyOpen blocks a second dialog while one is showing. closed stops the work
        // after the window has closed.
        if (customHotkeyOpen || closed)
        {
            return;
        }
        customHotkeyOpen = true;
        // This records whether the timer was running, so that finally restarts it only in that
        // case.
        bool restartProbe = timer.IsEnabled;
        timer.Stop();
        bool heldProbe = false;
        string? pending = null;
        try
        {
            try
            {
                if (engine != null)
                {
                    JsonObject response = await engine.RequestAsync(new JsonObject
                    {
                        ["action"] = "probe",
                        ["active"] = true,
                        ["metering"] = false
                    });
                    // On a refused probe it shows the engine's error and returns. finally still
                    // runs, but heldProbe is false, so no release is sent.
                    if (!Flag(response, "ok"))
                    {
                        Notice.Title = Text(response, "error", L10n.T("win.settings.notice.actionFailed"));
                        Notice.IsOpen = true;
                        return;
                    }
                    // Set only after a successful request, so finally releases only a probe that
                    // was actually acquired.
                    heldProbe = true;
                }
                // The recorder, dialog and Paint are stored in fields while the dialog is open;
                // finally sets all three back to null.
                HotkeyRecorder recorder = customHotkeyRecorder = new();
                Button capture = new()
                {
                    Name = "CustomHotkeyCapture",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    MinHeight = 64
                };
                TextBlock advice = Label("", 12, true);
                StackPanel body = new()
                {
                    Spacing = 12,
                    MinWidth = 320,
                    MaxWidth = 420
                };
                body.Children.Add(Label(L10n.T("win.settings.hotkey.captureHint"), 13, true));
                body.Children.Add(capture);
                body.Children.Add(advice);
                ContentDialog dialog = customHotkeyDialog = new()
                {
                    XamlRoot = Root.XamlRoot,
                    Title = L10n.T("win.settings.hotkey.customTitle"),
                    Content = body,
                    PrimaryButtonText = L10n.T("common.save"),
                    CloseButtonText = L10n.T("common.cancel"),
                    IsPrimaryButtonEnabled = false
                };
                // Paint redraws from the recorder. The button shows the formatted candidate once
                // Ready. The advice is empty without a candidate, and otherwise uses the alternate
                // text when the candidate matches a HotkeyChoices key case-insensitively, and the
                // fallback text when it does not.
                void Paint()
                {
                    capture.Content = recorder.Ready ? F(recorder.Candidate) : L10n.T("win.settings.hotkey.customCapture");
                    bool available = recorder.Candidate == null || KeyCodes.HotkeyChoices.Any(option =>
                        string.Equals(option.Key, recorder.Candidate, StringComparison.OrdinalIgnoreCase));
                    advice.Text = recorder.Candidate == null ? "" : F(available
                        ? "win.settings.hotkey.customAdviceAlternate"
                        : "win.settings.hotkey.customAdviceFallback", recorder.Candidate);
                    AssistiveAccess.SetAccessibleName(capture, recorder.Ready
                        ? $"{L10n.T("win.settings.hotkey.customCapture")}. {L10n.T("win.settings.hotkey.current")}: {F(recorder.Candidate)}. {advice.Text}"
                        : $"{L10n.T("win.settings.hotkey.customCapture")}. {L10n.T("win.settings.hotkey.current")}: {L10n.T("win.settings.hotkey.customCapture")}");
                }
                paintCustomHotkey = Paint;
                capture.Click += (_, _) =>
                {
                    if (capture.FocusState == FocusState.Unfocused)
                    {
                        capture.Focus(FocusState.Programmatic);
                        ApplyAccessibleText(capture);
                    }
                };
                // handledEventsToo is true, so these handlers receive key events even after other
                // handlers mark them handled.
                capture.AddHandler(UIElement.PreviewKeyDownEvent, new KeyEventHandler(OnDown), true);
                capture.AddHandler(UIElement.KeyUpEvent, new KeyEventHandler(OnUp), true);
                // Losing focus discards any partial recording.
                capture.LostFocus += (_, _) => { recorder.Clear(); Paint(); };
                dialog.Opened += (_, _) => capture.Focus(FocusState.Programmatic);
                Paint();
                // pending is set only when the dialog closes with the primary button.
                if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                {
                    pending = recorder.Candidate;
                }
            }
            catch (Exception)
            {
                if (!closed)
                {
                    Notice.Title = L10n.T("win.settings.notice.actionFailed");
                    Notice.IsOpen = true;
                }
            }
        }
        finally
        {
            customHotkeyDialog = null;
            customHotkeyRecorder = null;
            paintCustomHotkey = null;
            // If releasing the probe fails, pending is dropped, so no key is saved.
            if (heldProbe && engine != null)
            {
                try
                {
                    JsonObject response = await engine.RequestAsync(new JsonObject
                    {
                        ["action"] = "probe",
                        ["active"] = false,
                        ["metering"] = false
                    });
                    if (!Flag(response, "ok"))
                    {
                        // A non-ok reply is turned into an exception so it reaches the same catch
                        // as a failed request.
                        throw new InvalidOperationException();
                    }
                }
                catch (Exception)
                {
                    pending = null;
                    if (!closed)
                    {
                        Notice.Title = L10n.T("win.settings.notice.actionFailed");
                        Notice.IsOpen = true;
                    }
                }
            }
            customHotkeyOpen = false;
            if (restartProbe && !closed)
            {
                timer.Start();
            }
        }
        // Saving happens after cleanup. In preview mode the key goes only into the local Config
        // and the page re-renders; otherwise a save command is sent.
        if (pending != null && !closed)
        {
            if (preview)
            {
                Config["trigger_key"] = pending;
                Render();
                return;
            }
            await CommandAsync("save", "trigger_key", JsonValue.Create(pending));
        }
    }
}
