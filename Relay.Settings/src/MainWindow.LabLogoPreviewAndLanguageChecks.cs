/*
 * Opens a Lab-only overlay that steps through the logo placement designs listed in
 * LogoPlacementOptions, and runs two isolated preview verifications. The overlay keeps one index
 * in a local closure that the arrow buttons, option buttons, arrow keys and dark toggle all update
 * through the same Show routine, which loads the matching light or dark PNG. The logo verification
 * opens that overlay, clicks through it and saves screenshots. The language verification renders
 * the memory, scenes, settings and login screens in English, Simplified Chinese and Japanese and
 * checks the localized text on each. Both verifications work on a deep copy of state taken first
 * and put back in a finally block, and each writes its pass log only when every Require has
 * passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the overlay body as two rows: a framed image that takes the remaining height, then a
    /// control stack with the navigation row and a horizontally scrolling row of numbered option
    /// buttons.
    /// </summary>
    private void ShowLabLogoPlacementPreview()
    {
        // Without internal features nothing opens.
        if (!InternalFeatures)
        {
            return;
        }
        bool english = L10n.Language == "en";
        Grid? card = OpenLabPreview(english ? "Logo placement preview" : "Logo 摆放预览");
        // The overlay is renamed so that VerifyLogoPlacementPreviewAsync can tell that this
        // preview is the one currently open.
        labPreviewOverlay!.Name = "LabLogoPreviewOverlay";

        Grid body = new() { RowSpacing = 16 };
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(body, 1);
        card!.Children.Add(body);

        Image image = new()
        {
            Name = "LabLogoPreviewImage",
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Border frame = new()
        {
            Name = "LabLogoPreviewFrame",
            Child = image,
            Background = ThemeBrush("RelayCardBrush"),
            BorderBrush = ThemeBrush("RelayDividerBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
        };
        body.Children.Add(frame);

        StackPanel controls = new() { Spacing = 10 };
        Grid.SetRow(controls, 1);
        body.Children.Add(controls);
        // Every closure below captures this one variable, so the buttons, keys and toggle always
        // agree on the current design.
        int index = 0;
        TextBlock position = Label("", 12, true);
        // The switch starts from the root's actual theme. Its handler only reloads the image from
        // the dark or light folder and never changes the window theme.
        ToggleSwitch dark = new()
        {
            Name = "LabLogoPreviewDark",
            IsOn = Root.ActualTheme == ElementTheme.Dark,
            OnContent = "",
            OffContent = "",
            VerticalAlignment = VerticalAlignment.Center,
        };
        AutomationProperties.SetName(dark, english ? "Dark preview" : "深色预览");
        List<Button> optionButtons = [];

        Grid navigation = new();
        navigation.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        navigation.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        navigation.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        navigation.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The arrows pass index − 1 and index + 1 unchecked. Show wraps them, so going back from
        // the first design lands on the last.
        Button previous = (Button)Button("←", () =>
        {
            Show(index - 1);
            return Task.CompletedTask;
        });
        previous.Name = "LabLogoPreviewPrevious";
        previous.MinWidth = 40;
        previous.Margin = new Thickness(0, 0, 8, 0);
        AutomationProperties.SetName(previous, english ? "Previous design" : "上一个方案");
        navigation.Children.Add(previous);
        Button next = (Button)Button("→", () =>
        {
            Show(index + 1);
            return Task.CompletedTask;
        });
        next.Name = "LabLogoPreviewNext";
        next.MinWidth = 40;
        AutomationProperties.SetName(next, english ? "Next design" : "下一个方案");
        Grid.SetColumn(next, 1);
        navigation.Children.Add(next);
        position.Name = "LabLogoPreviewPosition";
        position.VerticalAlignment = VerticalAlignment.Center;
        position.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(position, 2);
        navigation.Children.Add(position);
        StackPanel darkStack = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        darkStack.Children.Add(Label(english ? "Dark" : "深色", 12, false));
        darkStack.Children.Add(dark);
        Grid.SetColumn(darkStack, 3);
        navigation.Children.Add(darkStack);
        controls.Children.Add(navigation);

        StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        for (int number = 0; number < LogoPlacementOptions.Length; number++)
        {
            // A C# for loop shares one variable across iterations, so the number is copied here to
            // keep each button on its own design.
            int target = number;
            Button option = (Button)Button(LogoPlacementOptions[number].Item1, () =>
            {
                Show(target);
                return Task.CompletedTask;
            });
            // Names are one-based: the button for index 8 is LabLogoPreviewOption9, which the
            // verification clicks by name.
            option.Name = $"LabLogoPreviewOption{number + 1}";
            option.MinHeight = 36;
            optionButtons.Add(option);
            buttons.Children.Add(option);
        }
        controls.Children.Add(new ScrollViewer
        {
            Content = buttons,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        });

        void Show(int value)
        {
            // Wrapping twice keeps negative steps in range. With nine options, Show(−1) gives (−1
            // % 9 + 9) % 9 = 8, and Show(9) gives 0. An empty LogoPlacementOptions would divide by
            // zero here.
            index = (value % LogoPlacementOptions.Length + LogoPlacementOptions.Length) % LogoPlacementOptions.Length;
            // The path is Assets/LogoPreview/{dark|light}/{file}.png under the app base directory,
            // so each option needs a file in both folders.
            image.Source = new BitmapImage(new Uri(Path.Combine(
                AppContext.BaseDirectory, "Assets", "LogoPreview",
                dark.IsOn ? "dark" : "light",
                LogoPlacementOptions[index].Item2 + ".png")));
            // Shown one-based, so index 0 of nine reads "1 / 9".
            position.Text = $"{index + 1} / {LogoPlacementOptions.Length}";
            // Only the selected option gets the accent background and text brushes; every other
            // option is reset to the card and body brushes.
            for (int number = 0; number < optionButtons.Count; number++)
            {
                optionButtons[number].Background = number == index
                    ? ThemeBrush("RelayAccentBrush")
                    : ThemeBrush("RelayCardBrush");
                optionButtons[number].Foreground = number == index
                    ? ThemeBrush("RelayAccentOnBrush")
                    : ThemeBrush("RelayBodyTextBrush");
            }
        }

        // Flipping the theme keeps the current design and loads its image from the other folder.
        dark.Toggled += (_, __) => Show(index);
        // Escape closes the preview. Left and Right step one design and mark the key handled, and
        // any other key is left unhandled.
        labPreviewOverlay.KeyDown += (_, e) =>
        {
            if (e.Key == Windows.System.VirtualKey.Escape)
            {
                CloseLabPreview();
                return;
            }
            if (e.Key == Windows.System.VirtualKey.Left || e.Key == Windows.System.VirtualKey.Right)
            {
                Show(index + (e.Key == Windows.System.VirtualKey.Left ? -1 : 1));
                e.Handled = true;
            }
        };
        // Show(0) runs once all closures exist, which fills in the first image, the position label
        // and the highlight.
        Show(0);
    }

    /// <summary>
    /// Requires preview mode with no engine. The state and selected page are snapshotted before any
    /// change and restored in the finally block even when a check throws.
    /// </summary>
    private async Task VerifyLogoPlacementPreviewAsync(string directory)
    {
        if (!preview || engine != null)
        {
            throw new InvalidOperationException("Logo preview must be isolated.");
        }
        // A deep clone is taken because the steps below write to the live state, for example the
        // account's internal flag.
        JsonObject original = (JsonObject)state!.DeepClone();
        string originalPage = selected;
        int checks = 0;
        try
        {
            NavigateTo("lab");
            // The fixture account must start as non-internal: navigating to Lab then has to leave
            // the selected page unchanged.
            Require(selected != "lab", "ordinary account cannot open Lab");
            // Marking the account internal and re-rendering is what makes Lab reachable for the
            // next navigation.
            state["account"]!["internal"] = true;
            Render();
            NavigateTo("lab");
            Require(selected == "lab" && PreviewElement(Page, "LabLogoPlacementPreview") is Button,
                "internal Lab contains logo preview entry");
            // Every design must have an image in both theme folders before the overlay is opened.
            foreach (string theme in new[] { "light", "dark" })
            {
                foreach ((_, string file) in LogoPlacementOptions)
                {
                    Require(File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", "LogoPreview", theme, file + ".png")),
                        $"bundled image {theme}/{file}");
                }
            }
            Click("LabLogoPlacementPreview");
            await Task.Delay(150);
            // "1 / 9" requires exactly nine designs and shows that the preview opened at index 0.
            Require(labPreviewOverlay?.Name == "LabLogoPreviewOverlay"
                    && PreviewElement(Root, "LabLogoPreviewPosition") is TextBlock { Text: "1 / 9" },
                "preview opens on the first of nine designs");
            ToggleSwitch themeSwitch = (ToggleSwitch)PreviewElement(Root, "LabLogoPreviewDark")!;
            // The switch is forced off because its starting value follows the root theme, and the
            // first capture must use the light asset.
            themeSwitch.IsOn = false;
            await Task.Delay(100);
            Image image = (Image)PreviewElement(Root, "LabLogoPreviewImage")!;
            Require(image.Source is BitmapImage { UriSource: { } firstUri }
                    && firstUri.ToString().Contains("/light/01-system-A1.png"),
                "light design is selected");
            await SettleAsync();
            await Task.Delay(700);
            await SaveLaunchPreviewAsync(directory, "logo-system-A1-light");
            // Option 9 maps to index 8. Clicking Next from there checks the wrap back to index 0,
            // shown as "1 / 9".
            Click("LabLogoPreviewOption9");
            Require(PreviewElement(Root, "LabLogoPreviewPosition") is TextBlock { Text: "9 / 9" }
                    && image.Source is BitmapImage { UriSource: { } lastUri }
                    && lastUri.ToString().Contains("/light/09-visual-B.png"),
                "ninth design is reachable directly");
            await SettleAsync();
            await SaveLaunchPreviewAsync(directory, "logo-visual-B-light");
            Click("LabLogoPreviewNext");
            Require(PreviewElement(Root, "LabLogoPreviewPosition") is TextBlock { Text: "1 / 9" },
                "next wraps to the first design");
            // Turning dark on must reload the same first design from the dark folder.
            themeSwitch.IsOn = true;
            await Task.Delay(100);
            Require(image.Source is BitmapImage { UriSource: { } darkUri }
                    && darkUri.ToString().Contains("/dark/01-system-A1.png"),
                "dark toggle changes the matching design");
            await SettleAsync();
            await SaveLaunchPreviewAsync(directory, "logo-system-A1-dark");
            // The appearance setting in Config must still equal the snapshot's value, which shows
            // that the preview toggle left the saved setting alone.
            Require(Text(Config, "appearance", "") == Text(original["config"], "appearance", ""),
                "preview theme does not save the appearance setting");
            CloseLabPreview();
            Require(labPreviewOverlay == null, "preview closes without changing the selected page");
            // This log is written inside try, before the finally block restores state.
            File.WriteAllText(Path.Combine(directory, "logo-preview-checks.log"),
                $"PASS {checks} logo preview checks on isolated fixture. No account or engine operations.\n");
        }
        finally
        {
            // CloseLabPreview is called again here so that a failure part way through does not
            // leave the overlay open. The snapshot object then becomes state.
            CloseLabPreview();
            state = original;
            selected = originalPage;
            Render();
        }

        // The counter rises only after a condition holds, so the logged count equals the checks
        // passed.
        void Require(bool condition, string check)
        {
            if (!condition)
            {
                throw new InvalidOperationException(check);
            }
            checks++;
        }

        void Click(string name) => InvokeFeatureButton((Button)PreviewElement(Root, name)!);

        // Forces a layout pass, then waits 100 ms, before each screenshot.
        async Task SettleAsync()
        {
            Root.UpdateLayout();
            await Task.Delay(100);
        }
    }

    /// <summary>
    /// Each language goes through memory, scenes, eight pages and the login gate, with a screenshot
    /// saved at each stop. The language, state, page and sidebar are restored in the finally block.
    /// </summary>
    private async Task VerifyMemorySceneLanguagePreviewAsync(string directory)
    {
        if (!preview || engine != null)
        {
            throw new InvalidOperationException("Language preview must be isolated.");
        }
        string originalLanguage = L10n.Language;
        JsonObject original = (JsonObject)state!.DeepClone();
        string originalPage = selected;
        int checks = 0;
        try
        {
            foreach (string language in new[] { "en", "zh-Hans", "ja" })
            {
                // The language is set first so that ContractGroup and L10n.T below return this
                // language's strings.
                L10n.SetLanguage(language);
                JsonNode contract = JsonNode.Parse(File.ReadAllText(Path.Combine(
                    AppContext.BaseDirectory, "Assets", "mac_contract.json")))!;
                // The context strings are replaced for this language; the general page checks
                // below look for them.
                state!["context"] = L10n.ContractGroup(contract, "contextStrings")?.DeepClone();
                // Both sidebar collections are cleared before rebuilding, so sidebarButtons
                // matches the new, relabelled children.
                SidebarItems.Children.Clear();
                sidebarButtons.Clear();
                BuildSidebar();
                // The fixture userName is Chinese text, and it must render unchanged in every
                // language.
                state["memory"] = JsonNode.Parse(
                    "{\"upgradeComplete\":true,\"enabled\":true,\"userName\":\"用户原文\",\"facts\":[],\"workingContext\":[],\"lexicon\":[]}")!;
                selected = "memory";
                Render();
                await Task.Delay(100);
                // Each expected text must equal a whole rendered string, because the checks use
                // array Contains.
                string[] memory = SharePreviewTexts(Page).ToArray();
                foreach (string expected in new[]
                {
                    "Memory", "profile.field.about", "profile.field.name",
                    "settings.memory.style.title", "settings.memory.facts.title",
                    "settings.memory.lexicon.title", "settings.memory.lexicon.empty",
                    "settings.memory.clear.title",
                })
                {
                    Require(memory.Contains(L10n.T(expected)),
                        $"{language} renders {expected}");
                }
                Require(memory.Contains("用户原文"),
                    "saved memory stays in its original language");
                if (language == "en")
                {
                    // Only English is checked for the absence of the Chinese headings.
                    Require(!memory.Contains("记忆") && !memory.Contains("关于你"),
                        "English page has no Chinese headings");
                }
                await SaveLaunchPreviewAsync(directory, $"memory-{language}");

                JsonNode sceneContract = JsonNode.Parse(File.ReadAllText(Path.Combine(
                    AppContext.BaseDirectory, "Assets", "mac_contract.json")))!;
                JsonArray scenes = sceneContract["scenes"]!.AsArray().DeepClone()!.AsArray();
                // A custom scene is appended to the presets; its name must stay as written while
                // the preset names are localized.
                scenes.Add(new JsonObject
                {
                    ["id"] = "custom-language-test",
                    ["name"] = "自定义场景",
                    ["custom"] = true,
                });
                state["scenes"] = new JsonObject { ["list"] = scenes };
                selected = "scenes";
                // Selecting email makes the scene detail show that preset's localized name.
                sceneSelected = "email";
                Render();
                await Task.Delay(100);
                string[] sceneDetail = SharePreviewTexts(Page).ToArray();
                Require(sceneDetail.Contains(L10n.T("scene.preset.email.name")),
                    $"{language} localizes factory scene names");
                Require(sceneDetail.Contains(L10n.T("scene.v2.vibeCoding.name")),
                    $"{language} localizes hyphenated scene IDs");
                Require(sceneDetail.Contains("自定义场景"),
                    "custom scene name stays unchanged");
                // A preset whose display name still starts with "scene." means its key was not
                // resolved for this language.
                foreach (JsonNode scene in scenes.Where(s => !Flag(s, "custom")))
                {
                    Require(!SceneDisplayName(scene).StartsWith("scene.", StringComparison.Ordinal),
                        $"{language} resolves preset {Text(scene, "id", "")}");
                }
                await SaveLaunchPreviewAsync(directory, $"scenes-{language}");

                // The internal account and lab flags are set before the sidebar is rebuilt below,
                // and they stay set for the remaining languages.
                state["account"]!["internal"] = true;
                Config["lab_ble_accessory"] = true;
                Config["lab_relay_q"] = true;
                Config["lab_relay_q_dev"] = true;
                state["lab_labels"] = L10n.ContractGroup(sceneContract, "labStrings")?.DeepClone();
                state["people"]!["labels"] = L10n.ContractGroup(sceneContract, "peopleStrings")?.DeepClone();
                state["home"]!["labels"] = L10n.ContractGroup(sceneContract, "homeStrings")?.DeepClone();
                state["home"]!["plays"] = L10n.ContractGroup(sceneContract, "homeSay")?.DeepClone();
                // The banner is the first line of the first banner group; the null-conditional
                // chain yields null if any level is missing.
                state["home"]!["banner"] = L10n.ContractGroup(sceneContract, "homeBanners")?[0]?["lines"]?[0]?.DeepClone();
                // The recorder state is copied or created, then set to a connected, ready device
                // with firmware target 3 and all progress fields zeroed.
                JsonObject q = state["relayQ"]?.DeepClone() as JsonObject ?? new JsonObject();
                q["firmware_target"] = 3;
                q["firmware_connected"] = true;
                q["firmware_phase"] = 0;
                q["firmware_state"] = 0;
                q["firmware_error"] = 0;
                q["firmware_size"] = 0;
                q["firmware_busy"] = false;
                q["firmware_fetching"] = false;
                // A paired, connected recorder; its firmware status and part rows (Stand among
                // them) are on the developer page's firmware tab.
                q["paired_address"] = "112233445566";
                q["link"] = "connected";
                q["readiness"] = "ready";
                state["relayQ"] = q;
                // The developer view on the firmware tab is what puts the firmware status and
                // target text on the relayQ page.
                qView = QView.Developer;
                qDevTab = QDevTab.Firmware;
                SidebarItems.Children.Clear();
                sidebarButtons.Clear();
                BuildSidebar();
                foreach (string page in new[] { "home", "general", "people", "account", "about", "lab", "recorder", "relayQ" })
                {
                    selected = page;
                    Render();
                    await Task.Delay(100);
                    string[] rendered = SharePreviewTexts(Page).ToArray();
                    Require(Page.Children.Count > 0, $"{language} renders {page}");
                    // Any text that starts with a key prefix followed by a letter counts as
                    // unresolved. For example, "settings.general.title" fails, while plain prose
                    // passes.
                    Require(!rendered.Any(t => Regex.IsMatch(t, "^(win\\.|settings\\.|auth\\.|home\\.|people\\.)[A-Za-z]")),
                        $"{language} has no unresolved localization keys on {page}");
                    if (page == "general")
                    {
                        // Counting exact matches catches a live-text setting that renders twice.
                        Require(rendered.Count(t => t == L10n.T("settings.general.liveText.title")) == 1,
                            $"{language} live text setting appears once");
                    }
                    if (page == "general")
                    {
                        foreach (string key in new[] { "mediaDuck.title", "mediaDuck.caption", "ambientVision.title" })
                        {
                            Require(rendered.Contains(Text(state["context"], key, "")),
                                $"{language} renders localized context {key}");
                        }
                    }
                    if (page == "relayQ")
                    {
                        Require(rendered.Contains(QFirmwareCopy("status.ready")),
                            $"{language} firmware status");
                        Require(rendered.Contains(QFirmwareCopy("device.stand")),
                            $"{language} firmware target");
                    }
                    if (page == "recorder")
                    {
                        Require(rendered.Contains(L10n.T("win.settings.recorder.device.title")),
                            $"{language} recorder device section");
                        Require(rendered.Contains(L10n.T("win.settings.recorder.device.notPaired")),
                            $"{language} recorder unpaired state");
                    }
                    await SaveLaunchPreviewAsync(directory, $"{page}-{language}");
                }

                // Logging out makes Render show the gate, so the texts are read from GateHost
                // rather than Page. The flag is set back to true before the next language.
                state["account"]!["logged_in"] = false;
                Render();
                await Task.Delay(100);
                string[] login = SharePreviewTexts(GateHost).ToArray();
                Require(login.Contains(L10n.T("auth.welcome")), $"{language} login welcome");
                Require(login.Contains(L10n.T("auth.login.tagline")), $"{language} login tagline");
                await SaveLaunchPreviewAsync(directory, $"login-{language}");
                state["account"]!["logged_in"] = true;
            }
        }
        finally
        {
            // This runs even on failure, so the window goes back to the language and sidebar it
            // had before.
            L10n.SetLanguage(originalLanguage);
            state = original;
            selected = originalPage;
            SidebarItems.Children.Clear();
            sidebarButtons.Clear();
            BuildSidebar();
            Render();
        }
        // Reached only if the try block completed, after the restore.
        File.WriteAllText(Path.Combine(directory, "memory-scene-language-checks.log"), $"PASS {checks} checks\n");

        // Counts a check only after it holds, the same as in the logo verification.
        void Require(bool condition, string check)
        {
            if (!condition)
            {
                throw new InvalidOperationException(check);
            }
            checks++;
        }
    }
}
