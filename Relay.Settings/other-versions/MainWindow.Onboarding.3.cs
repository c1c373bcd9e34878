// Code moved out of the build from src/MainWindow.Onboarding.3.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    /// <summary>
    /// True when this thread's current state for the key includes the Down flag.
    /// </summary>
    private static bool KeyDownNow(VirtualKey key) =>
        (InputKeyboardSource.GetKeyStateForCurrentThread(key) & CoreVirtualKeyStates.Down) != 0;

    private static string PressedTriggerId(KeyRoutedEventArgs args)
    {
        // For a generic modifier, this picks the right-hand key whose live state can settle the
        // side when the event's scan code is 0. Any other key passes false.
        var otherShift = args.Key switch
        {
            VirtualKey.Control => VirtualKey.RightControl,
            VirtualKey.Menu => VirtualKey.RightMenu,
            VirtualKey.Shift => VirtualKey.RightShift,
            _ => VirtualKey.None,
        };
        // The result is null for keys that are not supported triggers.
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
        // The key leaves the pressed set before completion is tried, so a released key never
        // counts as held.
        onboardingPressedKeys.Remove(args.Key);
        // Handled is set only when this release completed a pending single-key choice.
        if (await CompletePendingSingleKeyAsync(args.Key))
        {
            args.Handled = true;
        }
    }

    // A physical modifier key can only be one key. Waiting for its release avoids combining
    // Left/Right with Control (or storing a combination launch will never receive from Windows).
    private async Task<bool> CompletePendingSingleKeyAsync(VirtualKey key)
    {
        // Proceeds only while onboarding is active, no key has been chosen yet, the other-key
        // prompt is waiting and a pending id exists. The id is captured here before it is cleared.
        if (!onboardingActive || keyChosen || !awaitingOtherKey || pendingSingleKey is not { } id)
        {
            return false;
        }
        // Releases of the Shift and Control keys listed here complete the choice. Any other key
        // returns false and leaves the choice pending.
        switch (key)
        {
            case VirtualKey.Shift or VirtualKey.Control or
                VirtualKey.RightShift or VirtualKey.LeftControl or VirtualKey.RightControl:
                pendingSingleKey = null;
                // pendingSingleKey is already null, so a second release during the save fails the
                // guard and cannot choose again.
                await ChooseKeyAsync(id);
                return true;
            default:
                return false;
        }
    }

    private async Task ChooseKeyAsync(string id)
    {
        // Every capture flag and the test result are reset, so a newly chosen key always needs a
        // fresh test; the level buffer is zeroed too.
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

        // Success is judged by reading the key back from Config. If it differs from id, keyChosen
        // reverts, and because awaitingOtherKey is now false, the next render shows the key choice
        // again.
        if (Text(Config, "trigger_key") != id)
        {
            keyChosen = false;
        }
        Render();
    }

    // Keycap face: yellow with dark text while pressed, dark with light text otherwise.
    private static Border Keycap(string label, double height, bool pressed, bool wide)
    {
        // Width follows the label: 2.6 × height for labels containing "+", 1.5 × for wide keys and
        // 1.18 × otherwise. For example, height 92 gives width 108.56, corner radius 12, border 1
        // and font size 20.24.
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
        // Recolors an existing keycap with the same pressed and idle colors Keycap uses, so a
        // press shows without rebuilding the element.
        if (element is Border border)
        {
            border.Background = new SolidColorBrush(pressed ? Color.FromArgb(255, 255, 240, 0) : Color.FromArgb(255, 8, 8, 12));
            border.BorderBrush = pressed ? new SolidColorBrush(Colors.Black) : White(46);
            if (border.Child is TextBlock text) text.Foreground = new SolidColorBrush(pressed ? Colors.Black : Colors.White);
            // Border children inside a cap's grid turn black when pressed and near-white
            // otherwise.
            if (border.Child is Grid grid)
            {
                foreach (var cap in grid.Children.OfType<Border>()) cap.Background = pressed ? new SolidColorBrush(Colors.Black) : White(242);
            }
        }
        // Panels are walked recursively, so a whole row or combination of caps repaints in one
        // call.
        if (element is Panel panel)
        {
            foreach (var child in panel.Children.OfType<FrameworkElement>()) PaintKeycaps(child, pressed);
        }
    }

    private Grid BuildKeyTest()
    {
        // An empty trigger_key falls back to DefaultTriggerKey, so the face always names some key.
        string current = Text(Config, "trigger_key");
        if (current.Length == 0)
        {
            current = DefaultTriggerKey;
        }
        // All three parts of KeyFace's result are passed together to BuildKeyHold below.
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

        // The text is chosen in priority order: keyboard-only preview first, then a passed test,
        // then a chosen key, then the opening prompt.
        var keyText = keyboardOnlyPreview
            ? keyChosen ? "已选择 " + usageLabel + "。此预览仅测试选键，不启用麦克风。" : "此预览仅测试点击和按键选择，不启用麦克风。"
            : keyTestPassed ? L10n.F("onboarding.keyTest.passed", usageLabel) : keyChosen ? L10n.F("onboarding.keyTest.chosen", usageLabel) : L10n.T("win.onboarding.keyTest.open");
        left.Children.Add(new TextBlock { Text = keyText, FontSize = 15, Foreground = White(242), TextWrapping = TextWrapping.Wrap, LineHeight = AccountCardSpacing });
        // Custom advice appears only for a chosen, untested key whose value is not among
        // RecommendedKeys.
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
        // The microphone rescue is added only while a chosen key is still untested outside the
        // keyboard-only preview.
        if (keyChosen && !keyTestPassed && !keyboardOnlyPreview)
        {
            BuildMicRescue(left);
        }
        grid.Children.Add(left);

        var stage = new Grid { Name = "OnboardingKeyStage", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 34, 0) };
        // The other-key prompt takes precedence, then the choice list until a key is chosen, then
        // the hold test for the chosen key.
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
}
