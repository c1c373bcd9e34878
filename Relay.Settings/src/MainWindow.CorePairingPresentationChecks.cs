/*
 * Runs a scripted check of the Core pairing recovery UI inside an isolated preview window,
 * throwing on the first failed expectation. It pushes synthetic relayQ states through Apply and
 * reads named elements back from the page. It presses dialog buttons and records every outgoing
 * command through previewCommandCapture. The script covers three languages, busy and failure
 * phases, an unconfirmed OS operation, one-time automatic prompting, waiting behind another modal,
 * stale dialog contexts and JSON payload values. When every check passes, it writes the captured
 * requests and a pass count into the output directory. The finally block restores the state and
 * the preview flags whatever the outcome.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>
    /// The directory is passed to the preview save helpers and also receives the final request and
    /// log files.
    /// </summary>
    private async Task RunCorePairingRecoveryPresentationChecksAsync(string directory)
    {
        // Refuses to run unless the window is in preview mode with no engine, before any state is
        // touched.
        if (!preview || engine != null) throw new InvalidOperationException("Core pairing preview must be isolated.");
        // Snapshot of the state, which the finally block puts back.
        var originalState = state.DeepClone().AsObject();
        // Holds only the pairing, Stand and set commands, and is cleared after each expectation so
        // that counts start from zero. allCommands keeps every capture for the output file.
        var commands = new List<JsonObject>();
        var allCommands = new List<JsonObject>();
        int checks = 0;
        // The counter only rises on success, so the logged number equals the checks passed. The
        // first failure aborts the whole run.
        void Check(bool condition, string name) { if (!condition) throw new InvalidOperationException("Core pairing recovery preview failed: " + name); checks++; }
        void Capture(JsonObject command)
        {
            // A clone is stored so that later edits to the caller's object cannot change what was
            // recorded.
            var clone = command.DeepClone().AsObject();
            allCommands.Add(clone);
            // For example, group "relayq" with action "q_pairing_dismiss" is kept, as is any "set"
            // action, whatever its group.
            if ((Text(clone, "group") == "relayq" && Text(clone, "action").StartsWith("q_pairing_", StringComparison.Ordinal)) ||
                Text(clone, "action") == "q_stand_select" || Text(clone, "action") == "q_stand_cancel" ||
                Text(clone, "action") == "set")
                commands.Add(clone);
        }
        void ApplyRelayQ(JsonObject relayQ)
        {
            // Replaces relayQ inside a full copy of the state, so Apply always receives a complete
            // state.
            var next = state.DeepClone().AsObject();
            next["relayQ"] = relayQ.DeepClone();
            Apply(next);
        }
        // A missing button counts as disabled, just like a disabled one.
        bool StartRelayQPairingButtonEnabled() =>
            PreviewElement(Page, "QCorePairingRecoveryButton") is Button button && button.IsEnabled;
        async Task Until(Func<bool> condition)
        {
            // Polls up to 100 times at 20 ms, about two seconds in all. It returns silently on
            // timeout, so the Check that follows is what reports the failure.
            for (int attempt = 0; attempt < 100 && !condition(); attempt++) await Task.Delay(20);
        }

        try
        {
            // Forces a logged-in internal account, the lab flag and onboarding, so that the
            // recovery section is shown.
            state["busy"] = false;
            state["account"] = new JsonObject { ["id"] = "repair-preview", ["logged_in"] = true, ["internal"] = true };
            Config["lab_relay_q"] = true;
            Config["onboarded"] = true;
            previewCommandCapture = Capture;

            foreach (var language in new[] { "zh-Hans", "en", "ja" })
            {
                // Each language repeats the whole per-state sequence below.
                L10n.SetLanguage(language);
                ApplyRelayQ(PairingPreviewState("required", "localized-" + language, true));
                Check(StartRelayQPairingButtonEnabled(), "required state has recovery action " + language);
                // A result that still starts with "win." means the key came back untranslated.
                Check(((TextBlock)PreviewElement(Page, "QCorePairingRecoveryStatus")).Text == L10n.T("win.q.repair.status.required") &&
                    !L10n.T("win.q.repair.confirm.title").StartsWith("win."), "localized prompt and status " + language);
                await SaveLaunchPreviewAsync(directory, "core-pairing-required-" + language);

                // The context is taken before the dialog opens, so the dismiss payload can be
                // compared against it exactly.
                var expectedContext = CurrentQCorePairingContext();
                var dialog = await StartQCorePairingRecoveryAsync(expectedContext);
                Check(dialog.DefaultButton == ContentDialogButton.Close, "confirmation defaults to not now");
                Check(commands.Count == 0, "opening a dialog never starts system pairing");
                // Gives the dialog time to render before its image is saved.
                await Task.Delay(120);
                await SaveSheetPreviewAsync(dialog, directory, "core-pairing-confirm-" + language);
                var notNow = (Button)PreviewElement(dialog, "CloseButton");
                PrimaryPointer(notNow);
                await Until(() => commands.Count == 1);
                // Single throws unless exactly one command arrived. The dismiss must carry the
                // context's Core as id and its token as value, with no key.
                Check(Text(commands.Single(), "action") == "q_pairing_dismiss" &&
                    Text(commands[0], "id") == expectedContext.Core && Text(commands[0], "value") == expectedContext.Token &&
                    commands[0]["key"] == null, "not now sends exact device/token without repair " + language);
                commands.Clear();

                // Every in-progress phase must disable the button and show a progress bar instead.
                foreach (var phase in new[] { "unpairing", "pairing", "verifying" })
                {
                    ApplyRelayQ(PairingPreviewState(phase, "repair-7", true));
                    Check(!StartRelayQPairingButtonEnabled() &&
                        PreviewElement(Page, "QCorePairingRecoveryProgress") is ProgressBar, "busy progress without duplicate action " + phase + " " + language);
                }
                foreach (var code in new[]
                {
                    "unpair_failed", "pair_failed", "verification_failed",
                    "verification_timeout", "device_unavailable", "pairing_window"
                })
                {
                    var failureState = PairingPreviewState("failed", "repair-7", true);
                    // The nested node is edited before Apply, so each failure code is shown on an
                    // otherwise identical state.
                    failureState["pairing_recovery"]["error"] = code;
                    ApplyRelayQ(failureState);
                    Check(StartRelayQPairingButtonEnabled() &&
                        ((TextBlock)PreviewElement(Page, "QCorePairingRecoveryError")).Text == L10n.T("win.q.repair.error." + code),
                        "localized failure remains retryable " + code + " " + language);
                }
                await SaveLaunchPreviewAsync(directory, "core-pairing-failed-" + language);

                // Models a failure whose OS operation is still pending: not busy, yet it cannot be
                // started.
                var unresolved = PairingPreviewState("failed", "42.1", false);
                unresolved["pairing_recovery"]["error"] = "operation_pending";
                unresolved["pairing_recovery"]["busy"] = false;
                unresolved["pairing_recovery"]["can_start"] = false;
                ApplyRelayQ(unresolved);
                Check(!StartRelayQPairingButtonEnabled() && PreviewElement(Page, "QCorePairingRecoveryProgress") == null,
                    "unconfirmed OS operation stops spinning and blocks another attempt " + language);
                Check(((TextBlock)PreviewElement(Page, "QCorePairingRecoveryStatus")).Text == L10n.T("win.q.repair.busy") &&
                    ((TextBlock)PreviewElement(Page, "QCorePairingRecoveryError")).Text == L10n.T("win.q.repair.error.operation_pending") &&
                    !L10n.T("win.q.repair.error.operation_pending").StartsWith("win."),
                    "unconfirmed operation explains waiting/restart without claiming retry is ready " + language);
                // A direct send attempt while can_start is false must produce no command.
                await SendQCorePairingRecoveryAsync(CurrentQCorePairingContext(), true);
                Check(commands.Count == 0, "unconfirmed operation cannot send another recover " + language);
                await SaveLaunchPreviewAsync(directory, "core-pairing-operation-pending-" + language);
                // The same object is reused with only the error and can_start changed, so the
                // button's return comes from those two fields alone.
                unresolved["pairing_recovery"]["error"] = "pair_failed";
                unresolved["pairing_recovery"]["can_start"] = true;
                ApplyRelayQ(unresolved);
                Check(StartRelayQPairingButtonEnabled() && PreviewElement(Page, "QCorePairingRecoveryProgress") == null,
                    "observed OS termination restores the retry button " + language);
            }

            // A recovery-available transition gets one automatic prompt, and a
            // refresh must not stack copies of it.
            L10n.SetLanguage("zh-Hans");
            ApplyRelayQ(PairingPreviewState("required", "automatic-once", true));
            previewCorePairingPrompt = true;
            // With previewCorePairingPrompt set, the refresh may open the automatic prompt on its
            // own. The wait expects it to open without sending anything.
            RefreshQCorePairingRecoveryPrompt();
            await Until(() => qCorePairingDialog != null && commands.Count == 0);
            var autoDialog = qCorePairingDialog;
            RefreshQCorePairingRecoveryPrompt();
            Check(ReferenceEquals(autoDialog, qCorePairingDialog), "refresh cannot stack duplicate dialogs");
            PrimaryPointer((Button)PreviewElement(autoDialog, "CloseButton"));
            await Until(() => commands.Count == 1);
            commands.Clear();
            // After "Not now", a further refresh in the same episode must leave the prompt closed.
            RefreshQCorePairingRecoveryPrompt();
            await Task.Delay(60);
            Check(qCorePairingDialog == null, "same recovery episode prompts only once");
            // After the automatic prompt is cleared, the dialog is opened manually and its primary
            // button must send q_pairing_recover with the confirmed context.
            QCorePairingRecovery["prompt"] = false;
            var deferredContext = CurrentQCorePairingContext();
            var deferred = await StartQCorePairingRecoveryAsync(deferredContext);
            PrimaryPointer((Button)PreviewElement(deferred, "PrimaryButton"));
            await Until(() => commands.Count == 1);
            Check(commands.Count == 1 && Text(commands[0], "action") == "q_pairing_recover" &&
                Text(commands[0], "id") == deferredContext.Core && Text(commands[0], "value") == deferredContext.Token,
                "manual entry after deferral sends the confirmed Core/token");
            commands.Clear();

            // A modal can already own the host; the automatic recovery prompt
            // waits until it closes.
            ApplyRelayQ(PairingPreviewState("required", "modal-wait", true));
            var host = new ContentDialog { XamlRoot = Root.XamlRoot, Title = "Preview modal", CloseButtonText = "Close" };
            var hostTask = host.ShowAsync();
            await Task.Delay(100);
            RefreshQCorePairingRecoveryPrompt();
            Check(qCorePairingDialog == null && commands.Count == 0, "existing modal defers the automatic recovery prompt");
            host.Hide();
            // Waiting for the host task ensures the modal has fully closed before the refresh that
            // should now show the prompt.
            await hostTask;
            RefreshQCorePairingRecoveryPrompt();
            await Until(() => qCorePairingDialog != null);

            // Closing the dialog programmatically is not "Not now". An old
            // generation can neither recover nor dismiss the newly displayed recovery.
            CancelQCorePairingDialog();
            await Until(() => qCorePairingDialog == null);
            Check(commands.Count == 0, "programmatic close sends no command");

            previewCorePairingPrompt = false;
            // Each pass opens a dialog and then changes one aspect of its context, or closes the
            // window. Afterwards, the old context must be unable to send anything.
            foreach (var stale in new[] { "account", "core", "token", "logout", "resolved", "busy", "closed" })
            {
                // The account is rebuilt on each pass because the account and logout passes
                // replace it.
                state["account"] = new JsonObject { ["id"] = "repair-preview", ["logged_in"] = true, ["internal"] = true };
                ApplyRelayQ(PairingPreviewState("required", "stale-" + stale, true));
                var oldContext = CurrentQCorePairingContext();
                await StartQCorePairingRecoveryAsync(oldContext);
                // The closed case sets the window flag and cancels the dialog instead of applying
                // a replacement state.
                if (stale == "closed") { closed = true; CancelQCorePairingDialog(); }
                else
                {
                    var replacement = state.DeepClone().AsObject();
                    if (stale == "account") replacement["account"]["id"] = "other-account";
                    if (stale == "core") replacement["relayQ"]["paired_address"] = "AABBCCDDEEFF";
                    if (stale == "token") replacement["relayQ"]["pairing_recovery"]["token"] = "new-generation";
                    if (stale == "logout") replacement["account"]["logged_in"] = false;
                    if (stale == "resolved") replacement["relayQ"]["pairing_recovery"]["phase"] = "none";
                    if (stale == "busy") replacement["relayQ"]["pairing_recovery"]["can_start"] = false;
                    Apply(replacement);
                }
                await Until(() => qCorePairingDialog == null);
                await SendQCorePairingRecoveryAsync(oldContext, true);
                Check(commands.Count == 0, "stale dialog cannot recover or dismiss after " + stale);
                // Clears the flag so that the next pass starts with an open window.
                closed = false;
            }

            // Command payloads keep their JSON values.
            await CommandAsync("q_stand_select", null, JsonValue.Create("7/2"), "112233445566");
            await CommandAsync("q_stand_cancel", null, JsonValue.Create("7"), "112233445566");
            await CommandAsync("set", "test-toggle", JsonValue.Create(false), null);
            await CommandAsync("set", "test-null", null, null);
            Check(Text(commands[0], "value") == "7/2" && Text(commands[1], "value") == "7" && Text(commands[0], "id") == "112233445566",
                "Stand select/cancel preserve the real JSON value");
            // false must stay a JSON boolean. The null case must still carry a "value" key whose
            // value is null.
            Check(Text(commands[2], "key") == "test-toggle" && !commands[2]["value"].GetValue<bool>() &&
                commands[3].ContainsKey("value") && commands[3]["value"] == null,
                "keyed false/null values keep prior semantics");

            // Writes every captured command, including those outside the filtered list.
            File.WriteAllText(Path.Combine(directory, "core-pairing-recovery-requests.json"),
                new JsonArray(allCommands.Select(x => x.DeepClone()).ToArray()).ToJsonString());
            File.WriteAllText(Path.Combine(directory, "core-pairing-recovery-checks.log"), "PASS " + checks + " core pairing recovery UI and payload checks\n");
        }
        finally
        {
            // Cleanup runs even after a failed check, closing any dialog and detaching the capture
            // hook.
            CancelQCorePairingDialog();
            previewCorePairingPrompt = false;
            previewCommandCapture = null;
            closed = false;
            qCorePairingPresented.Clear();
            // Restores the snapshot taken before any preview state was applied.
            state = originalState;
        }
    }
}
