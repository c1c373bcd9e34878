/*
 * Builds the Relay Q guide, the voice-practice flow and the repair page, and runs the polling loop
 * that feeds practice state into them. BeginQPractice resets the practice fields, bumps storyEpoch
 * and starts PollQPracticeAsync, which probes the engine every 200 ms. ApplyQPractice accepts only
 * replies for the current epoch and view, folds transcripts and send gestures into the qPractice
 * fields, and calls Render when something visible changed. Render paths such as QSettingsGuide
 * then read those fields back. EndQPractice cancels the loop and bumps the epoch again, so any
 * reply still in flight is ignored.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>
    /// Picks the guide body from qView: Pair gets the pairing content, Talk and Send get the
    /// practice panel, and every other view gets the opening page. The right-hand stage follows the
    /// same split.
    /// </summary>
    void QSettingsGuide()
    {
        bool opening = qView == QView.Home;
        bool practice = qView is QView.Talk or QView.Send;
        StackPanel body = new() { Spacing = 12 };
        if (qView == QView.Pair)
            body = QPairContent();
        else if (practice)
            QPracticePanel(body);
        else
        {
            body.Children.Add(QTitle(QT("settings.relayQGuideV2.opening.title")));
            body.Children.Add(Label(QT("settings.relayQGuideV2.opening.body"), 15, true));
            // A stored paired address means a device was paired before, so a migration note is
            // added under the opening text.
            if (Text(Config, "ble_paired_address", "").Length > 0)
                body.Children.Add(Label(QT("win.q.migration"), 12, true));
            Button pair = DirectoryPrimaryButton(QT("settings.relayQGuideV2.opening.pair"),
                () => { ShowQView(QView.Pair); return Task.CompletedTask; });
            pair.Margin = new(0, 10, 0, 0);
            body.Children.Add(pair);
        }
        // Because && binds tighter than ||, the hot tip shows either before any listening or
        // sending has happened, or when the next double press would finish the guide.
        var stage = practice
            ? QDeviceStage("upright", 380, comfortTheme == "Dark", false, true,
                !qPracticeListening && !qPracticeSent || QFinishesOnNextDoublePress
                    ? "settings.relayQGuideV2.hot.tip" : "")
            : QPairingIllustration(qView == QView.Pair && !QBlePaired);
        QGuideColumns("QGuide", QGuideHeader(opening, practice), body, null, stage);
    }

    /// <summary>
    /// Builds the two-step progress strip plus an optional skip button in a right-hand auto-width
    /// column.
    /// </summary>
    Grid QGuideHeader(bool opening, bool practice)
    {
        Grid header = new();
        header.ColumnDefinitions.Add(new());
        header.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        StackPanel steps = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
        // "pair" is highlighted on every view except the opening page, so it stays accented during
        // practice. "try" is highlighted only while practising.
        foreach ((string key, bool current) in new (string, bool)[] { ("pair", !opening), ("try", practice) })
        {
            var label = Label(QT("settings.relayQ.guide.step." + key), 12, !current);
            steps.Children.Add(new StackPanel { Spacing = 5, Children =
            {
                new Border { Width = 54, Height = 3, HorizontalAlignment = HorizontalAlignment.Left,
                    CornerRadius = new(2), Background = ThemeBrush(current ? "RelayAccentBrush" : "RelayDividerBrush") },
                label,
            }});
        }
        header.Children.Add(steps);
        // Skip is offered only before the first message is sent. After that, the finish button
        // below the panel takes its place.
        if (practice && !qPracticeSent)
        {
            Button skip = Button(QT("settings.relayQ.guide.skip"), () =>
            {
                ShowQView(QView.Home);
                return Task.CompletedTask;
            });
            QQuiet(skip);
            Grid.SetColumn(skip, 1);
            header.Children.Add(skip);
        }
        return header;
    }

    /// <summary>
    /// Builds the practice page. The headline, draft row and status line are all derived from the
    /// qPractice fields, and Render rebuilds them.
    /// </summary>
    void QPracticePanel(StackPanel body)
    {
        bool hasDraft = qPracticeText.Length > 0;
        bool doubleSend = Flag(Config, "q_double_click_send");
        // Headline priority is draft first, then the sent state, then the talk mode. For example,
        // with no draft, qPracticeSent true and the engine idle, the "sent" title shows. If it is
        // still listening, the talk title shows instead.
        string headline = hasDraft
            ? doubleSend ? "settings.relayQGuideV2.send.title.ready" : "settings.relayQGuideV2.try.send.arrow"
            : qPracticeSent && !qPracticeListening && !qPracticeBusy ? "settings.relayQGuideV2.try.sent"
            : QTalkToggles ? "settings.relayQGuideV2.talk.title.toggle" : "settings.relayQGuideV2.talk.title.ptt";
        body.Children.Add(QTitle(QT(headline)));
        if (qView == QView.Talk && !QTalkToggles)
            body.Children.Add(Label(QT("settings.relayQGuideV2.talk.lead.ptt"), 15, true));
        StackPanel content = new() { Spacing = 10 };
        if (qView == QView.Send)
        {
            content.Children.Add(Label(QT("settings.relayQ.guide.practice.title"), 12, true));
            content.Children.Add(Divider(0));
            // Only the last two sent messages are shown as right-aligned bubbles.
            foreach (string line in qPracticeMessages.TakeLast(2))
            {
                var bubble = Label(line, 14);
                bubble.Foreground = new SolidColorBrush(Colors.White);
                content.Children.Add(new Border
                {
                    Child = bubble,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Background = ThemeBrush("RelayBlueBrush"),
                    Padding = new(12, 8, 12, 8),
                    CornerRadius = new(10),
                });
            }
        }
        Grid draft = new() { MinHeight = 38, ColumnSpacing = 8 };
        draft.ColumnDefinitions.Add(new());
        draft.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        string idle = L10n.F("settings.relayQ.guide.practice.try",
            QT("settings.relayQ.guide.practice.sample"));
        // Shows the pending draft if there is one. After a send, the row is left empty rather than
        // showing the sample prompt again.
        TextBlock message = Label(hasDraft ? qPracticeText : qPracticeSent ? "" : idle, 14, !hasDraft);
        message.VerticalAlignment = VerticalAlignment.Center;
        draft.Children.Add(message);
        if (qView == QView.Send)
        {
            // Sending runs synchronously and then re-renders. The button stays disabled while the
            // engine is busy, so a transcript still arriving is not cut off.
            Button send = Button("", () => { SendQPracticeDraft(); Render(); return Task.CompletedTask; });
            send.Content = new FontIcon { Glyph = "\uE724", FontSize = 15 };
            send.IsEnabled = hasDraft && !qPracticeBusy;
            AutomationProperties.SetName(send, QT("settings.relayQ.guide.practice.send"));
            ToolTipService.SetToolTip(send, QT("settings.relayQ.guide.practice.send"));
            Grid.SetColumn(send, 1);
            draft.Children.Add(send);
        }
        content.Children.Add(new Border
        {
            Background = ThemeBrush("RelayFieldBrush"),
            BorderBrush = ThemeBrush("RelayDividerBrush"),
            BorderThickness = new(1),
            CornerRadius = new(9),
            Padding = new(12, 6, 8, 6),
            Child = draft,
        });
        body.Children.Add(qView == QView.Send ? Card(content) : content);

        // Status priority is an error, then a disconnected device, a queued send, listening, and
        // transcribing. Only after all of those does it show the double-press reply hint. If none
        // apply, the status is empty and no label is added.
        string status = qPracticeError.Length > 0 ? qPracticeError : !QBleReady
            ? QT("onboarding.relayQ.disconnected") : qPracticeSendPending
            ? QT("settings.relayQ.guide.practice.sendQueued") : qPracticeListening
            ? QT("settings.relayQ.guide.practice.listening") : qPracticeBusy
            ? QT("settings.relayQ.guide.practice.transcribing")
            : doubleSend && qPracticeSent
                ? QT(QFinishesOnNextDoublePress ? "settings.relayQGuideV2.try.reply.finish" : "settings.relayQGuideV2.try.reply") : "";
        if (status.Length > 0) body.Children.Add(Label(status, 13, true));
        if (qPracticeSent) body.Children.Add(QFinishButton());
    }

    /// <summary>
    /// Returns to Home. Its content adds a small return-key badge, and Enter is bound as a
    /// hidden-placement accelerator, so the key works without an accelerator tooltip.
    /// </summary>
    Button QFinishButton()
    {
        Button finish = DirectoryPrimaryButton(QT("settings.relayQGuideV2.start"), () =>
        {
            ShowQView(QView.Home);
            return Task.CompletedTask;
        });
        var glyph = new SolidColorBrush(Colors.White);
        finish.Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children =
        {
            new TextBlock { Text = QT("settings.relayQGuideV2.start"), VerticalAlignment = VerticalAlignment.Center },
            new Border { Child = new FontIcon { Glyph = "\uE751", FontSize = 10, Foreground = glyph },
                BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(153, 255, 255, 255)), BorderThickness = new(1),
                CornerRadius = new(4), Padding = new(5, 2, 5, 2), VerticalAlignment = VerticalAlignment.Center },
        } };
        AutomationProperties.SetName(finish, QT("settings.relayQGuideV2.start"));
        finish.KeyboardAcceleratorPlacementMode = Microsoft.UI.Xaml.Input.KeyboardAcceleratorPlacementMode.Hidden;
        finish.KeyboardAccelerators.Add(new() { Key = Windows.System.VirtualKey.Enter });
        return finish;
    }

    /// <summary>
    /// Live render-time check for the finish hint. Unlike QFinishesOnDoublePress, it ignores the
    /// cooldown since the last send.
    /// </summary>
    bool QFinishesOnNextDoublePress => Flag(Config, "q_double_click_send") && qPracticeSent
        && qPracticeText.Length == 0 && !qPracticeListening && !qPracticeBusy;

    /// <summary>
    /// Decides whether a double press ends the guide instead of sending. It requires double-click
    /// send, a prior send, no draft, an idle engine, and at least QFinishCooldown elapsed since
    /// sentAt, so one gesture cannot both send and finish.
    /// </summary>
    internal static bool QFinishesOnDoublePress(bool doubleSend, bool sent, DateTime sentAt,
        bool hasDraft, bool busy, DateTime now) =>
        doubleSend && sent && !hasDraft && !busy && now - sentAt >= QFinishCooldown;

    /// <summary>
    /// Action 2 is used for "clear" and action 3 for "reset". For action 3, the confirm dialog
    /// shows the ".caption" text as its message. The command runs only after confirmation and
    /// carries the device context read at build time.
    /// </summary>
    Button QSafeModeButton(int action, string key)
    {
        string context = Text(QBle, "device_context", "");
        Button button = Button(QT("settings.relayQ.repair." + key + ".action"), () => ConfirmAsync(
            QT("settings.relayQ.repair." + key + ".confirm.title"),
            QT("settings.relayQ.repair." + key + (action == 3 ? ".caption" : ".confirm.message")),
            QT("settings.relayQ.repair." + key + ".confirm.action"),
            () => CommandAsync("q_repair_action", "operation", JsonValue.Create(action), context)));
        // Disabled without a device context, while firmware work or fetching is running, or while
        // a safe-mode request is pending.
        button.IsEnabled = context.Length > 0 && !Flag(QBle, "firmware_busy")
            && !Flag(QBle, "firmware_fetching") && Text(QBle, "safe_mode_status", "") != "pending";
        return button;
    }

    /// <summary>
    /// Builds the repair page from QBle state: safe-mode result, firmware message, phase status,
    /// and the repair, restart, advanced and disconnect actions.
    /// </summary>
    void QRepairPage()
    {
        string context = Text(QBle, "device_context", "");
        long phase = Count(QBle, "firmware_phase");
        bool busy = Flag(QBle, "firmware_busy") || Flag(QBle, "firmware_fetching")
            || Text(QBle, "safe_mode_status", "") == "pending";
        StackPanel body = new() { Spacing = 12 };
        body.Children.Add(QTitle(QT("settings.relayQ.repair.title")));
        body.Children.Add(Label(QT("settings.relayQ.repair.caption"), 14, true));
        string safeMode = Text(QBle, "safe_mode_status", "");
        // "pending" is excluded because it has no result text. It only disables the buttons
        // through busy.
        if (safeMode.Length > 0 && safeMode != "pending")
            body.Children.Add(Label(QT("settings.relayQ.repair." + safeMode), 14));
        string message = Text(QBle, "firmware_message", "");
        if (message.Length > 0) body.Children.Add(Label(message, 13, true));
        // Fetching overrides the phase. Phases 0, 1 and anything above 8 show no status line.
        // Phase 4 uses repair wording, while the others reuse the firmware strings.
        string status = Flag(QBle, "firmware_fetching") ? "settings.relayQ.repair.status.finding"
            : phase switch
            {
                2 => "settings.relayQ.firmware.status.transferring",
                3 => "settings.relayQ.firmware.status.verifying",
                4 => "settings.relayQ.repair.restarting",
                5 => "settings.relayQ.firmware.status.waiting",
                6 => "settings.relayQ.firmware.status.paused",
                7 => "settings.relayQ.firmware.status.confirmed",
                8 => "settings.relayQ.firmware.status.failed",
                _ => "",
            };
        if (status.Length > 0) body.Children.Add(Label(QT(status), 14));

        Button repair = DirectoryPrimaryButton(QT("settings.relayQ.repair.action"),
            () => CommandAsync("q_repair_device", "target", JsonValue.Create(context)));
        // Repair needs an idle, connected device with exactly one firmware target and a known
        // device version.
        repair.IsEnabled = !busy && context.Length > 0 && Flag(QBle, "firmware_connected")
            && Count(QBle, "firmware_target") == 1L
            && Text(QBle, "firmware_device_version", "").Length > 0;
        body.Children.Add(repair);
        Button restart = Button(QT("settings.relayQ.repair.restartNormally"),
            () => CommandAsync("q_repair_normal_start"));
        restart.IsEnabled = !busy;
        body.Children.Add(restart);

        StackPanel advanced = new() { Spacing = 8 };
        Button open = Button(QFirmwareCopy("open"),
            () => CommandAsync("q_firmware_repair_open", "target", JsonValue.Create(context)));
        // The open-repair action is gated by exactly the same conditions as repair.
        open.IsEnabled = repair.IsEnabled;
        advanced.Children.Add(open);
        advanced.Children.Add(QSafeModeButton(2, "clear"));
        advanced.Children.Add(QSafeModeButton(3, "reset"));
        Expander more = new() { Header = QT("settings.relayQ.firmware.moreOptions"), Content = advanced,
            IsExpanded = qFirmwareOptionsExpanded, HorizontalAlignment = HorizontalAlignment.Stretch };
        // Expansion is saved in a field so the next Render rebuilds the expander in the same
        // state.
        more.Expanding += (_, _) => qFirmwareOptionsExpanded = true;
        more.Collapsed += (_, _) => qFirmwareOptionsExpanded = false;
        body.Children.Add(more);
        // Disconnect is offered only when the device is connected in repair-only mode.
        if (Flag(QBle, "repair_only"))
        {
            Button disconnect = Button(QT("settings.relayQ.repair.disconnect"),
                () => CommandAsync("q_disconnect_device"));
            disconnect.IsEnabled = !busy;
            body.Children.Add(disconnect);
        }
        QGuideColumns("QRepair", Label(QT("settings.relayQ.section.firmware"), 12, true), body, null,
            QDeviceStage("upright", 380, comfortTheme == "Dark", false, true));
    }

    /// <summary>
    /// Sends the "firmware seen" save only when the Relay Q page is really visible in an active,
    /// non-preview window with the firmware dot shown.
    /// </summary>
    void MarkQFirmwareSeenIfShowing()
    {
        if (preview || !qWindowActive || selected != "relayQ" || NeedsOnboarding || Gated
            || !QFirmwareDot) return;
        string key = QFirmwareOfferKey;
        // qFirmwareSeenSent remembers the last key sent, so repeated renders or activations save
        // each offer key once.
        if (key == qFirmwareSeenSent) return;
        qFirmwareSeenSent = key;
        CommandAsync("save", "q_firmware_seen", JsonValue.Create(key));
    }

    /// <summary>
    /// Losing activation ends a running practice. Regaining it restarts practice from the Talk view
    /// when no run exists, so any unsent draft is discarded.
    /// </summary>
    void SetQWindowActive(bool active)
    {
        qWindowActive = active;
        MarkQFirmwareSeenIfShowing();
        if (preview || qView is not (QView.Talk or QView.Send)) return;
        if (!active) { EndQPractice(); return; }
        if (qPracticeRun is null)
        {
            qView = QView.Talk;
            BeginQPractice();
            Render();
        }
    }

    /// <summary>
    /// Resets all practice state before polling starts. Setting qPracticeLastTurn to -1 lets the
    /// first turn the engine reports count as new.
    /// </summary>
    void BeginQPractice()
    {
        if (!preview && !qWindowActive) return;
        qPracticeRun = new CancellationTokenSource();
        qPracticeLastTurn = -1;
        qPracticeLastGesture = 0;
        qPracticeSendPending = false;
        qPracticeMessages.Clear();
        qPracticeText = qPracticeError = "";
        qPracticeSent = qPracticeBusy = qPracticeListening = false;
        // The new epoch is sent with every probe, and replies carrying an older epoch are dropped.
        // The poll task is started without awaiting it.
        long epoch = ++storyEpoch;
        PollQPracticeAsync(epoch, qPracticeRun.Token);
    }

    /// <summary>
    /// Does nothing if no run is active. Bumping storyEpoch makes ApplyQPractice reject replies
    /// from the cancelled loop.
    /// </summary>
    void EndQPractice()
    {
        if (qPracticeRun is null) return;
        qPracticeRun.Cancel();
        qPracticeRun.Dispose();
        qPracticeRun = null;
        qPracticeListening = qPracticeBusy = false;
        storyEpoch++;
        SetProbeAsync(false, false);
    }

    /// <summary>
    /// Probes the engine every 200 ms until the window closes or the token is cancelled. The reply
    /// is applied on the same flow, so there is at most one request in flight.
    /// </summary>
    async Task PollQPracticeAsync(long epoch, CancellationToken token)
    {
        if (engine is null || preview) return;
        try
        {
            while (!closed && !token.IsCancellationRequested)
            {
                var reply = await engine.RequestAsync(new JsonObject
                {
                    ["action"] = "probe",
                    ["active"] = true,
                    ["epoch"] = epoch,
                    ["q_role"] = qView == QView.Send ? "send" : "speech",
                    ["scene"] = "q_practice",
                    ["prompt"] = "Transcribe the speech in its original language. Return only JSON with an artifacts object containing a text string.",
                });
                // Checked again after the await, because cancellation or closing can happen while
                // the request is pending.
                if (token.IsCancellationRequested || closed) return;
                ApplyQPractice(reply, epoch);
                await Task.Delay(200, token);
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception)
        {
            if (!closed && !token.IsCancellationRequested)
            {
                qPracticeError = QT("win.onboarding.capture.connectionReopen");
                Render();
            }
        }
    }

    /// <summary>
    /// Moves the draft into the message list and stamps the send time that the double-press
    /// cooldown measures from. An empty draft is ignored.
    /// </summary>
    void SendQPracticeDraft()
    {
        if (qPracticeText.Length == 0) return;
        qPracticeMessages.Add(qPracticeText);
        qPracticeText = "";
        qPracticeSent = true;
        qPracticeSentAt = DateTime.UtcNow;
    }

    /// <summary>
    /// Merges one probe reply into the practice state and re-renders only when a visible field
    /// changed.
    /// </summary>
    void ApplyQPractice(JsonObject reply, long epoch)
    {
        // Stale or foreign replies are dropped: a wrong epoch, a non-practice view, or an ok reply
        // whose onboarding epoch differs from this run.
        if (epoch != storyEpoch || (qView is not (QView.Talk or QView.Send))
            || (Flag(reply, "ok") && Count(reply["onboarding"], "epoch") != epoch)) return;
        var progress = reply["onboarding"];
        bool replyBusy = Flag(progress, "busy");
        string? failure = Text(reply, "error", "");
        string? phaseFailure = Text(progress, "error", "");
        // An error reported by the onboarding phase overrides the reply-level error.
        if (phaseFailure.Length > 0) failure = phaseFailure;
        bool listening = Flag(reply, "recording");
        bool changed = replyBusy != qPracticeBusy || listening != qPracticeListening;
        qPracticeListening = listening;
        qPracticeBusy = replyBusy;
        long turn = Count(progress, "turn");
        string output = Text(progress, "output", "");
        // Each turn is processed once. A repeated turn number with the same output is skipped, so
        // text is not appended twice.
        if (output.Length > 0 && turn != qPracticeLastTurn)
        {
            qPracticeLastTurn = turn;
            // The model output may wrap its JSON in other text, so the span from the first '{' to
            // the last '}' is parsed. For example, `ok {"artifacts":{"text":" hi "}}` yields "hi".
            // Unparsable JSON leaves the text empty.
            int start = output.IndexOf('{'), end = output.LastIndexOf('}');
            string text = "";
            if (start >= 0 && end > start)
            {
                try { text = JsonNode.Parse(output[start..(end + 1)]) is { } parsed ? Text(parsed["artifacts"], "text", "").Trim() : ""; }
                catch (System.Text.Json.JsonException) { }
            }
            if (text.Length > 0)
            {
                // New speech is appended to an unsent draft with a space, and the view switches to
                // Send.
                qPracticeText = qPracticeText.Length > 0 ? qPracticeText + " " + text : text;
                qView = QView.Send;
                changed = true;
            }
            else if (failure.Length == 0) failure = QT("settings.relayQ.guide.practice.missing");
        }
        var sent = Count(reply, "q_sent");
        // q_sent is a running gesture count, so only an increase counts as a new press.
        if (sent > qPracticeLastGesture)
        {
            qPracticeLastGesture = sent;
            if (QFinishesOnDoublePress(Flag(Config, "q_double_click_send"), qPracticeSent, qPracticeSentAt,
                qPracticeText.Length > 0, replyBusy || listening, DateTime.UtcNow))
            {
                ShowQView(QView.Home);
                return;
            }
            // A press while the engine is busy is queued even with an empty draft, so the
            // transcript still on its way is sent when it lands.
            qPracticeSendPending = replyBusy || qPracticeText.Length > 0;
        }
        // A send gesture may race the transcript's return, so hold it until the
        // engine is no longer busy.
        if (qPracticeSendPending && !replyBusy)
        {
            qPracticeSendPending = false;
            // Pending sends are dropped, not sent, when this reply carries an error. An empty
            // draft makes the send a no-op.
            if (failure.Length == 0) SendQPracticeDraft();
            changed = true;
        }
        changed |= failure != qPracticeError;
        qPracticeError = failure;
        if (changed) Render();
    }

    /// <summary>
    /// Page title style: 26-point semibold.
    /// </summary>
    static TextBlock QTitle(string value)
    {
        var title = Label(value, 26);
        title.FontWeight = FontWeights.SemiBold;
        return title;
    }

    /// <summary>
    /// Strips the background and border and uses secondary text colour, so the button reads as a
    /// low-emphasis text action.
    /// </summary>
    static void QQuiet(Button button)
    {
        button.Background = null;
        button.BorderThickness = new(0);
        button.Padding = new(6, 5, 6, 5);
        button.Foreground = ThemeBrush("RelaySecondaryTextBrush");
    }
}
