/*
 * Runs three modal flows for the settings window, each awaiting a ContentDialog and recording its
 * state in window fields so other handlers can see it and reentry is blocked. The custom-hotkey
 * flow stops the polling timer and asks the engine to start probing. It then wires a capture
 * button to the recorder handlers and keeps the recorder's candidate on Save. Its finally block
 * always releases probing and restores the timer. The playbook flow allows one session at a time
 * and navigates on request, while pairing recovery sends the user's answer only if the pairing
 * context has not changed while the dialog was open.
 */
using System;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using Input = Microsoft.UI.Xaml.Input;
using WBrush = Microsoft.UI.Xaml.Media.Brush;
using WColor = Windows.UI.Color;
using WSolidColorBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;

namespace Relay.Settings;

public sealed partial class MainWindow : Window
{
    private async Task ShowCustomHotkeyAsync()
    {
        // Blocks a second hotkey dialog, and never starts one after the window has closed.
        if (customHotkeyOpen || closed)
        {
            return;
        }
        customHotkeyOpen = true;
        // Records whether the timer was running, so the finally block restarts it only in that
        // case.
        bool resumeTimer = timer.IsEnabled;
        timer.Stop();
        // Set only after the engine accepts the probe request, so release is sent only for a probe
        // that was actually started.
        bool probing = false;
        string? chosen = null;
        try
        {
            try
            {
                if (engine != null)
                {
                    JsonObject reply = await engine.RequestAsync(new JsonObject
                    {
                        ["action"] = "probe",
                        ["active"] = true,
                        ["metering"] = false,
                    });
                    // On a rejected probe this returns before any dialog exists; the finally block
                    // still runs, but sends no release because probing is false.
                    if (!Flag(reply, "ok"))
                    {
                        Notice.Title = Text(reply, "error", L10n.T("win.settings.notice.actionFailed"));
                        Notice.IsOpen = true;
                        return;
                    }
                    probing = true;
                }

                // The recorder, dialog and paint action are also stored in fields for the dialog's
                // lifetime, and the finally block clears them.
                HotkeyRecorder recorder = customHotkeyRecorder = new HotkeyRecorder();
                Button capture = new Button
                {
                    Name = "CustomHotkeyCapture",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    MinHeight = 64,
                };
                TextBlock advice = Label("", 12, true);
                StackPanel content = new StackPanel { Spacing = 12, MinWidth = 320, MaxWidth = 420 };
                content.Children.Add(Label(L10n.T("win.settings.hotkey.captureHint"), 13, true));
                content.Children.Add(capture);
                content.Children.Add(advice);
                ContentDialog dialog = customHotkeyDialog = new ContentDialog
                {
                    XamlRoot = Root.XamlRoot,
                    Title = L10n.T("win.settings.hotkey.customTitle"),
                    Content = content,
                    PrimaryButtonText = L10n.T("common.save"),
                    CloseButtonText = L10n.T("common.cancel"),
                    IsPrimaryButtonEnabled = false,
                };

                HotkeyCapture hotkey = new HotkeyCapture { capture = capture, recorder = recorder, advice = advice, dialog = dialog };
                Action paint = hotkey.Refresh;
                paintCustomHotkey = paint;
                capture.Click += hotkey.Reset_Click;
                // Passing true for handledEventsToo lets these handlers see key events even after
                // the button has marked them handled.
                capture.AddHandler(UIElement.PreviewKeyDownEvent, new Input.KeyEventHandler(hotkey.Capture_KeyDown), true);
                capture.AddHandler(UIElement.KeyUpEvent, new Input.KeyEventHandler(hotkey.Capture_KeyUp), true);
                capture.LostFocus += hotkey.Capture_LostFocus;
                dialog.Opened += hotkey.Dialog_Opened;
                // Paints once before showing, because Save starts disabled and the capture button
                // starts empty.
                paint();

                // Only the primary (Save) result reads the candidate; Cancel or Escape leaves
                // chosen null.
                if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                {
                    chosen = recorder.Candidate;
                }
            }
            catch (Exception)
            {
                // Failures are reported only while the window is still open.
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
            // Probing is released after cancel, save or an exception alike, and its fields are
            // already cleared.
            if (probing && engine != null)
            {
                try
                {
                    JsonObject released = await engine.RequestAsync(new JsonObject
                    {
                        ["action"] = "probe",
                        ["active"] = false,
                        ["metering"] = false,
                    });
                    if (!Flag(released, "ok"))
                    {
                        throw new InvalidOperationException();
                    }
                }
                catch (Exception)
                {
                    // A failed or rejected release drops the chosen key, so nothing is saved in
                    // that case.
                    chosen = null;
                    if (!closed)
                    {
                        Notice.Title = L10n.T("win.settings.notice.actionFailed");
                        Notice.IsOpen = true;
                    }
                }
            }
            customHotkeyOpen = false;
            if (resumeTimer && !closed)
            {
                timer.Start();
            }
        }

        // Nothing is saved after cancel, after a failure, or when the window closed during any
        // await.
        if (chosen == null || closed)
        {
            return;
        }
        // In preview the key changes only the local config and re-renders; otherwise it is sent as
        // a save command.
        if (preview)
        {
            Config["trigger_key"] = chosen;
            Render();
        }
        else
        {
            await CommandAsync("save", "trigger_key", JsonValue.Create(chosen), null);
        }
    }

    private async Task<PlaybookResult> ShowPlaybookAsync(JsonNode home, JsonNode? initial, bool animateDemo, Func<PlaybookSession, Task>? inspect)
    {
        // A call made while another playbook is open returns Close with an empty destination and
        // shows nothing.
        if (activePlaybook != null)
        {
            return new PlaybookResult(PlaybookAction.Close, "");
        }
        if (initial != null && !IsSupportedPlaybookPlay(initial))
        {
            return new PlaybookResult(PlaybookAction.Close, "");
        }

        using PlaybookSession session = new PlaybookSession(this, home, initial, animateDemo);
        activePlaybook = session;
        try
        {
            if (inspect != null)
            {
                // Inspection is allowed only in preview with no engine; otherwise this throws
                // before the dialog is shown.
                if (!preview || engine != null)
                {
                    throw new InvalidOperationException("Playbook inspection requires isolated preview mode.");
                }
                session.Dialog.Opened += (_, _) => RunPlaybookInspection(session, inspect);
            }

            await session.Dialog.ShowAsync();
            // An error captured during inspection is rethrown only after the dialog has closed.
            if (session.InspectionError != null)
            {
                throw session.InspectionError;
            }
            PlaybookResult result = session.Result;
            if (result.Action == PlaybookAction.Navigate)
            {
                NavigateTo(result.Destination);
            }
            return result;
        }
        finally
        {
            activePlaybook = null;
        }
    }

    private async Task OfferQCorePairingRecoveryAsync(QCorePairingContext expected)
    {
        // Skipped when recovery is not possible for this context, when a pairing dialog is already
        // tracked, or when there is no XamlRoot yet.
        if (!CanRecoverQCorePairing(expected) || qCorePairingDialog != null || Root.XamlRoot == null)
        {
            return;
        }
        // Also skipped while any popup on this root is open, so the dialog never competes with
        // another open dialog.
        if (VisualTreeHelper.GetOpenPopupsForXamlRoot(Root.XamlRoot).Any(popup => popup.IsOpen))
        {
            return;
        }

        StackPanel content = new StackPanel { Spacing = 12 };
        string pairedName = Text(QBle, "paired_name", "");
        // Shows "name · address" when a paired name is known, or the address alone when it is not.
        content.Children.Add(Label((pairedName.Length > 0 ? pairedName + " · " : "") + QBluetoothAddress(expected.Core), 12, true));
        TextBlock body = Label(L10n.T("win.q.repair.confirm.body"), 13, false);
        body.TextWrapping = TextWrapping.Wrap;
        content.Children.Add(body);
        if (Count(QBle, "pending") > 0)
        {
            content.Children.Add(QRecorderNotice(L10n.T("win.q.repair.confirm.pending"), true));
        }

        ContentDialog dialog = new ContentDialog
        {
            Name = "QCorePairingRecoveryDialog",
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = L10n.T("win.q.repair.confirm.title"),
            Content = content,
            PrimaryButtonText = L10n.T("win.q.repair.action"),
            CloseButtonText = L10n.T("win.q.repair.later"),
            DefaultButton = ContentDialogButton.Close,
        };
        qCorePairingDialog = dialog;
        qCorePairingDialogContext = expected;
        // The invalidated flag starts false for this dialog and is checked once the dialog closes.
        qCorePairingDialogInvalidated = false;
        bool opened = false;
        dialog.Opened += (_, _) =>
        {
            // Lets the code after ShowAsync tell whether the dialog ever actually appeared.
            opened = true;
            qCorePairingPresented.Add(expected);
        };

        try
        {
            try
            {
                ContentDialogResult answer = await dialog.ShowAsync();
                // The answer is dropped if the dialog never opened, was invalidated, or the window
                // closed. It is also dropped if the context no longer equals the current one.
                if (!opened || qCorePairingDialogInvalidated || closed || expected != CurrentQCorePairingContext())
                {
                    return;
                }
                // Sends true for the primary (re-pair) button, and false for Later or any other
                // close.
                await SendQCorePairingRecoveryAsync(expected, answer == ContentDialogResult.Primary);
            }
            catch (Exception)
            {
                // Only a failure before the dialog opened removes expected from
                // qCorePairingPresented.
                if (!opened)
                {
                    qCorePairingPresented.Remove(expected);
                }
            }
        }
        finally
        {
            // Clears the fields only if they still point at this dialog, so a newer dialog's state
            // is left intact.
            if (qCorePairingDialog == dialog)
            {
                qCorePairingDialog = null;
                qCorePairingDialogContext = null;
            }
        }
    }
}
