/*
 * Test helper for core-pairing recovery. It renders a Relay Q device into the page, opens the
 * recovery dialog and polls until the dialog loads or closes. Check throws
 * InvalidOperationException on the first failed condition and counts passes in checks.
 * WaitForAsync polls up to 120 × 25 ms ≈ 3 s before asserting. Record deep-clones each request
 * into both lists, so later changes to the request leave the recorded copies untouched.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml.Controls;

namespace Relay.Settings;

public partial class MainWindow
{
    private sealed class CorePairingRecoveryChecks
    {
        public int checks;
        public MainWindow owner = null!;
        public List<JsonObject> commands = null!;
        public List<JsonObject> allCommands = null!;
        public Func<bool> firstWait = null!;
        public Func<bool> secondWait = null!;

        internal void Check(bool condition, string reason)
        {
            if (!condition) throw new InvalidOperationException("Core pairing recovery: " + reason);
            checks++;
        }

        internal async Task WaitForAsync(Func<bool> predicate)
        {
            for (int attempt = 0; attempt < 120 && !predicate(); attempt++)
                await Task.Delay(25);
            Check(predicate(), "UI transition completes");
        }

        /// <summary>
        /// Replaces relayQ in state and rebuilds the page from scratch with a header and the
        /// recovery rows, so each device state renders on its own.
        /// </summary>
        internal void RenderDevice(JsonObject device)
        {
            owner.state["relayQ"] = device;
            owner.Page.Children.Clear();
            owner.Header("Relay Q", "", null);
            owner.Section("Relay Core", owner.QCorePairingRecoveryRows().ToArray());
        }

        internal bool RecoverEnabled() =>
            PreviewElement(owner.Page, "QCorePairingRecover") is Button button && button.IsEnabled;

        internal async Task<ContentDialog> OpenDialogAsync(QCorePairingContext context)
        {
            // The offer call is not awaited; only the dialog's load is awaited.
            owner.OfferQCorePairingRecoveryAsync(context);
            await WaitForAsync(() => owner.qCorePairingDialog?.IsLoaded ?? false);
            return owner.qCorePairingDialog;
        }

        internal bool DialogLoadedFirst() => owner.qCorePairingDialog?.IsLoaded ?? false;

        internal void Record(JsonObject request)
        {
            commands.Add(request.DeepClone().AsObject());
            allCommands.Add(request.DeepClone().AsObject());
        }

        internal bool DialogGoneFirst() => owner.qCorePairingDialog is null;

        internal bool DialogLoadedSecond() => owner.qCorePairingDialog?.IsLoaded ?? false;

        internal bool DialogGoneSecond() => owner.qCorePairingDialog is null;

        internal bool DialogGoneThird() => owner.qCorePairingDialog is null;

        internal bool DialogLoadedThird() => owner.qCorePairingDialog?.IsLoaded ?? false;

        internal bool DialogGoneFourth() => owner.qCorePairingDialog is null;

        internal bool DialogGoneFifth() => owner.qCorePairingDialog is null;
    }
}
