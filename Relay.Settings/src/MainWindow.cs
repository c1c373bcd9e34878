/*
 * Seeds the window's JSON `state` tree with sample data, runs scripted checks of switch and picker
 * visuals, drives a recovery prompt for re-pairing a recorder, exports diagnostic logs, and builds
 * a two-column list-and-detail layout. Preview population writes into `state`,
 * and the pairing methods re-read account and `QBle` fields from it every time they decide what to
 * show or send. The open pairing dialog is tracked by a dialog field, its captured context and an
 * invalidated flag, plus a set of contexts already declined. Refresh, show, cancel and send
 * therefore each compare a captured context with a freshly built one before acting. Diagnostic
 * export keeps running, failed and status fields, and `UpdateDiagnosticExportControls` copies them
 * onto whichever export controls currently exist.
 */
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Text;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.UI;
using Streams = Windows.Storage.Streams;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>
    /// Overwrites whole sections of `state` with fixed sample content; an optional contract JSON
    /// file supplies the label groups, and each group is only as complete as that file.
    /// </summary>
    private void PopulatePreviewState(string[] args)
    {
        // Takes the argument after `--preview-contract`, or null when the flag is absent or is the
        // last argument, e.g. `["--preview-contract"]` gives index 0, and 0 + 1 < 1 is false, so
        // null.
        var contractPath = Array.IndexOf(args, "--preview-contract") is var index && index >= 0 && index + 1 < args.Length ? args[index + 1] : null;
        var contract = contractPath is null ? null : JsonNode.Parse(File.ReadAllText(contractPath));
        state["version"] = "0.2.2";
        // The `is JsonArray` / `is JsonObject` patterns leave the existing home entries untouched
        // when a group is missing or has another shape. `DeepClone` is required because a node
        // that already has a parent in the contract tree cannot be attached to `state`.
        if (L10n.ContractGroup(contract, "homeSay") is JsonArray homeSay) state["home"]!["plays"] = homeSay.DeepClone();
        if (L10n.ContractGroup(contract, "homeSayCategories") is JsonArray homeSayCategories) state["home"]!["categories"] = homeSayCategories.DeepClone();
        if (L10n.ContractGroup(contract, "homeStrings") is JsonObject home) state["home"]!["labels"] = home.DeepClone();
        // The `!` operators only silence nullability warnings, so the account and config sections
        // must already exist in `state` or these assignments throw.
        state["account"]!["member_no"] = 42;
        state["account"]!["subscription"] = JsonNode.Parse("""
            {"plan":"free","plan_status":"active","requests_used":28,"requests_limit":100,"requests_reset_at":1789344000}
            """);
        state["config"]!["onboarded"] = true;
        state["config"]!["duck_media"] = true;
        state["config"]!["vision_enabled"] = true;
        state["config"]!["memory_enabled"] = true;
        state["config"]!["chat_partner_enabled"] = true;
        // Unlike the home groups, `?.` means a missing group stores null here and replaces any
        // previous context value.
        state["context"] = L10n.ContractGroup(contract, "contextStrings")?.DeepClone();
        state["people"] = JsonNode.Parse("""
            {"list":[{"id":"daniel","name":"Daniel","notes":"使用英文，简短自然。先说结论，再补充必要细节。","salutation":"Daniel","email":"daniel@example.invalid","phone":"","organization":"Relay","relationship":"同事","contact_notes":"负责海外合作","split":true,"identities":[{"app":"slack.exe","names":["Daniel"]}]},
            {"id":"zhang","name":"张总","notes":"正式一些，称呼用您。","salutation":"张总","email":"","phone":"","organization":"","relationship":"客户","contact_notes":"","split":false,"identities":[{"app":"wechat.exe","names":["张总"]}]}],
            "observed":[{"id":"lin","name":"小林","app":"wechat.exe","sightings":3}]}
            """);
        // Labels are added after the parse because the line above replaces the whole people
        // object, which would drop labels set earlier.
        state["people"]!["labels"] = L10n.ContractGroup(contract, "peopleStrings")?.DeepClone();
        state["scenes"] = JsonNode.Parse("""
            {"list":[{"id":"wechat","name":"即时通讯","icon":"message","instructions":"简洁自然，像平常聊天一样。不需要开场白。","apps":["wechat.exe","slack.exe"],"urls":[],"visual":true,"autoRules":"","prompt":"根据当前聊天上下文组织表达，保留用户原意。"},
            {"id":"email","name":"邮件","icon":"envelope","instructions":"礼貌清楚，先给结论。","apps":["outlook.exe"],"urls":[],"visual":true,"prompt":"按电子邮件场景组织输出。"},
            {"id":"code","name":"编程","icon":"chevron.left.forwardslash.chevron.right","instructions":"","apps":["code.exe","cursor.exe","windsurf.exe","trae.exe","zed.exe"],"urls":[],"visual":false,"prompt":"保留技术名词和代码原文。"}]}
            """);
        state["scenes"]!["labels"] = L10n.ContractGroup(contract, "sceneStrings")?.DeepClone();
        state["memory"] = JsonNode.Parse("""
            {"userName":"Alex","narrative":"","collaborationStyle":"先说结论，表达简洁自然。","candidates":[],"questions":[],"facts":[{"id":"project","value":"Relay","category":"projectCode","notes":"正在开发的语音输入工具","sources":["manual"]}],"workingContext":[],"remembered":1,
            "categories":[{"id":"projectCode","label":"项目"},{"id":"other","label":"其他"}]}
            """);
        state["memory"]!["labels"] = L10n.ContractGroup(contract, "memoryStrings")?.DeepClone();
        // Working-context expiry must be relative to the moment of population, so these entries
        // are built here rather than in the parsed literal, whose empty `workingContext` they
        // replace.
        var now = DateTimeOffset.Now.ToUnixTimeSeconds();
        // With now = N, the first entry expires at N + 14 × 86400 + 600 (14 days and 10 minutes
        // ahead) and the second at N + 86400 + 600.
        state["memory"]!["workingContext"] = new JsonArray(
            new JsonObject { ["id"] = "sprint", ["text"] = "用户正在把记忆页的近期事项拆成单独卡片，与 Mac 对齐", ["expiresAt"] = now + 14 * 86400 + 600, ["manuallyEdited"] = false },
            new JsonObject { ["id"] = "release", ["text"] = "这周在准备 Windows 版发版", ["expiresAt"] = now + 86400 + 600, ["manuallyEdited"] = true });
    }

    /// <summary>
    /// Runs the same checks in the light and then the dark theme and throws on the first failure.
    /// Per theme that is 4 switch values × 3 checks plus 2 picker and 2 glyph checks, which is 16,
    /// so a full pass reports 32.
    /// </summary>
    private async Task VerifyControlStatesAsync(string directory)
    {
        var checks = 0;
        // Every assertion goes through this local function, so the count written at the end equals
        // the number of conditions that held.
        void Check(bool condition, string label)
        {
            if (!condition) throw new InvalidOperationException("state failed: " + label);
            checks++;
        }
        foreach (var theme in new[] { ElementTheme.Light, ElementTheme.Dark })
        {
            Root.RequestedTheme = theme;
            // The short delays give the theme change and the navigation time to apply before
            // template parts are looked up.
            await Task.Delay(100);
            NavigateTo("general");
            await Task.Delay(100);

            var toggle = toggles["duck_media"];
            // `ApplyTemplate` makes the template parts exist, so `PreviewElement` can find the
            // knob and its fill even if the toggle has not been laid out yet.
            toggle.ApplyTemplate();
            foreach (var value in new[] { true, false, true, false })
            {
                toggle.IsOn = value;
                await Task.Delay(30);
                var knob = (TranslateTransform)PreviewElement(toggle, "SwitchKnob").RenderTransform;
                var fill = PreviewElement(toggle, "SwitchKnobBounds");
                // The knob must sit at X = 14 when on and X = 0 when off, within 0.1.
                Check(Math.Abs(knob.X - (value ? 14 : 0)) < .1, "switch position");
                Check(fill.Opacity == (value ? 1 : 0), "switch fill");
                // Forcing the Dragging visual state must leave the knob offset and fill opacity
                // exactly where the on/off value put them.
                VisualStateManager.GoToState(toggle, "Dragging", true);
                await Task.Delay(30);
                Check(Math.Abs(knob.X - (value ? 14 : 0)) < .1 && fill.Opacity == (value ? 1 : 0), "drag preserves switch state");
            }

            var picker = pickers["trigger_mode"];
            picker.ApplyTemplate();
            var fillBorder = (Microsoft.UI.Xaml.Controls.Border)PreviewElement(picker, "PickerFill");
            var normal = ((SolidColorBrush)fillBorder.Background).Color;
            VisualStateManager.GoToState(picker, "Pressed", true);
            // Read with no delay after `GoToState`, so the pressed fill must equal the off-toggle
            // brush at once, not at the end of an animation.
            Check(((SolidColorBrush)fillBorder.Background).Color == ((SolidColorBrush)ThemeBrush("RelayToggleOffBrush")).Color, "press feedback is immediate");
            VisualStateManager.GoToState(picker, "Normal", true);
            Check(((SolidColorBrush)fillBorder.Background).Color == normal, "release feedback is immediate");

            var ink = ((SolidColorBrush)ThemeBrush("RelayTextBrush")).Color;
            // `Single` throws unless the closed picker content holds exactly one `FontIcon`.
            var first = ((StackPanel)picker.Content).Children.OfType<FontIcon>().Single();
            picker.Flyout.ShowAt(picker);
            await Task.Delay(100);
            var list = (StackPanel)((Flyout)picker.Flyout).Content;
            // Across all flyout rows exactly one icon may be visible, the marker of the selected
            // row; zero or several visible icons make `Single` throw.
            var second = list.Children.OfType<Button>().SelectMany(row => ((Grid)row.Content).Children.OfType<FontIcon>()).Single(icon => icon.Visibility == Visibility.Visible);
            Check(((SolidColorBrush)first.Foreground).Color == ink && ((SolidColorBrush)second.Foreground).Color == ink, "open glyph colors");
            // After 3.1 seconds the same colors are checked again, so any later brush change on
            // the open flyout fails the run.
            await Task.Delay(3_100);
            Check(((SolidColorBrush)first.Foreground).Color == ink && ((SolidColorBrush)second.Foreground).Color == ink, "glyph colors remain stable");
            picker.ClosePicker();
        }
        // This line is reached only if no check threw, so the file exists only for a full pass.
        File.WriteAllText(Path.Combine(directory, "control-states.txt"), $"PASS: {checks} control state checks");
    }

    /// <summary>
    /// Null when `QBle` is null or has no `pairing_recovery` entry, and every helper reading from
    /// it then falls back to its default.
    /// </summary>
    private JsonNode QCorePairingRecovery => QBle?["pairing_recovery"];
    /// <summary>
    /// Defaults to "none", and "none" hides every pairing-recovery element and suppresses the
    /// prompt.
    /// </summary>
    private string QCorePairingPhase => Text(QCorePairingRecovery, "phase", "none");

    /// <summary>
    /// Builds the identity of the current recovery from the account id, paired address and recovery
    /// token. It returns null once the window is closed, when the user is logged out, when any of
    /// the three strings is empty, or when the phase is "none". Callers compare a context captured
    /// earlier with a fresh one to decide whether their work still applies.
    /// </summary>
    private QCorePairingContext CurrentQCorePairingContext()
    {
        var accountID = Text(state["account"], "id", "");
        var address = Text(QBle, "paired_address");
        var token = Text(QCorePairingRecovery, "token");
        return closed || !Flag(state["account"], "logged_in") || accountID.Length == 0 ||
            address.Length == 0 || token.Length == 0 || QCorePairingPhase == "none"
            ? null : new QCorePairingContext(accountID, address, token);
    }

    /// <summary>
    /// Starting recovery needs an unchanged context, phase "required" or "failed", `can_start` set,
    /// and neither the recovery nor the whole app state marked busy.
    /// </summary>
    private bool CanRecoverQCorePairing(QCorePairingContext expected) =>
        expected == CurrentQCorePairingContext() &&
        QCorePairingPhase is "required" or "failed" &&
        Flag(QCorePairingRecovery, "can_start") &&
        !Flag(QCorePairingRecovery, "busy") && !Flag(state, "busy");

    /// <summary>
    /// Returns no rows for phase "none". Otherwise it returns a single stack with the status text,
    /// an optional busy bar, an optional error notice, and for actionable phases a start button.
    /// </summary>
    private List<UIElement> QCorePairingRecoveryRows()
    {
        var rows = new List<UIElement>();
        var phase = QCorePairingPhase;
        if (phase == "none") return rows;
        var expected = CurrentQCorePairingContext();
        // Unrecognized phases borrow the "required" status text, e.g. "paused" shows the required
        // message. The checks below still test the raw phase, so such a phase gets no button.
        var key = phase is "required" or "unpairing" or "pairing" or "verifying" or "failed" ? phase : "required";
        // A failure whose error is `operation_pending` shows the busy text instead of the failed
        // status.
        var status = Label(L10n.T(phase == "failed" && Text(QCorePairingRecovery, "error") == "operation_pending"
            ? "win.q.repair.busy" : "win.q.repair.status." + key), 12, false);
        status.Name = "QCorePairingRecoveryStatus";
        status.TextWrapping = TextWrapping.Wrap;
        var content = new StackPanel { Spacing = 8 };
        content.Children.Add(status);
        if (Flag(QCorePairingRecovery, "busy"))
        {
            content.Children.Add(new ProgressBar
            {
                Name = "QCorePairingRecoveryProgress",
                IsIndeterminate = true,
                MaxWidth = 320,
                HorizontalAlignment = HorizontalAlignment.Stretch,
            });
        }
        var failure = Text(QCorePairingRecovery, "error");
        if (phase == "failed" && failure.Length > 0)
        {
            // Only listed error codes get their own string; any other code shows the "unknown"
            // error text.
            var keyed = failure is "unpair_failed" or "pair_failed" or "verification_failed" or
                "verification_timeout" or "device_unavailable" or "pairing_window" or "operation_pending"
                ? failure : "unknown";
            var notice = QRecorderNotice(L10n.T("win.q.repair.error." + keyed), true);
            notice.Name = "QCorePairingRecoveryError";
            content.Children.Add(notice);
        }
        if (phase is "required" or "failed")
        {
            // The handler uses the context captured when the rows were built. If that was null the
            // click does nothing, and `OfferQCorePairingRecoveryAsync` re-checks that recovery can
            // start before opening anything.
            var recover = Button(L10n.T(phase == "failed" ? "win.q.repair.retry" : "win.q.repair.action"),
                () => expected is null ? System.Threading.Tasks.Task.CompletedTask : OfferQCorePairingRecoveryAsync(expected));
            recover.Name = "QCorePairingRecover";
            // Disabled whenever the captured context is gone or recovery cannot start right now.
            recover.IsEnabled = expected is not null && CanRecoverQCorePairing(expected);
            content.Children.Add(QRecorderActions(recover));
            // The extra busy hint explains the disabled button, except when the status line
            // already shows the busy text for `operation_pending`.
            if (!recover.IsEnabled && failure != "operation_pending")
                content.Children.Add(Label(L10n.T("win.q.repair.busy"), 11.5, true));
        }
        rows.Add(content);
        return rows;
    }

    /// <summary>
    /// The flag is set before `Hide` so that `OfferQCorePairingRecoveryAsync`, when it resumes,
    /// drops the answer whatever result the dialog reports.
    /// </summary>
    private void CancelQCorePairingDialog()
    {
        qCorePairingDialogInvalidated = true;
        qCorePairingDialog?.Hide();
    }

    /// <summary>
    /// While a dialog is open this only decides whether to cancel it, because the context changed
    /// or recovery is no longer possible. With no dialog open it presents the prompt when every
    /// gate passes.
    /// </summary>
    private void RefreshQCorePairingRecoveryPrompt()
    {
        var current = CurrentQCorePairingContext();
        if (qCorePairingDialog is not null)
        {
            if (current != qCorePairingDialogContext || current is null || !CanRecoverQCorePairing(current))
                CancelQCorePairingDialog();
            return;
        }
        // Preview mode presents only after `previewCorePairingPrompt` is set. A context already in
        // `qCorePairingPresented` was presented before and is not prompted again automatically.
        if ((preview && !previewCorePairingPrompt) ||
            !QRecorderAvailable || Gated || RestoringSession || Root.XamlRoot is null ||
            current is null || !Flag(QCorePairingRecovery, "prompt") ||
            qCorePairingPresented.Contains(current) || !CanRecoverQCorePairing(current)) return;
        // Not awaited, because this runs from synchronous refresh paths. The dialog field set
        // inside the show method keeps a second refresh from opening another dialog.
        _ = OfferQCorePairingRecoveryAsync(current);
    }

    /// <summary>
    /// Drops the command when the context changed since it was captured. A recover command also
    /// needs `CanRecoverQCorePairing`, while a dismiss is sent whenever the context still matches.
    /// </summary>
    private async System.Threading.Tasks.Task SendQCorePairingRecoveryAsync(
        QCorePairingContext expected, bool recover)
    {
        if (expected != CurrentQCorePairingContext() || (recover && !CanRecoverQCorePairing(expected))) return;
        // The captured token goes with the command, so it refers to the same recovery the user
        // saw.
        await CommandAsync(recover ? "q_pairing_recover" : "q_pairing_dismiss",
            null, JsonValue.Create(expected.Token), expected.Core);
    }

    /// <summary>
    /// Opens at most one prompt at a time and re-checks the context and start conditions first.
    /// After it closes, it sends either recover or dismiss for the context it was opened with.
    /// </summary>
    private async System.Threading.Tasks.Task ShowQCorePairingRecoveryAsync(QCorePairingContext expected)
    {
        if (qCorePairingDialog is not null || expected != CurrentQCorePairingContext() ||
            !CanRecoverQCorePairing(expected)) return;
        var dialog = new ContentDialog
        {
            Name = "QCorePairingRecoveryPrompt",
            Title = L10n.T("win.q.repair.title"),
            PrimaryButtonText = L10n.T("win.q.repair.action"),
            CloseButtonText = L10n.T("win.q.repair.close"),
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.RequestedTheme,
            Content = Stack(Label(L10n.T("win.q.repair.body1"), 13, false),
                Label(L10n.T("win.q.repair.body2").Replace("%@", Text(QBle, "paired_name")), 12, true)),
        };
        // These fields are set before awaiting `ShowAsync`, so refresh and cancel can see and
        // invalidate the open dialog.
        qCorePairingDialog = dialog;
        qCorePairingDialogContext = expected;
        qCorePairingDialogInvalidated = false;
        var result = await dialog.ShowAsync();
        // A primary click counts only if the dialog was not invalidated by
        // `CancelQCorePairingDialog` while it was open.
        var recover = result == ContentDialogResult.Primary && !qCorePairingDialogInvalidated;
        // The fields are cleared before sending, so a refresh triggered by the command's outcome
        // can open a new prompt.
        qCorePairingDialog = null;
        qCorePairingDialogContext = null;
        qCorePairingDialogInvalidated = false;
        // On a decline, a context that changed meanwhile is neither recorded nor dismissed. An
        // unchanged one is remembered so the automatic prompt does not return, and then a dismiss
        // is sent.
        if (!recover)
        {
            if (expected != CurrentQCorePairingContext()) return;
            qCorePairingPresented.Add(expected);
        }
        await SendQCorePairingRecoveryAsync(expected, recover);
    }

    /// <summary>
    /// Creates new export controls on every call and stores them in fields, so only the most
    /// recently built card reflects later status changes. Compact mode returns an inline row with
    /// the status below it; otherwise it returns a headed card.
    /// </summary>
    private UIElement DiagnosticSupportCard(bool compact = false)
    {
        diagnosticExportButton = Button(L10n.T("diag.export.action"), ExportDiagnosticLogsAsync);
        ToolTipService.SetToolTip(diagnosticExportButton, L10n.Platformize(L10n.T("diag.export.help")));
        diagnosticExportProgress = new ProgressRing { Width = 16, Height = 16 };
        diagnosticExportLabel = Label(diagnosticExportStatus, 12, true);
        var actions = new StackPanel {
            Orientation = Orientation.Horizontal, Spacing = 10,
            Children = { diagnosticExportButton, diagnosticExportProgress },
        };
        // Sync right away, so a card built during a running or failed export shows the correct
        // state.
        UpdateDiagnosticExportControls();
        if (compact)
        {
            var compactStack = Stack(QInlineRow(QT("about.diag.section"), QT("win.settings.diag.disclosure"), actions), diagnosticExportLabel);
            compactStack.Spacing = 0;
            return compactStack;
        }
        var heading = Label(QT("about.diag.section"), 16, false);
        heading.FontWeight = FontWeights.Medium;
        var content = Stack(heading,
            Label(QT("win.settings.diag.disclosure"), 12.5, true),
            diagnosticExportLabel, actions);
        content.Spacing = 12;
        return Card(content);
    }

    /// <summary>
    /// Each control is null-checked because this can run before any card has been built.
    /// </summary>
    private void UpdateDiagnosticExportControls()
    {
        // Export is possible only while an engine exists and no export is already running.
        if (diagnosticExportButton is not null)
            diagnosticExportButton.IsEnabled = engine is not null && !diagnosticExportRunning;
        if (diagnosticExportProgress is not null)
        {
            diagnosticExportProgress.IsActive = diagnosticExportRunning;
            diagnosticExportProgress.Visibility = diagnosticExportRunning ? Visibility.Visible : Visibility.Collapsed;
        }
        if (diagnosticExportLabel is not null)
        {
            diagnosticExportLabel.Text = diagnosticExportStatus;
            // An empty status hides the label instead of leaving a blank gap.
            diagnosticExportLabel.Visibility = diagnosticExportStatus.Length > 0
                ? Visibility.Visible : Visibility.Collapsed;
            diagnosticExportLabel.Foreground = ThemeBrush(diagnosticExportFailed
                ? "RelayDangerBrush" : "RelaySecondaryTextBrush");
        }
    }

    /// <summary>
    /// Asks the engine to write the log archive, then shows the returned path with an option to
    /// reveal it in Explorer. Any failure along the way ends in the failed status, and the running
    /// flag is always cleared.
    /// </summary>
    private async Task ExportDiagnosticLogsAsync()
    {
        // This guard plus the disabled button keep a second click from starting a concurrent
        // export.
        if (diagnosticExportRunning || engine is null) return;
        diagnosticExportRunning = true;
        diagnosticExportFailed = false;
        diagnosticExportStatus = L10n.T("diag.export.running");
        UpdateDiagnosticExportControls();
        try
        {
            var result = await engine.CommandAsync("export_diagnostic_logs", 85_000);
            if (result?["ok"]?.GetValue<bool>() != true)
            {
                var diagnosticError = result?["diagnostic_error"];
                // The error code is the engine's `diagnostic_error` string when there is one, else
                // the node's type name, else "missing".
                var code = diagnosticError is JsonValue value && value.TryGetValue<string>(out var text) && text is not null
                    ? text : diagnosticError?.GetType().FullName ?? "missing";
                throw new InvalidOperationException("engine command failed: " + code);
            }
            var path = result?["path"]?.GetValue<string>();
            // The path must end in ".zip" regardless of case, e.g. "logs.ZIP" passes and
            // "logs.txt" throws.
            if (path is null || !path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("engine returned an invalid export path");
            var dialog = new ContentDialog
            {
                Title = L10n.T("diag.export.saved.title"),
                Content = new StackPanel { Spacing = 8, Children =
                {
                    Label(L10n.T("diag.export.saved.body"), 13, false),
                    new TextBox { Text = path, IsReadOnly = true, TextWrapping = TextWrapping.Wrap },
                } },
                PrimaryButtonText = L10n.T("diag.export.reveal"),
                CloseButtonText = L10n.T("diag.export.close"),
                DefaultButton = ContentDialogButton.Primary,
                XamlRoot = Content.XamlRoot,
                RequestedTheme = Root.RequestedTheme,
            };
            // The dialog surface is colored before it is shown.
            await ColorDialogSurfaceAsync(dialog);
            // `/select,` with the path in quotes makes Explorer open the folder with the archive
            // selected, even when the path contains spaces.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary)
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + path + "\"")
                    { UseShellExecute = true });
        }
        catch
        {
            // Any exception is caught here, including a dialog or Explorer failure after a
            // successful export. All of them show the same localized failed message, and the
            // exception detail is dropped.
            diagnosticExportFailed = true;
            diagnosticExportStatus = L10n.T("diag.export.failed");
        }
        finally
        {
            // Runs on success and on failure, so the button is re-enabled and the spinner hidden.
            diagnosticExportRunning = false;
            UpdateDiagnosticExportControls();
        }
    }

    /// <summary>
    /// Lays out a list pane, a separator column and a scrolling detail pane. The people variant
    /// uses columns of 236, 1 and star, a drawn divider and an outer border of 1. Other pages use
    /// 228, a 24-pixel gap with no divider, and no outer border.
    /// </summary>
    private FrameworkElement DirectorySurface(FrameworkElement directory, UIElement detail, bool people)
    {
        ScrollViewer detailScroll = new()
        {
            Content = detail,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = people ? new Thickness(14) : new Thickness(0, 0, 8, 16),
        };
        Border left = new()
        {
            Background = ThemeBrush("RelayCardBrush"),
            Child = directory,
            CornerRadius = people ? new CornerRadius(8, 0, 0, 8) : new CornerRadius(8),
        };
        Border divider = new() { Background = ThemeBrush("RelayDividerBrush") };
        // A fixed height of 490 with a minimum of 430 means long detail content scrolls inside
        // `detailScroll` rather than growing the page.
        Grid grid = new() { Name = "DirectoryWorkspace", MinHeight = 430, Height = 490 };
        grid.ColumnDefinitions.Add(new() { Width = new(people ? 236 : 228) });
        grid.ColumnDefinitions.Add(new() { Width = new(people ? 1 : 24) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        // The auto-sized second row has no children, so it takes no height.
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.Children.Add(left);
        Grid.SetColumn(divider, 1);
        // Only the people layout shows the divider, but the divider is still passed to the contour
        // calls below.
        if (people) grid.Children.Add(divider);
        Grid.SetColumn(detailScroll, 2);
        grid.Children.Add(detailScroll);
        // Contouring on load is queued on the dispatcher rather than run inside the `Loaded`
        // handler, and it runs again on every size change so it follows resizing.
        grid.Loaded += (_, _) => DispatcherQueue.TryEnqueue(() =>
            ContourWorkspaceContainers(grid, [left, divider, detailScroll]));
        // Unloading clears the container brackets.
        grid.Unloaded += (_, _) => ClearWorkspaceContainerBrackets();
        grid.SizeChanged += (_, _) => ContourWorkspaceContainers(grid, [left, divider, detailScroll]);
        // The outer border rounds all corners by 8, while the people list pane rounds only its
        // left corners to meet the divider.
        return new Border
        {
            Child = grid,
            CornerRadius = new CornerRadius(8),
            BorderBrush = ThemeBrush("RelayDividerBrush"),
            BorderThickness = new(people ? 1 : 0),
            Background = ThemeBrush("RelayCanvasBrush"),
        };
    }
}
