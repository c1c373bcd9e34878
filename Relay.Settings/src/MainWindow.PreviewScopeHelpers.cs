/*
 * Provides shared helpers for the preview routines. Builders return canned state objects, such as
 * firmware status, portrait, onboarding story, test result and scanned device, for the routines to
 * feed into the window. Check helpers throw InvalidOperationException with a routine prefix when a
 * condition fails; when it holds, they count the pass or record it in a scope struct passed by
 * ref. Other helpers press buttons through UI Automation, walk the visual tree, and build
 * requirement rows and statistic tiles into containers that the scope structs carry.
 */
using Microsoft.UI.Input;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.Interactions;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System.Collections;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using WinRT.Interop;
using UiAutomation = Microsoft.UI.Xaml.Automation.AutomationProperties;
using Windows.UI;
using Windows.Graphics;
using Window = Microsoft.UI.Xaml.Window;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds a Relay Q status object. With `connected` false, link becomes "off", readiness
    /// "idle", and the connection flags false. The firmware size is nonzero only when `systemState`
    /// is above 0, and the received count changes only when `phase` is 2. The default masks set
    /// bits 0–2 as included and applicable, and bits 0–1 as confirmed.
    /// </summary>
    internal static JsonObject UpdatePayload(int phase = 0,
        int systemState = 0,
        bool connected = true,
        bool busy = false,
        int error = 0,
        bool authorized = false,
        int actions = 0,
        int included = (1 << 0) | (1 << 1) | (1 << 2),
        int applicable = (1 << 0) | (1 << 1) | (1 << 2),
        int confirmed = (1 << 0) | (1 << 1),
        int activeTarget = 3)
    {
        var value = new JsonObject
        {
            ["link"] = connected ? "connected" : "off",
            ["readiness"] = connected ? "ready" : "idle",
            ["paired_address"] = "112233445566",
            ["has_status"] = connected,
            ["battery"] = 81,
            ["firmware_target"] = 4,
            ["firmware_connected"] = connected,
            ["firmware_busy"] = busy,
            ["firmware_phase"] = phase,
            ["firmware_state"] = systemState,
            ["firmware_error"] = error,
            ["firmware_device_version"] = "1.0.4",
            ["firmware_size"] = systemState > 0 ? 1048576 : 0,
            ["firmware_core_version"] = "1.0.4",
            ["firmware_grip_version"] = "1.0.2",
            ["firmware_stand_version"] = "0.9.7",
            ["firmware_received"] = phase == 2 ? 419431 : 1048576,
            ["firmware_durable"] = 335544,
            ["firmware_system_available"] = connected,
            ["firmware_system_state"] = systemState,
            ["firmware_system_authorized"] = authorized,
            ["firmware_system_actions"] = actions,
            ["firmware_system_version"] = "1.0.5",
            ["firmware_system_active_target"] = activeTarget,
            ["firmware_system_included_mask"] = included,
            ["firmware_system_applicable_mask"] = applicable,
            ["firmware_system_confirmed_mask"] = confirmed,
            ["physical_grip_attached"] = connected,
            ["accessories"] = new JsonArray(
                new JsonObject { ["remote_type"] = 1, ["bound"] = true, ["connected"] = connected },
                new JsonObject { ["remote_type"] = 2, ["bound"] = true, ["connected"] = false }),
        };
        return value;
    }

    /// <summary>
    /// Reads a label from state["home"]["labels"] through Text, passing the fallback along for a
    /// missing key.
    /// </summary>
    string HomeLabel(string key, string fallback) =>
        Text(state["home"]?["labels"], key, fallback);

    /// <summary>
    /// Both ctrl keys are ignored. For example, the keys [left_ctrl, a] count as covered by ["a"],
    /// and an empty key list always counts as covered.
    /// </summary>
    static bool KeysCoveredBy(string[] other, ref HotkeyScope scope) =>
        scope.keys.All(key => key is "left_ctrl" or "right_ctrl" || other.Contains(key));

    /// <summary>
    /// Unlike the counting checks, this one keeps a readable "PASS …" line for each condition, so
    /// the scope holds a list rather than a number.
    /// </summary>
    static void CompletionCheck(bool condition, string description, ref CompletionScope scope)
    {
        if (!condition) throw new InvalidOperationException(
            "Onboarding completion: " + description);
        scope.checks.Add("PASS " + description);
    }

    void StoryCheck(bool condition, string description, ref StoryScope scope)
    {
        if (!condition) throw new InvalidOperationException(
            "Onboarding story: " + description);
        scope.checks.Add("PASS " + description);
    }
    /// <summary>
    /// Looks the composer up by name under GateHost. The cast throws if the named element is not a
    /// TextBox.
    /// </summary>
    Microsoft.UI.Xaml.Controls.TextBox StoryComposer(ref StoryScope scope)
    {
        return (Microsoft.UI.Xaml.Controls.TextBox)PreviewElement(
            GateHost,
            "OnboardingStoryComposer");
    }
    Microsoft.UI.Xaml.Controls.TextBlock StoryStatus(ref StoryScope scope)
    {
        return (Microsoft.UI.Xaml.Controls.TextBlock)PreviewElement(
            GateHost,
            "OnboardingStoryStatus");
    }
    /// <summary>
    /// Builds a minimal state object that carries the current storyEpoch and turn 0, with the
    /// recording and busy flags given by the caller.
    /// </summary>
    JsonObject StoryState(bool recording, bool busy, ref StoryScope scope)
    {
        return new JsonObject
        {
            ["recording"] = recording,
            ["onboarding"] = new JsonObject
            {
                ["epoch"] = storyEpoch,
                ["busy"] = busy,
                ["turn"] = 0
            }
        };
    }
    /// <summary>
    /// Only the alpha channel is compared with StoryComposerBusyInk, so a brush with the same alpha
    /// and a different colour still counts as busy. A brush that is not a SolidColorBrush counts as
    /// not busy.
    /// </summary>
    bool StoryComposerBusy(ref StoryScope scope)
    {
        var foreground = StoryComposer(ref scope).PlaceholderForeground;
        return foreground is Microsoft.UI.Xaml.Media.SolidColorBrush snapshot
               && snapshot.Color.A == StoryComposerBusyInk.Color.A;
    }
    /// <summary>
    /// True only when no local PlaceholderForeground is set, so the style's or control's own brush
    /// is in effect again.
    /// </summary>
    bool StoryComposerInkCleared(ref StoryScope scope)
    {
        return StoryComposer(ref scope).ReadLocalValue(
                   Microsoft.UI.Xaml.Controls.TextBox.PlaceholderForegroundProperty)
               == Microsoft.UI.Xaml.DependencyProperty.UnsetValue;
    }
    bool StoryComposerShowsHold(ref StoryScope scope)
    {
        return StoryComposer(ref scope).PlaceholderText.StartsWith(scope.hold)
               && StoryComposer(ref scope).PlaceholderText.Contains(Onb("partner.composer.example", ""));
    }
    double[] WaveDotOpacities(ref StoryScope scope)
    {
        return waveDots.Children.Select(child => child.Opacity).ToArray();
    }
    /// <summary>
    /// Invoking through the automation peer raises the button's Click as a user press would,
    /// without any pointer input. The Invoke…Button helpers below all do the same thing.
    /// </summary>
    internal static void InvokeStoryButton(Microsoft.UI.Xaml.Controls.Button button)
    {
        ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(
            PatternInterface.Invoke)).Invoke();
    }
    /// <summary>
    /// Walks up through visual parents, so an element counts as its own descendant. A null element
    /// gives false.
    /// </summary>
    internal static bool IsDescendant(
        Microsoft.UI.Xaml.DependencyObject element,
        Microsoft.UI.Xaml.DependencyObject parent)
    {
        for (; element != null; element = VisualTreeHelper.GetParent(element))
            if (element == parent) return true;
        return false;
    }

    static void LanguageCheck(bool condition, string message, ref LanguageScope scope)
    {
        if (!condition) throw new InvalidOperationException("Language preview: " + message);
        scope.checks++;
    }

    internal static void InvokePortraitButton(Microsoft.UI.Xaml.Controls.Button button)
    {
        ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(
            PatternInterface.Invoke)).Invoke();
    }
    static void PortraitCheck(bool ok, string message, ref PortraitScope scope)
    {
        if (!ok) throw new InvalidOperationException("Portrait preview: " + message);
        scope.checks++;
    }

    internal static JsonObject PortraitState(string stage = "blank") => new()
    {
        ["stage"] = stage,
        ["stage_word"] = "其实",
        ["unlocked"] = false,
        ["generating"] = false,
        ["failure"] = "",
        ["account_generation"] = 1L
    };
    /// <summary>
    /// Counts the whole subtree, including `parent` itself, so a duplicated live-text toggle
    /// anywhere under it shows up as a count above 1.
    /// </summary>
    internal static int CountLiveTextToggles(DependencyObject parent)
    {
        var count = parent is ToggleSwitch toggle && UiAutomation.GetName(toggle) == L10n.T("settings.general.liveText.title") ? 1 : 0;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            count += CountLiveTextToggles(VisualTreeHelper.GetChild(parent, i));
        return count;
    }

    static void HotkeyCheck(bool condition, string description, ref HotkeyPreviewScope scope)
    {
        if (!condition) throw new InvalidOperationException("Hotkey preview: " + description);
        scope.checks++;
    }
    internal static void InvokeHotkeyButton(Microsoft.UI.Xaml.Controls.Button button)
    {
        ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(
            PatternInterface.Invoke)).Invoke();
    }

    static void DiagnosticCheck(bool condition, string description, ref DiagnosticScope scope)
    {
        if (!condition) throw new InvalidOperationException("Diagnostic UI: " + description);
        scope.checks++;
    }
    /// <summary>
    /// Renders once, then polls every 100 ms for up to 100 attempts, about 10 seconds. It returns
    /// once the row is collapsed or holds at least one chip, so a visible empty row keeps waiting.
    /// Casting Content throws if it is not a StackPanel.
    /// </summary>
    async Task<ScrollViewer> WaitForSceneBindings()
    {
        Render();
        for (var attempt = 0; attempt < 100; attempt++)
        {
            await Task.Delay(100);
            if (PreviewElement(Page, "SceneBindings") is not ScrollViewer candidate) continue;
            if (candidate.Visibility == Visibility.Collapsed
                || ((StackPanel)candidate.Content).Children.Count > 0)
                return candidate;
        }
        throw new InvalidOperationException("Scene binding discovery did not finish.");
    }

    /// <summary>
    /// Four connection fields show on every tab, and the other fields depend on the tab. For
    /// example, "firmware_phase" shows on the Firmware tab but not on Device, and on Stand only
    /// firmware_busy and firmware_fetching show. Any other tab shows just the chosen diagnostic
    /// field and "offline_log".
    /// </summary>
    bool QDevFieldVisible(string field) => field is "paired_address" or "readiness" or "link" or "repair_boot" ||
        qDevTab switch
        {
            QDevTab.Device => field is "paired_name" or "accessories" or "acoustic_mode" or "capturing" or "handshake_failure" or "encryption_problem" or "incompatible_reason",
            QDevTab.Firmware => field.StartsWith("firmware_") ||
                field is "accessories" or "has_status" or "physical_grip_attached" or "device_context" or "safe_mode_status" or "stand_pairing" or "pending" or "capturing" or "streaming",
            QDevTab.Stand => field is "stand_pairing" or "firmware_busy" or "accessories" or "device_context" or "sync_receiving" or "firmware_fetching" or "physical_grip_attached" or "capturing" or "streaming" or "backfill",
            QDevTab.Sync => field.StartsWith("sync_") || field.StartsWith("purge_") ||
                field is "has_status" or "pending" or "storage" or "standby" or "storage_warning" or "backfill" or "can_prepare_purge",
            QDevTab.Recording => field is "streaming" or "purge_phase" or "purge_needs_reconnect",
            _ => field == qDevDiagnostic || field == "offline_log",
        };

    /// <summary>
    /// Each of these sends a single named command through CommandAsync. The cancel helper and the
    /// dismiss helper both send "q_purge_cancel".
    /// </summary>
    Task SyncNowAsync() => CommandAsync("q_sync_now");

    Task CancelPurgeAsync() => CommandAsync("q_purge_cancel");

    Task PreparePurgeAsync() => CommandAsync("q_purge_prepare");

    Task DismissPurgeAsync() => CommandAsync("q_purge_cancel");

    internal static JsonObject ScannedDevice(string address) => new() { ["address"] = address, ["compatibility"] = "compatible", ["name"] = "Relay Q", ["rssi"] = -42 };

    /// <summary>
    /// `allMet` is combined with AND, so one unmet requirement keeps it false for the rest of the
    /// scope. An unmet row gets the danger brush on both its icon and its text.
    /// </summary>
    void AddRequirement(string text, bool met, ref RequirementScope scope)
    {
        scope.allMet &= met;
        var row = new Grid { ColumnSpacing = 9 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(new FontIcon { Glyph = met ? "\uE930" : "\uE946", FontSize = 14, Foreground = ThemeBrush(met ? "RelaySuccessBrush" : "RelayDangerBrush") });
        var label = Label(text, 13);
        if (!met) label.Foreground = ThemeBrush("RelayDangerBrush");
        Grid.SetColumn(label, 1);
        row.Children.Add(label);
        scope.items.Children.Add(row);
    }

    /// <summary>
    /// The trailing "%" is stripped before parsing. For example, "35%" gives level 35, the "ok" key
    /// and a met row; "15%" gives the "low" key and an unmet row; text that cannot be parsed gives
    /// "unknown" and an unmet row.
    /// </summary>
    void AddBatteryRequirement(int target, string component, ref RequirementScope scope)
    {
        var known = int.TryParse(QBatteryReadingText(target).TrimEnd('%'), out var level);
        var key = "settings.relayQ.fw.req." + component + ".";
        AddRequirement(known ? L10n.F(key + (level >= 20 ? "ok" : "low"), level) : QT(key + "unknown"), known && level >= 20, ref scope);
    }

    internal static void InvokeTestButton(Microsoft.UI.Xaml.Controls.Button button)
    {
        ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(
            PatternInterface.Invoke)).Invoke();
    }
    /// <summary>
    /// `ok` is always true, so only `q_test_passed` and the epoch vary between results.
    /// </summary>
    internal static JsonObject TestResult(bool passed, long epoch) => new()
    {
        ["ok"] = true,
        ["q_test_passed"] = passed,
        ["onboarding"] = new JsonObject { ["epoch"] = epoch }
    };

    /// <summary>
    /// Writes RGBA order rather than ARGB, so opaque red becomes "#FF0000FF".
    /// </summary>
    internal static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}{c.A:X2}";

    /// <summary>
    /// Offsets are written as invariant-culture percentages with up to three decimals. For example,
    /// 0.5 becomes "50%" and 0.12345 becomes "12.345%".
    /// </summary>
    internal static string GradientText(IEnumerable<GradientStop> stops) =>
        string.Join(",", stops.Select(s => FormattableString.Invariant($"{Hex(s.Color)} {s.Offset * 100:0.###}%")));

    void ScrollCheck(bool value, string message, ref ScrollScope scope)
    {
        if (!value) throw new InvalidOperationException(message);
        scope.checks++;
    }
    /// <summary>
    /// The bars count as shown only if at least one bar is both visible and hit-testable.
    /// </summary>
    bool ScrollBarsShown(ref ScrollScope scope) =>
        ScrollBarAutoHide.Bars(PageScroll).Any(bar => bar.Opacity > 0 && bar.IsHitTestVisible);

    /// <summary>
    /// Sets the element's size and canvas position, then adds it to the scope's canvas, so the
    /// order of calls sets the z-order.
    /// </summary>
    static void Place(FrameworkElement child, double x, double y, double width, double height, ref StatsScope scope)
    {
        child.Width = width;
        child.Height = height;
        Canvas.SetLeft(child, x);
        Canvas.SetTop(child, y);
        scope.canvas.Children.Add(child);
    }

    /// <summary>
    /// `display` takes precedence over `bodyMedium`. The weight is forced to Normal and wrapping is
    /// turned off in every case.
    /// </summary>
    internal static TextBlock StatsText(
        string value,
        double size,
        Brush brush,
        bool display = false,
        bool bodyMedium = false)
    {
        var text = Label(value, size);
        text.Foreground = brush;
        text.FontFamily = (FontFamily)Application.Current.Resources[
            display ? "RelayDisplayFont" : bodyMedium ? "RelayBodyMediumFont" : "RelayBodyFont"];
        text.FontWeight = FontWeights.Normal;
        text.TextWrapping = TextWrapping.NoWrap;
        return text;
    }

    /// <summary>
    /// The count uses "N0", so 12345 becomes "12,345" under an English culture. The Viewbox only
    /// shrinks (DownOnly), so a long number is scaled to fit the 50-pixel row while a short one
    /// keeps its 41-point size. The caption sits at the bottom of the remaining star-sized row.
    /// </summary>
    static Border StatTile(string field, string? unit, string label, ref StatsScope scope)
    {
        var numberLine = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
        };
        numberLine.Children.Add(StatsText(Count(scope.stats, field).ToString("N0"), 41, scope.blue, display: true));
        if (unit is not null)
        {
            var suffix = StatsText(unit, 15, scope.secondary, bodyMedium: true);
            suffix.VerticalAlignment = VerticalAlignment.Bottom;
            suffix.Margin = new Thickness(0, 0, 0, 9);
            numberLine.Children.Add(suffix);
        }
        var inner = new Grid
        {
            Padding = new Thickness(18, 5, 18, 9)
        };
        inner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(50) });
        inner.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        inner.Children.Add(new Viewbox
        {
            Child = numberLine,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            MaxHeight = 50
        });
        var caption = StatsText(label, 17, scope.secondary);
        caption.Margin = new Thickness(7, 0, 0, 0);
        caption.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetRow(caption, 1);
        inner.Children.Add(caption);
        return new Border
        {
            Child = inner,
            BorderBrush = scope.line,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
        };
    }

    static void ShareCheck(bool condition, string description, ref ShareScope scope)
    {
        if (!condition) throw new InvalidOperationException("Share smoke test: " + description);
        scope.checks++;
    }

    /// <summary>
    /// Looks the control up anywhere under Root by name. It throws if the control is missing or is
    /// not a Button, so a renamed control fails the smoke test.
    /// </summary>
    void InvokeShareControl(string name)
    {
        var button = PreviewElement(Root, name) as Microsoft.UI.Xaml.Controls.Button
                     ?? throw new InvalidOperationException("Missing share control: " + name);
        ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(
            PatternInterface.Invoke)).Invoke();
    }

    /// <summary>
    /// The key is ignored, and the fallback is returned as it is.
    /// </summary>
    internal static string Fallback(string key, string fallback) => fallback;

    internal static void InvokeShareButton(Microsoft.UI.Xaml.Controls.Button button)
    {
        ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(
            PatternInterface.Invoke)).Invoke();
    }
    /// <summary>
    /// Walks the tree depth-first and yields each match before its own children. The starting
    /// element itself is never yielded.
    /// </summary>
    internal static IEnumerable<T> Descendants<T>(DependencyObject element) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
        {
            var child = VisualTreeHelper.GetChild(element, i);
            if (child is T typed) yield return typed;
            foreach (var nested in Descendants<T>(child)) yield return nested;
        }
    }
}
