// Code moved out of the build from src/MainWindow.OnboardingStory.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    /// <summary>
    /// Lays out a fixed 484-pixel explanation column and a star column holding the microphone and
    /// vision cards.
    /// </summary>
    private Grid BuildAccessStage()
    {
        var root = new Grid();
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(484) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var explanation = new StackPanel
        {
            Spacing = 12,
            Width = 420,
            Margin = new Thickness(64, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        explanation.Children.Add(StoryText(L10n.T("win.onboarding.access.title"), 26, 230));
        explanation.Children.Add(StoryText(L10n.T("win.onboarding.access.open"), 15, 230));
        explanation.Children.Add(StoryText(L10n.T("win.onboarding.access.caption"), 12, 145));
        root.Children.Add(explanation);

        var controls = new StackPanel
        {
            Name = "OnboardingAccessCards",
            MaxWidth = 500,
            Spacing = 12,
            Margin = new Thickness(34, 0, 44, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        var microphoneCard = new StackPanel { Spacing = 11, Padding = new Thickness(20) };
        var microphoneTitle = new Grid();
        microphoneTitle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        microphoneTitle.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        microphoneTitle.Children.Add(StoryText(L10n.T("settings.mic.title"), 16, 230));
        // In qOnboarding mode the tag reads optional; otherwise it reports the key test result.
        // The brighter alpha 195 follows keyTestPassed in both modes.
        var micState = StoryText(
            qOnboarding
                ? L10n.T("onboarding.unlock.tag.optional")
                : L10n.T(keyTestPassed ? "win.onboarding.access.mic.passed" : "win.onboarding.access.mic.needsCheck"),
            11.5,
            keyTestPassed ? (byte)195 : (byte)145);
        Grid.SetColumn(micState, 1);
        microphoneTitle.Children.Add(micState);
        microphoneCard.Children.Add(microphoneTitle);
        microphoneCard.Children.Add(StoryText(qOnboarding
            ? QT("onboarding.relayQ.permissions.mic.why")
            : L10n.T("win.onboarding.access.mic.caption"), 12.5, 180));
        // The quiet button calls OpenMicrophoneSettingsAsync, and the arrow is appended to the
        // localized label.
        var microphoneSettings = StoryQuietButton(
            L10n.T("win.onboarding.access.mic.openSettings") + "  ↗", OpenMicrophoneSettingsAsync);
        microphoneSettings.Name = "OnboardingAccessMicSettings";
        microphoneSettings.HorizontalAlignment = HorizontalAlignment.Left;
        microphoneCard.Children.Add(microphoneSettings);
        controls.Children.Add(new Border
        {
            Name = "OnboardingMicAccessCard",
            Background = StoryWindowBrush,
            BorderBrush = White(48),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = microphoneCard
        });
        var visionCard = new StackPanel
        {
            Spacing = 11,
            Padding = new Thickness(20)
        };
        var visionTitle = new Grid();
        visionTitle.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        visionTitle.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var title = new StackPanel { Spacing = 3 };
        title.Children.Add(StoryText(L10n.T("win.onboarding.access.vision.title"), 16, 230));
        title.Children.Add(StoryText(L10n.T("onboarding.unlock.tag.optional"), 11, 130));
        visionTitle.Children.Add(title);
        // The toggle starts from Config's vision_enabled. Its handler below only changes the hint
        // and re-renders and does not write Config.
        var toggle = new ToggleSwitch
        {
            Name = "OnboardingVisionToggle",
            IsOn = Flag(Config, "vision_enabled"),
            OnContent = "",
            OffContent = "",
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(toggle, L10n.T("settings.context.ambientVision.title"));
        toggle.Toggled += (_, _) =>
        {
            // Turning on shows the enabled note when ContextRefreshAvailable is true and the lock
            // note otherwise. Turning off shows the off note.
            storyHint = toggle.IsOn
                ? L10n.T(ContextRefreshAvailable ? "win.onboarding.access.vision.on" : "win.onboarding.access.vision.appleLock")
                : L10n.T("win.onboarding.access.vision.offNote");
            Render();
        };
        visionTitle.Children.Add(toggle);
        Grid.SetColumn(toggle, 1);
        visionCard.Children.Add(visionTitle);
        visionCard.Children.Add(StoryText(L10n.T("win.onboarding.access.vision.caption"), 12.5, 180));
        // The off note is also always shown as a static caption under the vision description.
        visionCard.Children.Add(StoryText(L10n.T("win.onboarding.access.vision.offNote"), 11.5, 125));
        controls.Children.Add(new Border
        {
            Name = "OnboardingVisionPanel",
            MaxWidth = 500,
            Background = StoryWindowBrush,
            BorderBrush = White(48),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = visionCard
        });
        Grid.SetColumn(controls, 1);
        root.Children.Add(controls);
        return root;
    }

    /// <summary>
    /// Keeps the click behaviour of Button(title, action) and only restyles it as a transparent,
    /// borderless, dimmer button.
    /// </summary>
    private Button StoryQuietButton(string title, Func<Task> action)
    {
        var button = Button(title, action);
        button.FontSize = 11.5;
        button.Background = White(0);
        button.Foreground = White(140);
        button.BorderThickness = new Thickness(0);
        button.Padding = new Thickness(8, 5, 8, 5);
        button.CornerRadius = new CornerRadius(8);
        return button;
    }

    private StackPanel StoryDisclosure(string title, FrameworkElement content)
    {
        // The content starts collapsed, which overrides any visibility the caller set. Each click
        // then flips it between collapsed and visible.
        content.Visibility = Visibility.Collapsed;
        var button = StoryQuietButton(title + "  ⌄", () =>
        {
            content.Visibility = content.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            // The toggle is synchronous, so it returns an already completed task to satisfy the
            // Func<Task> signature.
            return Task.CompletedTask;
        });
        button.HorizontalAlignment = HorizontalAlignment.Left;
        return new StackPanel { Spacing = 8, Children = { button, content } };
    }
}
