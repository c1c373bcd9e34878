/*
 * Builds the Scenes page as a list of scenes beside a detail panel for the selected one. The
 * selection lives in sceneSelected; clicking an entry sets it and calls Render, which rebuilds the
 * whole page. The detail panel shows a header with a disable menu for presets, an instructions
 * editor, app/URL binding chips filled once the strip loads, a per-scene screenshot switch,
 * WeChat-only message-split options, and a remove action for custom scenes. Labels go through the
 * section's L lookup, with L10n text as the fallback.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Relay.Settings;

public partial class MainWindow
{
    // Cleared by each scene detail build, set once its chip strip has been filled (LoadSceneBindings).
    private bool sceneBindingsLoaded;
    // The WeChat scene's message-split switch, which Split (MainWindow.MessageSplitToggle.cs) reads.
    private ToggleSwitch splitToggle = null!;

    /// <summary>
    /// An explicit icon field wins. Otherwise the id picks a symbol, and unknown ids get sparkles.
    /// </summary>
    private static string SceneSymbol(JsonNode scene)
    {
        var icon = Text(scene, "icon");
        if (icon.Length > 0) return icon;
        return Text(scene, "id") switch
        {
            "aichat" => "sparkles",
            "coding" or "vibe-coding" or "code" => "chevron.left.forwardslash.chevron.right",
            "terminal" => "terminal",
            "wechat" or "chat" => "message",
            "slack" => "bubble.left.and.bubble.right",
            "mail" or "email" => "envelope",
            "document" or "workDoc" or "writing" => "doc.text",
            "notes" => "note.text",
            "numbers" => "tablecells",
            "keynote" => "play.rectangle",
            "social" => "person.2",
            "search" or "browser" => "magnifyingglass",
            "calendar" => "calendar",
            "todo" => "checklist",
            _ => "sparkles"
        };
    }

    /// <summary>
    /// If the symbol has no glyph, the generic app glyph is used.
    /// </summary>
    private static string SceneGlyph(JsonNode scene) => RelaySymbolGlyph(SceneSymbol(scene), "\uE945");

    /// <summary>
    /// Custom scenes, marked by the flag or the "custom-" id prefix, show their stored name.
    /// Presets use a localized key, for example "mail" becomes scene.preset.mail.name. A missing
    /// translation falls back to the stored name.
    /// </summary>
    private static string SceneDisplayName(JsonNode scene)
    {
        var id = Text(scene, "id");
        if (Flag(scene, "custom") || id.StartsWith("custom-", StringComparison.Ordinal)) return Text(scene, "name");
        var key = id switch
        {
            "vibe-coding" => "scene.v2.vibeCoding.name",
            "terminal" => "scene.v2.terminal.name",
            _ => "scene.preset." + id + ".name"
        };
        return L10n.TryGet(key) ?? Text(scene, "name");
    }

    private void RenderSceneDirectory()
    {
        var scenes = state["scenes"];
        var section = new SceneSectionScope { scenes = scenes, window = this };
        Func<string, string, string> L = section.Label;
        // The add button goes in the page header in the top-layout preview, and in the list header
        // otherwise.
        var addScene = DirectoryIconButton("\uE710", L("addScene.help", L10n.T("settings.scenes.addScene.help")), section.CreateSceneAsync);
        if (labTopLayoutPreview)
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            header.Children.Add(CategorySwitch("scenes"));
            header.Children.Add(addScene);
            Header(L10n.T("Scene"), "", header);
        }
        else
        {
            Header(L10n.T("Scene"), "", CategorySwitch("scenes"));
        }
        var items = scenes?["list"] as JsonArray ?? new JsonArray();
        // If the remembered id is gone, for example after a removal, the first scene is selected,
        // or "" when the list is empty.
        if (items.All(item => Text(item, "id") != sceneSelected)) sceneSelected = items.Count > 0 ? Text(items[0], "id") : "";
        var listHeader = new Grid { Height = 44, Margin = new Thickness(12, 0, 12, 0) };
        listHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        listHeader.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (!labTopLayoutPreview)
        {
            var title = DirectoryTitle(L10n.T("Scene"), 14);
            title.VerticalAlignment = VerticalAlignment.Center;
            listHeader.Children.Add(title);
        }
        if (!labTopLayoutPreview)
        {
            Grid.SetColumn(addScene, 1);
            listHeader.Children.Add(addScene);
        }
        var list = new StackPanel { Spacing = 2 };
        foreach (var scene in items)
        {
            var id = Text(scene, "id");
            // The foreach variable is fresh on each pass, so each entry's click selects its own
            // id.
            list.Children.Add(DirectoryEntry(SceneDisplayName(scene), "", id == sceneSelected, () =>
            {
                sceneSelected = id;
                Render();
            }, SceneGlyph(scene)));
        }
        if (items.Count == 0) list.Children.Add(DirectoryEmpty(RelaySymbolGlyph("app.badge", "\uE945"), L10n.T("win.settings.scenes.empty.title"), L10n.T("win.settings.scenes.empty.hint")));
        var selectedScene = items.FirstOrDefault(x => Text(x, "id") == sceneSelected);
        // With no selection (an empty list), the detail side shows an empty state instead of a
        // panel.
        UIElement detail = selectedScene == null
            ? DirectoryEmpty(RelaySymbolGlyph("app.badge", "\uE945"), L("noSelection.title", L10n.T("settings.scenes.noSelection.title")), L("noSelection.detail", L10n.T("settings.scenes.noSelection.detail")))
            : SceneDirectoryDetail(selectedScene, L);
        Page.Children.Add(DirectorySurface(DirectoryColumn(listHeader, list, !labTopLayoutPreview), detail, false));
    }

    // MARK: - Per-scene detail panel (Windows port of SceneDirectoryView's detail view)

    UIElement SceneDirectoryDetail(JsonNode scene, Func<string, string, string> L)
    {
        // The id decides which preset name key is used and whether the WeChat section appears.
        var id = Text(scene, "id");
        // A user-made (custom) scene can be removed; presets get a disable menu instead.
        var custom = Flag(scene, "custom") || id.StartsWith("custom-", StringComparison.Ordinal);
        var container = new StackPanel { Spacing = 12 };

        // ── Header (block glyph + name + summary + management menu) ──
        var icon = new Border
        {
            Width = 40, Height = 40, CornerRadius = new CornerRadius(6),
            Background = ThemeBrush("RelayControlBrush"),
            Child = new FontIcon { Glyph = SceneGlyph(scene),
                Foreground = ThemeBrush("RelayAccentBrush"), FontSize = 20 },
        };
        // The summary falls back to localized text chosen by the custom flag alone.
        var text = Stack(
            DirectoryTitle(SceneDisplayName(scene), 18),
            Label(Text(scene, "summary", L10n.T(Flag(scene, "custom")
                ? "win.settings.scenes.summary.custom" : "win.settings.scenes.summary.builtIn")), 12, true));
        text.Spacing = 3;
        text.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(text, 1);
        // The button's own action does nothing; clicking it opens the attached flyout.
        var menu = DirectoryIconButton("\uE712", L10n.T("win.settings.scenes.options"), () => Task.CompletedTask); // More
        var flyout = new MenuFlyout();
        var disable = new MenuFlyoutItem { Text = L10n.T("win.settings.scenes.disable.menu") };
        // Presets are disabled through RemoveScene instead of being deleted.
        disable.Click += (_, _) => RemoveScene(scene, id);
        flyout.Items.Add(disable);
        menu.Flyout = flyout;
        Grid.SetColumn(menu, 2);

        var header = new Grid { ColumnSpacing = 12 };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.Children.Add(icon);
        header.Children.Add(text);
        // The menu is only added for presets; custom scenes use the remove button at the bottom.
        if (!custom) header.Children.Add(menu);
        container.Children.Add(DirectoryCard("", "", header));

        // ── Steering prompt (applies when the conversation matches one of the surfaces) ──
        var instructions = new TextBox
        {
            Text = Text(scene, "instructions"),
            PlaceholderText = L("instructions.placeholder", L10n.T("settings.scenes.instructions.placeholder")),
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            MinHeight = 96, FontSize = 13, HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // The save button stays hidden until SyncSaveInstructions decides the text has changed.
        var saveInstructions = DirectoryPrimaryButton(L10n.T("common.save"), () => SaveSceneInstructionsAsync(id, instructions));
        saveInstructions.Visibility = Visibility.Collapsed;
        instructions.TextChanged += (_, _) => SyncSaveInstructions(scene, instructions, saveInstructions);
        container.Children.Add(DirectoryCard(L("instructions.title", L10n.T("settings.scenes.instructions.title")), L("instructions.caption", L10n.T("settings.scenes.instructions.caption")), instructions, DirectoryActions(saveInstructions)));

        // ── Applies where (directory surface bindings) ──
        var bindings = new StackPanel { Spacing = 8 };
        var apps = scene["apps"] as JsonArray ?? new JsonArray();
        var urls = scene["urls"] as JsonArray ?? new JsonArray();
        var chips = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        // The name SceneBindings is how the scene logo preview check finds this strip, and that
        // check expects Content to be a StackPanel of chips.
        var chipScroll = new ScrollViewer
        {
            Name = "SceneBindings",
            Content = chips,
            HorizontalScrollMode = ScrollMode.Enabled,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
            VerticalScrollMode = ScrollMode.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        // Passing true means ScrollChips still receives wheel events that a chip has already
        // marked handled.
        chips.AddHandler(UIElement.PointerWheelChangedEvent, new PointerEventHandler((_, e) => ScrollChips(chipScroll, e)), true);
        bindings.Children.Add(chipScroll);
        // This label starts hidden; LoadSceneBindings decides whether the strip or the empty text
        // shows.
        var emptyBindings = Label(L("appliesWhere.empty", L10n.T("settings.scenes.appliesWhere.empty")), 12, true);
        emptyBindings.Visibility = Visibility.Collapsed;
        bindings.Children.Add(emptyBindings);
        // Once the chip strip has loaded, fill it with the bound apps that are installed and the URLs.
        sceneBindingsLoaded = false;
        // The bound apps and URLs are captured as they were when the panel was built.
        chipScroll.Loaded += (_, _) => LoadSceneBindings(id, apps, urls, chips, chipScroll, emptyBindings);
        var actions = DirectoryActions(
            Button("+ " + L("addApp.action", L10n.T("settings.scenes.addApp.action")), () => AddSceneAppAsync(id, L)),
            Button("+ " + L("addUrl.action", L10n.T("settings.scenes.addUrl.action")), () => AddSceneUrlAsync(id, L)));
        actions.HorizontalAlignment = HorizontalAlignment.Left;
        bindings.Children.Add(actions);
        container.Children.Add(DirectoryCard(L("appliesWhere.title", L10n.T("settings.scenes.appliesWhere.title")), "", bindings));

        // ── Capture app / site screenshots (per-scene vision switch) ──
        var visual = new ToggleSwitch {
            OnContent = "", OffContent = "", IsOn = Flag(scene, "visual"),
            IsEnabled = Flag(Config, "vision_enabled"), HorizontalAlignment = HorizontalAlignment.Right,
        };
        visual.Toggled += (_, _) => ToggleSceneVisual(scene, id, visual);
        container.Children.Add(DirectoryCard("", "", DirectorySettingRow(
            L("visualContext.title", L10n.T("settings.scenes.visualContext.title")),
            L("visualContext.caption", L10n.T("settings.scenes.visualContext.caption")), visual)));

        // ── WeChat only: message-split toggle + its send-key subsection ──
        if (id == "wechat")
        {
            // Each WeChat build replaces the shared field and the message_split entry in toggles
            // with the new switch.
            splitToggle = new ToggleSwitch { OnContent = "", OffContent = "",
                IsOn = Flag(Config, "message_split"), HorizontalAlignment = HorizontalAlignment.Right };
            splitToggle.Toggled += Split;
            toggles["message_split"] = splitToggle;
            var splitStack = Stack(DirectorySettingRow(L("messageSplit.title", L10n.T("settings.scenes.messageSplit.title")),
                L("messageSplit.caption", L10n.T("settings.scenes.messageSplit.caption")), splitToggle));
            // The send-key picker is built only if splitting is already on when the panel is
            // built.
            if (Flag(Config, "message_split"))
            {
                var sendKey = new RelayPicker(ThemeBrush) { MaxWidth = 144 };
                sendKey.SetOptions([
                    new Choice("enter", L10n.T("win.settings.scenes.sendKey.enter")),
                    new Choice("ctrl_enter", L10n.T("win.settings.scenes.sendKey.ctrlEnter")),
                ]);
                sendKey.SelectionChanged += async (_, _) =>
                {
                    // No save is sent while hydrating is set, so loading the stored value into the
                    // picker does not write it back.
                    if (!hydrating && sendKey.Selected is { } choice) await CommandAsync("save", "message_send_key", JsonValue.Create(choice.Id));
                };
                // The picker is registered under its config key, alongside the other settings
                // pickers.
                pickers["message_send_key"] = sendKey;
                splitStack.Children.Add(new Border { Height = 1, Background = ThemeBrush("RelayDividerBrush"), Margin = new Thickness(0, 4, 0, 4) });
                splitStack.Children.Add(DirectorySettingRow(L("sendKey.title", L10n.T("settings.scenes.sendKey.title")), "", sendKey));
                splitStack.Children.Add(Label(L("sendKey.caption", L10n.T("settings.scenes.sendKey.caption")), 11.5, true));
            }
            container.Children.Add(DirectoryCard("", "", splitStack));
        }

        // ── Remove (custom scenes only — presets can't be deleted). ──
        if (custom)
        {
            // Removal goes through a confirmation step before the scene is deleted.
            var remove = Button(L("remove.action", L10n.T("settings.scenes.remove.action")), () => ConfirmRemoveSceneAsync(scene, id, L));
            remove.Foreground = ThemeBrush("RelayDangerBrush");
            container.Children.Add(DirectoryActions(remove));
        }
        return container;
    }

    // ── Directory surface bindings (Windows port of SceneView.surfaceBindings) ──

    // One chip per bound app/URL — the owning app's icon plus a compact (truncated) label, and a
    // circular minus to unbind. The strip scrolls horizontally, so chips are width-capped at 280
    // so that one long name doesn't stretch the strip and push the other chips aside.
    static Border SceneBindingChip(string name, string glyph, Func<Task> remove, string? appIdentifier = null)
    {
        // The columns are a fixed 20 for the icon, a star for the label, and auto for the minus
        // button.
        var row = new Grid { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // App bindings show the app's logo at 16; URL bindings show the supplied glyph.
        FrameworkElement icon = appIdentifier is null
            ? new FontIcon { Glyph = glyph, FontSize = 12, Foreground = ThemeBrush("RelaySecondaryTextBrush") }
            : AppLogo(appIdentifier, 16);
        row.Children.Add(icon);
        var text = Label(name);
        text.TextWrapping = TextWrapping.Wrap;       // wrap before truncating — a one-line
        text.TextTrimming = TextTrimming.WordEllipsis; // ellipsis clipped IP addresses' numeric tail
        text.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        // The remove button's help text names the binding it removes.
        var minus = DirectoryIconButton("\uE711", L10n.F("win.settings.scenes.binding.remove", name), remove);
        minus.Width = 22; minus.Height = 22;
        Grid.SetColumn(minus, 2);
        row.Children.Add(minus);

        return new Border
        {
            Child = row,
            MaxWidth = 280,
            Padding = new Thickness(8, 4, 6, 4),
            Background = ThemeBrush("RelayControlBrush"),
            CornerRadius = new CornerRadius(6),
        };
    }
}
