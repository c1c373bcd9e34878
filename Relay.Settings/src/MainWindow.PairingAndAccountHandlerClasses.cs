/*
 * Small state holders that each keep a MainWindow reference plus the fields their handlers need,
 * so their methods can serve as event handlers and callbacks. The Q stand pair sends commands
 * through CommandAsync with the stored core, and a selection builds its argument from the shared
 * session. The account and row holders switch grid layouts at width breakpoints. The pairing
 * recovery probe rebuilds the Relay Core section from a given device, polls the dialog's state,
 * records command copies, and throws on the first failed check. The other holders handle preview
 * export, key logging to a file, and the memory page's name and clear actions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;
using Windows.Graphics;
using Windows.Management.Deployment;
using Windows.Storage;
using Windows.System;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow : Window {

    private sealed class QStandCommands {
        public MainWindow window;
        public string core;
        public string session;
        public QStandCommands() {
        }
        /// <summary>
        /// The selection string is wrapped as a JSON value only when one is given. Otherwise null
        /// is passed.
        /// </summary>
        internal Task SendAsync(string action, string selection = null) {
            return window.CommandAsync(action, null,
                selection == null ? null : JsonValue.Create(selection), core);
        }

        internal Task OpenAsync() {
            return SendAsync("q_stand_open");
        }

        internal Task ReconnectAsync() {
            return SendAsync("q_stand_reconnect");
        }

        internal Task CancelAsync() {
            // Cancel sends the current session as its selection.
            return SendAsync("q_stand_cancel", session);
        }

        internal Task QueryAsync() {
            return SendAsync("q_stand_query");
        }
    }

    private sealed class QStandSelection {
        public long id;
        public MainWindow.QStandCommands commands;
        public QStandSelection() {
        }
        internal Task SelectAsync() {
            // The selection is session + "/" + id. For example, session "s1" and id 7 give "s1/7".
            return commands.SendAsync("q_stand_select",
                commands.session + "/" + id.ToString());
        }
    }

    private sealed class AccountPageState {
        public JsonNode subscription;
        public MainWindow window;
        public TextBlock feedbackSent;
        public Grid columns;
        public Border right;
        public AccountPageState() {
        }
        internal long SubscriptionCount(string key) {
            return Count(subscription, key);
        }

        internal Task RefreshAsync() {
            return window.RefreshAccountStatusAsync(true);
        }

        internal Task OpenAccountAsync() {
            return window.OpenAccountWebsiteAsync("account");
        }

        internal async Task SendFeedbackAsync() {
            // The sent notice is shown only when the feedback sheet returns true. Nothing here
            // hides it again.
            if (await window.FeedbackSheetAsync())
                feedbackSent.Visibility = Visibility.Visible;
        }

        internal Task OpenSupportAsync() {
            return window.OpenAccountWebsiteAsync("support");
        }

        internal async Task OpenCommunityAsync() {
            // In preview mode nothing is launched.
            if (!window.preview)
                await Windows.System.Launcher.LaunchUriAsync(new Uri("https://discord.gg/EXAMPLE"));
        }

        internal void OnSizeChanged(object sender, SizeChangedEventArgs args) {
            // Below 650 pixels the right column collapses to zero width, and the right card moves
            // under the left one. The card spacing moves from columns to rows. A width of 600
            // takes the narrow branch, and 650 does not.
            bool narrow = args.NewSize.Width < 650;
            columns.ColumnDefinitions[1].Width = narrow
                ? new GridLength(0)
                : new GridLength(1, GridUnitType.Star);
            columns.ColumnSpacing = narrow ? 0 : AccountCardSpacing;
            columns.RowSpacing = narrow ? AccountCardSpacing : 0;
            Grid.SetColumn(right, narrow ? 0 : 1);
            Grid.SetRow(right, narrow ? 1 : 0);
        }
    }

    private sealed class QCorePairingDialogState {
        public bool opened;
        public MainWindow window;
        public MainWindow.QCorePairingContext expected;
        public QCorePairingDialogState() {
        }
        internal void OnOpened(ContentDialog b, ContentDialogOpenedEventArgs c) {
            opened = true;
            // Each open records the expected context in qCorePairingPresented.
            window.qCorePairingPresented.Add(expected);
        }
    }

    private sealed class QCorePairingRecoveryProbe {
        public int checks;
        public MainWindow window;
        public List<JsonObject> commands;
        public List<JsonObject> allCommands;
        public Func<bool> loadedCheck;
        public Func<bool> closedCheck;
        public QCorePairingRecoveryProbe() {
        }
        /// <summary>
        /// A false condition throws with a "Core pairing recovery: " prefix. A true one increments
        /// the count of passed checks.
        /// </summary>
        internal void Check(bool condition, string reason) {
            if (!condition)
                throw new InvalidOperationException(
                    "Core pairing recovery: " + reason);
            checks++;
        }

        internal async Task WaitUntilAsync(Func<bool> predicate) {
            // Polls up to 120 times at 25 ms intervals, about 3 seconds, then checks the predicate
            // once more. If it still fails, it throws.
            for (int attempt = 0; attempt < 120 && !predicate(); attempt++)
                await Task.Delay(25);
            Check(predicate(), "UI transition completes");
        }

        internal void ShowDevice(JsonObject device) {
            // The device replaces relayQ in state, and the page is cleared and rebuilt with only
            // the header and the recovery section.
            window.state["relayQ"] = device;
            window.Page.Children.Clear();
            window.Header("Relay Q", "", null);
            window.Section(
                "Relay Core",
                window.QCorePairingRecoveryRows().ToArray());
        }

        internal bool IsRecoverEnabled() {
            // True only when the element named QCorePairingRecover is an enabled Button.
            return PreviewElement(window.Page, "QCorePairingRecover") is Button { IsEnabled: true };
        }

        internal async Task<ContentDialog> OpenDialogAsync(MainWindow.QCorePairingContext context) {
            // The show call's task is not awaited. Instead, the method waits for
            // qCorePairingDialog to load and returns it.
            window.ShowQCorePairingRecoveryAsync(context);
            await WaitUntilAsync(() => window.qCorePairingDialog?.IsLoaded == true);
            return window.qCorePairingDialog;
        }

        internal bool IsDialogLoaded() {
            return window.qCorePairingDialog?.IsLoaded == true;
        }

        internal void Record(JsonObject request) {
            // Deep clones are stored, so later edits to the request do not change the recorded
            // copies in either list.
            commands.Add(request.DeepClone().AsObject());
            allCommands.Add(request.DeepClone().AsObject());
        }

        internal bool IsDialogClosed() {
            return window.qCorePairingDialog == null;
        }

        /// <summary>
        /// Same test as IsDialogLoaded. IsDialogLoaded3 and IsDialogClosed2 to IsDialogClosed5
        /// likewise repeat the loaded and null tests.
        /// </summary>
        internal bool IsDialogLoaded2() {
            return window.qCorePairingDialog?.IsLoaded == true;
        }

        internal bool IsDialogClosed2() {
            return window.qCorePairingDialog == null;
        }

        internal bool IsDialogClosed3() {
            return window.qCorePairingDialog == null;
        }

        internal bool IsDialogLoaded3() {
            return window.qCorePairingDialog?.IsLoaded == true;
        }

        internal bool IsDialogClosed4() {
            return window.qCorePairingDialog == null;
        }

        internal bool IsDialogClosed5() {
            return window.qCorePairingDialog == null;
        }
    }

    private sealed class PreviewExport {
        public string[] args;
        public int previewIndex;
        public MainWindow window;
        public PreviewExport() {
        }
        internal async void Export() {
            // The export path is the argument right after previewIndex in args.
            await window.ExportPreviewAsync(args[previewIndex + 1]);
        }

        internal async void OnExportClick(object sender, RoutedEventArgs e) {
            await window.ExportPreviewAsync(args[previewIndex + 1]);
        }
    }

    private sealed class KeyboardLogger {
        public string keyboardLog;
        public KeyboardLogger() {
        }
        internal void OnKeyDown(object sender, KeyRoutedEventArgs key) {
            // Each key press appends one line with the key, original key, hex scan code, extended
            // and repeat flags, and the RightShift state.
            var rightShift = InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.RightShift);
            File.AppendAllText(keyboardLog,
                $"key={key.Key} original={key.OriginalKey} scan={key.KeyStatus.ScanCode:X} extended={key.KeyStatus.IsExtendedKey} repeat={key.KeyStatus.WasKeyDown} rightShift={rightShift}\n");
        }
    }

    private sealed class ResponsiveRow {
        public Grid row;
        public FrameworkElement control;
        public ResponsiveRow() {
        }
        internal void OnSizeChanged(object sender, SizeChangedEventArgs args) {
            // Below 410 pixels the second column collapses and the control moves below the label,
            // with 10 above and 14 below.
            bool narrow = args.NewSize.Width < 410;
            row.ColumnDefinitions[1].Width = new GridLength(narrow ? 0 : 200);
            Grid.SetColumn(control, narrow ? 0 : 1);
            Grid.SetRow(control, narrow ? 1 : 0);
            control.Margin = new Thickness(0, narrow ? 10 : 0, 0, narrow ? 14 : 0);
        }
    }

    private sealed class MemoryPageState {
        public JsonNode labels;
        public MainWindow window;
        public TextBox name;
        public Button saveName;
        public JsonNode memory;
        public Choice[] categories;
        public Func<Task> clearHandler;
        public MemoryPageState() {
        }
        internal string Label(string key, string fallback = "") {
            // The label comes from labels[key], falling back to the localized "settings.memory." +
            // key, then to fallback.
            return Text(labels, key, L10n.TryGet("settings.memory." + key) ?? fallback);
        }

        internal Task SaveNameAsync() {
            return window.SendAsync(new JsonObject { ["action"] = "memory_name", ["value"] = name.Text.Trim() });
        }

        internal void OnNameChanged(object sender, TextChangedEventArgs args) {
            // Save is enabled only when the trimmed text differs from the stored userName.
            saveName.IsEnabled = name.Text.Trim() != Text(memory, "userName", "");
        }

        internal async void OnNameKeyDown(object sender, KeyRoutedEventArgs args) {
            if (args.Key == Windows.System.VirtualKey.Enter)
                await SaveNameAsync();
        }

        internal Task AddFactAsync() {
            return window.EditMemoryFactAsync(categories);
        }

        internal Task ClearAsync() {
            // Clearing goes through the confirmation, with SendClearAsync passed as the action to
            // run.
            return window.ConfirmAsync(Label("clear.title"),
                Label("clear.message"), L10n.T("common.clear"),
                SendClearAsync);
        }

        internal Task SendClearAsync() {
            return window.SendAsync(new JsonObject { ["action"] = "memory_clear" });
        }
    }
}
