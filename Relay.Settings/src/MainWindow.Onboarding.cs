/*
 * Drives the trigger-key part of onboarding: it turns keyboard events into trigger-key ids, saves
 * the user's choice, and builds the key-test stage. AllKeys is the table of known keys. KeyFace
 * looks up an id in it to get keycap and title text. PressedTriggerId and TriggerKeyFor map a key
 * event to an id. A key-up can finish a pending single-key choice through
 * CompletePendingSingleKeyAsync, which calls ChooseKeyAsync to reset the capture state, save the
 * key and re-render. BuildKeyTest reads the shared fields awaitingOtherKey, keyChosen and
 * keyTestPassed to decide which copy and which key stage to show.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.System;
using Windows.UI.Core;
using Windows.UI.ViewManagement;

namespace Relay.Settings;

public partial class MainWindow
{
    /// <summary>
    /// Each tuple is (id, keycap label, display title). KeyFace returns the first entry whose id
    /// matches, so ids must stay unique. Because the property is expression-bodied, a new array is
    /// built and the L10n lookups run again on every read.
    /// </summary>
    private static (string, string, string)[] AllKeys =>
    [
        ("right_ctrl", "ctrl", L10n.T("win.onboarding.key.title.rightCtrl")),
        ("ctrl_f12", "ctrl + F12", "Ctrl + F12"),
        ("ctrl_win", "Ctrl + Win", "Ctrl + Win"),
        (DefaultTriggerKey, "alt", L10n.T("win.onboarding.key.title.rightAlt")),
        ("scroll_lock", "scroll lock", "Scroll Lock"),
        ("f12", "F12", "F12"),
        ("caps_lock", "caps lock", "Caps Lock"),
        ("ctrl_shift", "ctrl + shift", "Ctrl + Shift"),
        ("right_shift", "shift", L10n.T("win.onboarding.key.title.rightShift")),
        ("left_alt", "alt", L10n.T("win.onboarding.key.title.leftAlt")),
        ("left_ctrl", "ctrl", L10n.T("win.onboarding.key.title.leftCtrl")),
    ];

    /// <summary>
    /// The &amp;&amp; binds tighter than ||, so onboarding shows when the window isn't gated and an
    /// account exists, and either the "onboarded" flag is unset or an internal replay is requested
    /// for exactly this account id. An empty replay id never matches.
    /// </summary>
    private bool NeedsOnboarding =>
        !Gated && state["account"] != null &&
        (!Flag(Config, "onboarded") ||
         InternalFeatures && onboardingReplayAccount.Length > 0 && onboardingReplayAccount == Text(state["account"], "id", ""));

    /// <summary>
    /// Returns (keycap label, title, wide), where wide means the label is longer than 5 characters.
    /// For example "scroll lock" is wide and "F12" is not. Any "ctrl_" id missing from the table is
    /// built on the fly, so "ctrl_k" gives ("ctrl + K", "Ctrl + K", true). Other unknown ids fall
    /// back to DefaultTriggerKey, which is in the table, so the recursion ends after one step.
    /// </summary>
    private static (string, string, bool) KeyFace(string id)
    {
        foreach ((string, string, string) key in AllKeys)
        {
            if (key.Item1 == id)
            {
                return (key.Item2, key.Item3, key.Item2.Length > 5);
            }
        }
        if (id.StartsWith("ctrl_"))
        {
            return ("ctrl + " + id.Substring(5).ToUpperInvariant(), "Ctrl + " + id.Substring(5).ToUpperInvariant(), true);
        }
        return KeyFace(DefaultTriggerKey);
    }

    private static SolidColorBrush White(byte alpha) =>
        new(Windows.UI.Color.FromArgb(alpha, 255, 255, 255));

    /// <summary>
    /// Reads the live key state for this thread and tests only the Down bit, ignoring the toggle
    /// bit.
    /// </summary>
    private static bool KeyDownNow(VirtualKey key) =>
        (InputKeyboardSource.GetKeyStateForCurrentThread(key) & CoreVirtualKeyStates.Down) != 0;

    /// <summary>
    /// For the generic Control, Menu and Shift keys, this checks whether the right-hand variant is
    /// physically down. TriggerKeyFor uses that only as a tie-breaker when the event has no scan
    /// code.
    /// </summary>
    private static string PressedTriggerId(KeyRoutedEventArgs args)
    {
        VirtualKey rightKey = args.Key switch
        {
            VirtualKey.Control => VirtualKey.RightControl,
            VirtualKey.Menu => VirtualKey.RightMenu,
            VirtualKey.Shift => VirtualKey.RightShift,
            _ => VirtualKey.None,
        };
        return TriggerKeyFor(args.Key, args.KeyStatus, rightKey != VirtualKey.None && KeyDownNow(rightKey));
    }

    /// <summary>
    /// Generic Control and Menu count as right-hand when the extended-key flag is set, or when the
    /// scan code is 0 and the right variant is down. Otherwise they map to the left id. Generic
    /// Shift is keyed on scan code 54 instead. A Shift that fails that test, and any key not
    /// listed, yields null, so that key can't be a trigger.
    /// </summary>
    private static string TriggerKeyFor(VirtualKey key, CorePhysicalKeyStatus status, bool rightModifierDown = false) => key switch
    {
        VirtualKey.RightControl => "right_ctrl",
        VirtualKey.LeftControl => "left_ctrl",
        VirtualKey.RightMenu => DefaultTriggerKey,
        VirtualKey.LeftMenu => "left_alt",
        VirtualKey.RightShift => "right_shift",
        VirtualKey.Control => status.IsExtendedKey || status.ScanCode == 0 && rightModifierDown ? "right_ctrl" : "left_ctrl",
        VirtualKey.Menu => status.IsExtendedKey || status.ScanCode == 0 && rightModifierDown ? DefaultTriggerKey : "left_alt",
        VirtualKey.Shift => status.ScanCode == 54 || status.ScanCode == 0 && rightModifierDown ? "right_shift" : null,
        VirtualKey.CapitalLock => "caps_lock",
        VirtualKey.F12 => "f12",
        VirtualKey.Scroll => "scroll_lock",
        _ => null,
    };

    /// <summary>
    /// Handled has to be set before the first await, while routing is still waiting on this async
    /// void handler. A task that is still running counts as a choice in progress and is marked
    /// handled. A task that finished synchronously with false is not. The key is removed from the
    /// pressed set first, so later checks see the release.
    /// </summary>
    private async void OnboardingKeyUp(object sender, KeyRoutedEventArgs args)
    {
        onboardingPressedKeys.Remove(args.Key);
        Task<bool> completion = CompletePendingSingleKeyAsync(args.Key);
        if (!completion.IsCompleted || completion.Result)
        {
            args.Handled = true;
        }
        await completion;
    }

    /// <summary>
    /// Commits a pending single-key choice only while onboarding is active, no key is chosen yet,
    /// and the other-key prompt is waiting. Only a release of Shift, Control, RightShift,
    /// LeftControl or RightControl commits it. The pending value is cleared before the await, so a
    /// second key-up can't choose twice.
    /// </summary>
    private async Task<bool> CompletePendingSingleKeyAsync(VirtualKey key)
    {
        if (!onboardingActive || keyChosen || !awaitingOtherKey || pendingSingleKey is not string pending)
        {
            return false;
        }
        if (key is not (VirtualKey.Shift or VirtualKey.Control or VirtualKey.RightShift or VirtualKey.LeftControl or VirtualKey.RightControl))
        {
            return false;
        }
        pendingSingleKey = null;
        await ChooseKeyAsync(pending);
        return true;
    }

    /// <summary>
    /// Resets every capture flag and the level meter before saving. Preview writes straight into
    /// Config, and the real path sends a "save" command. Afterwards Config is read back: if it
    /// doesn't hold the id, keyChosen is reverted so the key choice shows again when Render runs.
    /// </summary>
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
            await CommandAsync("save", "trigger_key", JsonValue.Create(id), null);
        }
        if (Text(Config, "trigger_key", "") != id)
        {
            keyChosen = false;
        }
        Render();
    }

    /// <summary>
    /// Every size scales with height. Width is 2.6× for combo labels containing '+', 1.5× for wide
    /// labels, and 1.18× otherwise. At height 92, "ctrl + shift" is 239.2 wide, with corner radius
    /// 12, border 1 and font size about 20.2. The colours match PaintKeycaps, so a repaint looks
    /// like a rebuild.
    /// </summary>
    private static Border Keycap(string label, double height, bool pressed, bool wide) => new()
    {
        Child = new TextBlock
        {
            Text = label,
            FontSize = Math.Max(10, height * 0.22),
            FontWeight = FontWeights.Medium,
            Foreground = new SolidColorBrush(pressed ? Colors.Black : Colors.White),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            TextTrimming = TextTrimming.CharacterEllipsis,
        },
        Width = height * (label.Contains('+') ? 2.6 : wide ? 1.5 : 1.18),
        Height = height,
        Padding = new Thickness(height * 0.16, height * 0.14, height * 0.16, height * 0.14),
        CornerRadius = new CornerRadius(height * 12 / 92),
        Background = new SolidColorBrush(pressed ? Windows.UI.Color.FromArgb(255, 255, 240, 0) : Windows.UI.Color.FromArgb(255, 8, 8, 12)),
        BorderThickness = new Thickness(Math.Max(0.75, height / 92)),
        BorderBrush = pressed ? new SolidColorBrush(Colors.Black) : White(46),
        HorizontalAlignment = HorizontalAlignment.Center,
    };

    /// <summary>
    /// Recolours an existing keycap tree in place rather than rebuilding it. A Border gets new
    /// background and border colours, its TextBlock child gets new text colour, and the Border dots
    /// directly inside a Grid child get new fill. Panels recurse into their children.
    /// </summary>
    private static void PaintKeycaps(FrameworkElement element, bool pressed)
    {
        if (element is Border border)
        {
            border.Background = new SolidColorBrush(pressed ? Windows.UI.Color.FromArgb(255, 255, 240, 0) : Windows.UI.Color.FromArgb(255, 8, 8, 12));
            border.BorderBrush = pressed ? new SolidColorBrush(Colors.Black) : White(46);
            if (border.Child is TextBlock text)
            {
                text.Foreground = new SolidColorBrush(pressed ? Colors.Black : Colors.White);
            }
            if (border.Child is Grid grid)
            {
                foreach (Border dot in grid.Children.OfType<Border>())
                {
                    dot.Background = pressed ? new SolidColorBrush(Colors.Black) : White(242);
                }
            }
        }
        if (element is Panel panel)
        {
            foreach (FrameworkElement child in panel.Children.OfType<FrameworkElement>())
            {
                PaintKeycaps(child, pressed);
            }
        }
    }

    private Grid BuildKeyTest()
    {
        // An empty saved trigger key is shown as the default key.
        string current = Text(Config, "trigger_key", "");
        if (current.Length == 0)
        {
            current = DefaultTriggerKey;
        }
        (string, string, bool) face = KeyFace(current);

        // The left column is fixed at 484 and holds the copy. The right column takes the remaining
        // width and holds the key stage.
        Grid layout = new();
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(484) });
        layout.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        StackPanel copy = new()
        {
            Spacing = 0,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(64, 0, 0, 0),
            Width = 420,
        };
        copy.Children.Add(new TextBlock
        {
            Text = L10n.T(keyTestPassed ? "onboarding.title.keyTest.done" : "onboarding.title.keyTest"),
            FontSize = 26,
            FontWeight = FontWeights.SemiBold,
            Foreground = White(242),
            Margin = new Thickness(0, 0, 0, 8),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The message is chosen in this order: keyboard-only preview, test passed, key chosen,
        // then the opening prompt.
        copy.Children.Add(new TextBlock
        {
            Text = keyboardOnlyPreview
                ? keyChosen ? "已选择 " + face.Item2 + "。此预览仅测试选键，不启用麦克风。" : "此预览仅测试点击和按键选择，不启用麦克风。"
                : keyTestPassed ? L10n.F("onboarding.keyTest.passed", face.Item2)
                : keyChosen ? L10n.F("onboarding.keyTest.chosen", face.Item2)
                : L10n.T("win.onboarding.keyTest.open"),
            FontSize = 15,
            Foreground = White(242),
            TextWrapping = TextWrapping.Wrap,
            LineHeight = 24,
        });
        // Advice appears only after a key is chosen but before it passes, and only for a key not
        // found in RecommendedKeys.
        if (keyChosen && !keyTestPassed && !RecommendedKeys.Any(key => key.Item1 == current))
        {
            copy.Children.Add(new TextBlock
            {
                Name = "OnboardingCustomAdvice",
                Text = CustomKeyAdvice(current),
                FontSize = 12,
                Foreground = White(158),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19,
                Margin = new Thickness(0, 12, 12, 0),
            });
        }
        if (keyboardOnlyPreview)
        {
            copy.Children.Add(new TextBlock
            {
                Name = "OnboardingPreviewNotice",
                Text = "要测试真实收音，请运行完整客户端，在「实验室 → 新手引导 → 从头体验」中按住说话。",
                FontSize = 12,
                Foreground = White(170),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 19,
                Margin = new Thickness(0, 12, 12, 0),
            });
        }
        // The microphone rescue needs a real microphone, so keyboard-only preview leaves it out.
        if (keyChosen && !keyTestPassed && !keyboardOnlyPreview)
        {
            BuildMicRescue(copy);
        }
        layout.Children.Add(copy);

        Grid keyStage = new()
        {
            Name = "OnboardingKeyStage",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 34, 0),
        };
        // The other-key prompt takes precedence over the chooser and the hold stage, whatever
        // keyChosen says.
        if (awaitingOtherKey)
        {
            BuildOtherKeyPrompt(keyStage);
        }
        else if (!keyChosen)
        {
            BuildKeyChoice(keyStage);
        }
        else
        {
            BuildKeyHold(keyStage, face);
        }
        Grid.SetColumn(keyStage, 1);
        layout.Children.Add(keyStage);
        return layout;
    }
}
