/*
 * Builds the access-check stage of onboarding. A fixed left column holds the title and
 * explanation. The right column holds two cards. The microphone card shows whether the key test
 * passed and has a button that opens the system microphone privacy settings. The optional vision
 * card has a toggle that reads and saves "vision_enabled" in Config.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;

namespace Relay.Settings;

/// <summary>The onboarding flow: unlock -> interactive Relay story -> access check -> finish.</summary>
public partial class MainWindow
{

    /// <summary>
    /// Uses the same 484 / star column split as the key-test stage, so the text stays in the same
    /// place between stages.
    /// </summary>
    private Grid BuildAccessStage()
    {
        var stage = new Grid();
        stage.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(484) });
        stage.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var text = new StackPanel
        {
            Spacing = 12,
            Width = 420,
            Margin = new Thickness(64, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        text.Children.Add(StoryText(L10n.T("win.onboarding.access.title"), 26, 230));
        text.Children.Add(StoryText(L10n.T("win.onboarding.access.open"), 15, 230));
        text.Children.Add(StoryText(L10n.T("win.onboarding.access.caption"), 12, 145));
        stage.Children.Add(text);
        StackPanel cards = new()
        {
            Name = "OnboardingAccessCards",
            MaxWidth = 500,
            Spacing = 12,
            Margin = new Thickness(34, 0, 44, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        StackPanel micPanel = new() { Spacing = 11, Padding = new Thickness(20) };
        Grid micHeading = new();
        micHeading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        micHeading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        micHeading.Children.Add(StoryText(L10n.T("settings.mic.title"), 16, 230));
        // Both the wording and the alpha depend on keyTestPassed: a passed test gets the brighter
        // 195 and an unchecked one the dimmer 145.
        TextBlock micStatus = StoryText(L10n.T(keyTestPassed ? "win.onboarding.access.mic.passed" : "win.onboarding.access.mic.needsCheck"), 11.5, keyTestPassed ? (byte)195 : (byte)145);
        Grid.SetColumn(micStatus, 1);
        micHeading.Children.Add(micStatus);
        micPanel.Children.Add(micHeading);
        micPanel.Children.Add(StoryText(L10n.T("win.onboarding.access.mic.caption"), 12.5, 180));
        // The button's async handler only opens the microphone privacy settings; it doesn't change
        // any state here.
        Button openMic = StoryQuietButton(L10n.T("win.onboarding.access.mic.openSettings") + "  ↗", async () =>
            await OpenMicrophonePrivacyAsync());
        openMic.Name = "OnboardingAccessMicSettings";
        openMic.HorizontalAlignment = HorizontalAlignment.Left;
        micPanel.Children.Add(openMic);
        cards.Children.Add(new Border
        {
            Name = "OnboardingMicAccessCard",
            Background = StoryWindowBrush,
            BorderBrush = White(48),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = micPanel,
        });
        StackPanel visionPanel = new() { Spacing = 11, Padding = new Thickness(20) };
        Grid visionHeading = new();
        visionHeading.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        visionHeading.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        StackPanel visionText = new() { Spacing = 3 };
        visionText.Children.Add(StoryText(L10n.T("win.onboarding.access.vision.title"), 16, 230));
        visionText.Children.Add(StoryText(L10n.T("onboarding.unlock.tag.optional"), 11, 130));
        visionHeading.Children.Add(visionText);
        // Starts from the saved "vision_enabled" flag. The empty on and off content hides the
        // switch's own labels, which is why an automation name is set below.
        ToggleSwitch toggle = new()
        {
            Name = "OnboardingVisionToggle",
            IsOn = Flag(Config, "vision_enabled"),
            OnContent = "",
            OffContent = "",
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(toggle, L10n.T("settings.context.ambientVision.title"));
        // Each toggle dims the card to 0.72 when off, or restores full opacity when on, then hands
        // the switch to SaveVisionToggle.
        toggle.Toggled += (_, _) => { visionPanel.Opacity = toggle.IsOn ? 1 : 0.72; SaveVisionToggle(toggle); };
        Grid.SetColumn(toggle, 1);
        visionHeading.Children.Add(toggle);
        visionPanel.Children.Add(visionHeading);
        visionPanel.Children.Add(StoryText(L10n.T("win.onboarding.access.vision.caption"), 12.5, 180));
        visionPanel.Children.Add(StoryText(L10n.T("win.onboarding.access.vision.offNote"), 11.5, 125));
        Border vision = new()
        {
            Name = "OnboardingVisionPanel",
            MaxWidth = 500,
            Background = StoryWindowBrush,
            BorderBrush = White(48),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = visionPanel,
        };
        cards.Children.Add(vision);
        Grid.SetColumn(cards, 1);
        stage.Children.Add(cards);
        return stage;
    }
}
