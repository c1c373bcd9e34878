/*
 * Builds the pieces of the settings window's memory page and the helpers for onboarding trigger
 * keys. Static factories put together headers, divided lists, icon-and-text entries, hover rows
 * and two button styles from the shared Label, ThemeBrush and Button helpers. The sheet methods
 * open ComfortSheetAsync and then pass the trimmed text on, either to a caller's save callback or
 * as a JSON action to SendAsync. Stored fact and working-item text is rewritten for display by
 * stripping third-person phrasing about the user. The onboarding part resets capture state, lists
 * the trigger key choices and maps a key id to its keycap text.
 */
namespace Relay.Settings;

using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Point = Windows.Foundation.Point;
using Size = Windows.Foundation.Size;
using Microsoft.UI.Xaml.Input;
using Windows.UI.Popups;

public partial class MainWindow
{
    /// <summary>
    /// The title fills a star column and the optional action sits in an auto column at the right
    /// edge. The caption line is added only when it is non-empty, so passing "" gives a header that
    /// is just the title row.
    /// </summary>
    private static StackPanel MemoryHeader(string title, string caption, FrameworkElement? action)
    {
        var titleRow = new Grid { ColumnSpacing = 8 };
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        titleRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        titleRow.Children.Add(MemoryCardTitle(title));
        if (action is not null) { action.VerticalAlignment = VerticalAlignment.Center; Grid.SetColumn(action, 1); titleRow.Children.Add(action); }
        var header = new StackPanel { Spacing = 6 };
        header.Children.Add(titleRow);
        if (caption.Length > 0) header.Children.Add(Label(caption, 13, true));
        return header;
    }
    private static TextBlock MemoryItemText(string text)
    {
        var label = Label(text, 14, false);
        label.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
        return label;
    }
    private static TextBlock MemoryCaption(string text)
    {
        var label = Label(text, 13, false);
        label.Foreground = ThemeBrush("RelayTertiaryTextBrush");
        return label;
    }
    private static TextBlock MemoryEmpty(string text)
    {
        var label = Label(text, 13, true);
        label.Margin = new Thickness(0, 12, 0, 12);
        return label;
    }
    private static StackPanel MemoryList() => new() { Spacing = 0 };
    /// <summary>
    /// A divider goes in before every row except the first, so dividers only separate rows and
    /// never lead or trail the list.
    /// </summary>
    private static void MemoryListAdd(StackPanel list, UIElement row)
    {
        if (list.Children.Count > 0) list.Children.Add(Divider());
        list.Children.Add(row);
    }
    /// <summary>
    /// The first column is a fixed 22 px wide, so glyphs of different widths still line up the text
    /// across rows. When lines is above zero, the title is clamped to that many lines and the
    /// caption to 2, both ending in an ellipsis. When lines is zero or less, neither is clamped.
    /// </summary>
    private static Grid MemoryEntry(string symbol, string title, string caption, int lines)
    {
        var grid = new Grid { ColumnSpacing = 12 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var glyph = RelaySymbolIcon(symbol, 15);
        glyph.Foreground = ThemeBrush("RelayTertiaryTextBrush");
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Top;
        glyph.Margin = new Thickness(0, 2, 0, 0);
        grid.Children.Add(glyph);
        var text = new StackPanel { Spacing = 3 };
        var itemTitle = MemoryItemText(title);
        if (lines > 0) { itemTitle.MaxLines = lines; itemTitle.TextTrimming = TextTrimming.CharacterEllipsis; }
        text.Children.Add(itemTitle);
        if (caption.Length > 0)
        {
            var itemCaption = MemoryCaption(caption);
            if (lines > 0) { itemCaption.MaxLines = 2; itemCaption.TextTrimming = TextTrimming.CharacterEllipsis; }
            text.Children.Add(itemCaption);
        }
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }
    /// <summary>
    /// Single-line input goes to DirectoryInputAsync. Multiline input builds its own 120 px
    /// wrapping box. The primary button's own click does nothing; save runs only when
    /// ComfortSheetAsync returns true, and it gets the trimmed text.
    /// </summary>
    private async Task MemoryTextSheetAsync(string title, string caption, string initial, bool multiline, Func<string, Task> save)
    {
        if (!multiline)
        {
            await DirectoryInputAsync(title, caption, title, L10n.T("common.save"), save, initial);
            return;
        }
        var input = Field(new TextBox { Text = initial, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 120 });
        var primary = DirectoryPrimaryButton(L10n.T("common.save"), () => Task.CompletedTask);
        primary.IsEnabled = !string.IsNullOrWhiteSpace(initial);
        // The button stays disabled while the text is empty or only whitespace, so an accepted
        // sheet always passes non-blank text.
        input.TextChanged += (_, _) => primary.IsEnabled = !string.IsNullOrWhiteSpace(input.Text);
        input.Loaded += (_, _) => input.Focus(FocusState.Programmatic);
        if (await ComfortSheetAsync(title, caption, input, L10n.T("common.save"), primary, minWidth: 520, minHeight: 340)) await save(input.Text.Trim());
    }
    private async Task EditWorkingContextAsync(JsonNode? existing = null)
    {
        // The value is captured before the sheet opens, so an add request carries the account
        // generation as it was when editing began. It is cloned because a JsonNode that already
        // has a parent cannot be attached to another object.
        var accountGeneration = state["fact_sync"]?["account_generation"]?.DeepClone();
        // The visible text never carries a provenance assumption:
        // automatically generated wording is normalized only in display.
        var value = Field(new TextBox {
            Text = existing is null ? "" : WorkingDisplayText(Text(existing, "text", ""), Flag(existing, "manuallyEdited")),
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 88
        });
        var saveLabel = L10n.T(existing is null ? "common.add" : "common.save");
        var save = DirectoryPrimaryButton(saveLabel, () => Task.CompletedTask);
        save.IsEnabled = !string.IsNullOrWhiteSpace(value.Text);
        value.TextChanged += (_, _) => save.IsEnabled = !string.IsNullOrWhiteSpace(value.Text);
        value.Loaded += (_, _) => value.Focus(FocusState.Programmatic);
        var form = new StackPanel { Spacing = 12 };
        form.Children.Add(MemoryFactStack(L10n.T("settings.memory.factEdit.content"), value));
        var days = new RelayPicker(ThemeBrush) { MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Right };
        var options = new[] { 3, 7, 14, 21, 30, 45 }.Select(d => new Choice(d.ToString(), L10n.F("settings.memory.working.days", d))).ToArray();
        // The default is options[3], which is 21 days. The same 21 is used in the request below if
        // nothing is selected.
        days.SetOptions(options); days.Selected = options[3];
        // The duration is only offered when adding; an edit sends just the id and the new text, so
        // the existing expiry is not touched.
        if (existing is null) form.Children.Add(MemoryFactField(L10n.T("settings.memory.working.duration"), days));
        if (!await ComfortSheetAsync(L10n.T(existing is null ? "settings.memory.working.addTitle" : "win.settings.memory.working.editTitle"), "", form, saveLabel, save, minWidth: 500, minHeight: existing is null ? 330 : 280)) return;
        await SendAsync(existing is not null
            ? new JsonObject { ["action"] = "memory_edit_working", ["id"] = Text(existing, "id", ""), ["value"] = value.Text.Trim() }
            : new JsonObject { ["action"] = "memory_add_working", ["account_generation"] = accountGeneration?.DeepClone(), ["value"] = value.Text.Trim(), ["days"] = int.Parse(days.Selected?.Id ?? "21") });
    }
    /// <summary>
    /// The result is relative to the local clock. Under 24 hours it gives whole hours rounded up,
    /// and at least 1, even if the time is already past. From there, 3.4 days rounds to 3 and shows
    /// as days. 1.4 days rounds to 1, which is below 2, so it shows as tomorrow. 10 days is 7 or
    /// more, so it shows as round(10/7) = 1 week.
    /// </summary>
    private static string WorkingExpiry(long expiresAt)
    {
        var delta = DateTimeOffset.FromUnixTimeSeconds(expiresAt) - DateTimeOffset.Now;
        var days = (int)Math.Round(delta.TotalDays);
        if (delta.TotalHours < 24) return L10n.F("win.settings.memory.working.inHours", Math.Max(1, (int)Math.Ceiling(delta.TotalHours)));
        if (days < 2) return L10n.T("win.settings.memory.working.tomorrow");
        return days >= 7 ? L10n.F("win.settings.memory.working.inWeeks", (int)Math.Round(days / 7.0)) : L10n.F("win.settings.memory.working.inDays", days);
    }
    /// <summary>
    /// The first matching prefix wins, and letter case is ignored. For example, "The user's
    /// favorite editor is Vim" becomes "Favorite editor is Vim". The team prefix keeps a team word
    /// in place of the subject. If nothing follows the prefix, the untrimmed raw notes come back.
    /// Notes with no matching prefix go through the automatic-text rules of WorkingDisplayText.
    /// </summary>
    private static string FactDisplayNotes(JsonNode fact)
    {
        var raw = Text(fact, "notes", "");
        var notes = raw.Trim();
        foreach (var prefix in new[] { "用户的", "用户团队", "The user's ", "User's ", "The user’s ", "User’s ", "ユーザーの" })
        {
            if (!notes.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var rest = notes[prefix.Length..].TrimStart();
            if (rest.Length == 0) return raw;
            return prefix == "用户团队" ? "团队" + rest
                : char.ToUpperInvariant(rest[0]) + rest[1..];
        }
        return WorkingDisplayText(notes, false);
    }
    // Migration display normalization: older automatic rows were saved from a
    // third-person model perspective. Manual text is never rewritten.
    private static string WorkingDisplayText(string raw, bool manual)
    {
        var text = raw.Trim();
        if (manual) return text;
        // The subject here is two characters long, which is why text[2..] is used. It is dropped
        // only when one of the listed verb or adverb starts follows it; any other continuation
        // keeps the whole text.
        if (text.StartsWith("用户", StringComparison.Ordinal))
        {
            var rest = text[2..].TrimStart();
            if (new[] { "正在", "在", "正准备", "准备", "计划", "希望", "打算", "即将", "目前", "近期", "最近", "需要" }
                .Any(p => rest.StartsWith(p, StringComparison.Ordinal))) return rest;
        }
        // For example, "The user is planning a trip" becomes "Planning a trip". The length check
        // makes sure there is a character to capitalize.
        foreach (var prefix in new[] { "The user is ", "User is " })
            if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && text.Length > prefix.Length)
                return char.ToUpper(text[prefix.Length]) + text[(prefix.Length + 1)..];
        if (text.StartsWith("The user ", StringComparison.OrdinalIgnoreCase))
        {
            var rest = text["The user ".Length..];
            if (new[] { "plans ", "wants ", "works ", "has ", "currently ", "recently " }
                .Any(p => rest.StartsWith(p, StringComparison.OrdinalIgnoreCase))) return char.ToUpper(rest[0]) + rest[1..];
        }
        // The Japanese topic prefix is dropped only when text follows it, so the result is never
        // empty.
        return text.StartsWith("ユーザーは", StringComparison.Ordinal) && text.Length > "ユーザーは".Length ? text["ユーザーは".Length..] : text;
    }
    /// <summary>
    /// The transparent background lets pointer events reach the whole row, not just its text. The
    /// action tray stays in the layout at opacity 0, so hiding it does not shift the content. It is
    /// pulled 2 px into the padding above and below.
    /// </summary>
    private static Grid MemoryHoverRow(FrameworkElement content, double padding, Func<Task>? tap, params Button[] actions)
    {
        var row = new Grid
        {
            ColumnSpacing = 8, Padding = new Thickness(0, padding, 0, padding),
            Background = new SolidColorBrush(Colors.Transparent)
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(content);
        var tray = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Top,
            Opacity = 0, Margin = new Thickness(0, -2, 0, -2)
        };
        foreach (var action in actions) tray.Children.Add(action);
        Grid.SetColumn(tray, 1);
        row.Children.Add(tray);
        // Pointer and focus are tracked apart, so the actions stay visible while keyboard focus is
        // inside the row, even after the pointer leaves. The same holds the other way round.
        // GotFocus and LostFocus bubble up from the action buttons, so tabbing onto one also
        // reveals the tray.
        var pointer = false; var focus = false;
        void reveal() => tray.Opacity = pointer || focus ? 1 : 0;
        row.PointerEntered += (_, _) => { pointer = true; reveal(); };
        row.PointerExited += (_, _) => { pointer = false; reveal(); };
        row.PointerCanceled += (_, _) => { pointer = false; reveal(); };
        row.GotFocus += (_, _) => { focus = true; reveal(); };
        row.LostFocus += (_, _) => { focus = false; reveal(); };
        if (tap is not null) row.Tapped += async (_, _) => await tap();
        return row;
    }
    /// <summary>
    /// The factory's text content is replaced by an optional glyph plus styled text. The automation
    /// name is therefore set from the title so screen readers still get the label. Prominent
    /// buttons use white text on the primary style; the others get the control brush as their
    /// background.
    /// </summary>
    private static Button MemoryCardButton(string title, Func<Task> click, bool prominent = false, string glyph = "")
    {
        Brush foreground = prominent ? new SolidColorBrush(Colors.White) : ThemeBrush("RelayTextBrush");
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5 };
        if (glyph.Length > 0)
            content.Children.Add(new FontIcon { Glyph = glyph, FontSize = 10, Foreground = foreground, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock
        {
            Text = title, FontSize = 12.5, FontWeight = Microsoft.UI.Text.FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = (FontFamily)Application.Current.Resources["RelayReadingFont"], Foreground = foreground
        });
        var button = prominent ? DirectoryPrimaryButton(title, click) : Button(title, click);
        button.Content = content;
        button.Height = 30;
        button.Padding = new Thickness(14, 0, 14, 0);
        button.CornerRadius = new CornerRadius(4);
        button.BorderThickness = new Thickness(0);
        if (!prominent) button.Background = ThemeBrush("RelayControlBrush");
        AutomationProperties.SetName(button, title);
        return button;
    }
    /// <summary>
    /// With only a glyph shown, the tooltip and automation name are the button's only text label.
    /// The resource overrides give it the control brush under hover and press, while it stays
    /// transparent at rest.
    /// </summary>
    private static Button MemoryIconButton(string glyph, string name, Func<Task> click, bool danger = false)
    {
        var button = Button("", click);
        button.Content = new FontIcon
        {
            Glyph = glyph, FontSize = 14,
            Foreground = ThemeBrush(danger ? "RelayDangerBrush" : "RelaySecondaryTextBrush")
        };
        button.Width = 24;
        button.Height = 24;
        button.MinWidth = 0;
        button.MinHeight = 0;
        button.Padding = new Thickness(0);
        button.CornerRadius = new CornerRadius(4);
        button.BorderThickness = new Thickness(0);
        button.Background = new SolidColorBrush(Colors.Transparent);
        button.Resources["ButtonBackgroundPointerOver"] = ThemeBrush("RelayControlBrush");
        button.Resources["ButtonBackgroundPressed"] = ThemeBrush("RelayControlBrush");
        ToolTipService.SetToolTip(button, name);
        AutomationProperties.SetName(button, name);
        return button;
    }
    /// <summary>
    /// Clears every onboarding and capture flag, drops the live level and held-key paint, and stops
    /// both timers. This way a later session starts from a known idle state.
    /// </summary>
    private void EndOnboarding()
    {
        onboardingActive = false;
        onboardingReplayAccount = "";
        onboardingDemo = false;
        keyHeld = false;
        captureListening = pointerHeld = pointerReleasePending = microphoneCaptured = false;
        liveLevel = 0f;
        probeTimer.Stop();
        haloTimer.Stop();
        paintHeldKey = null;
        SetProbeAsync(false, false);
    }
    /// <summary>
    /// Each tuple is an id, the short keycap text and a longer description. KeyFace reads only
    /// AllKeys, so an id shown elsewhere needs an entry there to get its own face.
    /// </summary>
    private static (string Id, string Name, string Detail)[] RecommendedKeys =>
        [(DefaultTriggerKey, "ALT", L10n.T("win.onboarding.key.title.rightAlt"))];
    private static (string Id, string Name, string Detail)[] AlternativeKeys =>
    [
        ("ctrl_win", "Ctrl + Win", "Ctrl + Win"),
        ("right_ctrl", "CTRL", L10n.T("win.onboarding.key.title.rightCtrl")),
    ];
    private static (string Id, string Name, string Detail)[] AllKeys =>
    [
        ("right_ctrl", "ctrl", L10n.T("win.onboarding.key.title.rightCtrl")),
        ("ctrl_f12", "ctrl + F12", "Ctrl + F12"),
        ("ctrl_win", "Ctrl + Win", "Ctrl + Win"),
        (DefaultTriggerKey, "alt", L10n.T("win.onboarding.key.title.rightAlt")),
        ("scroll_lock", "scroll lock", "Scroll Lock"),
        ("f12", "F12", "F12"),
        ("caps_lock", "caps lock", "Caps Lock"),
        ("ctrl_shift", "ctrl + shift", "Ctrl + Shift"),
        ("right_shift", "shift", L10n.T("win.onboarding.key.title.rightShift")),
        ("left_alt", "alt", L10n.T("win.onboarding.key.title.leftAlt")),
        ("left_ctrl", "ctrl", L10n.T("win.onboarding.key.title.leftCtrl")),
    ];
    /// <summary>
    /// Onboarding shows when the window is not gated, an account exists, and either the config
    /// lacks the onboarded flag or a replay is set for this exact account. The replay case also
    /// requires internal features. The &amp;&amp; binds before the ||.
    /// </summary>
    private bool NeedsOnboarding => !Gated && state["account"] is not null
        && (!Flag(Config, "onboarded") || InternalFeatures && onboardingReplayAccount.Length > 0 && onboardingReplayAccount == Text(state["account"], "id", ""));
    /// <summary>
    /// Wide is true when the cap text is longer than 5 characters: "ctrl + F12" is wide, "F12" is
    /// not. An unlisted "ctrl_" id is built on the fly, so "ctrl_k" gives "ctrl + K". Any other
    /// unknown id falls back to the default key, which is in AllKeys, so the recursion ends.
    /// </summary>
    private static (string Cap, string Name, bool Wide) KeyFace(string id)
    {
        foreach (var k in AllKeys) if (k.Id == id)
                return (k.Name, k.Detail, k.Name.Length > 5);
        if (id.StartsWith("ctrl_")) return ("ctrl + " + id[5..].ToUpperInvariant(),
            "Ctrl + " + id[5..].ToUpperInvariant(), true);
        return KeyFace(DefaultTriggerKey);
    }
    /// <summary>
    /// The colour is white at the given alpha, from 0 (clear) to 255 (opaque).
    /// </summary>
    private static SolidColorBrush White(byte alpha) =>
        new(Windows.UI.Color.FromArgb(alpha, 255, 255, 255));
}
