/*
 * Builds the onboarding canvas: a fixed 1100 by 760 grid inside GateHost, scaled uniformly by a
 * Viewbox, holding a breathing halo, the logo, a stage chosen by onboardingStep and a bottom bar.
 * RenderOnboarding rebuilds the whole tree on each call, so per-render references such as
 * captureHintLabel and unsupportedKeyLabel are reset here and filled again by the stage builders.
 * A shared timer drives AnimateHalo, whose pulse speeds up and follows liveLevel while keyHeld is
 * set. The microphone rescue panel lets the user switch input device, and its picker can ask the
 * engine for a fresh device list, with guards against overlapping and stale requests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Colors = Microsoft.UI.Colors;

namespace Relay.Settings;

public partial class MainWindow
{
    private void RenderOnboarding()
    {
        // Every render starts with no held keys, so a press begun on the previous canvas is not
        // carried into the new one.
        pendingSingleKey = null;
        onboardingPressedKeys.Clear();
        // Only the first render of a session resets the step and key flags; later renders keep the
        // user's progress.
        if (!onboardingActive)
        {
            onboardingActive = true;
            onboardingStep = OnboardingStep.KeyTest;
            keyChosen = awaitingOtherKey = capturingCustomKey = keyTestPassed = false;
            InitializeStory();
        }
        // Demo mode skips the key test by treating a key as already chosen and tested.
        if (onboardingDemo)
        {
            keyChosen = keyTestPassed = true;
        }
        var root = new Grid { Name = "OnboardingCanvas", Width = 1100, Height = 760, RequestedTheme = ElementTheme.Dark };
        // The old labels belong to the discarded tree; the stage builders assign these fields
        // again when their part is shown.
        captureHintLabel = null;
        unsupportedKeyLabel = null;
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(72) });

        var ending = onboardingStep == OnboardingStep.Ending;
        // The halo is placed by its top-left margin so that its centre lands on a fixed point:
        // outside the ending it is 700 wide with margin (775 − 350, 371 − 280) = (425, 91); on the
        // ending it is 620 wide with margin (550 − 310, 349.6 − 280) = (240, 69.6).
        var haloWidth = ending ? 620 : 700;
        const int haloHeight = 560;
        // Scaling about the ellipse's own centre makes the breathing grow evenly in every
        // direction, not from the top-left corner.
        haloTransform = new ScaleTransform { CenterX = haloWidth / 2.0, CenterY = haloHeight / 2.0 };
        halo = new Ellipse { Width = haloWidth, Height = haloHeight, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness((ending ? 550 : 775) - haloWidth / 2.0, (ending ? 371 - 21.4 : 371) - haloHeight / 2.0, 0, 0), RenderTransform = haloTransform, Fill = new RadialGradientBrush { Center = new Windows.Foundation.Point(.5, .5), GradientOrigin = new Windows.Foundation.Point(.5, .5), RadiusX = .5, RadiusY = .5, GradientStops = { new GradientStop { Color = Color.FromArgb(255, 8, 45, 177), Offset = 0.0 }, new GradientStop { Color = Color.FromArgb(255, 3, 19, 75), Offset = 0.514 }, new GradientStop { Color = Color.FromArgb(255, 4, 0, 16), Offset = 0.947 }, new GradientStop { Color = Color.FromArgb(0, 4, 0, 16), Offset = 1.0 } } } };
        Grid.SetRowSpan(halo, 2);
        root.Children.Add(halo);

        // The timer outlives each render, so the Tick handler is attached only once; attaching it
        // on every render would run AnimateHalo several times per tick.
        if (!haloWired)
        {
            haloWired = true;
            haloTimer.Tick += (_, _) => AnimateHalo();
        }
        haloTimer.Start();

        var logo = new Image
        {
            Width = 60.5, Height = 22,
            Margin = new Thickness(64, 58, 0, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
            Source = new SvgImageSource(new Uri("ms-appx:///Assets/RelayLockupDark.svg")),
        };
        AutomationProperties.SetName(logo, "Relay");
        Grid.SetRowSpan(logo, 2);
        root.Children.Add(logo);

        // While the welcome question is at its Ask, Pair or Test stage, it replaces the key test;
        // any step not listed falls through to the story stage.
        FrameworkElement stage = onboardingStep switch
        {
            OnboardingStep.KeyTest => qWelcome is QWelcome.Ask or QWelcome.Pair or QWelcome.Test ? QOnboardingWelcome() : BuildKeyTest(),
            OnboardingStep.Access => BuildAccessStage(),
            OnboardingStep.Ending => BuildEnding(),
            _ => BuildStoryStage()
        };
        stage.Margin = new Thickness(0, ending ? 56 : 68, 0, 0);
        root.Children.Add(stage);
        var bottom = BuildBottomBar();
        Grid.SetRow(bottom, 1);
        root.Children.Add(bottom);

        GateHost.Background = new SolidColorBrush(Color.FromArgb(255, 4, 0, 16));
        GateHost.Child = new Viewbox { Name = "OnboardingFit", Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform, Child = root };
        GateHost.Visibility = Visibility.Visible;
        // The probe is always requested active. On the key test, metering follows keyChosen or
        // StoryReady; on other steps it needs both IsStoryVoice and StoryReady.
        bool alwaysProbe = onboardingStep == OnboardingStep.KeyTest || IsStoryVoice;
        SetProbeAsync(true, alwaysProbe && ((onboardingStep == OnboardingStep.KeyTest && keyChosen) || StoryReady));

        // A focusable root that cycles Tab within itself keeps keyboard input on the canvas, where
        // the key handlers below listen.
        root.IsTabStop = true;
        root.TabFocusNavigation = KeyboardNavigationMode.Cycle;
        root.PreviewKeyDown += OnboardingKeyDown;
        root.KeyDown += OnboardingKeyDown;
        root.KeyUp += OnboardingKeyUp;
        // Focus leaving the canvas drops any held keys so a release elsewhere cannot strand the capture.
        root.LostFocus += (_, _) =>
        {
            // A canvas that is unloaded or detached cannot hold focus, so held keys are dropped at
            // once.
            var xamlRoot = root.XamlRoot;
            if (!root.IsLoaded || xamlRoot is null)
            {
                onboardingPressedKeys.Clear();
                pendingSingleKey = null;
                return;
            }
            var focused = FocusManager.GetFocusedElement(xamlRoot) as DependencyObject;
            // Walks up the visual tree from the newly focused element; ending at null means focus
            // left the canvas rather than moving to one of its children.
            while (focused is not null && focused != root)
            {
                focused = VisualTreeHelper.GetParent(focused);
            }
            if (focused is null)
            {
                onboardingPressedKeys.Clear();
                pendingSingleKey = null;
            }
        };
        // Focus is requested after load because an element not yet in the tree cannot take it.
        root.Loaded += (_, _) => root.Focus(FocusState.Programmatic);
    }

    /// <summary>
    /// Runs on each timer tick and also retunes the tick interval, so the frame rate switches
    /// within one tick of keyHeld changing.
    /// </summary>
    private void AnimateHalo()
    {
        if (haloTransform is null || halo is null) return;
        // Slow breathing while idle, a faster cycle and frame rate while the key is held, plus the live level.
        double phase = Math.Sin(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * 2 * Math.PI / (keyHeld ? 1.15 : 2.8));
        // 30 frames per second while held (about 33 ms per tick) and 15 when idle (about 67 ms).
        haloTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / (keyHeld ? 30 : 15));
        var level = keyHeld ? liveLevel * 0.7 : 0;
        // Idle, the scale swings between 0.972 and 1.028. Held, it swings ±0.055 plus liveLevel ×
        // 0.035, so liveLevel 1 at peak phase gives 1 + 0.055 + 0.035 = 1.09.
        haloTransform.ScaleX = haloTransform.ScaleY = 1 + (keyHeld ? 0.055 : 0.028) * phase + level * 0.05;
        // Opacity stays in its designed envelope; scale carries the motion.
        halo.Opacity = 0.96 + 0.04 * phase;
    }

    /// <summary>
    /// Appends the microphone recovery panel to the given column: advice text, a device picker and
    /// the capture hint label.
    /// </summary>
    private void BuildMicRescue(StackPanel left)
    {
        // Looks the brush up in the Dark theme dictionary first, and falls back to the
        // application-level resource when that dictionary lacks the key.
        static Microsoft.UI.Xaml.Media.Brush DarkBrush(string key) => ((Microsoft.UI.Xaml.ResourceDictionary)Application.Current.Resources.ThemeDictionaries["Dark"]).TryGetValue(key, out var value)
            ? (Microsoft.UI.Xaml.Media.Brush)value
            : (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources[key];

        var rescue = new StackPanel { Spacing = 8, Margin = new Thickness(0, 16, 0, 0) };
        rescue.Children.Add(new TextBlock { Text = L10n.T("win.onboarding.keyTest.micRefreshAdvice"), FontSize = 12.5, Foreground = White(158), TextWrapping = TextWrapping.Wrap });
        var devices = MicrophoneChoices();
        var microphone = new RelayPicker(DarkBrush)
        {
            Name = "OnboardingMicPicker",
            RequestedTheme = ElementTheme.Dark,
            HorizontalAlignment = HorizontalAlignment.Left,
            MaxWidth = 300,
        };
        microphone.SetOptions(devices);
        ToolTipService.SetToolTip(microphone, L10n.T("win.onboarding.keyTest.deviceTooltip"));
        var currentDevice = Text(Config, "input_device_id");
        // Preselects the saved device by id, or the first choice when none matches.
        microphone.Selected = devices.FirstOrDefault(device => device.Id == currentDevice) ?? devices[0];
        microphone.RefreshBeforeOpen(() => RefreshOnboardingMicrophonePickerAsync(microphone));
        microphone.SelectionChanged += async (_, _) =>
        {
            var device = microphone.Selected;
            if (device is null) return;
            // The levels array is emptied in place on every device switch, before the new choice
            // is stored.
            Array.Clear(levels);
            // Preview mode writes only to the in-memory Config; otherwise the choice goes through
            // the save command.
            if (preview)
            {
                Config["input_device_id"] = device.Id;
            }
            else
            {
                await CommandAsync("save", "input_device_id", JsonValue.Create(device.Id));
            }
        };
        rescue.Children.Add(microphone);
        // Kept in a field so other code can reach this label; RenderOnboarding clears it before
        // each rebuild.
        captureHintLabel = new TextBlock { Name = "OnboardingCaptureHint", Text = captureHint, FontSize = 12, Foreground = StoryWarning, TextWrapping = TextWrapping.Wrap };
        rescue.Children.Add(captureHintLabel);
        left.Children.Add(rescue);
    }

    /// <summary>
    /// Asks the engine for a fresh device list and loads it into the given picker.
    /// </summary>
    private async Task RefreshOnboardingMicrophonePickerAsync(RelayPicker picker)
    {
        // Does nothing in preview, without an engine, after close, while another refresh runs,
        // outside the onboarding key test, or with the picker already open.
        if (preview || engine is null || closed || refreshingOnboardingMicrophones || !onboardingActive ||
            onboardingStep != OnboardingStep.KeyTest || picker.IsOpen)
        {
            return;
        }

        // Set before the await, so a second call during the request returns at the guard; the
        // finally block clears it on every path.
        refreshingOnboardingMicrophones = true;
        try
        {
            var latest = await engine.RequestAsync(new JsonObject
            {
                ["action"] = "refresh_devices",
            });
            // The conditions are checked again after the await, because the window, the step or
            // the picker can change while the request is pending; a stale result is dropped.
            if (closed || !onboardingActive || onboardingStep != OnboardingStep.KeyTest || !picker.IsLoaded || picker.IsOpen)
            {
                return;
            }
            if (!Flag(latest, "ok"))
            {
                // Shows the engine's error text, or a localized fallback when the response has
                // none.
                Notice.Title = Text(latest, "error", L10n.T("win.settings.notice.refreshDevicesFailed"));
                Notice.IsOpen = true;
                return;
            }

            // The response replaces the shared state before the choices are rebuilt.
            state = latest;
            var devices = MicrophoneChoices();
            picker.SetOptions(devices);
            // Unlike the first setup, there is no fallback to the first device here, so Selected
            // is null when the saved id is no longer listed.
            picker.Selected = devices.FirstOrDefault(device => device.Id == Text(Config, "input_device_id"));
        }
        catch (Exception)
        {
            Notice.Title = L10n.T("win.settings.notice.refreshDevicesFailed");
            Notice.IsOpen = true;
        }
        finally
        {
            refreshingOnboardingMicrophones = false;
        }
    }

    /// <summary>
    /// Centres the cap's transform origin so the callers' hover scale grows from the middle, and
    /// pads the cap by 8 on every side to leave room for the enlarged cap.
    /// </summary>
    private static Border KeycapHoverSpace(FrameworkElement cap)
    {
        cap.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        return new Border { Padding = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Center, Child = cap };
    }
}
