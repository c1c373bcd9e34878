/*
 * Preview checks for the scene app picker and the stand pairing section live here, together with
 * the comfort sheet dialog used by the account name editor and the other sheet callers. The
 * preview checks require preview mode with no engine. They write into the shared state, render,
 * poll the visual tree through PreviewDescendants, and save images and a PASS log to the given
 * directory. ComfortSheetAsync tracks the open sheet in activeComfortSheet, which the picker check
 * polls after starting AddSceneAppAsync. The account helpers throttle status refreshes per
 * identity and send a rename only after the sheet is confirmed.
 */
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Windowing;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Pdf;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using Microsoft.Web.WebView2.Core;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    private async Task VerifySceneAppPickerPreviewAsync(string directory)
    {
        if (!preview || engine is not null) throw new InvalidOperationException(
            "Scene app picker preview must be isolated.");
        // Keys are the display name plus a NUL plus the executable, so entries sort by name and
        // TryAdd keeps only the first process for each name and executable pair.
        var running = new SortedDictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
        var relaySettings = Environment.ProcessId;
        // Only processes with a visible main window title are kept, and this settings process is
        // skipped. The catch skips any process whose module path or version details throw, so an
        // unreadable process never stops the scan.
        foreach (var process in Process.GetProcesses())
            using (process) try
            {
                if (process.Id == relaySettings) continue;
                if (process.MainWindowHandle == nint.Zero || process.MainWindowTitle.Length == 0)
                    continue;
                var path = process.MainModule?.FileName ?? "";
                var executable = AppIdentity(path);
                if (executable is "" or "applicationframehost.exe" or "textinputhost.exe"
                    or "relay.settings.exe") continue;
                // The file description is preferred, with a trailing ".exe" removed. An empty
                // description falls back to the file name without its extension.
                var description = FileVersionInfo.GetVersionInfo(path).FileDescription?.Trim();
                if (description?.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) == true)
                    description = description[..^4];
                var name = string.IsNullOrEmpty(description)
                    ? Path.GetFileNameWithoutExtension(path) : description;
                running.TryAdd(name + "\0" + executable, new() {
                    ["executable"] = executable, ["name"] = name, ["path"] = path });
            }
            catch (Exception) { }
        if (running.Count == 0) throw new InvalidOperationException(
            "No running app with a window to preview.");
        // At most eight apps go into state, and expectedTags counts the two test scene bindings
        // only within those same eight. For example, with 3 running apps where one has a bound
        // executable, the picker must show 3 icons and 1 accented tag.
        state["apps"] = new JsonArray(running.Values.Take(8).ToArray<JsonNode>());
        await File.WriteAllTextAsync(Path.Combine(directory, "scene-app-picker-apps.json"),
            state["apps"]!.ToJsonString(new() { WriteIndented = true,
                Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        state["scenes"]!["list"] = new JsonArray(TestPlay("aichat", "claude.exe"),
            TestPlay("slack", "feishu.exe"));
        var expectedTags = running.Values.Take(8).Count(static app =>
            Text(app, "executable", "") is "claude.exe" or "feishu.exe");
        // The whole sequence runs once in dark theme and once in light. surface and accent are
        // assigned before the local helpers that read them are first called.
        foreach (var dark in new[] { true, false })
        {
            Grid surface = null;
            Windows.UI.Color accent = default;
            List<Image> RenderedLogos() => PreviewDescendants<Image>(surface)
                .Where(static image => image.Source is not null).ToList();
            List<TextBlock> GenericGlyphs() => PreviewDescendants<TextBlock>(surface)
                .Where(static text => text.Name == "ScenePickerPlaceholderGlyph").ToList();
            bool Accented(TextBlock text) =>
                text.Foreground is SolidColorBrush brush && brush.Color == accent;
            ((FrameworkElement)Root).RequestedTheme = dark
                ? ElementTheme.Dark : ElementTheme.Light;
            Render();
            await Task.Delay(300);
            // The add-app call is started without awaiting it, because its sheet stays open until
            // Cancel is invoked below. It is awaited at the end of each pass so the next theme
            // starts with no sheet open.
            var pending = AddSceneAppAsync("todo", FallbackLabel);
            var attempt = 0;
            // Polls for up to 40 × 25 ms, about 1 s, for the tracked sheet to load.
            while (attempt < 40 && activeComfortSheet?.IsLoaded != true)
            {
                await Task.Delay(25);
                attempt++;
            }
            if (activeComfortSheet?.IsLoaded != true)
                throw new InvalidOperationException("Add app sheet did not open.");
            surface = (Grid)activeComfortSheet.Content!;
            attempt = 0;
            // Waits up to 60 × 100 ms, about 6 s, until images plus placeholder glyphs reach
            // min(running, 8). Each call re-walks the tree, because PreviewDescendants is lazy.
            while (attempt < 60 && RenderedLogos().Count + GenericGlyphs().Count
                   < Math.Min(running.Count, 8))
            {
                await Task.Delay(100);
                attempt++;
            }
            await Task.Delay(200);
            surface.UpdateLayout();
            await SaveSheetPreviewAsync(surface, directory,
                "scene-app-picker-" + (dark ? "dark" : "light"));
            // The image is saved before this check so a failing run still leaves a picture. Any
            // placeholder glyph fails the run, and the message lists the recorded logo failures
            // read under their lock.
            var loaded = GenericGlyphs();
            if (loaded.Count > 0)
            {
                string failures;
                lock (appLogoFailures) failures = string.Join("; ",
                    appLogoFailures.Select(failure => failure.Key + " -> " + failure.Value));
                throw new InvalidOperationException(
                    $"{loaded.Count} running app(s) fell back to the generic glyph. {failures}");
            }
            // The accent is read from the current theme for each pass, so dark and light are each
            // compared with their own brush color.
            accent = ((SolidColorBrush)ThemeBrush("RelayAccentBrush")).Color;
            var accented = PreviewDescendants<TextBlock>(surface).Where(Accented).ToList();
            if (accented.Count != expectedTags)
                throw new InvalidOperationException(
                    $"Expected {expectedTags} scene tags in theme accent, found {accented.Count}.");
            ((IInvokeProvider)new ButtonAutomationPeer(
                (Button)PreviewElement(surface, "ComfortSheetCancel"))
                .GetPattern(PatternInterface.Invoke)).Invoke();
            await pending;
        }
        await File.WriteAllTextAsync(Path.Combine(directory,
            "scene-app-picker-checks.log"), "PASS scene app picker preview\n");
    }

    /// <summary>
    /// Walks the tree depth-first, yielding the element itself first when it matches. The walk is
    /// lazy, so each enumeration reads the live tree again.
    /// </summary>
    private static IEnumerable<T> PreviewDescendants<T>(DependencyObject element)
        where T : DependencyObject
    {
        if (element is T match) yield return match;
        var count = VisualTreeHelper.GetChildrenCount(element);
        for (var index = 0; index < count; index++)
            foreach (var descendant in PreviewDescendants<T>(
                VisualTreeHelper.GetChild(element, index))) yield return descendant;
    }

    /// <summary>Opens a comfort sheet: a centered surface with a title, an optional
    /// subtitle, the body and its actions. Returns true when the user confirms.</summary>
    private async Task<bool> ComfortSheetAsync(string title, string subtitle, UIElement body,
        string action, Button primary, Func<Task<bool>> submit = null,
        Func<bool> canSubmit = null, double width = 520d, double height = double.NaN)
    {
        // Only one sheet is tracked, so an open one is hidden before this one replaces it.
        activeComfortSheet?.Hide();
        activeComfortSheet = null;
        var cancel = DirectoryEscapeButton(L10n.T("common.cancel"));
        cancel.Name = "ComfortSheetCancel";
        primary.Name = "ComfortSheetPrimary";
        // The sheet stays 46 px inside its window each way; a short window scrolls the body.
        var room = Content.XamlRoot.Size;
        width = Math.Min(width, room.Width - 46);
        height = Math.Min(height, room.Height - 46);
        var surface = new Grid
        {
            Name = "ComfortSheetSurface", Width = width, MinWidth = width, MaxWidth = width, Height = height,
            MaxHeight = double.IsNaN(height) ? Math.Min(660, room.Height - 46) : height,
            RowSpacing = 12, Background = ThemeBrush("LayerFillBrush") as Brush,
            BorderBrush = ThemeBrush("DividerStrokeBrush") as Brush, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(24, 22, 24, 22),
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = GridLength.Auto },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = GridLength.Auto },
            },
        };
        var titleText = new TextBlock
        {
            Text = title, FontSize = 24, TextWrapping = TextWrapping.Wrap,
            Foreground = ThemeBrush("TextFillColorPrimaryBrush") as Brush,
        };
        titleText.FontFamily = new FontFamily("Segoe UI Variable Display");
        titleText.FontWeight = FontWeights.SemiBold;
        AutomationProperties.SetHeadingLevel(titleText, AutomationHeadingLevel.Level1);
        Grid.SetRow(titleText, 0);
        surface.Children.Add(titleText);
        if (!string.IsNullOrEmpty(subtitle))
        {
            var subtitleText = new TextBlock
            {
                Text = subtitle, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                Foreground = ThemeBrush("TextFillColorSecondaryBrush") as Brush,
            };
            // Subtracts the 24 px left and right padding so the subtitle wraps within the content
            // width.
            subtitleText.MaxWidth = width - 48;
            Grid.SetRow(subtitleText, 1);
            surface.Children.Add(subtitleText);
        }
        var bodyHost = new ScrollViewer { Name = "ComfortSheetScroll", Content = body, VerticalAlignment = VerticalAlignment.Stretch, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(bodyHost, 2);
        surface.Children.Add(bodyHost);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
        };
        actions.Children.Add(cancel);
        actions.Children.Add(primary);
        Grid.SetRow(actions, 3);
        surface.Children.Add(actions);
        var viewport = Content as FrameworkElement;
        var dialog = new ContentDialog
        {
            Content = surface, XamlRoot = Content.XamlRoot,
            RequestedTheme = viewport?.ActualTheme ?? ElementTheme.Default,
            Resources =
            {
                ["ContentDialogMaxWidth"] = Math.Max(width + 48, viewport?.ActualWidth ?? 0),
                ["ContentDialogMaxHeight"] = viewport?.ActualHeight > 0
                    ? viewport.ActualHeight : double.PositiveInfinity,
            },
        };
        activeComfortSheet = dialog;
        var confirmed = false;
        void Apply() => primary.IsEnabled = canSubmit?.Invoke() ?? true;
        cancel.Click += (_, _) => dialog.Hide();
        // With submit set, the button is disabled while it runs. A false result or an exception
        // (shown as a snack) re-applies canSubmit and keeps the sheet open; only success, or no
        // submit at all, confirms and hides.
        primary.Click += async (_, _) =>
        {
            if (submit is not null)
            {
                primary.IsEnabled = false;
                try
                {
                    if (!await submit())
                    {
                        Apply();
                        return;
                    }
                }
                catch (Exception error)
                {
                    Snack(error.Message);
                    Apply();
                    return;
                }
            }
            confirmed = true;
            dialog.Hide();
        };
        // HookInput presumably re-runs Apply when the body's input changes, and the immediate call
        // sets the initial enabled state.
        if (canSubmit is not null)
        {
            HookInput(dialog, Apply);
            Apply();
        }
        await dialog.ShowAsync();
        // The reference is cleared only if it still points to this dialog, so a sheet opened
        // meanwhile stays tracked. Any close other than the primary path returns false.
        if (ReferenceEquals(activeComfortSheet, dialog))
            activeComfortSheet = null;
        return confirmed;
    }

    private async Task VerifyStandPairingPreviewAsync(string directory)
    {
        if (!preview || engine is not null)
            throw new InvalidOperationException("Pairing preview must be isolated.");
        // The deep copy is put back in the finally block, so every pairing scenario written into
        // state is discarded even when a check throws.
        var original = state.DeepClone().AsObject();
        var checks = 0;
        void Check(bool passed, string check)
        {
            if (!passed) throw new InvalidOperationException("Pairing preview failed: " + check);
            checks++;
        }
        // Only the pairing section is rebuilt into a cleared Page. UpdateLayout runs synchronously
        // so that the enabled flags and status text can be read straight away.
        void ApplyCase(JsonObject scenario)
        {
            state["relayQ"] = scenario;
            Page.Children.Clear();
            QStandPairingSection();
            Root.UpdateLayout();
        }
        bool Enabled(string name) => PreviewDescendants<Button>(Page)
            .Any(button => button.Name == name && button.IsEnabled);
        string StatusText() => PreviewDescendants<TextBlock>(Page)
            .FirstOrDefault(text => text.Name == "QStandPairingStatus")?.Text ?? "";
        // Phases 1 through 5 mark pairing as active and block a new start. paired controls both
        // reconnect and the accessory's bound flag, and connected controls the accessory's link.
        // For example, Variant(2, false, false) is active with can_start false.
        JsonObject Variant(int phase, bool paired, bool connected)
        {
            var ble = new JsonObject { ["link"] = "connected", ["readiness"] = "ready" };
            ble["capturing"] = false;
            ble["streaming"] = false;
            ble["firmware_busy"] = false;
            ble["stand_pairing"] = new JsonObject
            {
                ["support"] = "supported",
                ["authority"] = true,
                ["selected"] = true,
                ["can_start"] = !(phase is >= 1 and <= 5),
                ["can_reconnect"] = paired,
                ["session"] = "7",
                ["phase"] = phase,
                ["error"] = 0,
                ["selected_id"] = 0,
                ["candidate_count"] = 2,
                ["pending"] = false,
                ["starting"] = false,
                ["cancelling"] = false,
                ["unknown"] = false,
                ["recovering"] = false,
                ["active"] = phase is >= 1 and <= 5,
                ["remaining_seconds"] = 60,
                ["candidates"] = new JsonArray(
                    new JsonObject
                    {
                        ["id"] = 1,
                        ["address"] = "XXXXXXXXXXF11",
                        ["pairable"] = true,
                        ["connected"] = false
                    },
                    new JsonObject
                    {
                        ["id"] = 2,
                        ["address"] = "XXXXXXXXXXF12",
                        ["pairable"] = true,
                        ["connected"] = false
                    }),
            };
            ble["accessories"] = new JsonArray(new JsonObject
            {
                ["id"] = 2,
                ["name"] = "Paired Stand",
                ["current"] = true,
                ["remote_type"] = 2,
                ["bound"] = paired,
                ["connected"] = connected,
                ["battery"] = 88,
                ["firmware"] = "5115108",
                ["latest"] = "",
                ["serial"] = "ffffffffffff",
                ["instruction"] = "",
                ["update_ready"] = true,
                ["updatable"] = true,
                ["slot"] = 2,
                ["gatt_role"] = "client",
            });
            return ble;
        }
        try
        {
            state["busy"] = false;
            // Every scenario is run in each of the three languages. The status check catches text
            // that still begins with its key prefix.
            foreach (var language in new[] { "zh-Hans", "en", "ja" })
            {
                L10n.SetLanguage(language);
                ApplyCase(Variant(0, false, false));
                Check(Enabled("QStandPairingOpen"), "ready can add " + language);
                Check(!StatusText().StartsWith("win.q.", StringComparison.Ordinal),
                    "status localized " + language);

                ApplyCase(Variant(0, true, false));
                Check(Enabled("QStandPairingReconnect"),
                    "offline bound stand can reconnect");
                Check(((Button)PreviewElement(Page, "QStandPairingOpen")).Content?.ToString()
                    == L10n.T("win.q.stand.replace"), "bound stand uses replace label");

                var unsupported = Variant(0, false, false);
                unsupported["stand_pairing"]!["support"] = "unsupported";
                unsupported["stand_pairing"]!["can_start"] = false;
                ApplyCase(unsupported);
                Check(!Enabled("QStandPairingOpen")
                    && StatusText() == L10n.T("win.q.stand.unsupported"),
                    "older firmware needs update");

                var offline = Variant(0, false, false);
                offline["link"] = "off";
                ApplyCase(offline);
                Check(!Enabled("QStandPairingOpen"), "offline cannot mutate");

                var ota = Variant(0, false, false);
                ota["firmware_busy"] = true;
                ApplyCase(ota);
                Check(!Enabled("QStandPairingOpen"), "OTA disables pairing");

                // In an active window both candidates must be selectable and Cancel must replace
                // Open. Clearing pairable on the first candidate must disable only that candidate.
                ApplyCase(Variant(2, false, false));
                Check(Enabled("QStandPairingCandidate1")
                    && Enabled("QStandPairingCandidate2"),
                    "multiple candidates are selectable");
                Check(!Enabled("QStandPairingOpen")
                    && Enabled("QStandPairingCancel"),
                    "active window can cancel");

                var rejected = Variant(2, false, false);
                rejected["stand_pairing"]!["candidates"]![0]!["pairable"] = false;
                ApplyCase(rejected);
                Check(!Enabled("QStandPairingCandidate1"),
                    "unauthorized candidate stays disabled");

                var unknown = Variant(3, false, false);
                unknown["stand_pairing"]!["unknown"] = true;
                ApplyCase(unknown);
                Check(StatusText() == L10n.T("win.q.stand.unknown"),
                    "lost result never shows success");

                // Phase 9 with recovering set and start blocked must offer only Reconnect.
                var recovery = Variant(9, true, false);
                recovery["stand_pairing"]!["recovering"] = true;
                recovery["stand_pairing"]!["can_start"] = false;
                ApplyCase(recovery);
                Check(!Enabled("QStandPairingOpen")
                    && Enabled("QStandPairingReconnect"),
                    "unknown commit only offers recovery");

                // Phase 6 with a bound, connected stand shows completed. The same phase with a
                // nonzero error must not.
                ApplyCase(Variant(6, true, true));
                Check(StatusText() == L10n.T("win.q.stand.completed"),
                    "confirmed pairing shows completed");
                var completedError = Variant(6, true, true);
                completedError["stand_pairing"]!["error"] = 3;
                ApplyCase(completedError);
                Check(StatusText() != L10n.T("win.q.stand.completed"),
                    "rejected action cannot show completion");
            }
            await SaveLaunchPreviewAsync(directory, "stand-pairing-completed");
            await File.WriteAllTextAsync(Path.Combine(directory,
                "stand-pairing-checks.log"), $"PASS {checks} stand pairing UI checks\n");
        }
        finally
        {
            state = original;
        }
    }

    private async Task RefreshAccountStatusAsync(bool force = false)
    {
        // Because && binds tighter than ||, the method runs only on the account page or at the
        // onboarding ending step, and only when a logged-in account is not busy or loading.
        if (preview || engine is null
            || selected != "account" && (!onboardingActive || onboardingStep != OnboardingStep.Ending)
            || Flag(state, "busy") || !Flag(state["account"], "logged_in")
            || Flag(state["account"], "loading"))
            return;
        var identity = Text(state["account"], "id", "");
        // The same identity is refreshed at most once per minute unless force is set. The time is
        // stamped before the command is sent, so calls arriving while it is in flight are skipped
        // too.
        if (!force && identity == accountRefreshIdentity
            && DateTimeOffset.UtcNow - accountRefreshedAt < TimeSpan.FromMinutes(1))
            return;
        accountRefreshIdentity = identity;
        accountRefreshedAt = DateTimeOffset.UtcNow;
        await CommandAsync("account_refresh", null, null, null);
    }

    private Button AccountNameEditButton()
    {
        var button = IconButton("\uE70F", L10n.T("auth.profile.editName"), EditAccountNameAsync);
        // In preview the button stays enabled without an engine, so the sheet can be shown.
        button.IsEnabled = (engine is not null || preview) && !Flag(state, "busy")
            && !Flag(state["account"], "loading");
        return button;
    }

    private async Task EditAccountNameAsync()
    {
        var field = Field(new TextBox
        {
            Text = Text(state["account"], "name", ""),
            PlaceholderText = L10n.T("auth.profile.nameField"),
            MaxLength = 200,
        });
        // The primary button's callback does nothing and the sheet gets no submit, so confirming
        // only closes it. The rename is sent afterwards.
        var primary = DirectoryPrimaryButton(L10n.T("common.save"), () => Task.CompletedTask);
        primary.IsEnabled = !string.IsNullOrWhiteSpace(field.Text);
        field.TextChanged += (_, _) => primary.IsEnabled = !string.IsNullOrWhiteSpace(field.Text);
        field.Loaded += (_, _) => field.Focus(FocusState.Programmatic);
        // The sheet returns when cancelled or in preview; in preview the sheet still opens but
        // nothing is sent.
        if (!await ComfortSheetAsync(L10n.T("auth.profile.editName"), "", field,
            L10n.T("common.save"), primary, width: 420d) || preview)
            return;
        await CommandAsync("account_name", "name", JsonValue.Create(field.Text.Trim()), null);
    }

    private static string AccountDate(JsonNode status, params string[] keys)
    {
        // Takes the largest value over the given keys. No keys or no positive value yields a dash.
        var seconds = keys.Select(key => Count(status, key)).DefaultIfEmpty(0L).Max();
        if (seconds <= 0) return "—";
        try
        {
            // Seconds beyond the range DateTimeOffset accepts throw ArgumentOutOfRangeException,
            // which also yields a dash. The format comes from localization and is applied with the
            // invariant culture.
            return DateTimeOffset.FromUnixTimeSeconds(seconds).ToLocalTime()
                .ToString(L10n.T("win.settings.account.dateFormat"), CultureInfo.InvariantCulture);
        }
        catch (ArgumentOutOfRangeException)
        {
            return "—";
        }
    }
}
