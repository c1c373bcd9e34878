// Code moved out of the build from src/MainWindow.8.2.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    /// <summary>
    /// Runs a preview-only visual self-test of the home portrait card. It first snapshots the
    /// portrait node, language, page, theme and window size. It then steps the card through the
    /// three locked stages, the generating state, retryable and storage failures, and finished
    /// content in three languages at a wide light size and a narrow dark size. Each assertion goes
    /// through `Require`, which also increments `checks`, and PNGs are saved with
    /// `SaveHomeSharePreviewAsync`. On success it writes a pass log. The `finally` block removes
    /// any share overlay and restores every snapshot whether or not the run succeeded.
    /// </summary>
    async Task VerifyPortraitPreviewAsync(string directory)
    {
        // Runs only in preview with no engine attached, so the temporary edits to `state` stay
        // local.
        if (!preview || engine is not null)
            throw new InvalidOperationException("Portrait preview must be isolated.");
        // A deep copy, so the mutations below cannot reach the snapshot that is restored in
        // `finally`.
        var original = state["portrait"]?.DeepClone();
        string originalLanguage = L10n.Language, originalPage = selected;
        var originalTheme = Root.RequestedTheme;
        double scale = Root.XamlRoot.RasterizationScale;
        // The restore size is in physical pixels. For example, 1000 logical wide at scale 1.5
        // becomes 1500.
        var originalSize = new Windows.Graphics.SizeInt32(
            (int)Math.Round(Root.ActualWidth * scale), (int)Math.Round(Root.ActualHeight * scale));
        int checks = 0;
        try
        {
            foreach (string stage in new[] { "blank", "outline", "word" })
            {
                state["portrait"] = ActivePortrait(stage);
                NavigateTo("home");
                // The short delays give layout time to build the page before the tree is
                // inspected.
                await Task.Delay(80);
                // Blank/outline/word previews decide nothing about
                // generation: the gate checks the stage row, not a
                // next-unlock number.
                Require(PreviewElement(Page, "HomePortraitCard") is Border, "locked stages render a real card", ref checks);
                Require(SharePreviewTexts(Page).Contains(L10n.T($"home.portrait.stage.{stage}")), "localized stage caption", ref checks);
                // No text inside the card may contain "200", so locked stages show no count.
                Require(!SharePreviewTexts(PreviewElement(Page, "HomePortraitCard")).Any(text => text.Contains("200")), "no numeric progress claim", ref checks);
                await SaveHomeSharePreviewAsync(Path.Combine(directory, $"portrait-{stage}.png"));
            }
            var generating = ActivePortrait("word");
            generating["unlocked"] = true;
            generating["generating"] = true;
            // `state["portrait"]` now refers to `generating`, so later in-place edits to it show
            // up on the next `Render`.
            state["portrait"] = generating;
            Render();
            await Task.Delay(60);
            Require(SharePreviewTexts(Page).Contains(L10n.T("win.portrait.generating")), "generation is visible", ref checks);
            // Retryable failures render their row followed by a retry
            // button; the storage failure renders the row with no retry.
            generating["generating"] = false; generating["failure"] = "validation";
            Render();
            await Task.Delay(60);
            Require(PreviewElement(Page, "PortraitRetry") is Button, "failed validation exposes retry", ref checks);
            generating["failure"] = "storage";
            Render();
            await Task.Delay(50);
            Require(PreviewElement(Page, "PortraitRetry") is null, "unreadable storage cannot be overwritten by retry", ref checks);
            // The failure is cleared before the language loop so the card renders its finished
            // content.
            generating["failure"] = "";
            string[] chinese = ["你常常先把要解决的问题说清楚，再补上具体的修改要求。前半句交代为什么要动，后半句才落到怎么改；读者不用回头猜，这次请求究竟想改善哪件事。",
                "这种顺序在不同场景里都能看见。即使只是调整一处小细节，你也会把相关条件放在旁边，让要求有可以核对的依据，而不是只留下一个模糊的结果。",
                "具体的解释让请求本身就带着讨论的起点。别人可以对照这些条件回答，也可以指出哪里需要再确认；话题因此围绕同一个问题继续，而不必先猜测你的意思。"
            ];
            string en = "You explain the reason before asking for a change, giving the reader a clear route through the request. A concrete detail connects the suggested action to its purpose, so the sentence can stand on its own.";
            string japanese = "変更を頼む前に、その理由を具体的に説明しています。読み手は何を変えるべきかだけでなく、なぜ今その変更が必要なのかも確認できます。短い依頼でも条件が添えられ、話し合いの出発点がはっきりします。";
            foreach (string language in new[] { "zh-Hans", "en", "ja" })
            {
                L10n.SetLanguage(language);
                // zh-Hans gets the three distinct Chinese paragraphs. The other languages repeat
                // one paragraph three times.
                string paragraph = language == "en" ? en : japanese;
                generating["current"] = new JsonObject
                {
                    ["title"] = language == "en" ? "Reasons before requests" : language == "ja" ? "理由から始まる依頼" : "先讲清楚为什么",
                    ["paragraphs"] = language == "zh-Hans" ? new JsonArray(chinese.Select(text => JsonValue.Create(text)).ToArray())
                        : new JsonArray(paragraph, paragraph, paragraph),
                    ["generated_at"] = 1792368000L,
                };
                // Two passes per language, giving six screenshots in total.
                foreach (bool narrow in new[] { false, true })
                {
                    // Narrow is 720 and wide is 1400 logical pixels, both 1500 tall, scaled to
                    // physical pixels for `ResizeClient`.
                    AppWindow.ResizeClient(new Windows.Graphics.SizeInt32((int)((narrow ? 720 : 1400) * scale), (int)(1500 * scale)));
                    // The narrow pass is paired with the dark theme and the wide pass with the
                    // light theme.
                    Root.RequestedTheme = narrow ? ElementTheme.Dark : ElementTheme.Light;
                    Render();
                    await Task.Delay(100);
                    var card = PreviewElement(Page, "HomePortraitCard");
                    Require(SharePreviewTexts(card).Contains(Text(generating["current"], "title")), "full title in every language and width", ref checks);
                    Require(PreviewElement(card, "PortraitCopy") is Button, "copy entry present", ref checks);
                    Require(PreviewElement(card, "PortraitShare") is null && PreviewElement(card, "PortraitReject") is null, "no extra share or rejection controls", ref checks);
                    Require(!SharePreviewTexts(card).Contains(L10n.T("win.portrait.local")), "no local-storage caption", ref checks);
                    // This cast assumes the card's parent is a StackPanel, whose name tells the
                    // two layouts apart.
                    var placementParent = (StackPanel)card.Parent;
                    Require(narrow
                        ? placementParent.Name != "HomeRail" // single-column stack
                        : placementParent.Name == "HomeRail", // content column on the right
                        "responsive card placement matches Mac", ref checks);
                    var footer = PreviewElement(card, "PortraitFooter") as Grid;
                    Require(footer is not null && footer.Children.Count == 2, "date and copy share one footer row", ref checks);
                    // Scrolls the card to the top of the viewport without animation before the
                    // capture.
                    card.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0, AnimationDesired = false });
                    await Task.Delay(150);
                    await SaveHomeSharePreviewAsync(Path.Combine(directory, $"portrait-{language}-{(narrow ? "dark-narrow" : "light")}.png"));
                }
            }
            // Reached only when every step above finishes without throwing.
            await File.WriteAllTextAsync(Path.Combine(directory, "portrait-checks.log"), $"PASS {checks} portrait UI checks\n");
        }
        finally
        {
            // Removes any share overlay left by the captures so it does not remain over the
            // restored UI.
            if (homeShareOverlay is not null)
            {
                Root.Children.Remove(homeShareOverlay);
                homeShareOverlay = null;
            }
            state["portrait"] = original;
            L10n.SetLanguage(originalLanguage);
            Root.RequestedTheme = originalTheme;
            AppWindow.ResizeClient(originalSize);
            // Navigation runs last, so the original page renders with the state, language, theme
            // and size already restored.
            NavigateTo(originalPage);
        }
    }
}
