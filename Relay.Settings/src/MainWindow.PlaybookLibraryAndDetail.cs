/*
 * Builds the tip library list and the tip detail pages from JSON play data, and runs a
 * preview-only self-test of the tip popup. LibraryBody groups the available plays under category
 * headings, and each row calls back into a caller-supplied open action. DetailBody adapts a play
 * and passes it to BuildPlaybookDetail, which stacks the title, a demo, examples, placement text
 * and an optional navigation button. VerifyPlaybookPreviewAsync checks the play set, then drives
 * PreviewPlaybookAsync through the close, navigate, cancelled-playback, dark-theme and
 * compact-size cases, saving popups and a pass log to a directory. It restores the theme, size,
 * minimum sizes and page in every case.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Graphics;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Linq;
using Windows.UI;

namespace Relay.Settings;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Categories appear in the order of home["categories"]. A play belongs to a category when its
    /// "category" string equals the category's "id", so a play whose category matches no entry
    /// never appears, and a category with no matching plays gets no heading.
    /// </summary>
    private StackPanel LibraryBody(JsonNode home, Func<string, string, string> L, Action<JsonNode> open)
    {
        var plays = AvailablePlaybookPlays(home);
        var stack = new StackPanel
        {
            Spacing = 0,
            Margin = new Thickness(14, 16, 14, 18),
        };
        var subtitle = Label(L10n.T("win.settings.playbook.library.subtitle"), 12.5, true);
        subtitle.Margin = new Thickness(6, 0, 6, 8);
        stack.Children.Add(subtitle);
        foreach (var category in (home?["categories"] as JsonArray) ?? [])
        {
            var categoryPlays = plays.Where(p => Text(p, "category", "") == Text(category, "id", "")).ToArray();
            if (categoryPlays.Length == 0) continue;
            var heading = Label(PlaybookPlatformText(Text(category, "title", "")), 10.5, false);
            heading.Foreground = ThemeBrush("RelayTertiaryTextBrush");
            heading.FontWeight = FontWeights.SemiBold;
            heading.CharacterSpacing = 105;
            heading.Margin = new Thickness(6, 14, 6, 6);
            stack.Children.Add(heading);
            var group = new StackPanel();
            foreach (var play in categoryPlays)
            {
                // A divider is added only before the second and later rows, so a group of three
                // rows gets two one-pixel borders and never a leading or trailing line.
                if (group.Children.Count > 0) group.Children.Add(new Border
                {
                    Height = 1,
                    Margin = new Thickness(14, 0, 14, 0),
                    Background = ThemeBrush("RelayDividerBrush"),
                });
                // open is null-checked when the row is clicked, not when it is built, so a null
                // open produces rows that do nothing.
                var row = PlayRow(play, () => open?.Invoke(play), true);
                // The element name is built from the play id, for example
                // "PlaybookPlay_voiceEdit", so tests and automation can locate a specific row.
                row.Name = "PlaybookPlay_" + Text(play, "id", "");
                AutomationProperties.SetName(row, L10n.F("win.settings.playbook.row.accessibilityLabel",
                    Text(play, "title", ""), Text(play, "value", "")));
                group.Children.Add(row);
            }
            stack.Children.Add(HomeSurface(group, new Thickness(0)));
        }
        return stack;
    }

    /// <summary>
    /// The navigate callback runs close before NavigateTo, so the popup is dismissed before the
    /// page changes. The demo animates only outside preview, and the built demo is discarded here.
    /// </summary>
    private StackPanel DetailBody(JsonNode play, Func<string, string, string> L, Action? close = null) =>
        BuildPlaybookDetail(AdaptPlaybookValue(play), L, destination =>
        {
            close?.Invoke();
            NavigateTo(destination);
        }, !preview, out _);

    private StackPanel BuildPlaybookDetail(JsonNode play, Func<string, string, string> L, Action<string> navigate,
        bool animateDemo, out PlaybookDemo demo)
    {
        var stack = new StackPanel
        {
            Spacing = 0,
            Margin = new Thickness(24, 16, 24, 28),
        };
        var title = Label(Text(play, "title", ""), 21, false);
        title.FontWeight = FontWeights.SemiBold;
        stack.Children.Add(title);
        var value = Label(Text(play, "value", ""), 13, true);
        value.Margin = new Thickness(0, 5, 0, 0);
        stack.Children.Add(value);

        // The demo is handed back through the out parameter so that callers who need to drive or
        // inspect its playback can keep it.
        demo = new PlaybookDemo(play, L, animateDemo);
        demo.Surface.Margin = new Thickness(0, 18, 0, 0);
        stack.Children.Add(demo.Surface);

        var intro = Label(Text(play, "intro", ""), 12.5, true);
        intro.LineHeight = 19;
        intro.Margin = new Thickness(0, 14, 0, 0);
        stack.Children.Add(intro);

        // The examples section is added only for a non-empty examples array, and its heading falls
        // back to the localized default when the play has no examplesTitle.
        if (play?["examples"] is JsonArray examples && examples.Count > 0)
        {
            stack.Children.Add(PlaybookSectionLabel(Text(play, "examplesTitle", L10n.T("home.say.section.examples"))));
            var list = new StackPanel { Spacing = 7 };
            foreach (var example in examples)
            {
                // Every "%@" in the quote template is replaced by the example text, and a null
                // example becomes an empty string. For example, a template of "%@" in quotes with
                // the example hi yields hi in quotes.
                var quoted = L("say.quoted", L10n.T("home.say.quoted"))
                    .Replace("%@", example?.GetValue<string>() ?? "");
                list.Children.Add(HomeSurface(Label(quoted, 13, false), new Thickness(12, 9, 12, 9)));
            }
            stack.Children.Add(list);
        }

        var where = Text(play, "where", "");
        if (!string.IsNullOrEmpty(where))
        {
            stack.Children.Add(PlaybookSectionLabel(L("say.section.where", L10n.T("home.say.section.where"))));
            var whereLabel = Label(where, 12.5, true);
            whereLabel.LineHeight = 18;
            stack.Children.Add(whereLabel);
        }

        var destination = Text(play, "destination", "");
        // The button appears only for these four destinations and only with a non-empty action.
        // Any other destination shows no button even when action text exists.
        if (destination is "general" or "memory" or "people" or "scenes")
        {
            var action = Text(play, "action", "");
            if (!string.IsNullOrEmpty(action))
            {
                var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
                var actionLabel = Label(action, 12.5, false);
                actionLabel.Foreground = PlaybookBrush(255, 255, 255, 255);
                content.Children.Add(actionLabel);
                content.Children.Add(new FontIcon
                {
                    Glyph = "\uE72A",
                    FontSize = 10,
                    Foreground = PlaybookBrush(255, 255, 255, 255),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                // The fixed name "PlaybookNavigate" gives tests and automation a stable handle on
                // the button.
                var button = new Button
                {
                    Name = "PlaybookNavigate",
                    Content = content,
                    Height = 34,
                    MinHeight = 0,
                    Background = ThemeBrush("RelayBlueBrush"),
                    Foreground = PlaybookBrush(255, 255, 255, 255),
                    BorderThickness = new Thickness(0),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(14, 0, 14, 0),
                    Margin = new Thickness(0, 12, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                };
                // Overriding the pointer-over and pressed resources keeps the button blue with
                // white text in every state, instead of the default button visuals.
                button.Resources["ButtonBackgroundPointerOver"] = ThemeBrush("RelayBlueBrush");
                button.Resources["ButtonBackgroundPressed"] = ThemeBrush("RelayBlueBrush");
                button.Resources["ButtonForegroundPointerOver"] = PlaybookBrush(255, 255, 255, 255);
                button.Resources["ButtonForegroundPressed"] = PlaybookBrush(255, 255, 255, 255);
                AutomationProperties.SetName(button, action);
                button.Click += (_, _) => navigate(destination);
                stack.Children.Add(button);
            }
        }
        return stack;
    }

    private static TextBlock PlaybookSectionLabel(string text)
    {
        var label = Label(text, 10.5, false);
        label.FontWeight = FontWeights.SemiBold;
        label.Foreground = ThemeBrush("RelayTertiaryTextBrush");
        label.CharacterSpacing = 115;
        label.Margin = new Thickness(0, 18, 0, 8);
        return label;
    }

    /// <summary>
    /// The parameters are ordered red, green, blue, then alpha, unlike Color.FromArgb, which takes
    /// alpha first. Alpha defaults to fully opaque.
    /// </summary>
    private static SolidColorBrush PlaybookBrush(byte r, byte g, byte b, byte alpha = 255) =>
        new SolidColorBrush(Color.FromArgb(alpha, r, g, b));

    private async Task VerifyPlaybookPreviewAsync(string directory)
    {
        // The self-test runs only in preview mode with no engine attached, so its popup and
        // navigation actions never reach live data.
        if (!preview || engine != null)
            throw new InvalidOperationException("Playbook tests require isolated preview data.");
        int checks = 0;
        // Expect throws with its description on the first failed check. As a result, checks counts
        // only the checks that passed before the log is written.
        void Expect(bool result, string description)
        {
            if (!result) throw new InvalidOperationException(description);
            checks++;
        }
        var plays = AvailablePlaybookPlays(state["home"]);
        // The serialized home data is saved here so the end of the test can prove that no
        // rendering step changed the shared data.
        string originalContract = state["home"]?.ToJsonString();
        var expectedIds = new[]
        {
            "intentCorrection", "voiceEdit", "regionCapture", "messageSplit", "peopleTone"
        };
        Expect(plays.All(IsSupportedPlaybookPlay), "advanced actions are excluded");
        Expect(plays.All(p =>
        {
            var id = Text(p, "id", "");
            return id != "customSkill" && id != "codingAgent";
        }), "Skills and Coding Agent are hidden");
        Expect(expectedIds.All(id => plays.Any(p =>
            Text(p, "id", "") == id && !Text(p, "title", "").Contains("TODO_", StringComparison.Ordinal)
            && !Text(p, "action", "").Contains("TODO_", StringComparison.Ordinal)
            && Text(p, "intro", "").Contains("智能纠错", StringComparison.Ordinal))),
            "full preview contract is available (pass --preview-contract windows/generated/mac_contract.json)");
        // No play's serialized JSON may contain the given fixed phrase anywhere.
        Expect(plays.All(p => !(p?.ToJsonString() ?? "").Contains("需要屏幕录制权限", StringComparison.Ordinal)),
            "Mac-only screen permission copy is removed");

        var oldTheme = Root.RequestedTheme;
        var oldSize = Root.XamlRoot.Size;
        var oldPage = selected;
        // The scale converts the logical sizes used here into the physical pixels that
        // ResizeClient takes. For example, 1000 by 720 at a scale of 1.5 becomes 1500 by 1080.
        var scale = Root.XamlRoot.RasterizationScale;
        var presenter = AppWindow.Presenter as OverlappedPresenter;
        int? oldMinimumWidth = presenter?.PreferredMinimumWidth;
        int? oldMinimumHeight = presenter?.PreferredMinimumHeight;
        try
        {
            Root.RequestedTheme = ElementTheme.Light;
            AppWindow.ResizeClient(new SizeInt32((int)(1000 * scale), (int)(720 * scale)));
            // Each short delay gives layout time to settle after a theme or size change, before
            // the next popup is opened and saved.
            await Task.Delay(100);
            // The test opens the popup with a null play id, expects a Close result and no
            // remaining active session, and saves the popup under "playbook-close".
            var close = await PreviewPlaybookAsync(null,
                session => SavePlaybookPopupAsync(session, directory, "playbook-close"));
            Expect(close.Action == PlaybookAction.Close && activePlaybook == null,
                "Close ends the popup without reopening the library");
            // Navigating from the people tip must end the session and switch the selected page to
            // "people" without reopening the library.
            var navigationResult = await PreviewPlaybookAsync("peopleTone",
                session => SavePlaybookPopupAsync(session, directory, "playbook-navigate"));
            await Task.Delay(100);
            Expect(navigationResult.Action == PlaybookAction.Navigate
                && navigationResult.Destination == "people" && selected == "people"
                && activePlaybook == null,
                "Navigate changes page after closing and never opens another library");

            NavigateTo("home");
            PlaybookDemo? closingDemo = null;
            Task? closingPlayback = null;
            // The session callback starts the demo's playback verification and returns after a 1
            // ms delay, so the popup closes while playback is still running.
            async Task AbortPlaybackAsync(PlaybookSession session)
            {
                closingDemo = session.Demo;
                closingPlayback = closingDemo.ReplayAsync();
                await Task.Delay(1);
            }
            await PreviewPlaybookAsync("voiceEdit", AbortPlaybackAsync, animateDemo: true);
            Expect(activePlaybook == null, "closing active playback cancels its popup session");
            // The 2000 ms delay caps the wait. Awaiting the playback task again afterward
            // re-raises any exception it ended with.
            Expect(closingPlayback != null && await Task.WhenAny(closingPlayback, Task.Delay(2000)) == closingPlayback,
                "closing the popup promptly completes the cancelled playback task");
            await closingPlayback!;
            Expect(closingDemo != null && !closingDemo.IsAnimating && closingDemo.PlaybackError == null,
                "closed demo has no active animation or playback error");

            // Compact light, wide dark, and third-party minimum sizes must all
            // preserve the full Mac-derived explanation/example contract.
            Root.RequestedTheme = ElementTheme.Dark;
            await Task.Delay(100);
            await PreviewPlaybookAsync("intentCorrection",
                session => SavePlaybookPopupAsync(session, directory, "playbook-dark"));
            Root.RequestedTheme = ElementTheme.Light;
            if (presenter != null)
            {
                // The preferred minimum size is lowered to 420 by 420 before the resize, so a
                // larger preferred minimum does not hold the window above the 520 by 560 compact
                // size.
                presenter.PreferredMinimumWidth = (int)(420 * scale);
                presenter.PreferredMinimumHeight = (int)(420 * scale);
            }
            AppWindow.ResizeClient(new SizeInt32((int)(520 * scale), (int)(560 * scale)));
            await Task.Delay(150);
            await PreviewPlaybookAsync("regionCapture",
                session => SavePlaybookPopupAsync(session, directory, "playbook-compact"));

            Expect(state["home"]?.ToJsonString() == originalContract,
                "rendering adapters never mutate the shared Mac contract");
            // The log is written only after every check has passed, because any failure throws
            // before reaching this point.
            File.WriteAllText(Path.Combine(directory, "playbook-interaction-checks.log"),
                $"PASS {checks} Playbook popup checks\n" +
                "No engine, clipboard, microphone, text injection, or external app operations.\n");
        }
        finally
        {
            // Any popup still open is closed first. Minimum sizes are restored to the values the
            // presenter reported, including unset ones, and the original size is converted back
            // with the same scale before the original page is reopened.
            activePlaybook?.Close();
            if (presenter != null)
            {
                presenter.PreferredMinimumWidth = oldMinimumWidth;
                presenter.PreferredMinimumHeight = oldMinimumHeight;
            }
            Root.RequestedTheme = oldTheme;
            AppWindow.ResizeClient(new SizeInt32((int)(oldSize.Width * scale), (int)(oldSize.Height * scale)));
            NavigateTo(oldPage);
        }
    }

    /// <summary>
    /// The title comes first, then a blank line, then the paragraphs separated by blank lines. For
    /// example, title A with paragraphs x and y gives "A\n\nx\n\ny". A missing paragraphs array
    /// leaves the title followed by two newlines.
    /// </summary>
    private static string PortraitText(JsonNode version) =>
        Text(version, "title", "") + "\n\n" + string.Join("\n\n",
            (version["paragraphs"] as JsonArray ?? []).Select(p => p?.GetValue<string>() ?? ""));
}
