/*
 * Builds the scenes part of the settings window from a JSON settings snapshot. It has two parts: a
 * list of scenes to pick from and a detail panel for the selected scene. RenderSceneList keeps the
 * shared sceneSelected field pointing at an existing scene id and re-renders when a row is tapped.
 * RenderScene then reads that same field to choose which scene to show. Controls report changes by
 * sending an action with the scene id through SendAsync or CommandAsync. Their handlers skip
 * sending while hydrating is set or while the control already matches the snapshot, so filling
 * controls from data does not echo back.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Relay.Settings;

public partial class MainWindow
{
    void RenderSceneList(JsonNode s, SettingsSection detail)
    {
        // A missing "scenes" key gives an empty list, and null entries in the array are dropped.
        var scenes = (s["scenes"]?.AsArray() ?? new JsonArray()).Where(value => value is not null).Select(value => value!).ToList();
        // If the selection matches no scene id, it falls back to the first scene. When there are
        // no scenes at all, sceneSelected is left as it was.
        if (scenes.Count > 0 && scenes.All(scene => Text(scene, "id", "") != sceneSelected))
            sceneSelected = Text(scenes[0], "id", "");
        foreach (var scene in scenes)
        {
            var id = Text(scene, "id", "");
            var row = new Grid { MinHeight = 50, Background = new SolidColorBrush(sceneSelected == id
                ? BgHover : Microsoft.UI.Colors.Transparent) };
            var name = new TextBlock { Text = SceneDisplayName(scene), VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis };
            // Scenes whose "visual" flag is off are dimmed; a scene without the flag counts as
            // visual here.
            if (!Flag(scene, "visual", true)) name.Foreground = Ink3;
            row.Children.Add(name);
            // Re-renders only when the selection actually changes, so tapping the current row does
            // not rebuild the window.
            row.Tapped += (_, _) => { if (sceneSelected != id) { sceneSelected = id; Render(); } };
            detail.Children.Add(Grouped([row]));
        }
    }

    void RenderScene(JsonNode s, SettingsSection detail)
    {
        var L = Section("scenes");
        // When no scene has the selected id, for example with an empty list, no detail controls
        // are added.
        var scene = s["scenes"]?.AsArray().FirstOrDefault(v => Text(v, "id", "") == sceneSelected);
        if (scene is null) return;
        var id = Text(scene, "id", "");

        var visual = Toggle(null, Flag(scene, "visual"));
        detail.Children.Add(Row(L("visual", L10n.T("settings.scenes.visual")), visual, null));
        // The comparison with the snapshot value keeps a toggle set from data from sending a
        // scene_visual action.
        visual.Toggled += async (_, _) => { if (!hydrating && visual.IsOn != Flag(scene, "visual")) await SendAsync(new() { ["action"] = "scene_visual", ["id"] = id, ["enabled"] = visual.IsOn }); };

        var instructions = new TextBox { Text = Text(scene, "instructions", ""), AcceptsReturn = true,
            PlaceholderText = L("instructionsPlaceholder", L10n.T("settings.scenes.instructionsPlaceholder")), TextWrapping = TextWrapping.Wrap,
            MinHeight = 130, FontSize = FontSize, Width = ControlWidth };
        var saveInstructions = CreateTitlebarButton("save", L10n.T("settings.scenes.instructions.save"));
        saveInstructions.Visibility = Visibility.Collapsed;
        // The save button shows only while the text differs from the stored instructions. Typing
        // the text back to its original value hides it again.
        instructions.TextChanged += (_, _) => saveInstructions.Visibility = instructions.Text == Text(scene, "instructions", "")
            ? Visibility.Collapsed : Visibility.Visible;
        saveInstructions.Tapped += async (_, _) => await SendAsync(new() { ["action"] = "scene_instructions", ["id"] = id, ["value"] = instructions.Text });
        detail.Children.Add(Row(L("instructions", L10n.T("settings.scenes.instructions")), instructions, null, saveInstructions));

        var addApp = CreateTitlebarButton("sidebar.path", L10n.T("settings.scenes.bindings.addApp"));
        var addUrl = CreateTitlebarButton("globe", L10n.T("settings.scenes.bindings.addURL"));
        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = ToolbarSpacing };
        controls.Children.Add(addApp);
        controls.Children.Add(addUrl);
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var chipScroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Padding = new(0, 1, 0, 3), Content = chips };
        // Turns wheel input into horizontal scrolling, and a vertical wheel's negative delta moves
        // right. For example, offset 100 with delta -120 gives 220, clamped to ScrollableWidth. If
        // there is nothing to scroll, or the move is under half a pixel, the event stays
        // unhandled.
        chipScroll.PointerWheelChanged += (_, e) =>
        {
            var point = e.GetCurrentPoint(chipScroll);
            var delta = point.Properties.MouseWheelDelta;
            if (delta == 0 || chipScroll.ScrollableWidth <= 0) return;
            var offset = Math.Clamp(chipScroll.HorizontalOffset + (point.Properties.IsHorizontalMouseWheel ? delta : -delta), 0, chipScroll.ScrollableWidth);
            if (Math.Abs(offset - chipScroll.HorizontalOffset) < 0.5) return;
            chipScroll.ChangeView(offset, null, null, true);
            e.Handled = true;
        };
        var emptyBindings = new TextBlock { Text = L("bindings.empty", L10n.T("settings.scenes.bindings.empty")), Foreground = Ink3,
            Margin = new(0, 0, 0, 8) };
        var bindingsLoaded = false;
        var apps = scene["apps"]?.AsArray() ?? new JsonArray();
        var urls = scene["urls"]?.AsArray() ?? new JsonArray();
        // Loaded can fire again when the element re-enters the tree. The flag makes sure the chips
        // are built only once per render.
        chipScroll.Loaded += async (_, _) =>
        {
            if (bindingsLoaded) return;
            bindingsLoaded = true;
            var candidates = apps.Select(app => app?.GetValue<string>() ?? "").Where(app => app.Length > 0).ToArray();
            // The install check runs off the UI thread. The closed check after the await stops
            // chips from being added once the window has closed.
            var available = await Task.Run(() => candidates.Where(IsSceneAppInstalled).ToArray());
            if (closed) return;
            // Installed bindings that resolve to the same app name, ignoring case, share one chip.
            // A binding with no resolved app is grouped by its own value. Removing the chip sends
            // one scene_remove_app per value, one after another.
            foreach (var group in available.GroupBy(value => SceneAppFor(value)?.Name ?? value, StringComparer.OrdinalIgnoreCase))
            {
                var values = group.ToArray();
                async Task removeGroup()
                {
                    foreach (var value in values)
                        await SendAsync(new() { ["action"] = "scene_remove_app", ["id"] = id, ["value"] = value });
                }
                chips.Children.Add(SceneBindingChip(DirectoryAppName(values[0]),
                    RelaySymbolGlyph("app.badge", "\uE945"), removeGroup, values[0]));
            }
            foreach (var u in urls)
            {
                var value = u?.GetValue<string>() ?? "";
                chips.Children.Add(SceneBindingChip(value, RelaySymbolGlyph("globe", "\uE945"),
                    () => SendAsync(new() { ["action"] = "scene_remove_url", ["id"] = id, ["value"] = value }), null));
            }
            // After loading, exactly one of the chip row and the empty-bindings message is
            // visible.
            chipScroll.Visibility = chips.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            emptyBindings.Visibility = chips.Children.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        };
        addApp.Tapped += async (_, _) => await AddSceneAppAsync(id, L);
        addUrl.Tapped += async (_, _) => await AddSceneUrlAsync(id, L);
        var bindingsPanel = new StackPanel { Spacing = 6 };
        bindingsPanel.Children.Add(chipScroll);
        bindingsPanel.Children.Add(emptyBindings);
        bindingsPanel.Children.Add(controls);
        detail.Children.Add(Row(L("bindings", L10n.T("settings.scenes.bindings")), bindingsPanel, null));

        // Message splitting is read from the global Config, not from the scene. Toggling it saves
        // first and then re-renders, so the send-key row appears or disappears.
        var splitToggle = Toggle(null, Flag(Config, "message_split"));
        detail.Children.Add(Row(L("messageSplit", L10n.T("settings.scenes.messageSplit")), splitToggle, null));
        splitToggle.Toggled += async (_, _) =>
        {
            if (hydrating || splitToggle.IsOn == Flag(Config, "message_split")) return;
            await CommandAsync("save", "message_split", JsonValue.Create(splitToggle.IsOn), null);
            Render();
        };
        // The send-key row depends on the split setting's state at render time.
        if (splitToggle.IsOn)
        {
            var sendKey = new RelayPicker();
            detail.Children.Add(Row(L("sendKey", L10n.T("settings.scenes.sendKey")), sendKey, null));
            sendKey.SelectionChanged += async (_, _) =>
            {
                // Changes are ignored during hydration or when nothing is selected.
                if (hydrating || sendKey.Selected is not { } choice) return;
                await CommandAsync("save", "message_send_key", JsonValue.Create(choice.Id), null);
            };
        }

        // Disable and Remove both send scene_remove for this id once confirmed. They differ only
        // in the texts of their confirmation dialogs.
        var disable = new Button { Content = L10n.T("win.settings.scenes.disable.confirm") };
        disable.Click += async (_, _) => await ConfirmAsync(L10n.T("win.settings.scenes.disable.title"),
            L10n.F("win.settings.scenes.disable.message", new object[] { SceneDisplayName(scene) }),
            L10n.T("win.settings.scenes.disable.confirm"), () =>
                SendAsync(new() { ["action"] = "scene_remove", ["id"] = id }));
        var remove = new Button { Content = L("remove.action", L10n.T("settings.scenes.remove.action")) };
        // The "%@" placeholder in the message is replaced with the scene's display name.
        remove.Tapped += async (_, _) => await ConfirmAsync(L.Invoke("remove.action", L10n.T("settings.scenes.remove.action")),
            L.Invoke("remove.confirmMessage", L10n.T("settings.scenes.remove.confirmMessage")).Replace("%@", SceneDisplayName(scene)),
            L.Invoke("remove.confirm", L10n.T("settings.scenes.remove.confirm")), () =>
                SendAsync(new() { ["action"] = "scene_remove", ["id"] = id }));
        detail.Children.Add(Grouped([Row(L10n.T("win.settings.scenes.disable.title"), disable, null),
            Row(L("remove.action", L10n.T("settings.scenes.remove.action")), remove, null)]));
    }
}
