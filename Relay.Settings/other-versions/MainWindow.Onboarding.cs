// Code moved out of the build from src/MainWindow.Onboarding.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    private void RenderOnboarding()
    {
        // Every render clears the pending single key and the held-key set, so no key pressed
        // before the rebuild can complete a choice or stay held.
        pendingSingleKey = null;
        onboardingPressedKeys.Clear();
        if (!onboardingActive)
        {
            // On first entry, while eligibility is still pending, only a spinner is shown and
            // onboarding does not start; the next render checks again.
            if (WaitingForQEligibility())
            {
                GateHost.Child = new ProgressRing { IsActive = true, Width = 32, Height = 32 };
                GateHost.Visibility = Visibility.Visible;
                return;
            }
            // Starting always begins at KeyTest with no key chosen and a freshly initialized
            // story.
            onboardingActive = true;
            onboardingStep = OnboardingStep.KeyTest;
            keyChosen = awaitingOtherKey = capturingCustomKey = keyTestPassed = false;
            InitializeStory();
        }
        // Demo mode marks the key as chosen and tested on every render, which lets KeyTest
        // advance.
        if (onboardingDemo)
        {
            keyChosen = keyTestPassed = true;
        }

        // The canvas keeps a fixed 1100×760 design size, and the Viewbox set near the end scales
        // it uniformly to the host.
        Grid root = new() { Name = "OnboardingCanvas", Width = 1100, Height = 760, RequestedTheme = ElementTheme.Dark };
        captureHintLabel = null;
        unsupportedKeyLabel = null;
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(72) });

        // Ending uses a narrower glow centered at (550, 349.6); other steps center it at (775,
        // 371). For example, width 700 gives a left of 425 and a top of 91.
        bool ending = onboardingStep == OnboardingStep.Ending;
        int glowWidth = ending ? 620 : 700;
        int glowHeight = 560;
        Canvas haloCanvas = new()
        {
            IsHitTestVisible = false,
            Clip = new RectangleGeometry { Rect = new Rect(0, 0, 1100, 760) },
        };
        Grid.SetRowSpan(haloCanvas, 2);
        root.Children.Add(haloCanvas);

        haloTransform = new ScaleTransform();
        Grid glow = new()
        {
            Width = glowWidth,
            Height = glowHeight,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = haloTransform,
        };
        halo = glow;
        haloCanvas.Children.Add(glow);
        Canvas.SetLeft(glow, (ending ? 550 : 775) - glowWidth / 2.0);
        Canvas.SetTop(glow, (ending ? 349.6 : 371.0) - glowHeight / 2.0);

        RadialGradientBrush glowBrush = new();
        glowBrush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(255, 8, 45, 177), Offset = 0 });
        glowBrush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(255, 3, 19, 75), Offset = 0.514 });
        glowBrush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(255, 4, 0, 16), Offset = 0.947 });
        glowBrush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0, 4, 0, 16), Offset = 1 });
        glowBrush.Center = new Point(0.5, 0.5);
        glowBrush.GradientOrigin = new Point(0.5, 0.5);
        glowBrush.RadiusX = 0.5;
        glowBrush.RadiusY = 0.5;
        glow.Children.Add(new Ellipse { Fill = glowBrush });

        RadialGradientBrush coreBrush = new()
        {
            Center = new Point(0.5, 0.5),
            GradientOrigin = new Point(0.5, 0.5),
            RadiusX = 0.32,
            RadiusY = 0.32,
        };
        coreBrush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(153, 41, 82, 255) });
        coreBrush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0, 41, 82, 255), Offset = 1 });
        haloCore = new Ellipse { Opacity = 0, Fill = coreBrush };
        glow.Children.Add(haloCore);

        // Tick is attached only once across renders, because haloTimer is a field reused by every
        // rebuilt tree. The timer runs only when system animations are enabled.
        if (!haloWired)
        {
            haloWired = true;
            haloTimer.Tick += (_, _) => AnimateHalo();
        }
        if (new UISettings().AnimationsEnabled)
        {
            haloTimer.Start();
        }
        else
        {
            haloTimer.Stop();
        }

        Image logo = new()
        {
            Width = 60.5,
            Height = 22,
            Margin = new Thickness(64, 58, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Source = new SvgImageSource(new Uri("ms-appx:///Assets/RelayLockupDark.svg")),
        };
        AutomationProperties.SetName(logo, "Relay");
        Grid.SetRowSpan(logo, 2);
        root.Children.Add(logo);

        // Each step picks its builder here, and every story step falls through to BuildStoryStage.
        FrameworkElement stage = onboardingStep switch
        {
            OnboardingStep.KeyTest => QForkScreen ? QOnboardingWelcome() : BuildKeyTest(),
            OnboardingStep.Access => BuildAccessStage(),
            OnboardingStep.Ending => BuildEnding(),
            _ => BuildStoryStage(),
        };
        stage.Margin = new Thickness(0, ending ? 56 : 68, 0, 0);
        root.Children.Add(stage);

        // On the QForkScreen path the Q stage backdrop is refreshed whenever its host loads or
        // changes size.
        if (QForkScreen)
        {
            Grid device = qStageHost;
            if (device != null)
            {
                device.Loaded += (_, _) => UpdateQStageBackdrop();
                device.SizeChanged += (_, _) => UpdateQStageBackdrop();
            }
        }

        Grid bottomBar = BuildBottomBar();
        Grid.SetRow(bottomBar, 1);
        root.Children.Add(bottomBar);

        GateHost.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 4, 0, 16));
        GateHost.Child = new Viewbox { Name = "OnboardingFit", Stretch = Stretch.Uniform, Child = root };
        GateHost.Visibility = Visibility.Visible;

        // The second probe argument is true only on KeyTest once a key is chosen, or on a story
        // voice step that is StoryReady.
        bool voiceStep = onboardingStep == OnboardingStep.KeyTest || IsStoryVoice;
        _ = SetProbeAsync(true, voiceStep && (onboardingStep == OnboardingStep.KeyTest && keyChosen || StoryReady));

        root.IsTabStop = true;
        root.TabFocusNavigation = KeyboardNavigationMode.Cycle;
        root.PreviewKeyDown += OnboardingKeyDown;
        root.KeyDown += OnboardingKeyDown;
        root.KeyUp += OnboardingKeyUp;
        // Losing focus clears the held keys, because the matching key-up may never reach this
        // root.
        root.LostFocus += (_, _) => onboardingPressedKeys.Clear();
        // Focus is requested after load, so key events reach these handlers without a click first.
        root.Loaded += (_, _) => root.Focus(FocusState.Programmatic);
    }

    private void AnimateHalo()
    {
        // Returns until a render has created the halo and its transform.
        if (haloTransform == null || halo == null)
        {
            return;
        }
        // The wave is a sine of elapsed time with a 1.15 s period while a key is held and 2.8 s
        // otherwise. The timer ticks at 30 or 15 frames per second to match.
        double wave = Math.Sin((double)System.Diagnostics.Stopwatch.GetTimestamp() / System.Diagnostics.Stopwatch.Frequency * 2 * Math.PI / (keyHeld ? 1.15 : 2.8));
        haloTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / (keyHeld ? 30 : 15));
        double level = keyHeld ? liveLevel * 0.7 : 0;
        // Scale swings by ±5.5% while held or ±2.8% at rest, plus up to 5% from the live level.
        // For example, liveLevel 1 while held gives level 0.7, an extra 3.5% scale and core
        // opacity 0.7.
        haloTransform.ScaleX = haloTransform.ScaleY = 1 + (keyHeld ? 0.055 : 0.028) * wave + level * 0.05;
        if (haloCore != null)
        {
            haloCore.Opacity = Math.Min(1, level);
        }
        // Halo opacity moves between 0.92 and 1.0 with the same wave.
        halo.Opacity = 0.96 + 0.04 * wave;
        if (QForkScreen && qStageReady)
        {
            UpdateQStageBackdrop();
        }
    }
}
