/*
 * Builds the modal sheets for adding an app to a scene, sending feedback, entering a single
 * directory value and creating a scene, and maps app executable keys to display names. Each
 * sheet's primary button is built with an action that does nothing and stays disabled until the
 * input is valid. The real work runs after ComfortSheetAsync returns true, or, for feedback, in
 * the submit callback handed to it. The create helpers compare the scenes or people id set in
 * state before and after the add request to find the new entry, select it and call Render.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Storage;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    private const double AccountCardSpacing = 24;
    /// <summary>
    /// Latest state JSON. The methods below read its apps, scenes and people lists from it,
    /// including right after a request has been awaited.
    /// </summary>
    private JsonObject state = new();
    /// <summary>
    /// Ids of the selected person and scene. Both start empty and are set to the id of a newly
    /// created entry before Render is called.
    /// </summary>
    private string peopleSelected = "";
    private string sceneSelected = "";

    private async Task AddSceneAppAsync(string sceneId, Func<string, string, string> L)
    {
        // The app list is read from state only after this list_apps request has been awaited, and
        // a missing or non-array apps node gives an empty list.
        await SendAsync(new JsonObject { ["action"] = "list_apps" });
        var apps = state["apps"] as JsonArray ?? [];
        var list = new StackPanel { Spacing = 0 };
        string chosen = "";
        // Starts disabled, and only a row tap enables it, so the sheet cannot be confirmed before
        // an app is chosen.
        var primary = DirectoryPrimaryButton(L10n.T("common.add"), () => Task.CompletedTask);
        primary.IsEnabled = false;
        // Pairs each executable with its row border so that a tap can repaint every row.
        var selectable = new List<(string Executable, Border Row)>();
        foreach (var item in apps)
        {
            var executable = Text(item, "executable");
            // Entries with no executable are skipped and get neither a row nor a divider.
            if (executable.Length == 0) continue;
            // Three columns: the logo, the name filling the remaining width, and an optional chip
            // naming the scene that already holds the app.
            var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(10, 8, 10, 8) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var logo = AppLogo(executable, 24);
            row.Children.Add(logo);
            // Falls back to the executable when the name is missing or empty, so a bare entry for
            // code.exe is shown as code.exe.
            var name = Label(Text(item, "name") is { Length: > 0 } displayName ? displayName : executable);
            name.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(name, 1);
            row.Children.Add(name);
            var owning = SceneOwning(executable);
            if (owning.Length > 0)
            {
                var badge = Label(owning, 11.5);
                badge.Foreground = ThemeBrush("RelayBlueBrush");
                badge.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
                var chip = new Border { Child = badge, Padding = new Thickness(6, 2.5, 6, 2.5), CornerRadius = new CornerRadius(4), Background = ThemeBrush("RelayControlBrush"), VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(chip, 2);
                row.Children.Add(chip);
            }
            var container = new Border { Child = row, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
            var mine = executable;
            // Only the tapped row gets the field brush and all others are reset to transparent, so
            // one row is highlighted at a time and chosen holds its executable.
            container.Tapped += (_, __) => { chosen = mine; foreach (var entry in selectable) entry.Row.Background = entry.Executable == mine ? ThemeBrush("RelayFieldBrush") : new SolidColorBrush(Microsoft.UI.Colors.Transparent); primary.IsEnabled = true; };
            selectable.Add((mine, container));
            // A divider goes before every row except the first, so none appears at the top or
            // bottom of the list.
            if (list.Children.Count > 0)
            {
                list.Children.Add(new Border { Height = 1, Background = ThemeBrush("RelayDividerBrush"), Margin = new Thickness(10, 0, 10, 0) });
            }
            list.Children.Add(container);
        }
        // Nothing was added when the list was empty or every entry lacked an executable, so the
        // empty message is shown instead.
        if (list.Children.Count == 0)
        {
            list.Children.Add(Label(L10n.T("win.settings.scenes.addApp.empty"), 12, secondary: true));
        }
        var scroll = new ScrollViewer { MaxHeight = 320, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new Border { Child = list, CornerRadius = new CornerRadius(8), Background = ThemeBrush("RelayCardBrush") } };
        // Returns without sending when the sheet is cancelled or when no row was chosen.
        if (!await ComfortSheetAsync(L("addApp.action", L10n.T("settings.scenes.addApp.action")), L10n.T("win.settings.scenes.addApp.subtitle"), scroll, L10n.T("common.add"), primary) || chosen.Length == 0) return;
        await SendAsync(new JsonObject { ["action"] = "scene_add_app", ["id"] = sceneId, ["value"] = chosen });
    }

    /// <summary>
    /// Returns the display name of the first scene, in list order, whose apps contain the
    /// executable. The comparison ignores case, so WeChat.exe matches wechat.exe. Returns an empty
    /// string when no scene has the app, which AddSceneAppAsync treats as no chip.
    /// </summary>
    private string SceneOwning(string executable)
    {
        var scenes = state["scenes"]?["list"] as JsonArray ?? [];
        foreach (var scene in scenes)
        {
            var scenApps = scene?["apps"] as JsonArray ?? [];
            foreach (var app in scenApps)
            {
                if (string.Equals(app?.GetValue<string>(), executable, StringComparison.OrdinalIgnoreCase))
                {
                    return SceneDisplayName(scene);
                }
            }
        }
        return "";
    }

    private async Task<bool> FeedbackSheetAsync()
    {
        // The text boxes enforce the length limits of 200 characters for the subject and 10,000
        // for the body.
        TextBox title = Field(new TextBox { Name = "FeedbackTitle", MaxLength = 200, PlaceholderText = L10n.T("account.feedback.subject.placeholder") });
        TextBox detail = Field(new TextBox { Name = "FeedbackDetail", MaxLength = 10_000, PlaceholderText = L10n.T("account.feedback.placeholder"), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 170, Padding = new Thickness(13, 12, 13, 12) });
        var error = Label("", 11.5);
        error.Foreground = ThemeBrush("RelayDangerBrush");
        error.TextWrapping = TextWrapping.Wrap;
        error.Visibility = Visibility.Collapsed;
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(title);
        body.Children.Add(detail);
        body.Children.Add(error);
        var primary = DirectoryPrimaryButton(L10n.T("account.feedback.send"), () => Task.CompletedTask);
        primary.IsEnabled = false;
        // Sends the trimmed subject and body. A non-empty FeedbackStatus text is shown in the
        // error label and yields false; otherwise the result is true.
        async Task<bool> SubmitAsync()
        {
            var result = await SendAsync(new JsonObject { ["action"] = "send_feedback", ["subject"] = title.Text.Trim(), ["body"] = detail.Text.Trim() });
            var failure = FeedbackStatus(result);
            if (failure.Length > 0)
            {
                error.Text = failure;
                error.Visibility = Visibility.Visible;
                return false;
            }
            return true;
        }
        // Both trimmed fields must be non-empty, so whitespace-only input keeps the button
        // disabled, and any edit also hides the last error.
        void Validate()
        {
            primary.IsEnabled = title.Text.Trim().Length > 0 && detail.Text.Trim().Length > 0;
            error.Visibility = Visibility.Collapsed;
        }
        title.TextChanging += (_, __) => Validate();
        detail.TextChanging += (_, __) => Validate();
        title.Loaded += (_, __) => title.Focus(FocusState.Programmatic);
        // SubmitAsync and the same non-empty rule are handed to ComfortSheetAsync, and its result
        // is returned as is.
        return await ComfortSheetAsync(
            L10n.T("account.feedback.title"),
            L10n.T("account.feedback.caption"),
            body,
            L10n.T("account.feedback.send"),
            primary,
            SubmitAsync,
            () => title.Text.Trim().Length > 0 && detail.Text.Trim().Length > 0,
            560,
            400);
    }

    /// <summary>
    /// save receives the trimmed text and runs only when the sheet is confirmed. The button starts
    /// enabled only if initial has non-whitespace text.
    /// </summary>
    private async Task DirectoryInputAsync(string title, string caption, string placeholder, string action, Func<string, Task> save, string initial = "")
    {
        var input = Field(new SingleLineTextBox { Text = initial, PlaceholderText = placeholder });
        var primary = DirectoryPrimaryButton(action, () => Task.CompletedTask);
        primary.IsEnabled = !string.IsNullOrWhiteSpace(initial);
        input.TextChanged += (_, __) => primary.IsEnabled = !string.IsNullOrWhiteSpace(input.Text);
        input.Loaded += (_, __) => input.Focus(FocusState.Programmatic);
        if (await ComfortSheetAsync(title, caption, input, action, primary))
        {
            await save(input.Text.Trim());
        }
    }

    private async Task NewSceneAsync(Func<string, string, string> L)
    {
        var name = Field(new TextBox { PlaceholderText = L("sceneName.placeholder", L10n.T("settings.scenes.sceneName.placeholder")) });
        var intentLabel = Label(L("intent.title", L10n.T("settings.scenes.intent.title")));
        intentLabel.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
        var intent = Field(new TextBox { PlaceholderText = L("intent.placeholder", L10n.T("settings.scenes.intent.placeholder")), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 60 });
        // The icon sits in an auto-width column and the wrapped help note fills the rest.
        var hint = new Grid { ColumnSpacing = 5 };
        hint.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        hint.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        hint.Children.Add(new FontIcon { Glyph = "\uE945", FontSize = 11, Foreground = ThemeBrush("RelayBlueBrush"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) });
        var note = Label(L10n.T("win.settings.scenes.intent.help"), 11.5, secondary: true);
        note.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(note, 1);
        hint.Children.Add(note);
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(name);
        body.Children.Add(Stack(intentLabel, intent, hint));
        var primary = DirectoryPrimaryButton(L10n.T("win.settings.scenes.new.create"), () => Task.CompletedTask);
        primary.IsEnabled = false;
        // Only the name gates the create button; the intent may stay empty and is passed trimmed
        // as the scene prompt.
        name.TextChanged += (_, __) => primary.IsEnabled = !string.IsNullOrWhiteSpace(name.Text);
        name.Loaded += (_, __) => name.Focus(FocusState.Programmatic);
        if (!await ComfortSheetAsync(L("newScene.title", L10n.T("settings.scenes.newScene.title")), L10n.T("win.settings.scenes.new.subtitle"), body, L10n.T("win.settings.scenes.new.create"), primary)) return;
        await CreateSceneAsync(name.Text.Trim(), intent.Text.Trim());
    }

    // Adds a scene and selects the one that was just created.
    private async Task CreateSceneAsync(string name, string intent)
    {
        // Ids present before the request. The first entry afterwards whose id is not in this set
        // is taken as the new scene. If none is found, the selection is left unchanged and nothing
        // is re-rendered.
        var before = state["scenes"]?["list"] as JsonArray ?? [];
        var known = before.Select(item => Text(item, "id")).ToHashSet();
        await SendAsync(new JsonObject { ["action"] = "scene_add", ["value"] = name, ["prompt"] = intent });
        var after = state["scenes"]?["list"] as JsonArray ?? [];
        var created = after.FirstOrDefault(item => !known.Contains(Text(item, "id")));
        if (created is null) return;
        sceneSelected = Text(created, "id");
        Render();
    }

    // People and scenes share the same create flow; only the action and the
    // selection that follows differ.
    private async Task CreateDirectoryEntryAsync(string value, bool person)
    {
        // section picks the people or scenes list in state, and the before/after id comparison
        // then works as in CreateSceneAsync. Unlike that method, the scene request here carries no
        // prompt.
        var section = person ? "people" : "scenes";
        var before = state[section]?["list"] as JsonArray ?? [];
        var known = before.Select(item => Text(item, "id")).ToHashSet();
        await SendAsync(new JsonObject { ["action"] = person ? "people_add" : "scene_add", ["value"] = value });
        var after = state[section]?["list"] as JsonArray ?? [];
        var created = after.FirstOrDefault(item => !known.Contains(Text(item, "id")));
        if (created is null) return;
        if (person)
        {
            peopleSelected = Text(created, "id");
            // The people search text is reset along with the new selection.
            peopleQuery = "";
        }
        else
        {
            sceneSelected = Text(created, "id");
        }
        Render();
    }

    // Maps stored app keys to display names; unknown keys are shown as they are.
    private static string DirectoryAppName(string app) => app.ToLowerInvariant() switch
    {
        "chatgpt.exe" => "ChatGPT",
        "codex.exe" => "Codex",
        "opencode.exe" => "OpenCode",
        "claude.exe" => "Claude",
        "cherry studio.exe" => "Cherry Studio",
        "chatbox.exe" => "Chatbox",
        "jan.exe" => "Jan",
        "wechat.exe" or "weixin.exe" or "com.tencent.xinwechat" => L10n.T("win.settings.apps.wechat"),
        "telegram.exe" => "Telegram",
        "whatsapp.exe" => "WhatsApp",
        "qq.exe" => "QQ",
        "discord.exe" => "Discord",
        "signal.exe" => "Signal",
        "line.exe" => "LINE",
        "kakaotalk.exe" => "KakaoTalk",
        "feishu.exe" or "lark.exe" or "com.bytedance.lark" => L10n.T("settings.scenes.site.feishu"),
        "dingtalk.exe" => L10n.T("win.settings.apps.dingtalk"),
        "teams.exe" or "ms-teams.exe" => "Microsoft Teams",
        "wxwork.exe" => L10n.T("win.settings.apps.wecom"),
        "chrome.exe" or "com.google.chrome" => "Google Chrome",
        "msedge.exe" => "Microsoft Edge",
        "outlook.exe" => "Microsoft Outlook",
        "olk.exe" => "Microsoft Outlook",
        "thunderbird.exe" => "Thunderbird",
        "slack.exe" or "com.tinyspeck.slackmacgap" => "Slack",
        "notepad.exe" => L10n.T("win.settings.apps.notepad"),
        "code.exe" => "Visual Studio Code",
        "cursor.exe" => "Cursor",
        "windsurf.exe" => "Windsurf",
        "trae.exe" => "TRAE",
        "zed.exe" => "Zed",
        "devenv.exe" => "Visual Studio",
        "idea64.exe" => "IntelliJ IDEA",
        "pycharm64.exe" => "PyCharm",
        "webstorm64.exe" => "WebStorm",
        "goland64.exe" => "GoLand",
        "clion64.exe" => "CLion",
        "rider64.exe" => "Rider",
        "wt.exe" or "windowsterminal.exe" => "Windows Terminal",
        "powershell.exe" => "Windows PowerShell",
        "pwsh.exe" => "PowerShell",
        "cmd.exe" => L10n.T("win.settings.apps.commandPrompt"),
        "alacritty.exe" => "Alacritty",
        "wezterm-gui.exe" => "WezTerm",
        "warp.exe" => "Warp",
        "hyper.exe" => "Hyper",
        "winword.exe" => "Microsoft Word",
        "notion.exe" => "Notion",
        "wps.exe" => "WPS Office",
        "obsidian.exe" => "Obsidian",
        "typora.exe" => "Typora",
        "excel.exe" => "Microsoft Excel",
        "et.exe" => L10n.T("win.settings.apps.wpsSpreadsheets"),
        "powerpnt.exe" => "Microsoft PowerPoint",
        "wpp.exe" => L10n.T("win.settings.apps.wpsPresentation"),
        "ticktick.exe" => "TickTick",
        "todoist.exe" => "Todoist",
        _ => app
    };

    /// <summary>
    /// Joins the display names of a person's identities with a middle dot and drops repeats after
    /// mapping, so identities for wechat.exe and weixin.exe show one name. A null person or missing
    /// identities gives an empty string, and unknown app keys appear as stored.
    /// </summary>
    private static string PeopleApps(JsonNode? person) =>
        string.Join(" · ", (person?["identities"] as JsonArray ?? []).Select(i => DirectoryAppName(Text(i, "app"))).Distinct());

    /// <summary>
    /// The first choice has an empty value meaning no app, and every other value is a key that
    /// DirectoryAppName also maps.
    /// </summary>
    private static Choice[] PeopleAppChoices() => new[]
    {
        new Choice("", L10n.T("people.directory.add.app.none")),
        new Choice("wechat.exe", L10n.T("win.settings.apps.wechat")),
        new Choice("feishu.exe", L10n.T("settings.scenes.site.feishu")),
        new Choice("lark.exe", "Lark"),
        new Choice("slack.exe", "Slack"),
        new Choice("ms-teams.exe", "Microsoft Teams"),
        new Choice("whatsapp.exe", "WhatsApp"),
        new Choice("telegram.exe", "Telegram"),
        new Choice("qq.exe", "QQ"),
        new Choice("dingtalk.exe", L10n.T("win.settings.apps.dingtalk")),
        new Choice("wxwork.exe", L10n.T("win.settings.apps.wecom")),
        new Choice("discord.exe", "Discord"),
        new Choice("signal.exe", "Signal"),
        new Choice("line.exe", "LINE"),
        new Choice("kakaotalk.exe", "KakaoTalk"),
        new Choice("outlook.exe", "Microsoft Outlook")
    };
}
