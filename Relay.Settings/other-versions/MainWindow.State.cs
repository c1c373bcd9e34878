// Code moved out of the build from src/MainWindow.State.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    void PopulatePreviewState(string[] args)
    {
        // The contract path is the argument right after "--preview-contract". With args
        // ["--preview-contract", "c.json"], the index is 0 and 0 + 1 < 2, so c.json is read and
        // parsed. With the flag as the last argument, 0 + 1 < 1 fails and contract stays null.
        var contractIndex = Array.IndexOf(args, "--preview-contract");
        var contract = contractIndex >= 0 && contractIndex + 1 < args.Length
            ? JsonNode.Parse(File.ReadAllText(args[contractIndex + 1]))
            : null;

        state["version"] = "0.2.2";
        // These three home groups are assigned only when the contract group is the expected JSON
        // kind, so otherwise the existing home values stay. The clone is needed because a
        // System.Text.Json node can belong to only one parent at a time.
        if (L10n.ContractGroup(contract, "homeSay") is JsonArray homeSay) state["home"]!["plays"] = homeSay.DeepClone();
        if (L10n.ContractGroup(contract, "homeSayCategories") is JsonArray homeCategories) state["home"]!["categories"] = homeCategories.DeepClone();
        if (L10n.ContractGroup(contract, "homeStrings") is JsonObject homeStrings) state["home"]!["labels"] = homeStrings.DeepClone();
        state["account"]!["member_no"] = 42;
        state["account"]!["subscription"] = JsonNode.Parse("{\"plan\":\"free\",\"plan_status\":\"active\",\"requests_used\":28,\"requests_limit\":100,\"requests_reset_at\":1789344000}");
        state["config"]!["onboarded"] = true;
        state["config"]!["duck_media"] = true;
        state["config"]!["vision_enabled"] = true;
        state["config"]!["memory_enabled"] = true;
        state["config"]!["chat_partner_enabled"] = true;
        // Unlike the home groups, this assignment replaces the context with null when the contract
        // has no such group.
        state["context"] = L10n.ContractGroup(contract, "contextStrings")?.DeepClone();
        state["people"] = JsonNode.Parse("{\"list\":[{\"id\":\"daniel\",\"name\":\"Daniel\",\"notes\":\"使用英文，简短自然。先说结论，再补充必要细节。\",\"salutation\":\"Daniel\",\"email\":\"daniel@example.invalid\",\"phone\":\"\",\"organization\":\"Relay\",\"relationship\":\"同事\",\"contact_notes\":\"负责海外合作\",\"split\":true,\"identities\":[{\"app\":\"slack.exe\",\"names\":[\"Daniel\"]}]},{\"id\":\"zhang\",\"name\":\"张总\",\"notes\":\"正式一些，称呼用您。\",\"salutation\":\"张总\",\"email\":\"\",\"phone\":\"\",\"organization\":\"\",\"relationship\":\"客户\",\"contact_notes\":\"\",\"split\":false,\"identities\":[{\"app\":\"wechat.exe\",\"names\":[\"张总\"]}]}],\"observed\":[{\"id\":\"lin\",\"name\":\"小林\",\"app\":\"wechat.exe\",\"sightings\":3}]}");
        state["people"]!["labels"] = L10n.ContractGroup(contract, "peopleStrings")?.DeepClone();
        state["scenes"] = JsonNode.Parse("{\"list\":[{\"id\":\"wechat\",\"name\":\"即时通讯\",\"icon\":\"message\",\"instructions\":\"简洁自然，像平常聊天一样。不需要开场白。\",\"apps\":[\"wechat.exe\",\"slack.exe\"],\"urls\":[],\"visual\":true,\"autoRules\":\"\",\"prompt\":\"根据当前聊天上下文组织表达，保留用户原意。\"},{\"id\":\"email\",\"name\":\"邮件\",\"icon\":\"envelope\",\"instructions\":\"礼貌清楚，先给结论。\",\"apps\":[\"outlook.exe\"],\"urls\":[],\"visual\":true,\"prompt\":\"按电子邮件场景组织输出。\"},{\"id\":\"code\",\"name\":\"编程\",\"icon\":\"chevron.left.forwardslash.chevron.right\",\"instructions\":\"\",\"apps\":[\"code.exe\",\"cursor.exe\",\"windsurf.exe\",\"trae.exe\",\"zed.exe\"],\"urls\":[],\"visual\":false,\"prompt\":\"保留技术名词和代码原文。\"}]}");
        state["scenes"]!["labels"] = L10n.ContractGroup(contract, "sceneStrings")?.DeepClone();
        state["memory"] = JsonNode.Parse("{\"userName\":\"Alex\",\"narrative\":\"\",\"collaborationStyle\":\"先说结论，表达简洁自然。\",\"candidates\":[],\"questions\":[],\"facts\":[{\"id\":\"project\",\"value\":\"Relay\",\"category\":\"projectCode\",\"notes\":\"正在开发的语音输入工具\",\"sources\":[\"manual\"]}],\"workingContext\":[],\"remembered\":1,\"categories\":[{\"id\":\"projectCode\",\"label\":\"项目\"},{\"id\":\"other\",\"label\":\"其他\"}]}");
        state["memory"]!["labels"] = L10n.ContractGroup(contract, "memoryStrings")?.DeepClone();
        // Expiry times are Unix seconds relative to now. For example, 600 + 86_400 * 14 =
        // 1,209,600 + 600 seconds ahead for the first entry and 87,000 seconds ahead for the
        // second.
        var now = DateTimeOffset.Now.ToUnixTimeSeconds();
        // This replaces the empty workingContext array that came from the parsed memory JSON just
        // above.
        state["memory"]!["workingContext"] = new JsonArray(
            new JsonObject { ["id"] = "sprint", ["text"] = "用户正在把记忆页的近期事项拆成单独卡片，与 Mac 对齐", ["expiresAt"] = now + 600 + 86_400 * 14, ["manuallyEdited"] = false },
            new JsonObject { ["id"] = "release", ["text"] = "这周在准备 Windows 版发版", ["expiresAt"] = now + 600 + 86_400, ["manuallyEdited"] = true });
    }

    /// <summary>
    /// The same checks run once in the light theme and once in the dark theme. Each Assert receives
    /// the shared checks counter by ref. The summary file is written only after both passes finish,
    /// with the accumulated count.
    /// </summary>
    async Task VerifyControlStatesAsync(string directory)
    {
        var checks = 0;
        foreach (var theme in new[] { ElementTheme.Light, ElementTheme.Dark })
        {
            // The pauses after switching theme and page give the UI time to apply them before
            // template parts are read.
            Root.RequestedTheme = theme;
            await Task.Delay(100);
            NavigateTo("general");
            await Task.Delay(100);

            var toggle = toggles["duck_media"];
            toggle.ApplyTemplate();
            // The sequence true, false, true, false drives the toggle through each on/off
            // transition twice.
            foreach (var on in new[] { true, false, true, false })
            {
                toggle.IsOn = on;
                await Task.Delay(30);
                // The knob transform and the fill element are looked up again on each iteration,
                // after the toggle's state has changed.
                var knob = (TranslateTransform)PreviewElement(toggle, "SwitchKnob").RenderTransform;
                var fill = PreviewElement(toggle, "SwitchKnobBounds");
                // The knob's X must be 14 when on and 0 when off, within a tolerance of 0.1.
                Assert(Math.Abs(knob.X - (on ? 14 : 0)) < 0.1, "switch position", ref checks);
                Assert(fill.Opacity == (on ? 1 : 0), "switch fill", ref checks);
                // After entering the Dragging visual state, the same position and fill values must
                // still hold.
                VisualStateManager.GoToState(toggle, "Dragging", true);
                await Task.Delay(30);
                Assert(Math.Abs(knob.X - (on ? 14 : 0)) < 0.1 && fill.Opacity == (on ? 1 : 0), "drag preserves switch state", ref checks);
            }

            var picker = pickers["trigger_mode"];
            picker.ApplyTemplate();
            var fillSurface = (Border)PreviewElement(picker, "PickerFill");
            var normal = ((SolidColorBrush)fillSurface.Background).Color;
            VisualStateManager.GoToState(picker, "Pressed", true);
            // The assert runs with no delay after GoToState, so it passes only if the pressed
            // colour is applied without an animated transition.
            Assert(((SolidColorBrush)fillSurface.Background).Color == ((SolidColorBrush)ThemeBrush("RelayToggleOffBrush")).Color, "press feedback is immediate", ref checks);
            VisualStateManager.GoToState(picker, "Normal", true);
            Assert(((SolidColorBrush)fillSurface.Background).Color == normal, "release feedback is immediate", ref checks);
            var ink = ((SolidColorBrush)ThemeBrush("RelayTextBrush")).Color;
            // Single throws unless the picker's content panel holds exactly one FontIcon.
            var arrow = ((StackPanel)picker.Content!).Children.OfType<FontIcon>().Single();
            picker.Flyout!.ShowAt(picker);
            await Task.Delay(100);
            var popup = (StackPanel)((Flyout)picker.Flyout).Content;
            // Across all rows of the open flyout, exactly one FontIcon must be visible: the check
            // mark of the selected row.
            var check = popup.Children.OfType<Button>()
                .SelectMany(row => ((Grid)row.Content).Children.OfType<FontIcon>())
                .Single(icon => icon.Visibility == Visibility.Visible);
            Assert(((SolidColorBrush)arrow.Foreground).Color == ink && ((SolidColorBrush)check.Foreground).Color == ink, "open glyph colors", ref checks);
            // After a wait of 3.1 seconds, the arrow and check glyphs must still use the text
            // brush colour.
            await Task.Delay(3100);
            Assert(((SolidColorBrush)arrow.Foreground).Color == ink && ((SolidColorBrush)check.Foreground).Color == ink, "glyph colors remain stable", ref checks);
            picker.ClosePicker();
        }
        File.WriteAllText(Path.Combine(directory, "control-states.txt"), $"PASS: {checks} control state checks");
    }

    JsonNode? QCorePairingRecovery => QBle?["pairing_recovery"];
    /// <summary>
    /// When the recovery node or its phase is missing, "none" is passed as the fallback.
    /// </summary>
    string QCorePairingPhase => Text(QCorePairingRecovery, "phase", "none");

    /// <summary>
    /// Builds the pairing context from the account id, the paired core address and the recovery
    /// token. It returns null when the window is closed, the user is not logged in, any of those
    /// three values is empty, or the phase is "none". Callers compare contexts with == to detect
    /// that the pairing target has changed.
    /// </summary>
    QCorePairingContext? CurrentQCorePairingContext()
    {
        var userId = Text(state["account"], "id");
        var coreAddress = Text(QBle, "paired_address");
        var token = Text(QCorePairingRecovery, "token");
        return closed || !Flag(state["account"], "logged_in") || userId.Length == 0 || coreAddress.Length == 0 || token.Length == 0 || QCorePairingPhase == "none"
            ? null
            : new QCorePairingContext(userId, coreAddress, token);
    }

    /// <summary>
    /// Recovery is allowed only when the expected context still matches the current one and the
    /// phase is "required" or "failed". In addition, the core must report can_start and not be
    /// busy, and the app state must not be busy either.
    /// </summary>
    bool CanRecoverQCorePairing(QCorePairingContext expected)
    {
        var current = expected == CurrentQCorePairingContext()
                      && QCorePairingPhase is "required" or "failed"
                      && Flag(QCorePairingRecovery, "can_start")
                      && !Flag(QCorePairingRecovery, "busy");
        return current && !Flag(state, "busy");
    }

    List<UIElement> QCorePairingRecoveryRows()
    {
        var rows = new List<UIElement>();
        var phase = QCorePairingPhase;
        // With no recovery phase, no rows are produced at all.
        if (phase == "none") return rows;
        var expected = CurrentQCorePairingContext();
        // Phases outside the known set are shown with the "required" status text.
        var statusPhase = phase is "required" or "unpairing" or "pairing" or "verifying" or "failed" ? phase : "required";
        // A failure whose error is operation_pending shows the busy text instead of the failed
        // status.
        var statusKey = phase == "failed" && Text(QCorePairingRecovery, "error") == "operation_pending"
            ? "win.q.repair.busy"
            : $"win.q.repair.status.{statusPhase}";
        var status = Label(L10n.T(statusKey), 12, false);
        status.Name = "QCorePairingRecoveryStatus";
        status.TextWrapping = TextWrapping.Wrap;
        var group = new StackPanel { Spacing = 8 };
        group.Children.Add(status);
        if (Flag(QCorePairingRecovery, "busy"))
            group.Children.Add(new ProgressBar
            {
                Name = "QCorePairingRecoveryProgress",
                IsIndeterminate = true,
                MaxWidth = 320,
                HorizontalAlignment = HorizontalAlignment.Stretch
            });
        var error = Text(QCorePairingRecovery, "error");
        if (phase == "failed" && error.Length > 0)
        {
            // Error codes outside the listed set map to the "unknown" message key.
            var errorPhase = error is "unpair_failed" or "pair_failed" or "verification_failed" or "verification_timeout"
                or "device_unavailable" or "pairing_window" or "operation_pending"
                ? error : "unknown";
            var message = QRecorderNotice(L10n.T($"win.q.repair.error.{errorPhase}"), true);
            message.Name = "QCorePairingRecoveryError";
            group.Children.Add(message);
        }
        if (phase is "required" or "failed")
        {
            // The context is captured when the rows are built. If it was null, the button does
            // nothing; otherwise the click recovers that captured context.
            var action = Button(L10n.T(phase == "failed" ? "win.q.repair.retry" : "win.q.repair.action"), () => expected is null ? Task.CompletedTask : ShowQCorePairingRecoveryAsync(expected));
            action.Name = "QCorePairingRecover";
            action.IsEnabled = expected is not null && CanRecoverQCorePairing(expected);
            group.Children.Add(QRecorderActions(action));
            // A disabled button gets a separate busy hint, except for operation_pending, where the
            // status line already shows that text.
            if (!action.IsEnabled && error != "operation_pending")
                group.Children.Add(Label(L10n.T("win.q.repair.busy"), 11.5, true));
        }
        rows.Add(group);
        return rows;
    }

    /// <summary>
    /// The invalidated flag is set even when no dialog is open. Hide is called only when a dialog
    /// exists.
    /// </summary>
    void CancelQCorePairingDialog()
    {
        qCorePairingDialogInvalidated = true;
        qCorePairingDialog?.Hide();
    }

    void RefreshQCorePairingRecoveryPrompt()
    {
        var context = CurrentQCorePairingContext();
        if (qCorePairingDialog is not null)
        {
            // While a dialog is open, no new one is started. The open dialog is cancelled as soon
            // as the context changes or becomes null, or recovery is no longer allowed.
            if (context != qCorePairingDialogContext || context is null || !CanRecoverQCorePairing(context)) CancelQCorePairingDialog();
            return;
        }
        // A prompt opens only when the recorder is available, nothing is gating or restoring, and
        // the root has a XamlRoot. The core must also have asked for a prompt, this context must
        // not be in qCorePairingPresented, and recovery must be allowed. In preview mode,
        // previewCorePairingPrompt must be set as well.
        if ((preview && !previewCorePairingPrompt) || !QRecorderAvailable || Gated || RestoringSession || Root.XamlRoot is null
            || context is null || !Flag(QCorePairingRecovery, "prompt") || qCorePairingPresented.Contains(context) || !CanRecoverQCorePairing(context))
            return;
        // The returned task is discarded, so this method returns without waiting for the dialog.
        _ = ShowQCorePairingRecoveryAsync(context);
    }

    async Task SendQCorePairingRecoveryAsync(QCorePairingContext expected, bool recover)
    {
        // Dismissal needs only the context to still be current. Recovery also rechecks
        // CanRecoverQCorePairing, since state may have changed while the dialog was shown.
        if (expected != CurrentQCorePairingContext() || recover && !CanRecoverQCorePairing(expected)) return;
        // The token goes as the JSON argument and the core address as the target of the command.
        await CommandAsync(recover ? "q_pairing_recover" : "q_pairing_dismiss", null, JsonValue.Create(expected.Token), expected.Core);
    }

    void UpdateDiagnosticExportControls()
    {
        // Export is enabled only when an engine exists and no export is running. Each control is
        // updated only if it has been created.
        if (diagnosticExportButton is not null) diagnosticExportButton.IsEnabled = engine is not null && !diagnosticExportRunning;
        if (diagnosticExportProgress is not null)
        {
            diagnosticExportProgress.IsActive = diagnosticExportRunning;
            diagnosticExportProgress.Visibility = diagnosticExportRunning ? Visibility.Visible : Visibility.Collapsed;
        }
        if (diagnosticExportLabel is not null)
        {
            diagnosticExportLabel.Text = diagnosticExportStatus;
            // An empty status hides the label. A failed export shows its status in the danger
            // brush.
            diagnosticExportLabel.Visibility = diagnosticExportStatus.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            diagnosticExportLabel.Foreground = ThemeBrush(diagnosticExportFailed ? "RelayDangerBrush" : "RelaySecondaryTextBrush");
        }
    }

    /// <summary>
    /// The people variant uses a 236-wide list, a 1-pixel visible divider, a padded detail pane,
    /// list corners rounded on the left only and a 1-pixel outer border. The other variant uses a
    /// 228-wide list, an empty 24-wide gap column, full rounding and no outer border.
    /// </summary>
    FrameworkElement DirectorySurface(FrameworkElement directory, UIElement detail, bool people)
    {
        var detailScroll = new ScrollViewer { Content = detail, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = people ? new Thickness(14) : new Thickness(0, 0, 8, 16) };
        var left = new Border { Background = ThemeBrush("RelayCardBrush"), Child = directory, CornerRadius = people ? new CornerRadius(8, 0, 0, 8) : new CornerRadius(8) };
        var divider = new Border { Background = ThemeBrush("RelayDividerBrush") };
        var grid = new Grid { Name = "DirectoryWorkspace", MinHeight = 430, Height = 490 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(people ? 236 : 228) });
        // In the non-people variant this column stays empty, because the divider is not added to
        // the grid.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(people ? 1 : 24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        // This method places nothing in the second, auto-sized row.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(left);
        Grid.SetColumn(divider, 1);
        if (people) grid.Children.Add(divider);
        Grid.SetColumn(detailScroll, 2);
        grid.Children.Add(detailScroll);
        // Layout is recomputed on load and on every size change. Unloading clears WorkspaceLayout.
        grid.Loaded += (_, _) => LayoutWorkspace(grid, left, divider, detailScroll, people);
        grid.Unloaded += (_, _) => WorkspaceLayout = null;
        grid.SizeChanged += (_, _) => LayoutWorkspace(grid, left, divider, detailScroll, people);
        return new Border { Child = grid, CornerRadius = new CornerRadius(8), BorderBrush = ThemeBrush("RelayDividerBrush"), BorderThickness = new Thickness(people ? 1 : 0), Background = ThemeBrush("RelayCanvasBrush") };
    }
}
