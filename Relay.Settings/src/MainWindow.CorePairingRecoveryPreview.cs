/*
 * Drives the pairing-recovery UI through a scripted run in an isolated preview, recording every
 * command passed to the previewCommandCapture hook. For each of three languages it applies
 * required, busy, failed and pending states through ApplyPreview, compares the shown controls and
 * text with L10n lookups, and saves screenshots. It then checks the automatic prompt, deferral
 * behind another modal, stale contexts and how command values are encoded. Check throws on the
 * first failure, so the two result files are written only when every check passes. The finally
 * block resets the hooks and flags and restores the saved state whether or not a check failed.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Quic;
using System.Net.Security;
using System.Numerics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using WinRT.Interop;
using System.Net.Sockets;
using Path = System.IO.Path;
using TextBox = Microsoft.UI.Xaml.Controls.TextBox;

namespace Relay.Settings;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Requires preview to be on and engine to be null, and throws before touching any state
    /// otherwise; directory receives the screenshots and both result files.
    /// </summary>
    private async Task VerifyCorePairingRecoveryPreviewAsync(string directory)
    {
        if (!preview || engine is not null)
            throw new InvalidOperationException("Core pairing preview must be isolated.");
        // Snapshot taken before any mutation; the finally block assigns it back to state, so edits
        // made during the run do not outlive it.
        JsonObject savedState = state.DeepClone().AsObject();
        // commands is cleared between steps so each check sees only what was sent since the last
        // clear, while allCommands keeps every command for the requests file.
        List<JsonObject> commands = new();
        List<JsonObject> allCommands = new();
        int checks = 0;

        // Only passing checks increment the counter, because a failing check throws first, so the
        // logged count equals the number of checks run.
        void Check(bool ok, string name)
        {
            if (!ok) throw new InvalidOperationException("Preview check failed: " + name);
            checks++;
        }

        // Polls up to 100 times at 20 ms, about two seconds, and returns silently on timeout; the
        // following Check is what detects a condition that never came true.
        async Task WaitForAsync(Func<bool> condition)
        {
            for (int attempt = 0; attempt < 100 && !condition(); attempt++)
                await Task.Delay(20);
        }

        // Clones relayQ into state and then applies a clone of the whole state, so objects the
        // caller mutates afterwards, such as pending, do not share nodes with what was applied.
        void ApplyPreview(JsonObject relayQ)
        {
            state["relayQ"] = relayQ.DeepClone();
            Apply(state.DeepClone().AsObject());
        }

        // Counts as available only when the element exists, is a Button and is enabled; a missing
        // or disabled button both yield false.
        bool HasRecoveryAction() =>
            PreviewElement(Page, "QCorePairingRecover") is Button { IsEnabled: true };

        Task<ContentDialog> OpenDialogAsync(QCorePairingContext context) =>
            StartQCorePairingRecoveryAsync(context);

        try
        {
            state["busy"] = false;
            state["account"] = new JsonObject
            {
                ["id"] = "repair-preview",
                ["logged_in"] = true,
                ["internal"] = true
            };
            Config["lab_relay_q"] = true;
            Config["onboarded"] = true;
            // The recovery rows are drawn on the Relay Q home view, which every Apply below renders.
            selected = "relayQ";
            ChangeQView(QView.Home);
            // Each command is cloned into both lists, so commands.Clear() never removes entries
            // from the saved request log.
            previewCommandCapture = command =>
            {
                commands.Add(command.DeepClone().AsObject());
                allCommands.Add(command.DeepClone().AsObject());
            };

            // The full state sequence repeats per language; each StartsWith("win.") test fails if
            // a lookup comes back as its own key.
            foreach (string language in new[] { "zh-Hans", "en", "ja" })
            {
                L10n.SetLanguage(language);
                ApplyPreview(CorePairingPreviewState("required", "localized-" + language, true));
                Check(HasRecoveryAction(), "required state has recovery action " + language);
                Check(((TextBlock)PreviewElement(Page, "QCorePairingRecoveryStatus")).Text ==
                        L10n.T("win.q.repair.status.required") &&
                    !L10n.T("win.q.repair.confirm.title").StartsWith("win."),
                    "localized prompt and status " + language);
                await SaveLaunchPreviewAsync(directory, "core-pairing-required-" + language);

                // The context captured here is the expected device and token for the dismiss
                // command checked below.
                QCorePairingContext context = CurrentQCorePairingContext();
                ContentDialog dialog = await OpenDialogAsync(context);
                Check(dialog.DefaultButton == ContentDialogButton.Close, "confirmation defaults to not now");
                // Opening the dialog alone must leave commands empty.
                Check(commands.Count == 0, "opening a dialog never starts system pairing");
                await Task.Delay(120);
                await SaveSheetPreviewAsync(dialog, directory, "core-pairing-confirm-" + language);
                ClickPreviewButton((Button)PreviewElement(dialog, "CloseButton"));
                // Single() also throws if the Close click produced more than one command, and the
                // key must be absent rather than empty.
                await WaitForAsync(() => commands.Count > 0);
                Check(Text(commands.Single(), "action", "") == "q_pairing_dismiss" &&
                    Text(commands[0], "id", "") == context.Core &&
                    Text(commands[0], "value", "") == context.Token &&
                    commands[0]["key"] is null,
                    "not now sends exact device/token without repair " + language);
                commands.Clear();

                // Each busy phase must hide the recovery button and show a ProgressBar, so a
                // second attempt cannot start while one runs.
                foreach (string phase in new[] { "unpairing", "pairing", "verifying" })
                {
                    ApplyPreview(CorePairingPreviewState(phase, "repair-7", true));
                    Check(!HasRecoveryAction() &&
                        PreviewElement(Page, "QCorePairingRecoveryProgress") is ProgressBar,
                        "busy progress without duplicate action " + phase + " " + language);
                }

                foreach (string error in new[] { "unpair_failed", "pair_failed", "verification_failed",
                    "verification_timeout", "device_unavailable", "pairing_window" })
                {
                    // Built fresh for every error code, so only the error field differs between
                    // iterations.
                    JsonObject failed = CorePairingPreviewState("failed", "repair-7", true);
                    failed["pairing_recovery"]!["error"] = error;
                    ApplyPreview(failed);
                    Check(HasRecoveryAction() &&
                        ((TextBlock)PreviewElement(Page, "QCorePairingRecoveryError")).Text ==
                            L10n.T("win.q.repair.error." + error),
                        "localized failure remains retryable " + error + " " + language);
                }
                await SaveLaunchPreviewAsync(directory, "core-pairing-failed-" + language);

                // Pending means an error of operation_pending with busy and can_start both false;
                // expected result: no button, no progress bar, the busy status text and the
                // pending error text.
                JsonObject pending = CorePairingPreviewState("failed", "42.1", false);
                pending["pairing_recovery"]!["error"] = "operation_pending";
                pending["pairing_recovery"]!["busy"] = false;
                pending["pairing_recovery"]!["can_start"] = false;
                ApplyPreview(pending);
                Check(!HasRecoveryAction() &&
                    PreviewElement(Page, "QCorePairingRecoveryProgress") is null,
                    "unconfirmed OS operation stops spinning and blocks another attempt " + language);
                Check(((TextBlock)PreviewElement(Page, "QCorePairingRecoveryStatus")).Text ==
                        L10n.T("win.q.repair.busy") &&
                    ((TextBlock)PreviewElement(Page, "QCorePairingRecoveryError")).Text ==
                        L10n.T("win.q.repair.error.operation_pending") &&
                    !L10n.T("win.q.repair.error.operation_pending").StartsWith("win."),
                    "unconfirmed operation explains waiting/restart without claiming retry is ready " + language);
                // Calls the send path directly with the current context to prove the blocked state
                // also holds in code, not only through the hidden button.
                await SendQCorePairingRecoveryAsync(CurrentQCorePairingContext(), true);
                Check(commands.Count == 0, "unconfirmed operation cannot send another recover " + language);
                await SaveLaunchPreviewAsync(directory, "core-pairing-operation-pending-" + language);

                // Reuses the pending object with pair_failed and can_start true; ApplyPreview
                // cloned it earlier, so the previous state is unaffected.
                pending["pairing_recovery"]!["error"] = "pair_failed";
                pending["pairing_recovery"]!["can_start"] = true;
                ApplyPreview(pending);
                Check(HasRecoveryAction() &&
                    PreviewElement(Page, "QCorePairingRecoveryProgress") is null,
                    "observed OS termination restores the retry button " + language);
            }

            L10n.SetLanguage("zh-Hans");
            ApplyPreview(CorePairingPreviewState("required", "automatic-once", true));
            previewCorePairingPrompt = true;
            RefreshQCorePairingRecoveryPrompt();
            await WaitForAsync(() => qCorePairingDialog?.IsLoaded == true);
            ContentDialog? automatic = qCorePairingDialog;
            // A second refresh while the dialog is open must leave the same instance in
            // qCorePairingDialog.
            RefreshQCorePairingRecoveryPrompt();
            Check(ReferenceEquals(automatic, qCorePairingDialog), "refresh cannot stack duplicate dialogs");
            ClickPreviewButton((Button)PreviewElement(automatic!, "CloseButton"));
            await WaitForAsync(() => commands.Count > 0);
            commands.Clear();
            // Same state and token after dismissal, so after 60 ms no new dialog may appear.
            RefreshQCorePairingRecoveryPrompt();
            await Task.Delay(60);
            Check(qCorePairingDialog is null, "same recovery episode prompts only once");

            // With the automatic prompt off, a manually opened dialog confirmed through
            // PrimaryButton must send exactly one q_pairing_recover carrying that context's Core
            // and Token.
            QCorePairingRecovery["prompt"] = false;
            QCorePairingContext deferred = CurrentQCorePairingContext();
            ClickPreviewButton((Button)PreviewElement(await OpenDialogAsync(deferred), "PrimaryButton"));
            await WaitForAsync(() => commands.Count > 0);
            Check(commands.Count == 1 &&
                Text(commands[0], "action", "") == "q_pairing_recover" &&
                Text(commands[0], "id", "") == deferred.Core &&
                Text(commands[0], "value", "") == deferred.Token,
                "manual entry after deferral sends the confirmed Core/token");
            commands.Clear();

            ContentDialog modal = new()
            {
                XamlRoot = Root.XamlRoot,
                Title = "Preview modal",
                CloseButtonText = "Close"
            };
            // Shown without awaiting, so the refresh below runs while this unrelated dialog is
            // still open.
            IAsyncOperation<ContentDialogResult> modalShown = modal.ShowAsync();
            await Task.Delay(100);
            ApplyPreview(CorePairingPreviewState("required", "modal-wait", true));
            RefreshQCorePairingRecoveryPrompt();
            Check(qCorePairingDialog is null && commands.Count == 0,
                "existing modal defers the automatic recovery prompt");
            modal.Hide();
            // Awaiting the hidden modal's operation makes sure it has fully closed before the
            // prompt is refreshed again.
            await modalShown;
            RefreshQCorePairingRecoveryPrompt();
            await WaitForAsync(() => qCorePairingDialog is not null);
            // Closing from code rather than by a button click must send nothing.
            CancelQCorePairingDialog();
            await WaitForAsync(() => qCorePairingDialog is null);
            Check(commands.Count == 0, "programmatic close sends no command");
            previewCorePairingPrompt = false;

            foreach (string stale in new[] { "account", "core", "token", "logout", "resolved", "busy", "closed" })
            {
                // Reset on every iteration so each stale case starts from the same logged-in
                // account.
                state["account"] = new JsonObject
                {
                    ["id"] = "repair-preview",
                    ["logged_in"] = true,
                    ["internal"] = true
                };
                ApplyPreview(CorePairingPreviewState("required", "stale-" + stale, true));
                QCorePairingContext context = CurrentQCorePairingContext();
                await OpenDialogAsync(context);
                // The closed case sets the flag and cancels the dialog instead of changing state.
                if (stale == "closed")
                {
                    closed = true;
                    CancelQCorePairingDialog();
                }
                else
                {
                    // Every other case changes exactly one field on a clone of state, such as the
                    // account id, the paired address, the token, login, phase or can_start, and
                    // then applies it.
                    JsonObject changed = state.DeepClone().AsObject();
                    if (stale == "account") changed["account"]!["id"] = "other-account";
                    if (stale == "core") changed["relayQ"]!["paired_address"] = "AABBCCDDEEFF";
                    if (stale == "token") changed["relayQ"]!["pairing_recovery"]!["token"] = "new-generation";
                    if (stale == "logout") changed["account"]!["logged_in"] = false;
                    if (stale == "resolved") changed["relayQ"]!["pairing_recovery"]!["phase"] = "none";
                    if (stale == "busy") changed["relayQ"]!["pairing_recovery"]!["can_start"] = false;
                    Apply(changed);
                }
                await WaitForAsync(() => qCorePairingDialog is null);
                // Resending with the context captured before the change must send nothing; closed
                // is reset afterwards so the next case starts clean.
                await SendQCorePairingRecoveryAsync(context, true);
                Check(commands.Count == 0, "stale dialog cannot recover or dismiss after " + stale);
                closed = false;
            }

            // commands is empty after the stale loop, since each case checked a count of zero, so
            // indexes 0 to 3 below match these four calls in order.
            await CommandAsync("q_stand_select", null, JsonValue.Create("7/2"), "112233445566");
            await CommandAsync("q_stand_cancel", null, JsonValue.Create("7"), "112233445566");
            await CommandAsync("set", "test-toggle", JsonValue.Create(false), null);
            await CommandAsync("set", "test-null", null, null);
            Check(Text(commands[0], "value", "") == "7/2" &&
                Text(commands[1], "value", "") == "7" &&
                Text(commands[0], "id", "") == "112233445566",
                "Stand select/cancel preserve the real JSON value");
            // A keyed false must stay a real boolean, and for test-null the value key must be
            // present with a null value rather than missing.
            Check(Text(commands[2], "key", "") == "test-toggle" &&
                !commands[2]["value"]!.GetValue<bool>() &&
                commands[3].ContainsKey("value") && commands[3]["value"] is null,
                "keyed false/null values keep prior semantics");

            // Writes every recorded command as one JSON array, followed by a log line with the
            // pass count.
            File.WriteAllText(Path.Combine(directory, "core-pairing-recovery-requests.json"),
                new JsonArray(allCommands.Select(x => (JsonNode?)x.DeepClone()).ToArray()).ToJsonString());
            File.WriteAllText(Path.Combine(directory, "core-pairing-recovery-checks.log"),
                $"PASS {checks} core pairing recovery UI and payload checks\n");
        }
        finally
        {
            // Runs on success or failure, closing any open dialog, turning off both preview hooks,
            // clearing the closed flag and presented records, and putting the saved state back.
            CancelQCorePairingDialog();
            previewCorePairingPrompt = false;
            previewCommandCapture = null;
            closed = false;
            qCorePairingPresented.Clear();
            state = savedState;
        }
    }
}
