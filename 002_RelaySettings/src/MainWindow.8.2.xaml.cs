using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage;
using Microsoft.Windows.AppNotifications;
using Microsoft.Windows.AppNotifications.Builder;
using System.Text.Json.Nodes;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;
using Windows.Storage.Streams;
using Windows.Graphics.DirectX;
using System.Text.Json;
using System.Collections.Generic;
using System.Linq;

namespace Relay.Settings;

public partial class MainWindow
{
    Border PortraitCard()
    {
        if (state["portrait"] is not JsonObject portrait) return null;
        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(Label(L10n.T("home.portrait.title"), 11, true));
        bool generating = Flag(portrait, "generating"); string failure = Text(portrait, "failure");
        var generation = portrait["account_generation"]?.DeepClone();
        if (portrait["current"] is JsonObject current)
        {
            var version = (JsonObject)current.DeepClone();
            var title = Label(Text(version, "title"), 20);
            title.FontFamily = (FontFamily)Application.Current.Resources["RelayBodyMediumFont"];
            stack.Children.Add(title);
            var body = new StackPanel { Spacing = 12 };
            foreach (var paragraph in (version["paragraphs"] as JsonArray) ?? []) { var line = Label(paragraph?.GetValue<string>() ?? "", 14); line.IsTextSelectionEnabled = true; line.LineHeight = 23; body.Children.Add(line); }
            stack.Children.Add(body);
            long generatedAt = version["generated_at"]?.GetValue<long>() ?? 0;
            // One footer row: the date takes the stretching column and
            // the copy action holds the fixed trailing column.
            var footer = new Grid { Name = "PortraitFooter", ColumnSpacing = 8 };
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            if (generatedAt > 0)
            {
                // Word order is the translation's business
                // (EN "Mar 15, 2026" vs JA "2026年3月15日"),
                // so each language carries its own order here.
                string dateFormat = L10n.Language is "zh-Hans" or "ja" ? "yyyy年M月d日" : "MMM d, yyyy";
                var date = Label(L10n.F("home.portrait.updated",
                    DateTimeOffset.FromUnixTimeSeconds(generatedAt).ToLocalTime()
                        .ToString(dateFormat, System.Globalization.CultureInfo.GetCultureInfo(L10n.Language))), 10.5, true);
                date.VerticalAlignment = VerticalAlignment.Center;
                footer.Children.Add(date);
            }
            Button copy = null;
            async Task CopyPortrait()
            {
                await StateDocument.WriteClipboardAsync(Text(version, "title"), (version["paragraphs"] as JsonArray)?.Select(paragraph => paragraph?.GetValue<string>() ?? "") ?? []);
                // Only the pressed card flashes: the preview and the Home
                // card can be on screen at once and must not mirror each
                // other's state. The async method keeps the reference, so
                // a copy captured early in a page teardown can still
                // restore the label afterwards.
                if (copy is null || copy != copyPointer) return;
                copy.Content = L10n.T("home.portrait.copied");
                await Task.Delay(DesignTokens.CopyFlashMs);
                if (copy is null || copy != copyPointer) return;
                copy.Content = L10n.T("home.portrait.copy");
            }
            copy = Button(L10n.T("home.portrait.copy"), CopyPortrait);
            copy.Name = "PortraitCopy";
            copy.FontSize = 11;
            copy.FontFamily = (FontFamily)Application.Current.Resources["RelayBodyMediumFont"];
            copy.Padding = new Thickness(0);
            copy.MinHeight = 0;
            copy.MinWidth = 0;
            copy.Background = new SolidColorBrush(Colors.Transparent);
            copy.BorderThickness = new Thickness(0);
            copy.Foreground = ThemeBrush("RelayAccentBrush");
            copy.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(copy, 1);
            footer.Children.Add(copy);
            stack.Children.Add(footer);
        }
        else
        {
            // Locked stages draw placeholder bars (a word at the "word"
            // stage); no number is shown.
            string stage = Text(portrait, "stage");
            var placeholder = new StackPanel { Spacing = 7, Margin = new Thickness(0, 4, 0, 4) };
            if (stage == "word") placeholder.Children.Add(Label(Text(portrait, "stage_word"), 22));
            foreach (double width in stage == "blank" ? new[] { 120.0, 170, 100 } : new[] { 220.0, 190, 150, 205, 110 })
                placeholder.Children.Add(new Border { Height = 5, Width = width, MaxWidth = width, HorizontalAlignment = HorizontalAlignment.Left,
                    CornerRadius = new CornerRadius(3), Background = ThemeBrush("RelayDividerBrush"), Opacity = stage == "blank" ? 0.4 : 0.8 });
            stack.Children.Add(placeholder);
            if (!generating && failure.Length == 0)
                stack.Children.Add(Label(L10n.T(Flag(portrait, "unlocked") ? "home.portrait.forming" : "home.portrait.stage." + stage), 13, true));
        }
        if (generating)
        {
            var wait = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            wait.Children.Add(new ProgressRing { Width = 16, Height = 16, IsActive = true });
            wait.Children.Add(Label(L10n.T("win.portrait.generating"), 12, true));
            stack.Children.Add(wait);
        }
        else if (failure.Length > 0)
        {
            stack.Children.Add(Label(L10n.T("win.portrait." + (failure is "signal" or "storage" ? failure : "failed")), 12, true));
            if (failure != "storage")
            {
                async Task RetryPortrait()
                {
                    if (engine is null)
                    {
                        // A disposable-profile render exercises every
                        // failure branch while the real profile remains
                        // untouchable.
                        var next = ((JsonObject)state["portrait"]).DeepClone();
                        next["failure"] = "";
                        state["portrait"] = next;
                        Render();
                        return;
                    }
                    var result = await engine.RequestAsync(new JsonObject
                    {
                        ["action"] = "run_job",
                        ["job"] = "portrait_distill",
                    });
                    if (Text(result, "status") == "error") { await ShowError(result); return; }
                    await LoadState();
                    if (selected == "home") NavigateTo("about");
                }
                var retry = Button(L10n.T("win.portrait.retry"), RetryPortrait);
                // Tagged so the isolated UI gate can tell a healthy Home
                // from one whose dismissible failure was never shown.
                retry.Name = "PortraitRetry";
                stack.Children.Add(retry);
            }
        }
        var card = HomeSurface(stack);
        card.Name = "HomePortraitCard";
        return card;
    }
    async Task VerifyPortraitPreviewAsync(string directory)
    {
        if (!preview || engine is not null)
            throw new InvalidOperationException("Portrait preview must be isolated.");
        var original = state["portrait"]?.DeepClone();
        string originalLanguage = L10n.Language, originalPage = selected;
        var originalTheme = Root.RequestedTheme;
        double scale = Root.XamlRoot.RasterizationScale;
        var originalSize = new Windows.Graphics.SizeInt32(
            (int)Math.Round(Root.ActualWidth * scale), (int)Math.Round(Root.ActualHeight * scale));
        int checks = 0;
        try
        {
            foreach (string stage in new[] { "blank", "outline", "word" })
            {
                state["portrait"] = ActivePortrait(stage);
                NavigateTo("home");
                await Task.Delay(80);
                // Blank/outline/word previews decide nothing about
                // generation: the gate checks the stage row, not a
                // next-unlock number.
                Require(PreviewElement(Page, "HomePortraitCard") is Border, "locked stages render a real card", ref checks);
                Require(SharePreviewTexts(Page).Contains(L10n.T($"home.portrait.stage.{stage}")), "localized stage caption", ref checks);
                Require(!SharePreviewTexts(PreviewElement(Page, "HomePortraitCard")).Any(text => text.Contains("200")), "no numeric progress claim", ref checks);
                await SaveHomeSharePreviewAsync(Path.Combine(directory, $"portrait-{stage}.png"));
            }
            var generating = ActivePortrait("word");
            generating["unlocked"] = true;
            generating["generating"] = true;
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
                string paragraph = language == "en" ? en : japanese;
                generating["current"] = new JsonObject
                {
                    ["title"] = language == "en" ? "Reasons before requests" : language == "ja" ? "理由から始まる依頼" : "先讲清楚为什么",
                    ["paragraphs"] = language == "zh-Hans" ? new JsonArray(chinese.Select(text => JsonValue.Create(text)).ToArray())
                        : new JsonArray(paragraph, paragraph, paragraph),
                    ["generated_at"] = 1792368000L,
                };
                foreach (bool narrow in new[] { false, true })
                {
                    AppWindow.ResizeClient(new Windows.Graphics.SizeInt32((int)((narrow ? 720 : 1400) * scale), (int)(1500 * scale)));
                    Root.RequestedTheme = narrow ? ElementTheme.Dark : ElementTheme.Light;
                    Render();
                    await Task.Delay(100);
                    var card = PreviewElement(Page, "HomePortraitCard");
                    Require(SharePreviewTexts(card).Contains(Text(generating["current"], "title")), "full title in every language and width", ref checks);
                    Require(PreviewElement(card, "PortraitCopy") is Button, "copy entry present", ref checks);
                    Require(PreviewElement(card, "PortraitShare") is null && PreviewElement(card, "PortraitReject") is null, "no extra share or rejection controls", ref checks);
                    Require(!SharePreviewTexts(card).Contains(L10n.T("win.portrait.local")), "no local-storage caption", ref checks);
                    var placementParent = (StackPanel)card.Parent;
                    Require(narrow
                        ? placementParent.Name != "HomeRail" // single-column stack
                        : placementParent.Name == "HomeRail", // content column on the right
                        "responsive card placement matches Mac", ref checks);
                    var footer = PreviewElement(card, "PortraitFooter") as Grid;
                    Require(footer is not null && footer.Children.Count == 2, "date and copy share one footer row", ref checks);
                    card.StartBringIntoView(new BringIntoViewOptions { VerticalAlignmentRatio = 0, AnimationDesired = false });
                    await Task.Delay(150);
                    await SaveHomeSharePreviewAsync(Path.Combine(directory, $"portrait-{language}-{(narrow ? "dark-narrow" : "light")}.png"));
                }
            }
            await File.WriteAllTextAsync(Path.Combine(directory, "portrait-checks.log"), $"PASS {checks} portrait UI checks\n");
        }
        finally
        {
            if (homeShareOverlay is not null)
            {
                Root.Children.Remove(homeShareOverlay);
                homeShareOverlay = null;
            }
            state["portrait"] = original;
            L10n.SetLanguage(originalLanguage);
            Root.RequestedTheme = originalTheme;
            AppWindow.ResizeClient(originalSize);
            NavigateTo(originalPage);
        }
    }
}
