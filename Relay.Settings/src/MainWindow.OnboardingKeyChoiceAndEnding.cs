/*
 * Builds three onboarding stage pieces: the row of recommended shortcut keys, the prompt for other
 * keys with a capture-any-key option, and the ending page that greets the account and leads into
 * the product. Choice state lives in the shared flags awaitingOtherKey, capturingCustomKey and
 * otherKeyRejected, which the buttons set before calling Render to rebuild the canvas.
 * CustomKeyAdvice turns a key id into localized advice text. The ending's enter button saves the
 * first-run profile, marks onboarding done in the way that fits the session, and ends onboarding
 * once it is no longer needed.
 */
using System;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.Graphics;
using Windows.Storage;
using Windows.Storage.Pickers;

namespace Relay.Settings
{
public sealed partial class MainWindow
{
    /// <summary>
    /// Adds one borderless button per recommended key to the stage, plus a link that opens the
    /// other-key prompt.
    /// </summary>
    private void BuildKeyChoice(Grid stage)
    {
        var recommended = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        foreach (var (id, name, caption) in RecommendedKeys)
        {
            // The tuple is copied so that the click handler captures this entry's id.
            var choice = (id, name, caption);
            // no wrapping tile, just the keycap on a hover space and a quiet caption
            var cell = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, Opacity = 0.78 };
            var keycap = Keycap(name, 72, false, name.Length > 5);
            cell.Children.Add(KeycapHoverSpace(keycap));
            var captions = new StackPanel { Spacing = 5, HorizontalAlignment = HorizontalAlignment.Center };
            captions.Children.Add(new TextBlock { Text = caption, FontSize = 11.5, Foreground = White(140),
                FontWeight = Microsoft.UI.Text.FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center });
            captions.Children.Add(new TextBlock { Text = L10n.T("win.onboarding.keyTest.recommendedCaption"), FontSize = 10.5,
                Foreground = White(110), HorizontalAlignment = HorizontalAlignment.Center });
            cell.Children.Add(captions);
            var button = Button(caption, () => ChooseKeyAsync(choice.id));
            button.Name = "OnboardingKey_" + id;
            button.Content = cell;
            // A transparent background in the normal, pointer-over and pressed states leaves hover
            // feedback to the opacity and scale changes below.
            button.Background = White(0);
            button.BorderThickness = new Thickness(0);
            button.Padding = new Thickness(0);
            button.MinHeight = 0;
            button.Resources["ButtonBackgroundPointerOver"] = White(0);
            button.Resources["ButtonBackgroundPressed"] = White(0);
            // Each button owns its transform, so hovering one cap enlarges only that cap to 1.05
            // and lifts its cell from 0.78 to full opacity.
            var hover = new ScaleTransform();
            keycap.RenderTransform = hover;
            button.PointerEntered += (_, _) => { cell.Opacity = 1; hover.ScaleX = hover.ScaleY = 1.05; };
            button.PointerExited += (_, _) => { cell.Opacity = 0.78; hover.ScaleX = hover.ScaleY = 1; };
            recommended.Children.Add(button);
        }

        var block = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Spacing = 0 };
        block.Children.Add(recommended);
        // Clears any earlier rejection or capture before switching to the other-key prompt, so the
        // prompt opens in its plain state.
        var other = TextLink(L10n.T("onboarding.key.title.other"), () => { otherKeyRejected = capturingCustomKey = false; awaitingOtherKey = true; Render(); }, new Thickness(0, 18, 0, 0), White(97), true);
        other.Name = "OnboardingOtherKey";
        block.Children.Add(other);
        stage.Children.Add(block);
    }

    /// <summary>
    /// Maps a chosen key id to its localized advice; any id not listed gets the generic advice.
    /// </summary>
    private static string CustomKeyAdvice(string id) => id switch
    {
        "right_ctrl" => L10n.T("win.onboarding.keyConflict.rightCtrl"),
        "right_alt" => L10n.T("win.onboarding.keyConflict.rightAlt"),
        "ctrl_f12" => L10n.T("win.onboarding.keyConflict.ctrlF12"),
        "ctrl_win" => L10n.T("win.onboarding.keyConflict.ctrlWin"),
        "scroll_lock" => L10n.T("win.onboarding.keyConflict.scrollLock"),
        "f12" => L10n.T("win.onboarding.keyConflict.f12"),
        "caps_lock" => L10n.T("win.onboarding.customKey.capsAdvice"),
        "ctrl_shift" => L10n.T("win.onboarding.customKey.layoutAdvice"),
        "left_ctrl" => L10n.T("win.onboarding.keyConflict.leftCtrl"),
        "left_alt" => L10n.T("win.onboarding.keyConflict.leftAlt"),
        "right_shift" => L10n.T("win.onboarding.keyConflict.rightShift"),
        _ => L10n.T("win.onboarding.customKey.genericAdvice"),
    };

    /// <summary>
    /// Shows the alternative keys, a "?" tile that arms capture of the next key press, a rejection
    /// note and a cancel link.
    /// </summary>
    private void BuildOtherKeyPrompt(Grid stage)
    {
        var block = new StackPanel { Spacing = 0, HorizontalAlignment = HorizontalAlignment.Center };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 18, HorizontalAlignment = HorizontalAlignment.Center };
        foreach (var (id, name, caption) in AlternativeKeys)
        {
            var choice = (id, name, caption);
            // Every alternative cap passes true as the last Keycap argument, while the recommended
            // caps pass it only for names longer than five characters.
            var keycap = Keycap(name, 72, false, true);
            var cell = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, Opacity = 0.78 };
            cell.Children.Add(KeycapHoverSpace(keycap));
            cell.Children.Add(new TextBlock { Text = caption, FontSize = 11.5, Foreground = White(140),
                FontWeight = Microsoft.UI.Text.FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center });
            var button = Button(caption, () => ChooseKeyAsync(choice.id));
            button.Name = "OnboardingAlternative_" + id;
            button.Content = cell;
            button.Background = White(0);
            button.BorderThickness = new Thickness(0);
            button.Padding = new Thickness(0);
            button.MinHeight = 0;
            button.Resources["ButtonBackgroundPointerOver"] = White(0);
            button.Resources["ButtonBackgroundPressed"] = White(0);
            var hover = new ScaleTransform();
            keycap.RenderTransform = hover;
            button.PointerEntered += (_, _) => { cell.Opacity = 1; hover.ScaleX = hover.ScaleY = 1.05; };
            button.PointerExited += (_, _) => { cell.Opacity = 0.78; hover.ScaleX = hover.ScaleY = 1; };
            row.Children.Add(button);
        }
        // Anything the named keys do not cover: capture the next press.
        var anyKey = Keycap("?", 72, false, false);
        var customCell = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center,
            Opacity = capturingCustomKey ? 1 : 0.78 };
        customCell.Children.Add(KeycapHoverSpace(anyKey));
        customCell.Children.Add(new TextBlock { Text = L10n.T("win.onboarding.customKey.title"), FontSize = 11.5,
            Foreground = White(140), FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            HorizontalAlignment = HorizontalAlignment.Center });
        // The custom tile does no asynchronous work: it arms capture, clears any earlier
        // rejection, re-renders and returns a completed task.
        var custom = Button(L10n.T("win.onboarding.customKey.title"), () =>
        {
            capturingCustomKey = true; otherKeyRejected = false;
            Render();
            return Task.CompletedTask;
        });
        custom.Name = "OnboardingCustomKey";
        custom.Content = customCell;
        custom.Background = White(0);
        custom.BorderThickness = new Thickness(0);
        custom.Padding = new Thickness(0);
        custom.MinHeight = 0;
        custom.Resources["ButtonBackgroundPointerOver"] = White(0);
        custom.Resources["ButtonBackgroundPressed"] = White(0);
        var customHover = new ScaleTransform();
        anyKey.RenderTransform = customHover;
        custom.PointerEntered += (_, _) => { customCell.Opacity = 1; customHover.ScaleX = customHover.ScaleY = 1.05; };
        // While capture is armed, the tile stays fully opaque after the pointer leaves.
        custom.PointerExited += (_, _) => { customCell.Opacity = capturingCustomKey ? 1 : 0.78; customHover.ScaleX = customHover.ScaleY = 1; };
        row.Children.Add(custom);
        block.Children.Add(row);

        // The capture prompt appears only while capture is armed.
        if (capturingCustomKey)
            block.Children.Add(new TextBlock { Name = "OnboardingCustomPrompt",
                Text = L10n.T("win.onboarding.customKey.prompt"), FontSize = 12, Foreground = White(170),
                TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 22, 0, 0) });
        // The label is always built and stored in unsupportedKeyLabel, but it is shown only when
        // capture is armed and the last key was rejected.
        unsupportedKeyLabel = new TextBlock { Name = "OnboardingUnsupportedKey",
            Text = L10n.T("win.onboarding.customKey.unsupported"), FontSize = 11.5,
            Foreground = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xFF, 0xBB, 0x55)),
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            Visibility = capturingCustomKey && otherKeyRejected ? Visibility.Visible : Visibility.Collapsed };
        block.Children.Add(unsupportedKeyLabel);
        // Cancel clears all three other-key flags before re-rendering.
        var back = TextLink(L10n.T("common.cancel"), () => { awaitingOtherKey = capturingCustomKey = otherKeyRejected = false; Render(); }, new Thickness(0, 18, 0, 0), White(140), false);
        back.Name = "OnboardingCancelOtherKey";
        block.Children.Add(back);
        stage.Children.Add(block);
    }

    /// <summary>
    /// Builds the closing page: identity card, greeting, an optional welcome gift banner and the
    /// enter button.
    /// </summary>
    private FrameworkElement BuildEnding()
    {
        var account = state["account"];
        // Falls back from name to email to "RELAY"; a name of only spaces counts as missing.
        var name = Text(account, "name", "");
        if (string.IsNullOrWhiteSpace(name)) name = Text(account, "email", "RELAY");
        var page = new StackPanel
        {
            Spacing = 0, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, MaxWidth = 470,
        };
        var identity = AccountIdentityCard(name, Count(account, "member_no"));
        identity.Width = 470;
        page.Children.Add(identity);
        page.Children.Add(new TextBlock
        {
            Text = L10n.F("onboarding.ending.open.named", name), FontSize = 19,
            Foreground = White(242), FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            Margin = new Thickness(0, 40, 0, 0),
            TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, TextWrapping = TextWrapping.Wrap
        });
        var subscription = account?["subscription"];
        // The gift shows only for an unlimited plan from the welcome source, with the welcome flag
        // set and an expiry later than now in Unix seconds. For example, an expiry of 1 fails the
        // last test.
        if (Text(subscription, "plan", "") == "unlimited"
            && Text(subscription, "entitlement_source", "") == "welcome"
            && Flag(subscription, "is_welcome_unlimited")
            && Count(subscription, "welcome_unlimited_expires_at") > DateTimeOffset.UtcNow.ToUnixTimeSeconds())
        {
            var giftContent = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            // A 14 by 14 box holding two eight-point polygons: a large four-pointed star centred
            // at (8, 8) and a small one centred at (2, 2).
            var star = new Grid { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center };
            star.Children.Add(new Polygon
            {
                Fill = White(242),
                Points =
                [
                    new Windows.Foundation.Point(8, 2),
                    new Windows.Foundation.Point(9.5, 6.5),
                    new Windows.Foundation.Point(14, 8),
                    new Windows.Foundation.Point(9.5, 9.5),
                    new Windows.Foundation.Point(8, 14),
                    new Windows.Foundation.Point(6.5, 9.5),
                    new Windows.Foundation.Point(2, 8),
                    new Windows.Foundation.Point(6.5, 6.5),
                ],
            });
            star.Children.Add(new Polygon
            {
                Fill = White(242),
                Points =
                [
                    new Windows.Foundation.Point(2, 0),
                    new Windows.Foundation.Point(2.5, 1.5),
                    new Windows.Foundation.Point(4, 2),
                    new Windows.Foundation.Point(2.5, 2.5),
                    new Windows.Foundation.Point(2, 4),
                    new Windows.Foundation.Point(1.5, 2.5),
                    new Windows.Foundation.Point(0, 2),
                    new Windows.Foundation.Point(1.5, 1.5),
                ],
            });
            giftContent.Children.Add(star);
            giftContent.Children.Add(new TextBlock
            {
                Text = L10n.T("onboarding.depart.unlimitedGift"), FontSize = 15,
                Foreground = White(242), FontWeight = Microsoft.UI.Text.FontWeights.Medium,
                VerticalAlignment = VerticalAlignment.Center,
            });
            page.Children.Add(new Border
            {
                Name = "OnboardingUnlimitedGift",
                Child = giftContent,
                Height = 38,
                Padding = new Thickness(16, 0, 16, 0),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 14, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = White(23),
                BorderBrush = White(33),
                BorderThickness = new Thickness(1),
            });
        }
        // The profile is saved first; if that throws, the page re-renders with the error and
        // onboarding is not marked complete.
        var enter = Button(L10n.T("onboarding.depart.enter") + "  →", async () =>
        {
            try { await SaveFirstRunProfileAsync(); }
            catch (Exception error)
            {
                // The message of an InvalidOperationException is shown as is; any other failure
                // gets the generic save-failed text.
                storyError = error is InvalidOperationException ? error.Message : L10n.T("win.onboarding.profile.saveFailed");
                Render();
                return;
            }
            // With a replay account set, onboarding ends right away; preview only marks Config;
            // otherwise the flag goes through the save command.
            if (onboardingReplayAccount.Length > 0) EndOnboarding();
            else if (preview) Config!["onboarded"] = true;
            else await CommandAsync("save", "onboarded", JsonValue.Create(true));
            // Ends onboarding once NeedsOnboarding reports it is no longer needed, then re-renders
            // in either case.
            if (!NeedsOnboarding) EndOnboarding();
            Render();
        });
        enter.Name = "OnboardingEnter";
        StyleLightButton(enter, 34);
        enter.Margin = new Thickness(0, 22, 0, 0);
        enter.HorizontalAlignment = HorizontalAlignment.Center;
        page.Children.Add(enter);
        // A save error stays under the button for as long as storyError is non-empty.
        if (storyError.Length > 0) page.Children.Add(StoryText(storyError, 12, 180));
        return page;
    }
}
}
