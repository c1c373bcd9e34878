/*
 * Builds the home-page portrait card from the "portrait" JSON in shared state, and runs a preview
 * check over that card. PortraitCard reads the node on every render. A "current" object produces
 * the title, selectable paragraphs and a footer with a date and a copy button. Without it, a
 * placeholder bar pattern for the locked stage is drawn instead. Either layout can then get a
 * generating row, or a failure row. VerifyPortraitPreviewAsync rewrites the state, language, theme
 * and window size, re-renders, asserts on the element names the card sets, saves screenshots, and
 * restores everything in its finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json.Nodes;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Windows.Storage;
namespace Relay.Settings;

public partial class MainWindow
{

    private async Task VerifyPortraitPreviewAsync(string directory)
    {
        // Refuses to run outside preview mode or with an engine attached, because the method
        // overwrites shared state, language, theme and window size.
        if (!preview || engine is not null) throw new InvalidOperationException("Portrait preview must be isolated.");
        var original = state["portrait"]?.DeepClone();
        var originalLanguage = L10n.Language; var originalPage = selected;
        // The client size is multiplied by the rasterization scale, the same units the resize
        // calls below use, so the finally block can put it back.
        var originalTheme = Root.RequestedTheme; var scale = Root.XamlRoot.RasterizationScale;
        var originalSize = new Windows.Graphics.SizeInt32((int)Math.Round(Root.ActualWidth * scale),
            (int)Math.Round(Root.ActualHeight * scale));
        // Each Assert adds to this count through ref. The log line is written only if the run
        // reaches its end.
        var checks = 0;
        try
        {
            foreach (var stage in new[] { "blank", "outline", "word" })
            {
                state["portrait"] = PortraitState(stage);
                NavigateTo("home");
                // The short waits let layout settle before elements are looked up by name.
                await Task.Delay(80);
                Assert(PreviewElement(Page, "HomePortraitCard") is Border, "locked stages render a real card", ref checks);
                Assert(SharePreviewTexts(Page).Contains(L10n.T($"home.portrait.stage.{stage}")), "localized stage caption", ref checks);
                Assert(!SharePreviewTexts(PreviewElement(Page, "HomePortraitCard")!).Any(t => t.Contains("200")),
                    "no numeric progress claim", ref checks);
                await SaveHomeSharePreviewAsync(Path.Combine(directory, $"portrait-{stage}.png"));
            }
            // The steps below mutate the same JsonObject held in state and re-render after each
            // change. The sequence is generating, then validation failure, then storage failure,
            // then clearing the failure.
            var portrait = PortraitState("word"); portrait["unlocked"] = true; portrait["generating"] = true;
            state["portrait"] = portrait; Render(); await Task.Delay(60);
            Assert(SharePreviewTexts(Page).Contains(L10n.T("win.portrait.generating")), "generation is visible", ref checks);
            portrait["generating"] = false; portrait["failure"] = "validation"; Render(); await Task.Delay(60);
            Assert(PreviewElement(Page, "PortraitRetry") is Button, "failed validation exposes retry", ref checks);
            portrait["failure"] = "storage"; Render(); await Task.Delay(50);
            Assert(PreviewElement(Page, "PortraitRetry") is null, "unreadable storage cannot be overwritten by retry", ref checks);
            portrait["failure"] = "";
            string[] messages =
            [
                "你常常先把要解决的问题说清楚，再补上具体的修改要求。前半句交代为什么要动，后半句才落到怎么改；读者不用回头猜，这次请求究竟想改善哪件事。",
                "这种顺序在不同场景里都能看见。即使只是调整一处小细节，你也会把相关条件放在旁边，让要求有可以核对的依据，而不是只留下一个模糊的结果。",
                "具体的解释让请求本身就带着讨论的起点。别人可以对照这些条件回答，也可以指出哪里需要再确认；话题因此围绕同一个问题继续，而不必先猜测你的意思。"
            ];
            // The Chinese paragraphs are three distinct messages, while English and Japanese
            // repeat one paragraph three times.
            JsonArray chinese = [.. messages];
            var en = "You explain the reason before asking for a change, giving the reader a clear route through the request. A concrete detail connects the suggested action to its purpose, so the sentence can stand on its own.";
            var japanese = "変更を頼む前に、その理由を具体的に説明しています。読み手は何を変えるべきかだけでなく、なぜ今その変更が必要なのかも確認できます。短い依頼でも条件が添えられ、話し合いの出発点がはっきりします。";
            // Here the loop variable is a language code, and it is also used in the screenshot
            // file names.
            foreach (var stage in new[] { "zh-Hans", "en", "ja" })
            {
                L10n.SetLanguage(stage);
                portrait["current"] = new JsonObject {
                    ["title"] = stage == "en" ? "Reasons before requests" : stage == "ja" ? "理由から始まる依頼" : "先讲清楚为什么",
                    ["paragraphs"] = stage == "zh-Hans" ? chinese.DeepClone() : new JsonArray(stage == "en" ? en : japanese, stage == "en" ? en : japanese, stage == "en" ? en : japanese),
                    ["generated_at"] = 1792368000L };
                foreach (var narrow in new[] { false, true })
                {
                    // Wide renders at 1400 by 1500, and narrow at 720 by 1500, both scaled. At
                    // scale 1.5, narrow becomes 1080 by 2250.
                    AppWindow.ResizeClient(new Windows.Graphics.SizeInt32((int)((narrow ? 720 : 1400) * scale), (int)(1500 * scale)));
                    // Pairing light with wide and dark with narrow covers both themes and both
                    // widths in two renders per language.
                    Root.RequestedTheme = narrow ? ElementTheme.Dark : ElementTheme.Light;
                    Render(); await Task.Delay(100);
                    var card = PreviewElement(Page, "HomePortraitCard")!;
                    Assert(SharePreviewTexts(card).Contains(Text(portrait["current"], "title")), "full title in every language and width", ref checks);
                    Assert(PreviewElement(card, "PortraitCopy") is Button, "copy entry present", ref checks);
                    Assert(PreviewElement(card, "PortraitShare") is null && PreviewElement(card, "PortraitReject") is null, "no extra share or rejection controls", ref checks);
                    Assert(!SharePreviewTexts(card).Contains(L10n.T("win.portrait.local")), "no local-storage caption", ref checks);
                    // The card's parent panel must be HomeRail in the wide layout, and some other
                    // panel in the narrow one.
                    var placement = (StackPanel)card.Parent;
                    Assert(narrow ? placement.Name != "HomeRail" : placement.Name == "HomeRail", "responsive card placement matches Mac", ref checks);
                    var footer = PreviewElement(card, "PortraitFooter") as Grid;
                    // Exactly two children means both the date and the copy button are present in
                    // one row.
                    Assert(footer is not null && footer.Children.Count == 2, "date and copy share one footer row", ref checks);
                    // Scrolls the card to the top without animation, then waits so the screenshot
                    // shows it in view.
                    card.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0, AnimationDesired = false }); await Task.Delay(150);
                    await SaveHomeSharePreviewAsync(Path.Combine(directory,
                        $"portrait-{stage}-{(narrow ? "dark-narrow" : "light")}.png"));
                }
            }
            // A full run counts 48 checks: 3 stages times 3, plus 3 state checks, plus 3 languages
            // times 2 widths times 6.
            await File.WriteAllTextAsync(Path.Combine(directory, "portrait-checks.log"), $"PASS {checks} portrait UI checks\n");

        }
        finally
        {
            // Runs even when an assertion or a screenshot throws. A leftover share overlay is
            // removed, then portrait state, language, theme, window size and page are restored.
            if (homeShareOverlay is not null) { Root.Children.Remove(homeShareOverlay); homeShareOverlay = null; }
            state["portrait"] = original; L10n.SetLanguage(originalLanguage);
            Root.RequestedTheme = originalTheme; AppWindow.ResizeClient(originalSize); NavigateTo(originalPage);
        }
    }

}
