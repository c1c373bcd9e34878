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
        pendingSingleKey = null;
        onboardingPressedKeys.Clear();
        if (!onboardingActive)
        {
            onboardingActive = true;
            onboardingStep = OnboardingStep.KeyTest;
            keyChosen = awaitingOtherKey = capturingCustomKey = keyTestPassed = false;
            InitializeStory();
        }
        if (onboardingDemo)
        {
            keyChosen = keyTestPassed = true;
        }
        var root = new Grid { Name = "OnboardingCanvas", Width = 1100, Height = 760, RequestedTheme = ElementTheme.Dark };
        captureHintLabel = null;
        unsupportedKeyLabel = null;
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(72) });

        var ending = onboardingStep == OnboardingStep.Ending;
        var haloWidth = ending ? 620 : 700;
        const int haloHeight = 560;
        haloTransform = new ScaleTransform { CenterX = haloWidth / 2.0, CenterY = haloHeight / 2.0 };
        halo = new Ellipse { Width = haloWidth, Height = haloHeight, IsHitTestVisible = false, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness((ending ? 550 : 775) - haloWidth / 2.0, (ending ? 371 - 21.4 : 371) - haloHeight / 2.0, 0, 0), RenderTransform = haloTransform, Fill = new RadialGradientBrush { Center = new Windows.Foundation.Point(.5, .5), GradientOrigin = new Windows.Foundation.Point(.5, .5), RadiusX = .5, RadiusY = .5, GradientStops = { new GradientStop { Color = Color.FromArgb(255, 8, 45, 177), Offset = 0.0 }, new GradientStop { Color = Color.FromArgb(255, 3, 19, 75), Offset = 0.514 }, new GradientStop { Color = Color.FromArgb(255, 4, 0, 16), Offset = 0.947 }, new GradientStop { Color = Color.FromArgb(0, 4, 0, 16), Offset = 1.0 } } } };
        Grid.SetRowSpan(halo, 2);
        root.Children.Add(halo);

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

        FrameworkElement stage = onboardingStep switch
        {
            OnboardingStep.KeyTest => BuildKeyTest(),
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
        bool alwaysProbe = onboardingStep == OnboardingStep.KeyTest || IsStoryVoice;
        SetProbeAsync(true, alwaysProbe && ((onboardingStep == OnboardingStep.KeyTest && keyChosen) || StoryReady));

        root.IsTabStop = true;
        root.TabFocusNavigation = KeyboardNavigationMode.Cycle;
        root.PreviewKeyDown += OnboardingKeyDown;
        root.KeyDown += OnboardingKeyDown;
        root.KeyUp += OnboardingKeyUp;
        // Focus leaving the canvas drops any held keys so a release elsewhere cannot strand the capture.
        root.LostFocus += (_, _) =>
        {
            var xamlRoot = root.XamlRoot;
            if (!root.IsLoaded || xamlRoot is null)
            {
                onboardingPressedKeys.Clear();
                pendingSingleKey = null;
                return;
            }
            var focused = FocusManager.GetFocusedElement(xamlRoot) as DependencyObject;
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
        root.Loaded += (_, _) => root.Focus(FocusState.Programmatic);
    }

    private void AnimateHalo()
    {
        if (haloTransform is null || halo is null) return;
        // Slow breathing while idle, a faster cycle and frame rate while the key is held, plus the live level.
        double phase = Math.Sin(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * 2 * Math.PI / (keyHeld ? 1.15 : 2.8));
        haloTimer.Interval = TimeSpan.FromMilliseconds(1000.0 / (keyHeld ? 30 : 15));
        var level = keyHeld ? liveLevel * 0.7 : 0;
        haloTransform.ScaleX = haloTransform.ScaleY = 1 + (keyHeld ? 0.055 : 0.028) * phase + level * 0.05;
        // Opacity stays in its designed envelope; scale carries the motion.
        halo.Opacity = 0.96 + 0.04 * phase;
    }

    private static bool KeyDownNow(VirtualKey key) =>
        (InputKeyboardSource.GetKeyStateForCurrentThread(key) & CoreVirtualKeyStates.Down) != 0;

    private static string PressedTriggerId(KeyRoutedEventArgs args)
    {
        var otherShift = args.Key switch
        {
            VirtualKey.Control => VirtualKey.RightControl,
            VirtualKey.Menu => VirtualKey.RightMenu,
            VirtualKey.Shift => VirtualKey.RightShift,
            _ => VirtualKey.None,
        };
        return TriggerKeyFor(args.Key, args.KeyStatus, otherShift != VirtualKey.None && KeyDownNow(otherShift));
    }

    /// <summary>Side-specific keys map directly; generic modifiers use the extended flag, scan code or the right-side key state.</summary>
    private static string TriggerKeyFor(VirtualKey key, CorePhysicalKeyStatus status, bool rightModifierDown = false) => key switch
    {
        VirtualKey.RightControl => "right_ctrl",
        VirtualKey.LeftControl => "left_ctrl",
        VirtualKey.RightMenu => "right_alt",
        VirtualKey.LeftMenu => "left_alt",
        VirtualKey.RightShift => "right_shift",
        VirtualKey.Control => status.IsExtendedKey || (status.ScanCode == 0 && rightModifierDown) ? "right_ctrl" : "left_ctrl",
        VirtualKey.Menu => status.IsExtendedKey || (status.ScanCode == 0 && rightModifierDown) ? "right_alt" : "left_alt",
        VirtualKey.Shift => status.ScanCode == 0x36 || (status.ScanCode == 0 && rightModifierDown) ? "right_shift" : null,
        VirtualKey.CapitalLock => "caps_lock",
        VirtualKey.F12 => "f12",
        VirtualKey.Scroll => "scroll_lock",
        _ => null,
    };

    private async void OnboardingKeyUp(object sender, KeyRoutedEventArgs args)
    {
        onboardingPressedKeys.Remove(args.Key);
        if (await CompletePendingSingleKeyAsync(args.Key))
        {
            args.Handled = true;
        }
    }

    // A physical modifier key can only be one key. Waiting for its release avoids combining
    // Left/Right with Control (or storing a combination launch will never receive from Windows).
    private async Task<bool> CompletePendingSingleKeyAsync(VirtualKey key)
    {
        if (!onboardingActive || keyChosen || !awaitingOtherKey || pendingSingleKey is not { } id)
        {
            return false;
        }
        switch (key)
        {
            case VirtualKey.Shift or VirtualKey.Control or
                VirtualKey.RightShift or VirtualKey.LeftControl or VirtualKey.RightControl:
                pendingSingleKey = null;
                await ChooseKeyAsync(id);
                return true;
            default:
                return false;
        }
    }

    private async Task ChooseKeyAsync(string id)
    {
        pendingSingleKey = null;
        awaitingOtherKey = false;
        capturingCustomKey = false;
        otherKeyRejected = false;
        keyChosen = true;
        keyTestPassed = false;
        captureHint = "";
        Array.Clear(levels);
        if (preview)
        {
            Config["trigger_key"] = id;
        }
        else
        {
            await CommandAsync("save", "trigger_key", JsonValue.Create(id));
        }

        if (Text(Config, "trigger_key") != id)
        {
            keyChosen = false;
        }
        Render();
    }

    // Keycap face: yellow with dark text while pressed, dark with light text otherwise.
    private static Border Keycap(string label, double height, bool pressed, bool wide)
    {
        return new Border
        {
            Child = new TextBlock
            {
                Text = label,
                FontSize = Math.Max(10, height * ((label.Contains("+")) ? 0.22 : 0.22)),
                FontWeight = FontWeights.Medium,
                Foreground = new SolidColorBrush(pressed ? Colors.Black : Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                TextTrimming = TextTrimming.CharacterEllipsis
            },
            Width = height * (label.Contains("+") ? 2.6 : wide ? 1.5 : 1.18), Height = height,
            Padding = new Thickness(height * .16, height * .14, height * .16, height * .14), CornerRadius = new CornerRadius(height * 12 / 92),
            Background = new SolidColorBrush(pressed ? Color.FromArgb(255, 255, 240, 0) : Color.FromArgb(255, 8, 8, 12)),
            BorderThickness = new Thickness(Math.Max(.75, height / 92)), BorderBrush = pressed ? new SolidColorBrush(Colors.Black) : White(46), HorizontalAlignment = HorizontalAlignment.Center
        };
    }

    private static void PaintKeycaps(FrameworkElement element, bool pressed)
    {
        if (element is Border border)
        {
            border.Background = new SolidColorBrush(pressed ? Color.FromArgb(255, 255, 240, 0) : Color.FromArgb(255, 8, 8, 12));
            border.BorderBrush = pressed ? new SolidColorBrush(Colors.Black) : White(46);
            if (border.Child is TextBlock text) text.Foreground = new SolidColorBrush(pressed ? Colors.Black : Colors.White);
            if (border.Child is Grid grid)
            {
                foreach (var cap in grid.Children.OfType<Border>()) cap.Background = pressed ? new SolidColorBrush(Colors.Black) : White(242);
            }
        }
        if (element is Panel panel)
        {
            foreach (var child in panel.Children.OfType<FrameworkElement>()) PaintKeycaps(child, pressed);
        }
    }

    private Grid BuildKeyTest()
    {
        string current = Text(Config, "trigger_key");
        if (current.Length == 0)
        {
            current = DefaultTriggerKey;
        }
        var (label, usageLabel, option) = KeyFace(current);

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(484) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(64, 0, 0, 0), Width = 420 };
        left.Children.Add(new TextBlock
        {
            Text = L10n.T(keyTestPassed ? "onboarding.title.keyTest.done" : "onboarding.title.keyTest"),
            FontSize = 26,
            FontWeight = FontWeights.SemiBold,
            Foreground = White(242),
            Margin = new Thickness(0, 0, 0, 8),
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        var keyText = keyboardOnlyPreview
            ? keyChosen ? "已选择 " + usageLabel + "。此预览仅测试选键，不启用麦克风。" : "此预览仅测试点击和按键选择，不启用麦克风。"
            : keyTestPassed ? L10n.F("onboarding.keyTest.passed", usageLabel) : keyChosen ? L10n.F("onboarding.keyTest.chosen", usageLabel) : L10n.T("win.onboarding.keyTest.open");
        left.Children.Add(new TextBlock { Text = keyText, FontSize = 15, Foreground = White(242), TextWrapping = TextWrapping.Wrap, LineHeight = AccountCardSpacing });
        if (keyChosen && !keyTestPassed && !RecommendedKeys.Any(key => key.value == current))
        {
            left.Children.Add(new TextBlock
            {
                Name = "OnboardingCustomAdvice",
                Text = CustomKeyAdvice(current),
                FontSize = 12, Foreground = White(158), TextWrapping = TextWrapping.Wrap, LineHeight = 19, Margin = new Thickness(0, 12, 12, 0)
            });
        }
        if (keyboardOnlyPreview)
        {
            left.Children.Add(new TextBlock
            {
                Name = "OnboardingPreviewNotice",
                Text = "要测试真实收音，请运行完整客户端，在「实验室 → 新手引导 → 从头体验」中按住说话。",
                FontSize = 12, Foreground = White(170), TextWrapping = TextWrapping.Wrap, LineHeight = 19, Margin = new Thickness(0, 12, 12, 0)
            });
        }
        if (keyChosen && !keyTestPassed && !keyboardOnlyPreview)
        {
            BuildMicRescue(left);
        }
        grid.Children.Add(left);

        var stage = new Grid { Name = "OnboardingKeyStage", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 34, 0) };
        if (awaitingOtherKey)
        {
            BuildOtherKeyPrompt(stage);
        }
        else if (!keyChosen)
        {
            BuildKeyChoice(stage);
        }
        else
        {
            BuildKeyHold(stage, (label, usageLabel, option));
        }
        Grid.SetColumn(stage, 1);
        grid.Children.Add(stage);
        return grid;
    }

    private void BuildMicRescue(StackPanel left)
    {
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
        microphone.Selected = devices.FirstOrDefault(device => device.Id == currentDevice) ?? devices[0];
        microphone.RefreshBeforeOpen(() => RefreshOnboardingMicrophonePickerAsync(microphone));
        microphone.SelectionChanged += async (_, _) =>
        {
            var device = microphone.Selected;
            if (device is null) return;
            Array.Clear(levels);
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
        captureHintLabel = new TextBlock { Name = "OnboardingCaptureHint", Text = captureHint, FontSize = 12, Foreground = StoryWarning, TextWrapping = TextWrapping.Wrap };
        rescue.Children.Add(captureHintLabel);
        left.Children.Add(rescue);
    }

    private async Task RefreshOnboardingMicrophonePickerAsync(RelayPicker picker)
    {
        if (preview || engine is null || closed || refreshingOnboardingMicrophones || !onboardingActive ||
            onboardingStep != OnboardingStep.KeyTest || picker.IsOpen)
        {
            return;
        }

        refreshingOnboardingMicrophones = true;
        try
        {
            var latest = await engine.RequestAsync(new JsonObject
            {
                ["action"] = "refresh_devices",
            });
            if (closed || !onboardingActive || onboardingStep != OnboardingStep.KeyTest || !picker.IsLoaded || picker.IsOpen)
            {
                return;
            }
            if (!Flag(latest, "ok"))
            {
                Notice.Title = Text(latest, "error", L10n.T("win.settings.notice.refreshDevicesFailed"));
                Notice.IsOpen = true;
                return;
            }

            state = latest;
            var devices = MicrophoneChoices();
            picker.SetOptions(devices);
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

    private static Border KeycapHoverSpace(FrameworkElement cap)
    {
        cap.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);
        return new Border { Padding = new Thickness(8), HorizontalAlignment = HorizontalAlignment.Center, Child = cap };
    }
}
