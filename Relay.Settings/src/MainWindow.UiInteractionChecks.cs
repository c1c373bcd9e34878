/*
 * Runs a scripted pass of UI checks against the preview window. It drives controls through their
 * automation peers, edits the shared state, resizes the window and then waits briefly for layout
 * before inspecting the element tree. The first failed check throws InvalidOperationException
 * carrying that check's name, which ends the run before the log is written. The hotkey and
 * playbook preview verifiers run partway through with the same directory.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.ApplicationModel.DataTransfer;
using WinRT.Interop;

namespace Relay.Settings;
public sealed partial class MainWindow : Window {
    private async Task RunInteractionChecksAsync(string directory) {
        var checks = 0;
        // Returns true so that calls can be chained with && inside other conditions; the counter
        // grows only for checks that pass.
        bool Check(bool condition, string name) { if (!condition) throw new InvalidOperationException(name); checks++; return true; }
        // The checks press real buttons and rewrite state, so the run is refused unless the window
        // is in preview mode and no engine exists.
        if (!preview || engine != null) throw new InvalidOperationException("Preview must be isolated from the engine.");
        Check(Recognized(JsonNode.Parse("{\"partner\":\"标题联系人\",\"partner_source\":\"header\"}")!).Contains("对话对象 标题联系人"), "native header recognition is shown without requiring a registered contact");
        // With an injection_error present, its message appears in the row; with only
        // partner_rejected, the row shows the unconfirmed-partner text instead.
        Check(Recognized(JsonNode.Parse("{\"partner_rejected\":\"untraceable\",\"injection_error\":\"输入位置已变化，结果保留在悬浮窗\"}")!).Contains("输入位置已变化")
            && Recognized(JsonNode.Parse("{\"partner_rejected\":\"untraceable\"}")!).Contains("对话对象未确认"),
            "history distinguishes rejected recognition from blocked injection");
        // Each sidebar entry except result and about is invoked through its automation peer, as a
        // click would be; about is visited by NavigateTo below.
        foreach (var name in sidebarButtons.Keys.Where(name => name is not "result" and not "about")) {
            ((IInvokeProvider)new ButtonAutomationPeer(sidebarButtons[name]).GetPattern(PatternInterface.Invoke)).Invoke();
            // The delays are timed waits that let the dispatcher render before the tree is
            // inspected.
            await Task.Delay(30);
            Check(selected == name && Page.Children.Count > 0, $"navigate to {name}");
            // Navigation must leave the recorded page data equal to what CurrentPageData produces
            // now.
            Check(lastPageData == CurrentPageData(), $"stable page state after navigating to {name}");
        }
        NavigateTo("about");
        await Task.Delay(30);
        Check(diagnosticExportButton != null
            && ((ContentControl)diagnosticExportButton).Content?.ToString() == L10n.T("diag.export.action"),
            "About exposes the localized diagnostic export entry");
        // With no engine the export button stays disabled and its progress indicator collapsed.
        Check(!diagnosticExportButton.IsEnabled && diagnosticExportProgress?.Visibility == Visibility.Collapsed,
            "an isolated preview cannot request logs from a live engine");

        // memory is the node held inside state, so the edits below change what the memory page
        // renders.
        var memory = state["memory"]!.AsObject();
        var fact = JsonNode.Parse("{\"notes\":\"用户的实习生同事\",\"sources\":[\"observed\"]}")!;
        // FactDisplayNotes changes only the displayed copy, while Text reads the stored notes
        // unchanged.
        Check(FactDisplayNotes(fact) == "实习生同事"
            && Text(fact, "notes") == "用户的实习生同事",
            "automatic fact presentation removes the observer voice without changing stored notes");
        // Each pair maps stored notes to the expected display. For example, "The user's colleague"
        // becomes "Colleague" while "The user interface team" is kept whole, so only the
        // possessive opening is dropped.
        foreach (var (value, expected) in new[] {
            ("用户团队正在开发的产品", "团队正在开发的产品"),
            ("用户体验调研", "用户体验调研"),
            ("研究用户在输入时的习惯", "研究用户在输入时的习惯"),
            ("The user's colleague", "Colleague"),
            ("The user interface team", "The user interface team"),
            ("ユーザーの同僚", "同僚")
        }) {
            fact["notes"] = value;
            Check(FactDisplayNotes(fact) == expected, $"fact copy preserves meaning: {value}");
        }
        fact["notes"] = "用户的实习生同事";
        // Switching sources to manual must still give the rewritten display copy and leave the
        // stored notes as they were.
        fact["sources"] = new JsonArray("manual");
        Check(FactDisplayNotes(fact) == "实习生同事"
            && Text(fact, "notes") == "用户的实习生同事",
            "accepted suggestions marked manual use reader-facing copy without rewriting editable notes");
        memory["upgradeComplete"] = true; memory["enabled"] = true;
        var extraTokens = new JsonArray();
        // Builds 28 terms that alternate by parity, CJK text for even i and Aurora{i} for odd i.
        // That is four more than the 24 the collapsed dictionary shows.
        for (var i = 0; i < 28; i++) extraTokens.Add(new JsonObject { ["id"] = $"word{i}", ["term"] = i % 2 == 0 ? $"星河计划{i}" : $"Aurora{i}" });
        memory["lexicon"] = extraTokens;
        NavigateTo("memory"); await Task.Delay(50);
        Check(PreviewElement(Page, "MemoryEnabled") is ToggleSwitch { IsOn: true }, "memory toggle reflects account state");
        Check(PreviewElement(Page, "MemoryLexicon") is WrappingPanel primary && primary.Children.Count == 24, "dictionary collapses at 24 terms");
        ((IInvokeProvider)new ButtonAutomationPeer((Button)PreviewElement(Page, "MemoryLexiconToggle")!).GetPattern(PatternInterface.Invoke)).Invoke();
        await Task.Delay(50);
        Check(editingLexicon && PreviewElement(Page, "MemoryLexicon") is WrappingPanel expanded && expanded.Children.Count == 28, "dictionary editing reveals all terms");
        // Reset by hand so that later renders of the memory page start collapsed again.
        editingLexicon = false;

        NavigateTo("general"); await Task.Delay(30);
        Check(CountLiveTextToggles(Page) == 1, "General renders exactly one live-caption toggle");
        // ApplyTemplate makes the SwitchKnob template part exist before it is looked up below.
        var toggle = toggles["duck_media"]; toggle.ApplyTemplate();
        var provider = (IToggleProvider)new ToggleSwitchAutomationPeer(toggle).GetPattern(PatternInterface.Toggle);
        var initial = toggle.IsOn;
        // The first pass flips the toggle and the second restores it, so the theme checks below
        // can compare against the initial value.
        for (var i = 0; i < 2; i++) {
            provider.Toggle(); await Task.Delay(30);
            Check(toggle.IsOn == (i == 0 ? !initial : initial), "native toggle state transition");
            var knob = PreviewElement(toggle, "SwitchKnob");
            // The knob's X offset must be 14 when the toggle is on and 0 when it is off, within
            // 0.1.
            Check(knob?.RenderTransform is TranslateTransform { X: var x } && Math.Abs(x - (toggle.IsOn ? 14 : 0)) < 0.1, "toggle knob follows state");
        }
        var themes = new[] { ElementTheme.Dark, ElementTheme.Light };
        foreach (var theme in themes) {
            Root.RequestedTheme = theme;
            // Polls up to ten times at 30 ms, about 300 ms in all, until comfortTheme matches the
            // theme's name.
            for (var i = 0; i < 10 && comfortTheme != theme.ToString(); i++) await Task.Delay(30);
            Check(comfortTheme == theme.ToString(), $"theme tokens update to {theme}");
            Check(toggles["duck_media"].IsOn == initial, "theme redraw preserves hydrated value");
        }

        await VerifyHotkeyPreviewAsync(directory);

        // For each page, the workspace height is recorded, the window is shrunk to 1000×640 and
        // the workspace must get shorter; the window is then restored to 1000×720.
        foreach (var target in new[] { "people", "scenes" }) {
            NavigateTo(target); await Task.Delay(50);
            var workspace = PreviewElement(Page, "DirectoryWorkspace");
            var original = workspace!.ActualHeight;
            if (target == "people") Check(PageScroll.ScrollableHeight <= 1, "People fits the default viewport");
            // ResizeClient takes physical pixels, so logical sizes are scaled; at scale 1.5,
            // 1000×640 becomes 1500×960.
            var scale = Root.XamlRoot.RasterizationScale;
            AppWindow.ResizeClient(new Windows.Graphics.SizeInt32((int)(1000 * scale), (int)(640 * scale)));
            await Task.Delay(100);
            Check(workspace.ActualHeight < original, $"{target} workspace follows viewport height");
            if (target == "people") Check(PageScroll.ScrollableHeight <= 1, "People fits a shorter viewport");
            AppWindow.ResizeClient(new Windows.Graphics.SizeInt32((int)(1000 * scale), (int)(720 * scale)));
            await Task.Delay(100);
            if (target == "people") Check(PageScroll.ScrollableHeight <= 1, "People fits after enlarging the window");
        }
        NavigateTo("people");
        var dpi = Root.XamlRoot.RasterizationScale;
        // At 720 wide the workspace is narrower than its two fixed columns plus
        // WorkspaceDetailMinWidth (320), so ContourWorkspaceContainers stacks the panes, sets
        // Height to NaN and lets the page scroll.
        AppWindow.ResizeClient(new Windows.Graphics.SizeInt32((int)(720 * dpi), (int)(720 * dpi)));
        await Task.Delay(100);
        var narrow = PreviewElement(Page, "DirectoryWorkspace");
        Check(double.IsNaN(narrow!.Height) && PageScroll.ScrollableHeight > 0, "narrow People keeps page scrolling for stacked details");
        AppWindow.ResizeClient(new Windows.Graphics.SizeInt32((int)(1000 * dpi), (int)(720 * dpi)));
        await Task.Delay(100);
        Check(PageScroll.ScrollableHeight <= 1, "People fits again after leaving narrow layout");
        // A deep copy is kept so the lists can be emptied for the empty-page check and then
        // restored.
        var peopleState = state["people"]!.DeepClone();
        state["people"]!["list"] = new JsonArray(); state["people"]!["observed"] = new JsonArray();
        Render();
        await Task.Delay(100);
        Check(PageScroll.ScrollableHeight <= 1, "empty People fits without page scrolling");
        state["people"] = peopleState;
        // Selects the observed entry lin by its observed: prefixed key, so the detail editor
        // renders for an observed person.
        peopleSelected = "observed:lin"; Render(); await Task.Delay(50);
        Check(PreviewElement(Page, "PeopleAutoRecognition") is ToggleSwitch, "People exposes the mac:pro automatic-recognition master switch");
        Check(PreviewElement(Page, "PeoplePreference") is TextBox
            && PreviewElement(Page, "PeopleMessageSplit") is ToggleSwitch
            && PreviewElement(Page, "PeopleContactInformation") is Expander,
            "an observed person uses the unified Mac detail editor");
        NavigateTo("home"); await Task.Delay(50);
        Check(PreviewElement(Page, "HistorySource_demo14") != null
            && PreviewElement(Page, "HistoryContact_demo14") != null, "history hover chip carries source and contact provenance");
        Check(PreviewElement(Page, "HistoryAsr_demo14") is Button
            && PreviewElement(Page, "HistoryCopy_demo14") is Button
            && PreviewElement(Page, "HistoryDelete_demo14") is Button, "history hover chip carries transcript, copy, and delete actions");
        Check(PreviewElement(Page, "HistoryRetry_demo4") is Button, "failed history row exposes its own retry action");
        Check(PreviewElement(Page, "HistoryExpand_demo14") == null && PreviewElement(Page, "HistoryBody_demo14") is TextBlock,
            "history uses body expansion without a detail toolbar button");
        ((IInvokeProvider)new ButtonAutomationPeer((Button)PreviewElement(Page, "HistoryAsr_demo14")!).GetPattern(PatternInterface.Invoke)).Invoke();
        await Task.Delay(50);
        Check(historyTranscriptFlyout != null && historyAsrFlyoutId == "demo14"
            && historyTranscriptFlyout.Content is { } flyoutPanel
            && PreviewElement(flyoutPanel, "HistoryAsrTitle") is TextBlock { Text: "原始语音转文字内容" },
            "cached Gemini transcript opens from the waveform action");
        // The flyout is hidden so it is not left open while the playbook checks run.
        historyTranscriptFlyout?.Hide();
        await VerifyPlaybookPreviewAsync(directory);
        // The count covers only the Check calls of this method, and the line is written only when
        // every one of them has passed.
        File.WriteAllText(Path.Combine(directory, "interaction-checks.log"), $"PASS {checks} UI interaction checks\n");
    }
}
