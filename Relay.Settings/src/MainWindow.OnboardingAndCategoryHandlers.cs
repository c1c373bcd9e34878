/*
 * Helpers shared by the onboarding and category-sync UI. They cover tap routing that ignores taps
 * inside a tray, category toggle commands with confirmation before disabling, placing the halo
 * glow, and keeping the set of pressed onboarding keys in line with focus. They also handle
 * pointer hold and release on the keycap, which switches the hold through SetHoldAsync and applies
 * any probe result, and story-profile editing through the draft fields profileDraftName and
 * profileDraftOccupation.
 */
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>
    /// Walks up the visual tree from the tapped element. Any tap that started inside the tray is
    /// ignored, so only taps on the row itself run the action.
    /// </summary>
    private void AwaitTappableRow(UIElement row, StackPanel tray, Func<Task> tap) => row.Tapped += async (_, e) =>
    {
        for (var o = e.OriginalSource as DependencyObject; o is not null; o = VisualTreeHelper.GetParent(o))
        {
            if (o == tray) return;
        }
        await tap();
    };
    /// <summary>
    /// Compares against the localized text, so it only matches when status was produced with the
    /// same L10n key.
    /// </summary>
    private static bool CategoryStatusIs(string status, string key) => status == L10n.T("settings.categorySync." + key);
    /// <summary>
    /// Does nothing while hydrating or when the switch already equals the rendered state, so
    /// programmatic changes don't send commands. Enabling runs at once. Disabling goes through a
    /// confirmation, and Render then rebuilds the switch from current state whatever was chosen.
    /// </summary>
    private void WireCategoryToggle(string category, ToggleSwitch toggle, bool enabled) => toggle.Toggled += async (_, _) =>
    {
        if (hydrating || toggle.IsOn == enabled) return;
        if (toggle.IsOn) await CategoryCommand(category, "enable", false, null, "");
        else { await ConfirmAsync(L10n.T("settings.categorySync.disableTitle"), L10n.T("settings.categorySync.keepCopies"), L10n.T("settings.categorySync.close"), () => DisableCategory(category)); Render(); }
    };
    private Task DisableCategory(string category) => CategoryCommand(category, "disable", true, null, "");
    private async Task ShowCategoryConflictsFromFlyout(Flyout flyout, string category) { flyout.Hide(); await ShowCategoryConflicts(category); }
    /// <summary>
    /// Skips work until the device has a real size. For a 600×400 device the glow is clamp(930,
    /// 700, 1150) = 930 wide and clamp(880, 560, 1050) = 880 tall, centred on the device's centre
    /// in root coordinates.
    /// </summary>
    private static void PlaceHaloGlow(Grid device, Grid root, Grid glow)
    {
        if (!device.IsLoaded || device.ActualHeight <= 0) return;
        var center = device.TransformToVisual(root).TransformPoint(new Windows.Foundation.Point(device.ActualWidth / 2, device.ActualHeight / 2));
        glow.Width = Math.Clamp(device.ActualWidth * 1.55, 700, 1150);
        glow.Height = Math.Clamp(device.ActualHeight * 1.9 + 120, 560, 1050);
        Canvas.SetLeft(glow, center.X - glow.Width / 2);
        Canvas.SetTop(glow, center.Y - glow.Height / 2);
    }
    /// <summary>
    /// If the root is unloaded, or focus sits outside it, the tracked keys and any pending single
    /// key are dropped. Otherwise a key-down from before the focus was lost could still count as
    /// held.
    /// </summary>
    private void ClearOnboardingKeysIfFocusLeft(Grid root)
    {
        var xamlRoot = root.XamlRoot;
        if (!root.IsLoaded || xamlRoot is null) { onboardingPressedKeys.Clear(); pendingSingleKey = null; return; }
        var focused = FocusManager.GetFocusedElement(xamlRoot) as DependencyObject;
        while (focused is not null && focused != root) focused = VisualTreeHelper.GetParent(focused);
        if (focused is null) { onboardingPressedKeys.Clear(); pendingSingleKey = null; }
    }
    private static void FocusOnboardingRoot(Grid root) => root.Focus(FocusState.Programmatic);
    private bool AnyOnboardingKeyPressed(params VirtualKey[] keys) => keys.Any(onboardingPressedKeys.Contains);
    private static bool IsShortcutId((string, string, string) shortcut, string id) => shortcut.Item1 == id;
    /// <summary>
    /// Ignored in demo and keyboard-only modes, while a hold is already active, or for anything but
    /// the left button. The pointer is captured so the release still reaches this keycap if the
    /// pointer leaves it.
    /// </summary>
    private async Task KeycapPressedAsync(FrameworkElement keycap, PointerRoutedEventArgs args)
    {
        if (onboardingDemo || keyboardOnlyPreview) return;
        if (pointerHeld || !args.GetCurrentPoint(keycap).Properties.IsLeftButtonPressed) return;
        args.Handled = true; pointerHeld = true; pointerReleasePending = false; keycap.CapturePointer(args.Pointer);
        UpdateOnboardingCapture(true, 0f, false, null, 0, "");
        var probe = await SetHoldAsync(true);
        if (probe is not null) ApplyOnboardingProbe(probe);
    }
    /// <summary>
    /// pointerReleasePending stays true while the release is awaited, which marks the gap between
    /// the visual release and the hold actually ending. Capture is released only if the window
    /// isn't closed.
    /// </summary>
    private async Task KeycapReleasedAsync(FrameworkElement keycap)
    {
        if (!pointerHeld) return;
        pointerHeld = false; pointerReleasePending = true; SetOnboardingPressedVisual(false);
        var probe = await SetHoldAsync(false);
        pointerReleasePending = false;
        if (probe is not null) ApplyOnboardingProbe(probe);
        if (!closed) keycap.ReleasePointerCaptures();
    }
    private Task KeycapReleasedHandledAsync(FrameworkElement keycap, PointerRoutedEventArgs args) { args.Handled = true; return KeycapReleasedAsync(keycap); }
    /// <summary>
    /// Left = (stage width − 46) / 2, so a 46-wide element is centred. For example, a stage 800
    /// wide gives 377.
    /// </summary>
    private static void CenterOnboardingDots(StackPanel dots, Grid stage) => Canvas.SetLeft(dots, (stage.ActualWidth - 46) / 2);
    /// <summary>
    /// Throws with the description on the first failed check. Otherwise it counts the passed checks
    /// through the ref counter.
    /// </summary>
    private static void PreviewCheck(bool value, string description, ref int checks)
    {
        if (!value) throw new InvalidOperationException("Category preview: " + description);
        checks++;
    }
    private static bool IsCategoryToggle(ToggleSwitch toggle, string category) => toggle.Name == "CategorySyncToggle_" + category;
    /// <summary>
    /// Finds the expander by its header text, so it depends on CategoryTitle returning the same
    /// string used when the expander was built.
    /// </summary>
    private bool IsCategoryExpander(Expander expander, string category) => expander.Header?.ToString() == CategoryTitle(category);
    private void StoryProfileRow(StackPanel content, string label)
    {
        ((Panel)content).Children.Add(StoryText(label, 11, 97)); ((Panel)content).Children.Add(new Border { Width = 148, Height = 13, Background = White(18), CornerRadius = new(2), Margin = new(0, 6, 0, 0), HorizontalAlignment = HorizontalAlignment.Left });
    }
    /// <summary>
    /// Seeds the drafts from the stored context each time editing starts, so a cancelled earlier
    /// edit leaves nothing behind.
    /// </summary>
    private Task EditProfileDetails() { profileDraftName = Ctx("name", ""); profileDraftOccupation = Ctx("occupation", ""); profileEditing = true; Render(); return Task.CompletedTask; }
    private static void ProfileHoverStart(Border surface, StackPanel edit, TextBlock editLabel) { surface.BorderBrush = White(61); edit.Opacity = 1; editLabel.Foreground = White(242); }
    private static void ProfileHoverEnd(Border surface, TextBlock editLabel) { surface.BorderBrush = White(36); editLabel.Foreground = White(158); }
    /// <summary>
    /// Builds a row with a 64-wide label and a text box. Each keystroke pushes the text into the
    /// draft through update. The background resources are overridden so hover and focus keep the
    /// dark skin.
    /// </summary>
    private void ProfileField(StackPanel fields, string key, string id, string value, int maxLength, Action<string> update)
    {
        var row = new Grid { ColumnSpacing = 8 }; row.ColumnDefinitions.Add(new() { Width = new(64) }); row.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        var label = StoryText(L10n.T(key), 11.5, 97); label.FontWeight = FontWeights.Medium; label.TextWrapping = TextWrapping.NoWrap; label.VerticalAlignment = VerticalAlignment.Center; row.Children.Add(label);
        var input = new TextBox { Name = id, Text = value, MaxLength = maxLength, MinWidth = 0 }; StoryInputSkin(input); input.FontSize = 13; input.Foreground = White(242); input.Padding = new(8); input.Background = White(20); input.BorderThickness = new(0); input.CornerRadius = new(4); input.Resources["TextControlBackground"] = White(20); input.Resources["TextControlBackgroundPointerOver"] = White(26); input.Resources["TextControlBackgroundFocused"] = White(20); AutomationProperties.SetName(input, L10n.T(key)); input.TextChanged += (_, _) => update(input.Text); Grid.SetColumn(input, 1); row.Children.Add(input); ((Panel)fields).Children.Add(row);
    }
    private void ProfileNameChanged(string value) => profileDraftName = value;
    private void ProfileOccupationChanged(string value) => profileDraftOccupation = value;
    private Task NoProfileEdit() { profileEditing = false; Render(); return Task.CompletedTask; }
    /// <summary>
    /// Trims the drafts into storyContext and leaves edit mode before persisting, then renders
    /// again once the save finishes.
    /// </summary>
    private async Task SaveProfile() { storyContext["name"] = profileDraftName.Trim(); storyContext["occupation"] = profileDraftOccupation.Trim(); profileEditing = false; await PersistStoryAsync(); Render(); }
}
