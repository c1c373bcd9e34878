/*
 * Builds and drives the controls of a scene card: app and URL binding chips, the remove
 * confirmation, the instructions save button, horizontal chip scrolling and the visual toggle.
 * Each user action becomes an action message sent through SendAsync.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Relay.Settings;

public partial class MainWindow
{
    async void LoadSceneBindings(string id, JsonArray apps, JsonArray urls, StackPanel chips, ScrollViewer chipScroll, TextBlock emptyBindings)
    {
        // The flag makes sure chips are built only once, so a second call does not add duplicates.
        if (sceneBindingsLoaded) return;
        sceneBindingsLoaded = true;
        string[] candidates = apps
            .Select(app => app?.GetValue<string>() ?? "")
            .Where(app => app.Length > 0)
            .ToArray();

        // The install checks run on a background thread. If the window closed while they ran, no
        // chips are added.
        var installed = await Task.Run(() => candidates.Where(IsSceneAppInstalled).ToArray());
        if (closed) return;
        // Apps that are not installed get no chip, so they cannot be removed from here.
        foreach (var value in installed)
            chips.Children.Add(SceneBindingChip(DirectoryAppName(value), RelaySymbolGlyph("app.badge", "\uE945"), () => SendAsync(new JsonObject { ["action"] = "scene_remove_app", ["id"] = id, ["value"] = value }), value));
        foreach (var u in urls)
        {
            var source = u?.GetValue<string>() ?? "";
            chips.Children.Add(SceneBindingChip(source, RelaySymbolGlyph("globe", "\uE945"), () => SendAsync(new JsonObject { ["action"] = "scene_remove_url", ["id"] = id, ["value"] = source }), null));
        }
        // Only one of the chip strip and the empty-state text is visible: the strip when there is
        // at least one chip, the text when there are none.
        chipScroll.Visibility = chips.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        emptyBindings.Visibility = chips.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    async void RemoveScene(JsonNode scene, string id)
    {
        await ConfirmAsync(L10n.T("win.settings.scenes.disable.title"), L10n.F("win.settings.scenes.disable.message", SceneDisplayName(scene)), L10n.T("win.settings.scenes.disable.confirm"), () => SendAsync(new JsonObject { ["action"] = "scene_remove", ["id"] = id }));
    }

    /// <summary>
    /// Each text comes from `L` with a localized default. Any "%@" in the message is replaced by
    /// the scene's display name.
    /// </summary>
    Task ConfirmRemoveSceneAsync(JsonNode scene, string id, Func<string, string, string> L) =>
        ConfirmAsync(L("remove.action", L10n.T("settings.scenes.remove.action")),
            L("remove.confirmMessage", L10n.T("settings.scenes.remove.confirmMessage")).Replace("%@", SceneDisplayName(scene)),
            L("remove.confirm", L10n.T("settings.scenes.remove.confirm")),
            () => SendAsync(new JsonObject { ["action"] = "scene_remove", ["id"] = id }));

    Task SaveSceneInstructionsAsync(string id, TextBox instructions) =>
        SendAsync(new JsonObject { ["action"] = "scene_instructions", ["id"] = id, ["value"] = instructions.Text });

    /// <summary>
    /// The save button appears only while the text differs from the stored instructions.
    /// </summary>
    static void SyncSaveInstructions(JsonNode scene, TextBox instructions, Button saveInstructions) =>
        saveInstructions.Visibility = instructions.Text == Text(scene, "instructions") ? Visibility.Collapsed : Visibility.Visible;

    static void ScrollChips(ScrollViewer chipScroll, PointerRoutedEventArgs e)
    {
        var point = e.GetCurrentPoint(chipScroll);
        var delta = point.Properties.MouseWheelDelta;
        if (delta == 0 || chipScroll.ScrollableWidth <= 0) return;
        // A vertical wheel is mapped to horizontal scrolling with its sign flipped. From offset
        // 100, a delta of 120 gives -20, which is clamped to 0.
        var offset = Math.Clamp(chipScroll.HorizontalOffset + (point.Properties.IsHorizontalMouseWheel ? delta : -delta), 0d, chipScroll.ScrollableWidth);
        // A move of less than half a pixel is ignored and the event stays unhandled.
        if (Math.Abs(offset - chipScroll.HorizontalOffset) < 0.5) return;
        chipScroll.ChangeView(offset, null, null, true);
        e.Handled = true;
    }

    async void ToggleSceneVisual(JsonNode scene, string id, ToggleSwitch visual)
    {
        // The message is sent only when the switch differs from the scene's stored "visual" flag
        // and the window is not hydrating.
        if (hydrating || visual.IsOn == Flag(scene, "visual")) return;
        await SendAsync(new JsonObject { ["action"] = "scene_visual", ["id"] = id, ["enabled"] = visual.IsOn });
    }
}
