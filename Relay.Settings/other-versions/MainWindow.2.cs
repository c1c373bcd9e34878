// Code moved out of the build from src/MainWindow.2.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    // Picker over what is already running. Rides the comfort template; nothing chosen,
    // nothing sent - cancelling writes nothing.
    async Task AddSceneAppAsync(string sceneId, Func<string, string, string> L) {
        // Requests a fresh list first so state["apps"] holds what is running now; everything below
        // reads it straight after this await.
        await SendAsync(new JsonObject { ["action"] = "list_apps" });
        JsonArray running = state["apps"] as JsonArray ?? new JsonArray();
        // Display names are worked out off the UI thread, one per running entry, so names[f] lines
        // up with running[f] even for entries the loop later skips.
        string[] names = await Task.Run((() => running.Select(item => AppName(item?["path"]?.GetValue<string>() ?? "")).ToArray()));
        var list = new StackPanel { Spacing = 0 };
	        string chosen = "";
	        // The button's own callback does nothing; it is handed to ComfortSheetAsync as the
	        // confirm control and stays disabled until a row is tapped.
	        Button primary = DirectoryPrimaryButton(L10n.T("common.add"), (() => Task.CompletedTask));
	        primary.IsEnabled = false;
	        var selectable = new List<(string Name, Border Row)>();
	        for (int f = 0; f < running.Count; f++) {
		            var item = running[f];
			            string executable = Text(item, "executable", "");
			            // An entry with no executable has nothing to send to scene_add_app, so it
			            // gets no row; f still indexes names correctly because both arrays keep
			            // every entry.
			            if (executable.Length == 0) { continue; }
		            var grid = new Grid { ColumnSpacing = 10, Padding = new Thickness(10, 8, 10, 8) };
		            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		            string path = Text(item, "path", "");
		            // The icon comes from the full path when there is one, otherwise from the bare
		            // executable name.
		            FrameworkElement icon = AppLogo(path is { Length: > 0 } ? path : executable, AccountCardSpacing);
		            grid.Children.Add(icon);
	            TextBlock nameLabel = Label(names[f], 13.5, false);
		            nameLabel.VerticalAlignment = VerticalAlignment.Center;
		            Grid.SetColumn(nameLabel, 1);
		            grid.Children.Add(nameLabel);
			            // SceneOwning returns "" when no scene lists this executable, so the chip
			            // only marks apps already in a scene; such an app can still be picked and
			            // sent.
			            string owner = SceneOwning(executable);
			            if (owner is not null && owner.Length > 0) {
		                var pill = Label(owner, 11.5);
			                pill.Foreground = ThemeBrush("RelayAccentBrush");
			                pill.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
			                var chip = new Border { Child = pill, Padding = new Thickness(6, 2.5, 6, 2.5), CornerRadius = new CornerRadius(4), Background = ThemeBrush("RelayAccentTintBrush"), VerticalAlignment = VerticalAlignment.Center };
			                Grid.SetColumn(chip, 2);
			                grid.Children.Add(chip);
			            }
		            var row = new Border { Child = grid, Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent) };
		            string mine = executable;
		            // Each tap records this row's executable in chosen and restyles every row:
		            // rows whose name equals it get the accent tint and a 0.5 border, the rest go
		            // transparent with no border. Two running entries with the same executable
		            // therefore highlight together.
		            row.Tapped += (_, _) => {
		                chosen = mine;
		                foreach (var (name, border) in selectable) {
		                    border.Background = new SolidColorBrush(name == mine ? (Color)Microsoft.UI.Xaml.Application.Current.Resources["RelayAccentTint"] : Microsoft.UI.Colors.Transparent);
		                    border.BorderThickness = new Thickness(name == mine ? 0.5 : 0);
		                    border.BorderBrush = ThemeBrush("RelayAccentBrush");
		                }
		                if (primary is not null) { primary.IsEnabled = true; }
		            };
			            selectable.Add((mine, row));
			            // A divider goes before every row except the first, so three rows produce
			            // two dividers.
			            if (list.Children.Count > 0) {
			                list.Children.Add(new Border { Height = 1, Background = ThemeBrush("RelayDividerBrush"), Margin = new Thickness(10, 0, 10, 0) });
			            }
		            list.Children.Add(row);
		        }
	        // The empty message shows when no row was added, either because nothing is running or
	        // because every entry lacked an executable.
	        if (list.Children.Count == 0) { list.Children.Add(Label(L10n.T("win.settings.scenes.addApp.empty"), 12, true)); }
		        var scroller = new ScrollViewer { MaxHeight = 320, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = new Border { Child = list, CornerRadius = new CornerRadius(8), Background = ThemeBrush("RelayCardBrush") } };
        // A cancelled sheet returns here, before anything is sent.
        if (!await ComfortSheetAsync(L("addApp.action", L10n.T("settings.scenes.addApp.action")), L10n.T("win.settings.scenes.addApp.subtitle"), scroller, L10n.T("common.add"), primary, null, null, 520)) { return; }
        // Confirming with no row tapped also sends nothing.
        if (chosen.Length == 0) { return; }
        await SendAsync(new JsonObject { ["action"] = "scene_add_app", ["id"] = sceneId, ["value"] = chosen });
    }

    /// <summary>
    /// Walks scenes in list order and returns the display name of the first whose apps contain the
    /// executable, compared case-insensitively, so "WeChat.exe" matches "wechat.exe"; returns ""
    /// when none does.
    /// </summary>
    string SceneOwning(string executable) {
        JsonArray scenes = state["scenes"]?["list"] as JsonArray ?? new JsonArray();
        foreach (var scene in scenes) {
            JsonArray apps = scene?["apps"] as JsonArray ?? new JsonArray();
            foreach (var member in apps) {
                if (string.Equals(member?.GetValue<string>(), executable, StringComparison.OrdinalIgnoreCase)) { return SceneDisplayName(scene); }
            }
        }
        return "";
    }

    // A single-field ComfortSheet; save runs with the trimmed text only when confirmed.
    async Task DirectoryInputAsync(string title, string caption, string placeholder, string action, Func<string, Task> save, string initial = "") {
        // Starting with the button enabled for a non-blank initial value lets an existing value be
        // confirmed without retyping.
        var input = Field(new SingleLineTextBox { Text = initial, PlaceholderText = placeholder });
        var primary = DirectoryPrimaryButton(action, (() => Task.CompletedTask));
        primary.IsEnabled = !string.IsNullOrWhiteSpace(initial);
        input.TextChanged += (_, _) => primary.IsEnabled = !string.IsNullOrWhiteSpace(input.Text);
        input.Loaded += (_, _) => input.Focus(FocusState.Programmatic);
        // save runs only on confirm and receives the text with surrounding whitespace removed.
        if (await ComfortSheetAsync(title, caption, input, action, primary, null, null, 520)) {
            await save(input.Text.Trim());
        }
    }

    async Task NewSceneAsync(Func<string, string, string> L) {
        var name = Field(new TextBox { PlaceholderText = L("sceneName.placeholder", L10n.T("settings.scenes.sceneName.placeholder")) });
        var intentLabel = Label(L("intent.title", L10n.T("settings.scenes.intent.title")), 13.5, false);
        intentLabel.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
        var intent = Field(new TextBox { PlaceholderText = L("intent.placeholder", L10n.T("settings.scenes.intent.placeholder")), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 60 });
        // The help row puts the icon in an auto-width column and the wrapping help text in the
        // star column beside it.
        var helpRow = new Grid { ColumnSpacing = 5, Children = { new FontIcon { Glyph = "\uE945", FontSize = 11, Foreground = ThemeBrush("RelayAccentBrush"), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 2, 0, 0) } } };
        helpRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        helpRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        TextBlock helpText = Label(L10n.T("win.settings.scenes.intent.help"), 11.5, true);
        helpText.TextWrapping = TextWrapping.Wrap;
        Grid.SetColumn(helpText, 1);
        helpRow.Children.Add(helpText);
        var content = new StackPanel { Spacing = 12, Children = { name, Stack(intentLabel, intent, helpRow) } };
        Button primary = DirectoryPrimaryButton(L10n.T("win.settings.scenes.new.create"), (() => Task.CompletedTask));
        primary.IsEnabled = false;
        // Only the name gates creation; the intent is optional and may go out as an empty prompt.
        name.TextChanged += (_, _) => primary.IsEnabled = !string.IsNullOrWhiteSpace(name.Text);
        name.Loaded += (_, _) => name.Focus(FocusState.Programmatic);
        if (!await ComfortSheetAsync(L("newScene.title", L10n.T("settings.scenes.newScene.title")), L10n.T("win.settings.scenes.new.subtitle"), content, L10n.T("win.settings.scenes.new.create"), primary, null, null, 520)) {
            return;
        }
        // Both values are trimmed before CreateSceneAsync sends them.
        await CreateSceneAsync(name.Text.Trim(), intent.Text.Trim());
    }

    // Intent rides scene_add as the prompt. The new scene's id is not echoed, so rather
    // than invent a selection we select the one id that was missing before.
    async Task CreateSceneAsync(string name, string intent) {
        // Snapshot of the existing ids. For example, with {a, b} before and {a, b, c} after, c
        // becomes the selection. If no new id appears, for instance when the add failed, the
        // selection stays as it was and Render is skipped.
        JsonArray before = state["scenes"]?["list"] as JsonArray ?? new JsonArray();
        HashSet<string> known = before.Select(item => Text(item, "id", "")).ToHashSet();
        await SendAsync(new JsonObject { ["action"] = "scene_add", ["value"] = name, ["prompt"] = intent });
        JsonArray after = state["scenes"]?["list"] as JsonArray ?? new JsonArray();
        // When more than one id is new, the first in list order wins.
        JsonNode? created = after.FirstOrDefault(item => !known.Contains(Text(item, "id", "")));
        if (created is null) { return; }
        sceneSelected = Text(created, "id", "");
        Render();
    }

    // people_add/scene_add carry a name only and echo no id - same gap CreateSceneAsync
    // works around - so select the one missing id.
    async Task CreateDirectoryEntryAsync(string value, bool person) {
        // The same flag picks both the state section that is diffed and the action that is sent.
        string section = person ? "people" : "scenes";
        JsonArray before = state[section]?["list"] as JsonArray ?? new JsonArray();
        HashSet<string> known = before.Select(item => Text(item, "id", "")).ToHashSet();
        await SendAsync(new JsonObject { ["action"] = person ? "people_add" : "scene_add", ["value"] = value });
        JsonArray after = state[section]?["list"] as JsonArray ?? new JsonArray();
        JsonNode? created = after.FirstOrDefault(item => !known.Contains(Text(item, "id", "")));
        if (created is null) { return; }
        if (person) {
            peopleSelected = Text(created, "id", "");
            // The people search text is cleared along with the new selection before Render.
            peopleQuery = "";
        } else {
            sceneSelected = Text(created, "id", "");
        }
        Render();
    }

    /// <summary>
    /// Names are deduplicated after mapping, so two identities whose apps map to the same display
    /// name appear once. For example, two wechat.exe identities and one slack.exe identity yield
    /// two names joined by " · ".
    /// </summary>
    static string PeopleApps(JsonNode? person) {
        const string Separator = " · ";
        JsonArray identities = person?["identities"] as JsonArray ?? new JsonArray();
        return string.Join(Separator, identities.Select(i => DirectoryAppName(Text(i, "app", ""))).Distinct().ToArray());
    }

    /// <summary>
    /// The first choice has an empty id and stands for no app; that empty id is what people_add
    /// sends when the selection is left at its default. Each call builds a new array.
    /// </summary>
    static Choice[] PeopleAppChoices() => new Choice[] {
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
        new Choice("outlook.exe", "Microsoft Outlook"),
    };
}
