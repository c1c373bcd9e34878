/*
 * Builds the Home card from the portrait entry in the shared state object. When a current version
 * exists, the card shows its title, selectable paragraphs, a localized update date and a copy
 * action; otherwise it draws bars for the locked stage. Below either branch, a spinner shows while
 * generating, or a failure line appears, with a retry action for every failure except storage. The
 * card only reads state. Retry either resends through RetryPortraitAsync with the generation
 * captured at render time or, with no engine, clears the failure on a cloned portrait and renders
 * again.
 */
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
        // A missing or non-object portrait entry yields null instead of a card, so callers must
        // accept a null Border.
        if (state["portrait"] is not JsonObject portrait) return null;
        var stack = new StackPanel { Spacing = 16 };
        stack.Children.Add(Label(L10n.T("home.portrait.title"), 11, true));
        bool generating = Flag(portrait, "generating"); string failure = Text(portrait, "failure");
        // Cloned now, so the retry closure keeps a detached copy of the generation seen at render
        // time even if state is replaced before the button is pressed.
        var generation = portrait["account_generation"]?.DeepClone();
        if (portrait["current"] is JsonObject current)
        {
            // The copy action gets this detached clone, so later changes to state do not alter
            // what it copies.
            var version = (JsonObject)current.DeepClone();
            var title = Label(Text(version, "title"), 20);
            title.FontFamily = (FontFamily)Application.Current.Resources["RelayBodyMediumFont"];
            stack.Children.Add(title);
            var body = new StackPanel { Spacing = 12 };
            // A null or non-array paragraphs value gives an empty body, and a null element becomes
            // an empty line.
            foreach (var paragraph in (version["paragraphs"] as JsonArray) ?? []) { var line = Label(paragraph?.GetValue<string>() ?? "", 14); line.IsTextSelectionEnabled = true; line.LineHeight = 23; body.Children.Add(line); }
            stack.Children.Add(body);
            // A missing value reads as zero, and zero or a negative value leaves the footer
            // without a date.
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
                // Seconds since the Unix epoch are turned into local time and formatted with the
                // current language's culture, so month names follow it. The result fills the
                // localized update template.
                var date = Label(L10n.F("home.portrait.updated",
                    DateTimeOffset.FromUnixTimeSeconds(generatedAt).ToLocalTime()
                        .ToString(dateFormat, System.Globalization.CultureInfo.GetCultureInfo(L10n.Language))), 10.5, true);
                date.VerticalAlignment = VerticalAlignment.Center;
                footer.Children.Add(date);
            }
            // Declared before the assignment so the lambda can hand the button itself to
            // CopyPortraitAsync.
            Button copy = null;
            copy = Button(L10n.T("home.portrait.copy"), () => CopyPortraitAsync(version, copy));
            copy.Name = "PortraitCopy";
            copy.FontSize = 11;
            copy.FontFamily = (FontFamily)Application.Current.Resources["RelayBodyMediumFont"];
            // Zero padding, zero minimum sizes and a transparent, borderless background make the
            // button render as bare accent-coloured text in the footer.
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
            // The blank stage gets three bars at 0.4 opacity; every other stage, including word,
            // gets five bars at 0.8.
            foreach (double width in stage == "blank" ? new[] { 120.0, 170, 100 } : new[] { 220.0, 190, 150, 205, 110 })
                placeholder.Children.Add(new Border { Height = 5, Width = width, MaxWidth = width, HorizontalAlignment = HorizontalAlignment.Left,
                    CornerRadius = new CornerRadius(3), Background = ThemeBrush("RelayDividerBrush"), Opacity = stage == "blank" ? 0.4 : 0.8 });
            stack.Children.Add(placeholder);
            // The stage caption is left out while generating or after a failure, when the status
            // rows below are drawn instead. An unlocked portrait shows the forming text rather
            // than the stage key.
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
            // Only the signal and storage failures have their own strings; any other value, such
            // as an unrecognised code, maps to the generic failed key.
            stack.Children.Add(Label(L10n.T("win.portrait." + (failure is "signal" or "storage" ? failure : "failed")), 12, true));
            // A storage failure gets no retry button, only its message.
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
                        // Clearing the failure on a clone and replacing the state entry sends the
                        // next Render down the non-failure path.
                        next["failure"] = "";
                        state["portrait"] = next;
                        Render();
                        return;
                    }
                    await RetryPortraitAsync(generation);
                }
                var retry = Button(L10n.T("win.portrait.retry"), RetryPortrait);
                // Tagged so the isolated UI gate can tell a healthy Home
                // from one whose dismissible failure was never shown.
                retry.Name = "PortraitRetry";
                stack.Children.Add(retry);
            }
        }
        // HomeSurface supplies the shared card background, corner radius and default padding.
        var card = HomeSurface(stack);
        card.Name = "HomePortraitCard";
        return card;
    }
}
