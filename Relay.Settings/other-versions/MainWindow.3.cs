/*
 * Holds two isolated self-checks and the internal Lab overlay that previews logo placements, all
 * working on the shared `state` JSON, the `selected` page and `Render`. The language check loops
 * over three languages, fills `state` with fixture data, renders each page, compares the visible
 * texts against `L10n` lookups, saves a screenshot per page and finally writes a pass log. The
 * overlay builds an image frame, a toolbar and one button per placement, and all of them route
 * through a local `ShowAsync` that owns the shared index and loads the themed PNG. The logo check
 * drives that overlay by element names, asserts and saves screenshots, then restores the snapshot
 * it took of `state`. Both checks throw unless `preview` is set and `engine` is null.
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
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.System;

namespace Relay.Settings;

public partial class MainWindow
{
    async Task VerifyMemorySceneLanguagePreviewAsync(string directory)
    {
        // Throws before any state is touched unless preview mode is on and no engine exists.
        if (!preview || engine != null) throw new InvalidOperationException("Language preview must be isolated.");
        // Captured so the `finally` block can put the user's language back even when an assertion
        // throws.
        var originalLanguage = L10n.Language;
        // Passed by ref to every `Assert`, and its final total is written into the log.
        var checks = 0;
        try
        {
            foreach (var language in new[] { "en", "zh-Hans", "ja" })
            {
                // The language is switched first so that the `L10n.T` and `L10n.ContractGroup`
                // lookups below resolve in it; the contract file is read again on each pass.
                L10n.SetLanguage(language);
                var contract = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "mac_contract.json")))!;
                // These context strings are the expected values for the general-page checks
                // further down.
                state["context"] = L10n.ContractGroup(contract, "contextStrings")?.DeepClone();
                // The panel and `sidebarButtons` are cleared together so that the rebuilt sidebar,
                // now in the new language, keeps the two collections in step.
                SidebarItems.Children.Clear(); sidebarButtons.Clear(); BuildSidebar();

                // The lists are empty so that empty-state texts such as the lexicon placeholder
                // render, and the user name is Chinese text that must appear unchanged in every
                // language.
                state["memory"] = JsonNode.Parse("""
                    {"upgradeComplete":true,"enabled":true,"userName":"用户原文",
                     "facts":[],"workingContext":[],"lexicon":[]}
                    """);
                // The 100 ms delay after `Render` gives layout time before the texts are
                // collected, and the same pattern is used for every page below.
                selected = "memory"; Render(); await Task.Delay(100);
                var memoryTexts = SharePreviewTexts(Page).ToArray();
                foreach (var key in new[] { "Memory", "profile.field.about", "profile.field.name",
                    "settings.memory.style.title", "settings.memory.facts.title", "settings.memory.lexicon.title",
                    "settings.memory.lexicon.empty", "settings.memory.clear.title" })
                    Assert(memoryTexts.Contains(L10n.T(key)), language + " renders " + key, ref checks);
                Assert(memoryTexts.Contains("用户原文"), "saved memory stays in its original language", ref checks);
                // This check runs only on the English pass, because in zh-Hans those headings are
                // the expected translations.
                if (language == "en")
                    Assert(!memoryTexts.Contains("记忆") && !memoryTexts.Contains("关于你"), "English page has no Chinese headings", ref checks);
                await SaveLaunchPreviewAsync(directory, "memory-" + language);

                // 默认包、预设场景名和自定义名称共用同一显示入口；自定义内容保持原样。
                var fixtureContract = JsonNode.Parse(
                    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "mac_contract.json")))!;
                // `DeepClone` is needed because a `JsonNode` can have only one parent, and the
                // array is about to be attached to a new object in `state`.
                var scenes = fixtureContract["scenes"]!.AsArray().DeepClone().AsArray();
                scenes.Add(new JsonObject { ["id"] = "custom-language-test", ["name"] = "自定义场景", ["custom"] = true });
                state["scenes"] = new JsonObject { ["list"] = scenes };
                // The email scene is preselected so that the scenes page shows a preset's name.
                selected = "scenes"; sceneSelected = "email"; Render(); await Task.Delay(100);
                var texts = SharePreviewTexts(Page).ToArray();
                Assert(texts.Contains(L10n.T("scene.preset.email.name")), language + " localizes factory scene names", ref checks);
                Assert(texts.Contains(L10n.T("scene.v2.vibeCoding.name")), language + " localizes hyphenated scene IDs", ref checks);
                Assert(texts.Contains("自定义场景"), "custom scene name stays unchanged", ref checks);
                // Every non-custom scene must resolve to a display name, and a result that still
                // begins with "scene." means a raw key leaked through.
                foreach (var scene in scenes.Where(scene => !Flag(scene, "custom")))
                    Assert(!SceneDisplayName(scene).StartsWith("scene.", StringComparison.Ordinal),
                           language + " resolves preset " + Text(scene, "id"), ref checks);
                await SaveLaunchPreviewAsync(directory, "scenes-" + language);

                // The internal account flag and the two lab flags are set so that the lab and
                // device pages below can render, and each label group comes from the contract in
                // the current language.
                state["account"]!["internal"] = true;
                Config!["lab_ble_accessory"] = true;
                Config!["lab_relay_q"] = true;
                state["lab_labels"] = L10n.ContractGroup(contract, "labStrings")?.DeepClone();
                state["people"]!["labels"] = L10n.ContractGroup(contract, "peopleStrings")?.DeepClone();
                state["home"]!["labels"] = L10n.ContractGroup(contract, "homeStrings")?.DeepClone();
                state["home"]!["plays"] = L10n.ContractGroup(contract, "homeSay")?.DeepClone();
                // The null-conditional chain takes the first line of the first banner group, and
                // it yields null when the group or line is absent.
                state["home"]!["banner"] = L10n.ContractGroup(contract, "homeBanners")?[0]?["lines"]?[0]?.DeepClone();
                // Either a copy of the existing relayQ state or a new object is used, and its
                // firmware fields are pinned to fixed values: connected, with target 3, not busy
                // and every phase, state, error and size set to zero.
                var relayQState = state["relayQ"]?.DeepClone().AsObject() ?? new JsonObject();
                relayQState["firmware_target"] = 3;
                relayQState["firmware_connected"] = true;
                relayQState["firmware_phase"] = 0;
                relayQState["firmware_state"] = 0;
                relayQState["firmware_error"] = 0;
                relayQState["firmware_size"] = 0;
                relayQState["firmware_busy"] = false;
                relayQState["firmware_fetching"] = false;
                state["relayQ"] = relayQState;
                // The sidebar is rebuilt again after the account and lab flags change.
                SidebarItems.Children.Clear(); sidebarButtons.Clear(); BuildSidebar();
                foreach (var page in new[] { "home", "general", "people", "account", "about", "lab", "recorder", "relayQ" })
                {
                    selected = page; Render(); await Task.Delay(100);
                    texts = SharePreviewTexts(Page).ToArray();
                    Assert(Page.Children.Count > 0,
                           language + " renders " + page, ref checks);
                    // Any text that starts with one of these prefixes followed by a letter counts
                    // as an unresolved key, so "home.title" fails while a translated "Home"
                    // passes.
                    Assert(!texts.Any(t => Regex.IsMatch(t, @"^(win\.|settings\.|auth\.|home\.|people\.)[A-Za-z]")),
                           language + " has no unresolved localization keys on " + page, ref checks);
                    if (page == "general")
                        Assert(texts.Count(t => t == L10n.T("settings.general.liveText.title")) == 1,
                               language + " live text setting appears once", ref checks);
                    if (page == "general")
                        foreach (var key in new[] { "mediaDuck.title", "mediaDuck.caption", "ambientVision.title" })
                            Assert(texts.Contains(Text(state["context"], key, "")),
                                   language + " renders localized context " + key, ref checks);
                    if (page == "relayQ")
                        Assert(texts.Contains(L10n.T(QBlePaired ? "settings.relayQ.guide.replay" : "settings.relayQGuideV2.opening.pair")),
                               language + " device guide entry", ref checks);
                    if (page == "recorder")
                    {
                        Assert(texts.Contains(L10n.T("win.settings.recorder.device.title")), language + " recorder device section", ref checks);
                        Assert(texts.Contains(L10n.T("win.settings.recorder.device.notPaired")), language + " recorder unpaired state", ref checks);
                    }
                    await SaveLaunchPreviewAsync(directory, page + "-" + language);
                }
                state["account"]!["logged_in"] = false; Render(); await Task.Delay(100);
                texts = SharePreviewTexts(GateHost).ToArray();
                Assert(texts.Contains(L10n.T("auth.welcome")), language + " login welcome", ref checks);
                Assert(texts.Contains(L10n.T("auth.login.tagline")), language + " login tagline", ref checks);
                await SaveLaunchPreviewAsync(directory, "login-" + language);
                state["account"]!["logged_in"] = true;
            }
        }
        finally { L10n.SetLanguage(originalLanguage); }
        // This line runs after the `finally` block, so the log is written only when all three
        // language passes finish without throwing.
        File.WriteAllText(Path.Combine(directory, "memory-scene-language-checks.log"), $"PASS {checks} checks\n");
    }

    /// <summary>
    /// Opens only when `InternalFeatures` is set; the dark switch picks which asset folder is
    /// loaded and does not change the app theme.
    /// </summary>
    void ShowLabLogoPlacementPreview()
    {
        if (!InternalFeatures) return;
        var english = L10n.Language == "en";
        // `labPreviewOverlay` is read right after this call, and it is renamed so that the
        // verifier can tell this preview apart.
        var host=OpenLabPreview(english ? "Logo placement preview" : "Logo 摆放预览");
        var overlay=labPreviewOverlay!;overlay.Name="LabLogoPreviewOverlay";
        var layout=new Grid{RowSpacing=16};
        layout.RowDefinitions.Add(new RowDefinition{Height=new GridLength(1,GridUnitType.Star)});
        layout.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        Grid.SetRow(layout,1);host.Children.Add(layout);
        var image=new Image{Name="LabLogoPreviewImage",Stretch=Microsoft.UI.Xaml.Media.Stretch.Uniform,HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center};
        var frame=new Border{Name="LabLogoPreviewFrame",Child=image,Background=ThemeBrush("RelayCardBrush"),BorderBrush=ThemeBrush("RelayDividerBrush"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8)};
        layout.Children.Add(frame);
        var controls=new StackPanel{Spacing=10};Grid.SetRow(controls,1);layout.Children.Add(controls);
        // `index` is shared by `ShowAsync` and every handler, so the arrows, the toggle and the
        // keys all move from the same position.
        var index=0;
        var position=Label("",12,true);
        // Its starting value mirrors the window's current actual theme.
        var dark=new ToggleSwitch{Name="LabLogoPreviewDark",IsOn=Root.ActualTheme==ElementTheme.Dark,OnContent="",OffContent="",VerticalAlignment=VerticalAlignment.Center};
        AutomationProperties.SetName(dark,english ? "Dark preview" : "深色预览");
        var optionButtons=new List<Button>();
        async Task ShowAsync(int next)
        {
            // Adding `Length` before `%` keeps the result non-negative, so with 9 options `next =
            // -1` gives (−1+9)%9 = 8 (the last) and `next = 9` gives 18%9 = 0.
            index=(next+LogoPlacementOptions.Length)%LogoPlacementOptions.Length;
            var option=LogoPlacementOptions[index];
            position.Text=(index+1)+" / "+LogoPlacementOptions.Length;
            for(var buttonIndex=0;buttonIndex<optionButtons.Count;buttonIndex++)
                optionButtons[buttonIndex].Background=ThemeBrush(buttonIndex==index ? "RelayAccentBrush":"RelayCardBrush");
            // This builds a path such as "Assets/LogoPreview/light/01-system-A1.png" under the app
            // base directory.
            var relative="Assets/LogoPreview/"+(dark.IsOn ? "dark":"light")+"/"+option.Name+".png";
            var uri=new Uri(AppContext.BaseDirectory+relative,UriKind.Absolute);
            var bitmap=new BitmapImage{UriSource=uri};
            // `loaded` only ever faults, on a failed load, while `opened` completes on success,
            // and both race a one-second timeout that ends the wait quietly.
            TaskCompletionSource<bool> loaded=new(),opened=new();
            void ImageFailed(object s,RoutedEventArgs e)=>loaded.TrySetException(new System.IO.FileNotFoundException("Logo preview asset was not found.",relative));
            void ImageOpened(object s,RoutedEventArgs e)=>opened.TrySetResult(true);
            bitmap.ImageFailed+=ImageFailed;image.ImageOpened+=ImageOpened;image.Source=bitmap;
            await Task.WhenAny(loaded.Task,opened.Task,Task.Delay(1000));
            // The handlers are removed so that a later load cannot complete this call's sources.
            bitmap.ImageFailed-=ImageFailed;image.ImageOpened-=ImageOpened;
            // The inner `FileNotFoundException` is rethrown instead of the `AggregateException`
            // wrapper.
            if(loaded.Task.IsFaulted)throw loaded.Task.Exception!.InnerException!;
        }
        position.Name="LabLogoPreviewPosition";position.VerticalAlignment=VerticalAlignment.Center;position.Margin=new Thickness(12,0,0,0);
        // The lambdas read `index` at click time, not when the button is built.
        var previous=Button("←",()=>ShowAsync(index-1));
        previous.Name="LabLogoPreviewPrevious";previous.MinWidth=40;AutomationProperties.SetName(previous,english ? "Previous design" : "上一个方案");
        var next=Button("→",()=>ShowAsync(index+1));
        next.Name="LabLogoPreviewNext";next.MinWidth=40;AutomationProperties.SetName(next,english ? "Next design" : "下一个方案");
        var toggle=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8,VerticalAlignment=VerticalAlignment.Center};
        toggle.Children.Add(Label(english ? "Dark" : "深色",12));toggle.Children.Add(dark);
        var toolbar=new Grid();
        toolbar.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        toolbar.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        toolbar.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        toolbar.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        previous.Margin=new Thickness(0,0,8,0);toolbar.Children.Add(previous);
        Grid.SetColumn(next,1);toolbar.Children.Add(next);
        Grid.SetColumn(position,2);toolbar.Children.Add(position);
        Grid.SetColumn(toggle,3);toolbar.Children.Add(toggle);
        controls.Children.Add(toolbar);
        var options=new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
        for(var optionIndex=0;optionIndex<LogoPlacementOptions.Length;optionIndex++)
        {
            // A per-iteration copy is needed because a `for` loop variable is shared across
            // iterations, and capturing it directly would make every button show the past-the-end
            // value.
            var target=optionIndex;
            var option=LogoPlacementOptions[target];
            var button=Button(option.Label,async()=>await ShowAsync(target));
            button.Name="LabLogoPreviewOption"+(target+1);button.MinHeight=36;
            optionButtons.Add(button);
            options.Children.Add(button);
        }
        controls.Children.Add(new ScrollViewer{Content=options,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,VerticalScrollBarVisibility=ScrollBarVisibility.Disabled});
        // Toggling the theme reloads the current design from the other folder.
        dark.Toggled+=async(_,_)=>await ShowAsync(index);
        overlay.KeyDown+=async(_,e)=>
        {
            if(e.Key==VirtualKey.Escape)CloseLabPreview();
            if(e.Key==VirtualKey.Left)await ShowAsync(index-1);
            if(e.Key==VirtualKey.Right)await ShowAsync(index+1);
        };
        // The call is not awaited because this method is synchronous, and the position text and
        // highlight are set before `ShowAsync` first awaits.
        _=ShowAsync(0);
    }

    async Task VerifyLogoPlacementPreviewAsync(string directory)
    {
        if(!preview||engine!=null)throw new InvalidOperationException("Logo preview must be isolated.");
        // The deep copy and the saved page are put back in `finally`, so the account and lab flags
        // set below do not outlive the check.
        var original=(JsonObject)state!.DeepClone();var originalPage=selected;var checks=0;
        try
        {
            // The first navigation runs with the ordinary fixture account and must leave
            // `selected` off the lab page.
            NavigateTo("lab");Assert(selected!="lab","ordinary account cannot open Lab",ref checks);
            state["account"]!["internal"]=true;Render();NavigateTo("lab");
            Assert(selected=="lab" && PreviewElement(Page,"LabLogoPlacementPreview") is Button, "internal Lab contains logo preview entry",ref checks);
            // Every option needs a bundled PNG in both themes, which is two files per design.
            foreach(var theme in new[]{"light","dark"})foreach(var option in LogoPlacementOptions)
                Assert(File.Exists(Path.Combine(AppContext.BaseDirectory,"Assets","LogoPreview",theme,option.Name+".png")),"bundled image "+theme+"/"+option.Name,ref checks);
            ActivateLabPreviewButton("LabLogoPlacementPreview");
            await Task.Delay(150);
            Assert(labPreviewOverlay?.Name=="LabLogoPreviewOverlay" && (PreviewElement(Root,"LabLogoPreviewPosition") as TextBlock)?.Text=="1 / 9","preview opens on the first of nine designs",ref checks);
            var themeSwitch=(ToggleSwitch)PreviewElement(Root,"LabLogoPreviewDark");
            // Forcing light makes the first screenshot independent of the system theme, and
            // changing the switch fires `Toggled`, which reloads index 0.
            themeSwitch.IsOn=false;
            await Task.Delay(100);
            var image=(Image)PreviewElement(Root,"LabLogoPreviewImage");
            var firstUri=(image.Source as BitmapImage)?.UriSource?.ToString();
            Assert(firstUri!=null && firstUri.Contains("/light/01-system-A1.png"),"light design is selected",ref checks);
            await WaitForLogoPreviewAssetAsync();
            // An extra delay before the first screenshot.
            await Task.Delay(700);
            await SaveLaunchPreviewAsync(directory,"logo-system-A1-light");
            ActivateLabPreviewButton("LabLogoPreviewOption9");
            // No wait is needed before asserting, because `ShowAsync` sets the position text and
            // `image.Source` before its first await.
            Assert(PreviewElement(Root,"LabLogoPreviewPosition") is TextBlock { Text: "9 / 9" } && (image.Source as BitmapImage)?.UriSource?.ToString() is string directNineth && directNineth.Contains("/light/09-visual-B.png"),"ninth design is reachable directly",ref checks);
            await WaitForLogoPreviewAssetAsync();
            await SaveLaunchPreviewAsync(directory,"logo-visual-B-light");
            ActivateLabPreviewButton("LabLogoPreviewNext");
            // From the ninth design, `Next` computes (9+9)%9 = 0, which shows "1 / 9".
            Assert(PreviewElement(Root,"LabLogoPreviewPosition") is TextBlock { Text: "1 / 9" },"next wraps to the first design",ref checks);
            themeSwitch.IsOn=true;
            await Task.Delay(100);
            var darkUri=(image.Source as BitmapImage)?.UriSource?.ToString();
            Assert(darkUri!=null && darkUri.Contains("/dark/01-system-A1.png"),"dark toggle changes the matching design",ref checks);
            await WaitForLogoPreviewAssetAsync();
            await SaveLaunchPreviewAsync(directory,"logo-system-A1-dark");
            // Compares `Config` against the snapshot to show that the preview's dark switch left
            // the saved appearance alone.
            Assert(Text(Config,"appearance","")==Text(original["config"],"appearance",""),"preview theme does not save the appearance setting",ref checks);
            CloseLabPreview();
            Assert((object?)labPreviewOverlay==null,"preview closes without changing the selected page",ref checks);
            // Written inside `try`, so the log exists only when every check above completed
            // without throwing.
            File.WriteAllText(Path.Combine(directory,"logo-preview-checks.log"),$"PASS {checks} logo preview checks on isolated fixture. No account or engine operations.\n");
        }
        finally{CloseLabPreview();state=original;selected=originalPage;Render();}
    }
}
