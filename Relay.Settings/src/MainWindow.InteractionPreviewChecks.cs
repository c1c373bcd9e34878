/*
 * Runs an ordered series of UI interaction checks against the settings window while it is in
 * preview mode with no engine attached, and throws on the first expectation that fails. Controls
 * are driven through UI Automation peers or direct calls, with fixed delays to let layout settle.
 * Every step changes shared window state (the state JSON, the selected page, editing flags, window
 * size and theme), and later steps depend on what earlier ones left behind, so the order of the
 * steps matters. The hotkey and playbook verifications run inside this sequence, and the pass log
 * is written only once everything has succeeded.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

namespace Relay.Settings;

public partial class MainWindow
{
    async Task VerifyInteractionPreviewAsync(string directory)
    {
        // The steps below edit state, resize the window and invoke buttons, so they are refused
        // unless preview is set and engine is null.
        if (!preview || engine is not null) throw new InvalidOperationException("Preview must be isolated from the engine.");
        int checks = 0;
        void Check(bool condition, string detail)
        {
            // The counter is incremented before the condition is tested, and any failure throws,
            // so reaching the final log line means every counted check passed.
            checks++;
            if (!condition) throw new InvalidOperationException(detail);
        }

        // With a header source, the partner name must appear even though no matching registered
        // contact is set up here.
        Check(Recognized(JsonNode.Parse("{\"partner\":\"标题联系人\",\"partner_source\":\"header\"}")).Contains("对话对象 标题联系人"),
            "native header recognition is shown without requiring a registered contact");
        // A rejected partner must show the injection error text when one is given, and otherwise
        // the unconfirmed-partner label.
        Check(Recognized(JsonNode.Parse("{\"partner_rejected\":\"untraceable\",\"injection_error\":\"输入位置已变化，结果保留在悬浮窗\"}")).Contains("输入位置已变化")
            && Recognized(JsonNode.Parse("{\"partner_rejected\":\"untraceable\"}")).Contains("对话对象未确认"),
            "history distinguishes rejected recognition from blocked injection");

        // Each page's sidebar button is invoked through its automation peer so the real click path
        // runs; about is excluded here and checked separately below.
        foreach (string page in sidebarButtons.Keys.Where(key => key != "about"))
        {
            ((IInvokeProvider)new ButtonAutomationPeer(sidebarButtons[page]).GetPattern(PatternInterface.Invoke)).Invoke();
            await Task.Delay(30);
            Check(selected == page && Page.Children.Count > 0, "navigate to " + page);
            // The data the page was rendered from must equal a freshly computed CurrentPageData(),
            // which shows that navigation left no stale page state.
            Check(lastPageData == CurrentPageData(), "stable page state after navigating to " + page);
        }

        NavigateTo("about");
        await Task.Delay(30);
        Check(diagnosticExportButton is not null && diagnosticExportButton.Content?.ToString() == L10n.T("diag.export.action"),
            "About exposes the localized diagnostic export entry");
        // Dereferencing here is reached only if the null test above passed, because a failed Check
        // throws.
        Check(!diagnosticExportButton.IsEnabled && diagnosticExportProgress?.Visibility == Visibility.Collapsed,
            "an isolated preview cannot request logs from a live engine");

        // This is the live object inside state, so the changes made below reach the memory page
        // when it next renders.
        JsonObject memory = state["memory"]!.AsObject();
        JsonNode fact = JsonNode.Parse("{\"notes\":\"用户的实习生同事\",\"sources\":[\"observed\"]}")!;
        // FactDisplayNotes must drop the leading observer prefix, while Text still returns the
        // stored notes unchanged.
        Check(FactDisplayNotes(fact) == "实习生同事" && Text(fact, "notes", "") == "用户的实习生同事",
            "automatic fact presentation removes the observer voice without changing stored notes");
        // Only a leading possessive prefix is removed: a phrase that merely starts with or
        // contains the word for user stays as it is, and English output is recapitalised, so "The
        // user's colleague" becomes "Colleague".
        foreach (var (notes, expected) in new[]
        {
            ("用户团队正在开发的产品", "团队正在开发的产品"),
            ("用户体验调研", "用户体验调研"),
            ("研究用户在输入时的习惯", "研究用户在输入时的习惯"),
            ("The user's colleague", "Colleague"),
            ("The user interface team", "The user interface team"),
            ("ユーザーの同僚", "同僚"),
        })
        {
            fact["notes"] = notes;
            Check(FactDisplayNotes(fact) == expected, "fact copy preserves meaning: " + notes);
        }
        fact["notes"] = "用户的实习生同事";
        // The sources are switched to manual to show that the same display stripping applies to
        // manual sources.
        fact["sources"] = new JsonArray("manual");
        Check(FactDisplayNotes(fact) == "实习生同事" && Text(fact, "notes", "") == "用户的实习生同事",
            "accepted suggestions marked manual use reader-facing copy without rewriting editable notes");

        memory["upgradeComplete"] = true;
        memory["enabled"] = true;
        var lexicon = new JsonArray();
        // Builds 28 terms that alternate by parity (index 0 gives 星河计划0, index 1 gives Aurora1),
        // which is four more than the collapsed limit of 24.
        for (int index = 0; index < 28; index++)
            lexicon.Add(new JsonObject { ["id"] = $"word{index}", ["term"] = index % 2 == 0 ? $"星河计划{index}" : $"Aurora{index}" });
        memory["lexicon"] = lexicon;
        NavigateTo("memory");
        await Task.Delay(50);
        Check(PreviewElement(Page, "MemoryEnabled") is ToggleSwitch { IsOn: true }, "memory toggle reflects account state");
        Check(PreviewElement(Page, "MemoryLexicon") is WrappingPanel { Children.Count: 24 }, "dictionary collapses at 24 terms");
        ((IInvokeProvider)new ButtonAutomationPeer((Button)PreviewElement(Page, "MemoryLexiconToggle")!).GetPattern(PatternInterface.Invoke)).Invoke();
        await Task.Delay(50);
        Check(editingLexicon && PreviewElement(Page, "MemoryLexicon") is WrappingPanel { Children.Count: 28 }, "dictionary editing reveals all terms");
        // The flag is reset directly so that later renders of memory start collapsed again.
        editingLexicon = false;

        NavigateTo("general");
        await Task.Delay(30);
        Check(CountLiveTextToggles(Page) == 1, "General renders exactly one live-caption toggle");
        ToggleSwitch duck = toggles["duck_media"];
        // The template is applied so that template parts such as SwitchKnob exist before the peer
        // toggles the switch and before the knob is searched for.
        duck.ApplyTemplate();
        var duckToggle = (IToggleProvider)new ToggleSwitchAutomationPeer(duck).GetPattern(PatternInterface.Toggle);
        bool initial = duck.IsOn;
        // Two passes flip the switch and then flip it back, so duck_media ends at its initial
        // value, which the theme check below relies on.
        for (int pass = 0; pass < 2; pass++)
        {
            duckToggle.Toggle();
            await Task.Delay(30);
            Check(duck.IsOn == (pass == 0 ? !initial : initial), "native toggle state transition");
            FrameworkElement? knob = PreviewElement(duck, "SwitchKnob");
            // The knob's X offset must be 14 when the switch is on and 0 when it is off, within
            // 0.1.
            Check(knob?.RenderTransform is TranslateTransform translate && Math.Abs(translate.X - (duck.IsOn ? 14 : 0)) < 0.1, "toggle knob follows state");
        }

        foreach (ElementTheme requested in new[] { ElementTheme.Dark, ElementTheme.Light })
        {
            Root.RequestedTheme = requested;
            // Waits at most 10 frames of 30 ms for comfortTheme to equal the enum name, such as
            // "Dark", and stops early once it matches. Root is left on Light afterwards.
            for (int frame = 0; frame < 10 && comfortTheme != requested.ToString(); frame++)
                await Task.Delay(30);
            Check(comfortTheme == requested.ToString(), "theme tokens update to " + requested);
            Check(toggles["duck_media"].IsOn == initial, "theme redraw preserves hydrated value");
        }

        await VerifyHotkeyPreviewAsync(directory);

        foreach (string pageName in new[] { "people", "scenes" })
        {
            NavigateTo(pageName);
            await Task.Delay(50);
            FrameworkElement workspace = PreviewElement(Page, "DirectoryWorkspace")!;
            // The height is captured at the current size before the window shrinks, to compare
            // against after the resize.
            double height = workspace.ActualHeight;
            // Allowing up to 1 tolerates pixel rounding in ScrollableHeight.
            if (pageName == "people") Check(PageScroll.ScrollableHeight <= 1, "People fits the default viewport");
            double scale = Root.XamlRoot.RasterizationScale;
            // ResizeClient takes physical pixels, so logical sizes are multiplied by the scale; at
            // 1.5 this gives 1500x960.
            AppWindow.ResizeClient(new SizeInt32((int)(1000 * scale), (int)(640 * scale)));
            await Task.Delay(100);
            Check(workspace.ActualHeight < height, pageName + " workspace follows viewport height");
            if (pageName == "people") Check(PageScroll.ScrollableHeight <= 1, "People fits a shorter viewport");
            // Restores a 720 height for the next iteration and the steps that follow.
            AppWindow.ResizeClient(new SizeInt32((int)(1000 * scale), (int)(720 * scale)));
            await Task.Delay(100);
            if (pageName == "people") Check(PageScroll.ScrollableHeight <= 1, "People fits after enlarging the window");
        }

        NavigateTo("people");
        double narrowScale = Root.XamlRoot.RasterizationScale;
        // A 720-pixel width switches People to its narrow layout, where the workspace height is
        // unset (NaN) and the page itself scrolls.
        AppWindow.ResizeClient(new SizeInt32((int)(720 * narrowScale), (int)(720 * narrowScale)));
        await Task.Delay(100);
        Check(double.IsNaN(PreviewElement(Page, "DirectoryWorkspace")!.Height) && PageScroll.ScrollableHeight > 0,
            "narrow People keeps page scrolling for stacked details");
        AppWindow.ResizeClient(new SizeInt32((int)(1000 * narrowScale), (int)(720 * narrowScale)));
        await Task.Delay(100);
        Check(PageScroll.ScrollableHeight <= 1, "People fits again after leaving narrow layout");

        // A deep copy is kept so that the original people data can be put back after the
        // empty-list check.
        JsonNode people = state["people"]!.DeepClone();
        state["people"]!["list"] = new JsonArray();
        state["people"]!["observed"] = new JsonArray();
        Render();
        await Task.Delay(100);
        Check(PageScroll.ScrollableHeight <= 1, "empty People fits without page scrolling");
        state["people"] = people;
        // Selects an observed entry and re-renders so that its detail editor is what the checks
        // below inspect.
        peopleSelected = "observed:lin";
        Render();
        await Task.Delay(50);
        Check(PreviewElement(Page, "PeopleAutoRecognition") is ToggleSwitch, "People exposes the mac:pro automatic-recognition master switch");
        Check(PreviewElement(Page, "PeoplePreference") is TextBox && PreviewElement(Page, "PeopleMessageSplit") is ToggleSwitch
            && PreviewElement(Page, "PeopleContactInformation") is Expander, "an observed person uses the unified Mac detail editor");

        NavigateTo("home");
        await Task.Delay(50);
        // demo14 and demo4 are history entries that the checks expect on the preview home page.
        Check(PreviewElement(Page, "HistorySource_demo14") is not null && PreviewElement(Page, "HistoryContact_demo14") is not null,
            "history hover chip carries source and contact provenance");
        Check(PreviewElement(Page, "HistoryAsr_demo14") is Button && PreviewElement(Page, "HistoryCopy_demo14") is Button
            && PreviewElement(Page, "HistoryDelete_demo14") is Button, "history hover chip carries transcript, copy, and delete actions");
        Check(PreviewElement(Page, "HistoryRetry_demo4") is Button, "failed history row exposes its own retry action");
        Check(PreviewElement(Page, "HistoryExpand_demo14") is null && PreviewElement(Page, "HistoryBody_demo14") is TextBlock,
            "history uses body expansion without a detail toolbar button");
        ((IInvokeProvider)new ButtonAutomationPeer((Button)PreviewElement(Page, "HistoryAsr_demo14")!).GetPattern(PatternInterface.Invoke)).Invoke();
        await Task.Delay(50);
        // Invoking the waveform action must set both the flyout and the recorded id, and the
        // flyout's title must carry the expected text.
        Check(historyTranscriptFlyout is not null && historyAsrFlyoutId == "demo14"
            && historyTranscriptFlyout.Content is { } transcript
            && PreviewElement(transcript, "HistoryAsrTitle") is TextBlock { Text: "原始语音转文字内容" },
            "cached Gemini transcript opens from the waveform action");
        // Closes the flyout so it does not stay open during the playbook checks.
        historyTranscriptFlyout?.Hide();

        await VerifyPlaybookPreviewAsync(directory);
        // The log is overwritten, and only on full success, with the total number of checks
        // performed.
        File.WriteAllText(Path.Combine(directory, "interaction-checks.log"), $"PASS {checks} UI interaction checks\n");
    }
}
