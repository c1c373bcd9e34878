/*
 * Extends the settings window with handlers that either act locally or go through CommandAsync and
 * SendAsync, which live elsewhere in this partial class. The preview and onboardingDemo flags
 * limit side effects: in preview the microphone shortcut does nothing, and in either mode the
 * vision toggle writes only to Config. Both clipboard copies switch a button's caption for two
 * seconds and then put it back. The two nested check classes count conditions that hold and throw
 * InvalidOperationException on the first one that fails. The playbook checks drive a live popup
 * through PlaybookSession, and RunPlaybookInspection turns any exception into InspectionError and
 * closes the session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Relay.Settings;

/// <summary>
/// Account page actions, vision and microphone shortcuts, story detail rows,
/// picker row predicates, and the playbook popup and sidebar self-checks.
/// </summary>
public partial class MainWindow : Window
{
    private async Task OpenMicrophonePrivacyAsync()
    {
        // In preview the Settings app is never opened, and the task completes without launching
        // anything.
        if (preview) return;
        // The ms-settings scheme opens the Windows Settings app on its microphone privacy page;
        // the launch result is ignored.
        await Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-microphone"));
    }

    private async void SaveVisionToggle(ToggleSwitch toggle)
    {
        // Nothing is saved when the switch already matches the stored flag, so setting IsOn back
        // to the stored value at the end finds nothing to save.
        if (toggle.IsOn == Flag(Config, "vision_enabled")) return;
        // Previews and the onboarding demo keep the change local.
        if (preview || onboardingDemo)
        {
            Config["vision_enabled"] = toggle.IsOn;
            return;
        }
        // Config is read again after this await, so whatever the command left in vision_enabled
        // decides the final state.
        await CommandAsync("save", "vision_enabled", JsonValue.Create(toggle.IsOn), null);
        // If the save did not take, for example the user switched on but vision_enabled stayed
        // false, the switch snaps back to the stored value.
        if (toggle.IsOn != Flag(Config, "vision_enabled"))
        {
            toggle.IsOn = Flag(Config, "vision_enabled");
        }
    }

    /// <summary>
    /// Every row is followed by its own 1-pixel divider, including the last row; the label column
    /// is fixed at 48 pixels and the value fills the rest.
    /// </summary>
    private void AddStoryRow(StackPanel rows, string label, string value)
    {
        var row = new Grid { Padding = new Thickness(12, 7, 12, 7) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(48) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.Children.Add(StoryText(label, 11.5, 132));
        var valueText = StoryText(value, 12, 235);
        // Long values stay on one line and end in an ellipsis instead of making the row taller.
        valueText.TextTrimming = TextTrimming.CharacterEllipsis;
        valueText.TextWrapping = TextWrapping.NoWrap;
        Grid.SetColumn(valueText, 1);
        row.Children.Add(valueText);
        rows.Children.Add(row);
        // The divider's 12-pixel insets line up with the row's horizontal padding.
        rows.Children.Add(new Border { Height = 1, Background = White(28), Margin = new Thickness(12, 0, 12, 0) });
    }

    private void SelectStoryEditorOnLoad(TextBox editor)
    {
        // Runs at most once per pending request, and only while StoryResult has no rewritten text;
        // clearing the flag stops later calls from taking focus again.
        if (storyEditAutoSelectPending && Text(StoryResult, "rewritten", "").Length == 0)
        {
            editor.Focus(FocusState.Programmatic);
            editor.SelectAll();
            storyEditAutoSelectPending = false;
        }
    }

    /// <summary>
    /// Started without awaiting, so a failure from inspect is stored on the session and the session
    /// is closed instead of being raised on the UI synchronization context.
    /// </summary>
    private static async void RunPlaybookInspection(PlaybookSession session, Func<PlaybookSession, Task> inspect)
    {
        try
        {
            await inspect(session);
        }
        catch (Exception ex)
        {
            session.InspectionError = ex;
            session.Close();
        }
    }

    private Task SendAccountActionAsync(JsonNode? generation, string action, JsonNode? version = null)
    {
        var request = new JsonObject { ["action"] = action };
        // Both fields are deep-cloned because a JsonNode can belong to only one parent, and each
        // becomes JSON null when its source is missing.
        request["account_generation"] = generation?.DeepClone();
        request["generated_at"] = version?["generated_at"]?.DeepClone();
        return SendAsync(request);
    }

    /// <summary>
    /// A retry passes no version, so generated_at is sent as null.
    /// </summary>
    private Task RetryPortraitAsync(JsonNode? generation) => SendAccountActionAsync(generation, "portrait_retry");

    private async Task CopyPortraitAsync(JsonObject version, Button copy)
    {
        // Any exception while filling the clipboard, updating the caption or waiting opens the
        // Notice bar with the copy-failed title.
        try
        {
            var package = new DataPackage();
            package.SetText(PortraitText(version));
            Clipboard.SetContent(package);
            copy.Content = L10n.T("common.copied");
            // A second click within these two seconds starts its own timer, and the earlier timer
            // restores the label first.
            await Task.Delay(2000);
            copy.Content = L10n.T("home.portrait.copy");
        }
        catch
        {
            Notice.Title = L10n.T("win.settings.share.copyFailed");
            Notice.IsOpen = true;
        }
    }

    private static bool IsSavedChoiceRow(RelayPicker picker, string savedKey, Button row)
    {
        if (row.Tag is not Choice choice) return false;
        // A saved key that matches an option id selects that option's row; any other key selects
        // the row whose Choice id is __custom__. With options a and b and saved key z, only the
        // __custom__ row matches. Rows without a Choice tag never match.
        return choice.Id == (picker.Options.Any(option => option.Id == savedKey) ? savedKey : "__custom__");
    }

    /// <summary>
    /// The cast throws if the row content is not a Grid, and Single throws unless the Grid holds
    /// exactly one FontIcon.
    /// </summary>
    private static bool ShowsCheckOnlyOnCurrent(Button row, Button current)
        => ((Grid)row.Content).Children.OfType<FontIcon>().Single().Visibility
            == (row == current ? Visibility.Visible : Visibility.Collapsed);

    private static bool ShowsReleaseNote(IEnumerable<string> shown, ReleaseNote item)
        => shown.Contains(item.Title) && shown.Contains(item.Body);

    private static TypedEventHandler<object, WindowEventArgs> CompleteWhenClosed(TaskCompletionSource finished)
        => (_, _) => finished.TrySetResult();

    /// <summary>
    /// Sign-in uses the same command path as save and logout, with no key, value or extra argument.
    /// </summary>
    private Task SignInAsync() => CommandAsync("login", null, null, null);

    private async Task OpenAccountPageAsync() => await OpenAccountWebsiteAsync("account");

    /// <summary>Side-by-side account cards on wide windows; stacked below
    /// 650 pixels, with the details card taking its own row.</summary>
    private static void LayoutAccountColumns(Grid columns, Border details, SizeChangedEventArgs args)
    {
        // At width 600 the second column collapses to zero, the details card moves to row 1,
        // column 0, the spacing turns vertical, and the height is left to layout with a 228-pixel
        // minimum.
        var narrow = args.NewSize.Width < 650;
        columns.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        columns.ColumnSpacing = narrow ? 0 : AccountCardSpacing;
        columns.RowSpacing = narrow ? AccountCardSpacing : 0;
        Grid.SetColumn(details, narrow ? 0 : 1);
        Grid.SetRow(details, narrow ? 1 : 0);
        details.MinHeight = narrow ? 228 : 0;
        // On wide windows the card is 62.5% of one column's width; at 1000 pixels wide that is
        // (1000 − AccountCardSpacing) / 2 × 0.625. Math.Max stops the height from going negative.
        details.Height = narrow ? double.NaN : Math.Max(0, (args.NewSize.Width - AccountCardSpacing) / 2 * 0.625);
    }

    private async Task ConfirmSignOutAsync()
    {
        // XamlRoot and theme come from Root, so the dialog opens over this window and matches its
        // theme; Cancel is the default button, so Enter does not sign out.
        var dialog = new ContentDialog
        {
            XamlRoot = Root.XamlRoot,
            RequestedTheme = Root.ActualTheme,
            Title = L10n.T("auth.signOut.title"),
            Content = L10n.T("win.settings.account.signOut.message"),
            PrimaryButtonText = L10n.T("auth.signOut.action"),
            CloseButtonText = L10n.T("common.cancel"),
            DefaultButton = ContentDialogButton.Close,
        };
        // Cancel, Escape or any other result than the primary button leaves the user signed in.
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        await CommandAsync("logout", null, null, null);
    }

    private static async Task CopyUserIdAsync(JsonNode? account, Button copy)
    {
        var package = new DataPackage();
        package.SetText(Text(account, "id", ""));
        Clipboard.SetContent(package);
        copy.Content = L10n.T("common.copied");
        await Task.Delay(2000);
        copy.Content = L10n.T("auth.profile.copyUserId");
    }

    /// <summary>
    /// Checks equals the number of conditions that held before the first failure, because a failing
    /// condition throws instead of counting.
    /// </summary>
    private sealed class UiSmokeChecks
    {
        private readonly MainWindow window;

        public int Checks { get; private set; }

        public UiSmokeChecks(MainWindow window)
        {
            this.window = window;
        }

        public void Check(bool condition, string description)
        {
            if (!condition)
            {
                throw new InvalidOperationException("UI smoke test: " + description);
            }
            Checks++;
        }

        /// <summary>
        /// A nested class can read the window's private sidebarButtons.
        /// </summary>
        public bool IsSidebarVisible(string id) => window.sidebarButtons[id].Visibility == Visibility.Visible;
    }

    /// <summary>Checks run against the real playbook popup: sizes, catalog
    /// entries, reduced-motion and animated playback, Replay and Back.</summary>
    private sealed class PlaybookUiChecks
    {
        private readonly MainWindow window;
        private readonly List<JsonNode> plays;
        private readonly string directory;

        public int Checks { get; private set; }
        /// <summary>
        /// Only InspectVoiceEditAsync sets these two. It keeps the demo and its replay playback
        /// just before the session closes, so both can still be read afterwards.
        /// </summary>
        public PlaybookDemo? ClosingDemo { get; private set; }
        public Task? ClosingPlayback { get; private set; }

        public PlaybookUiChecks(MainWindow window, List<JsonNode> plays, string directory)
        {
            this.window = window;
            this.plays = plays;
            this.directory = directory;
        }

        public void Check(bool condition, string description)
        {
            if (!condition)
            {
                throw new InvalidOperationException("Playbook UI check: " + description);
            }
            Checks++;
        }

        public bool HasPlay(string id) => plays.Any(play => Text(play, "id", "") == id);

        private string FinalResult(string id)
            => Text((plays.First(play => Text(play, "id", "") == id)?["demo"] as JsonArray)?.LastOrDefault(), "result", "");

        public async Task InspectLibraryAsync(PlaybookSession session)
        {
            // The short delays let the popup load and render before its visual tree is read.
            await Task.Delay(120);
            Check(session.Dialog.IsLoaded && session.Surface.IsLoaded, "the real ContentDialog surface is loaded");
            // Sizes only need to be within 2 pixels of 580 by 660.
            Check(Math.Abs(session.Surface.ActualWidth - 580) < 2 && Math.Abs(session.Surface.ActualHeight - 660) < 2,
                "normal popup is 580 by 660");
            Check(PreviewElement(session.Surface, "PlaybookPlay_customSkill") == null
                && PreviewElement(session.Surface, "PlaybookPlay_codingAgent") == null,
                "advanced entries have no rendered buttons");
            await SavePlaybookPopupAsync(session, directory, "library");
            // Each basic play is opened from the catalog, checked in reduced motion, replayed
            // once, captured, and left with Back; these four Back clicks are what BackCount must
            // total afterwards.
            foreach (var id in new[] { "intentCorrection", "voiceEdit", "regionCapture", "messageSplit" })
            {
                var entry = PreviewElement(session.Surface, "PlaybookPlay_" + id) as Button;
                Check(entry != null, id + " has a basic catalog entry");
                ClickButton(entry!);
                await Task.Delay(100);
                Check(session.SelectedPlayId == id, "catalog row opens " + id + " inside the same popup");
                var demo = session.Demo;
                await demo.CurrentPlayback;
                var expected = FinalResult(id);
                // In reduced motion, playback must finish without animating, show the last demo
                // step's result and report no error.
                Check(demo.ReducedMotion && !demo.IsAnimating && demo.DisplayedResult == expected && demo.PlaybackError == null,
                    id + " deterministic reduced-motion result matches the real contract");
                var replayCount = demo.ReplayCount;
                ClickButton(demo.ReplayButton);
                await Task.Delay(50);
                await demo.CurrentPlayback;
                // Replay must add exactly one to ReplayCount and show the same final result again.
                Check(demo.ReplayCount == replayCount + 1 && demo.DisplayedResult == expected, id + " Replay uses the displayed play");
                // The messageSplit capture is saved under messages; every other capture uses its
                // id.
                await SavePlaybookPopupAsync(session, directory, id == "messageSplit" ? "messages" : id);
                ClickButton(session.BackButton);
                await Task.Delay(70);
                Check(session.SelectedPlayId.Length == 0 && session.Demo == null, "Back returns to the existing library and stops playback");
            }
            Check(session.BackCount == 4, "all four Back transitions were retained in one session");
            // A detail view is opened again first, so Close is clicked from a detail view rather
            // than from the library.
            session.OpenDetail("intentCorrection");
            await Task.Delay(60);
            ClickButton(session.CloseButton);
        }

        public async Task InspectNavigateAsync(PlaybookSession session)
        {
            await Task.Delay(100);
            var navigate = PreviewElement(session.Surface, "PlaybookNavigate") as Button;
            Check(navigate != null, "basic destination still exposes its settings button");
            ClickButton(navigate!);
        }

        public async Task InspectDarkAsync(PlaybookSession session)
        {
            await Task.Delay(100);
            Check(session.Dialog.RequestedTheme == ElementTheme.Dark, "the popup explicitly follows the dark app theme");
            await SavePlaybookPopupAsync(session, directory, "dark");
            session.Close();
        }

        public async Task InspectNarrowAsync(PlaybookSession session)
        {
            await Task.Delay(100);
            var viewport = window.Root.XamlRoot.Size;
            // The popup must leave at least 30 pixels of width and 38 of height inside the
            // viewport, and be smaller than 580 by 660 in both directions.
            Check(session.Surface.ActualWidth <= viewport.Width - 30 && session.Surface.ActualHeight <= viewport.Height - 38,
                "small popup stays inside the available viewport");
            Check(session.Surface.ActualWidth < 580 && session.Surface.ActualHeight < 660,
                "small-window popup actually contracts in both dimensions");
            await SavePlaybookPopupAsync(session, directory, "narrow");
            session.Close();
        }

        public async Task InspectVoiceEditAsync(PlaybookSession session)
        {
            await Task.Delay(100);
            var demo = session.Demo;
            var running = demo.CurrentPlayback;
            // Waits at most 14 seconds; if the timer finishes first, the check throws before the
            // playback is awaited.
            var first = await Task.WhenAny(running, Task.Delay(14000));
            Check(first == running, "multi-turn demo completes within its bounded local timeline");
            await running;
            // VisibleTurnIndex 1 is the second turn; the failure message carries the demo's state
            // to help find the cause.
            Check(demo.VisibleTurnIndex == 1 && !demo.IsAnimating && demo.PlaybackError == null,
                "voiceEdit completes both turns without an engine call; "
                + $"turn={demo.VisibleTurnIndex}, animating={demo.IsAnimating}, reducedMotion={demo.ReducedMotion}, "
                + $"replays={demo.ReplayCount}, loaded={demo.Surface.IsLoaded}, samePlayback={running == demo.CurrentPlayback}, "
                + $"result={demo.DisplayedResult}, error={demo.PlaybackError}");
            Check(demo.DisplayedResult == FinalResult("voiceEdit"), "animated voiceEdit retains the complete second-turn result");
            var previousReplayCount = demo.ReplayCount;
            ClickButton(demo.ReplayButton);
            await Task.Delay(80);
            // Shortly after Replay, an animated demo must be back at turn 0; in reduced motion the
            // turn index is not checked.
            Check(demo.ReplayCount == previousReplayCount + 1 && (demo.ReducedMotion || demo.VisibleTurnIndex == 0),
                "Replay restarts the multi-turn timeline");
            ClosingDemo = demo;
            ClosingPlayback = demo.CurrentPlayback;
            session.Close();
        }
    }
}
