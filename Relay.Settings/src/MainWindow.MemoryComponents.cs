/*
 * Shared builders for the memory page's rows, headers and buttons, the editors and text clean-up
 * that feed them, and also the device log section and the onboarding reset. A row is a MemoryEntry
 * with an icon column plus title and caption, wrapped by MemoryHoverRow, which keeps its action
 * buttons transparent until pointer or focus arrives. MemoryListAdd separates rows with dividers.
 * The edit sheets collect text in a modal sheet and, only when it is confirmed, either call the
 * save callback they were given or send a JSON action through SendAsync. FactDisplayNotes and
 * WorkingDisplayText strip leading "the user" phrasings in English, Chinese and Japanese, so
 * captions read as the remembered content itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.System;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Text;
using WinRT.Interop;
using Windows.System.Power;
using Windows.UI;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>
    /// The title sits in a star column and the optional action in an auto column on the right. A
    /// null action leaves only the title, and an empty caption adds no second line.
    /// </summary>
    private static StackPanel MemoryHeader(string title, string caption, FrameworkElement action)
    {
        Grid row = new() { ColumnSpacing = 8 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(DirectoryTitle(title, 16));
        if (action != null)
        {
            action.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(action, 1);
            row.Children.Add(action);
        }
        StackPanel stack = new() { Spacing = 6 };
        stack.Children.Add(row);
        if (caption.Length > 0) stack.Children.Add(Label(caption, 13, true));
        return stack;
    }

    private static TextBlock MemoryItemText(string text)
    {
        TextBlock t = Label(text, 14, false);
        t.FontWeight = FontWeights.Medium;
        return t;
    }

    private static TextBlock MemoryCaption(string text)
    {
        TextBlock t = Label(text, 13, false);
        t.Foreground = ThemeBrush("RelayTertiaryTextBrush");
        return t;
    }

    private static TextBlock MemoryEmpty(string text)
    {
        TextBlock t = Label(text, 13, true);
        t.Margin = new Thickness(0, 12, 0, 12);
        return t;
    }

    private static StackPanel MemoryList()
    {
        return new StackPanel { Spacing = 0 };
    }

    private static void MemoryListAdd(StackPanel list, UIElement row)
    {
        // A divider goes before every row except the first, so N rows give N-1 dividers.
        if (list.Children.Count > 0) list.Children.Add(Divider());
        list.Children.Add(row);
    }

    /// <summary>
    /// lines caps the title. When lines is positive the caption is capped at two lines whatever the
    /// value; zero or less leaves both unbounded. An empty caption adds no caption line.
    /// </summary>
    private static Grid MemoryEntry(string symbol, string title, string caption, int lines)
    {
        Grid g = new() { ColumnSpacing = 12 };
        // A fixed 22-unit icon column keeps text aligned across rows with different symbols.
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(22) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        FontIcon si = RelaySymbolIcon(symbol, 15);
        si.Foreground = ThemeBrush("RelayTertiaryTextBrush");
        si.HorizontalAlignment = HorizontalAlignment.Center;
        si.VerticalAlignment = VerticalAlignment.Top;
        si.Margin = new Thickness(0, 2, 0, 0);
        g.Children.Add(si);
        StackPanel text = new() { Spacing = 3 };
        TextBlock t = MemoryItemText(title);
        if (lines > 0) { t.MaxLines = lines; t.TextTrimming = TextTrimming.CharacterEllipsis; }
        text.Children.Add(t);
        if (caption.Length > 0)
        {
            TextBlock c = MemoryCaption(caption);
            if (lines > 0) { c.MaxLines = 2; c.TextTrimming = TextTrimming.CharacterEllipsis; }
            text.Children.Add(c);
        }
        Grid.SetColumn(text, 1);
        g.Children.Add(text);
        return g;
    }

    /*
     * A memory row only tells the user what Relay remembered. These actions are
     * revealed on pointer hover or keyboard focus and live in a trailing tray, so
     * the text column never shifts.
     */
    private static Grid MemoryHoverRow(FrameworkElement content, double padding,
        Func<Task> tap, params Button[] actions)
    {
        // These captured locals do the same job as HoverTray's pointer and focus fields, one pair
        // per row.
        bool pointer = false;
        bool focus = false;
        Grid row = new()
        {
            ColumnSpacing = 8,
            Padding = new Thickness(0, padding, 0, padding),
            // A transparent fill still hit-tests, so the empty width after the
            // text belongs to the row.
            Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent),
        };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(content);
        // The tray is hidden by opacity, not by collapsing, so its buttons stay in the layout and
        // can still take keyboard focus.
        StackPanel tray = new()
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Top,
            Opacity = 0,
            Margin = new Thickness(0, -2, 0, -2),
        };
        foreach (Button a in actions) tray.Children.Add(a);
        Grid.SetColumn(tray, 1);
        row.Children.Add(tray);
        void refresh()
        {
            tray.Opacity = pointer || focus ? 1 : 0;
        }
        row.PointerEntered += (_, _) => { pointer = true; refresh(); };
        row.PointerExited += (_, _) => { pointer = false; refresh(); };
        row.PointerCanceled += (_, _) => { pointer = false; refresh(); };
        // GotFocus and LostFocus bubble up from children, so tabbing onto a tray button reveals
        // the tray.
        row.GotFocus += (_, _) => { focus = true; refresh(); };
        row.LostFocus += (_, _) => { focus = false; refresh(); };
        // A null tap leaves the row with no tap action; the tray buttons still work.
        if (tap != null) row.Tapped += async (_, _) => await tap();
        return row;
    }

    /// <summary>
    /// Builds a panel with an optional glyph followed by the title and puts it into a regular or
    /// primary button, replacing that button's text content.
    /// </summary>
    private static Button MemoryCardButton(string title, Func<Task> click, bool prominent = false, string glyph = "")
    {
        // The white glyph and text of the prominent add pill on its hover fill.
        Brush tone = prominent
            ? new SolidColorBrush(Microsoft.UI.Colors.White)
            : ThemeBrush("RelayTextBrush");
        StackPanel content = new() { Orientation = Orientation.Horizontal, Spacing = 5 };
        if (glyph.Length > 0)
        {
            content.Children.Add(new FontIcon
            {
                Glyph = glyph,
                Foreground = tone,
                FontSize = 10,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        content.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 12.5,
            FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = (FontFamily)Application.Current.Resources["RelayReadingFont"],
            Foreground = tone,
        });
        // The title given to the constructor is replaced by the panel on the next line, which is
        // why the accessible name is set again from title at the end.
        Button b = prominent ? DirectoryPrimaryButton(title, click) : Button(title, click);
        b.Content = content;
        b.Height = 30;
        b.Padding = new Thickness(14, 0, 14, 0);
        b.CornerRadius = new CornerRadius(4);
        b.BorderThickness = new Thickness(0);
        // DirectoryPrimaryButton's fill stays as the add pill's fill.
        if (!prominent) b.Background = ThemeBrush("RelayControlBrush");
        AutomationProperties.SetName(b, title);
        return b;
    }

    private static Button MemoryIconButton(string glyph, string name,
        Func<Task> click, bool danger = false)
    {
        // Starts with empty text; the icon becomes the only content.
        Button b = Button("", click);
        b.Content = new FontIcon
        {
            Glyph = glyph,
            Foreground = ThemeBrush(danger ? "RelayDangerBrush" : "RelaySecondaryTextBrush"),
            FontSize = 14,
        };
        // Fixed at 24 by 24, with the minimum sizes zeroed so the default minimums cannot enlarge
        // it.
        b.Width = 24;
        b.Height = 24;
        b.MinWidth = 0;
        b.MinHeight = 0;
        b.Padding = new Thickness(0);
        b.CornerRadius = new CornerRadius(4);
        b.BorderThickness = new Thickness(0);
        b.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        // The app's control fill on hover and press, instead of XAML's grey bubble.
        b.Resources["ButtonBackgroundPointerOver"] = ThemeBrush("RelayControlBrush");
        b.Resources["ButtonBackgroundPressed"] = ThemeBrush("RelayControlBrush");
        // The button shows only a glyph, so the tooltip and the accessible name both carry the
        // name.
        ToolTipService.SetToolTip(b, name);
        AutomationProperties.SetName(b, name);
        return b;
    }

    /*
     * A short memory is a single line; a longer one gets a multi-line sheet so the
     * whole content stays visible while it is changed.
     */
    private async Task MemoryTextSheetAsync(string title, string caption, string initial,
        bool multiline, Func<string, Task> save)
    {
        // Single-line fields reuse the standard input dialog, with the title also used as the
        // field label.
        if (!multiline)
        {
            await DirectoryInputAsync(title, caption, title, L10n.T("common.save"),
                save, initial);
            return;
        }
        TextBox area = new()
        {
            Text = initial,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 120,
        };
        TextBox input = Field(area);
        // The primary button's click does nothing itself; whether save runs depends only on
        // ComfortSheetAsync returning true. The button starts disabled when the initial text is
        // blank.
        Button primary = DirectoryPrimaryButton(L10n.T("common.save"), () => Task.CompletedTask);
        primary.IsEnabled = !string.IsNullOrWhiteSpace(initial);
        input.TextChanged += (_, _) => primary.IsEnabled = !string.IsNullOrWhiteSpace(input.Text);
        input.Loaded += (_, _) => input.Focus(FocusState.Programmatic);
        // The saved text is trimmed before it is passed to save.
        if (await ComfortSheetAsync(title, caption, input, L10n.T("common.save"),
            primary, null, null, 520, 340))
            await save(input.Text.Trim());
    }

    /*
     * The duration is chosen only when a memory is added; editing changes the
     * content alone.
     */
    private async Task EditWorkingContextAsync(JsonNode existing = null)
    {
        // Read before the sheet opens, so an add request carries the account generation as it was
        // when editing began. DeepClone is needed because a JsonNode that already has a parent
        // cannot be attached to another object.
        JsonNode accountGeneration = state["fact_sync"]?["account_generation"]?.DeepClone();
        TextBox area = new()
        {
            Text = existing == null ? "" : WorkingDisplayText(
                Text(existing, "text"), Flag(existing, "manuallyEdited")),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Height = 88,
        };
        TextBox value = Field(area);
        string confirm = L10n.T(existing == null ? "common.add" : "common.save");
        Button save = DirectoryPrimaryButton(confirm, () => Task.CompletedTask);
        // Starts disabled when an empty item is being added, and follows the text on every change.
        save.IsEnabled = !string.IsNullOrWhiteSpace(value.Text);
        value.TextChanged += (_, _) => save.IsEnabled = !string.IsNullOrWhiteSpace(value.Text);
        value.Loaded += (_, _) => value.Focus(FocusState.Programmatic);
        StackPanel g = new() { Spacing = 12 };
        g.Children.Add(MemoryFactStack(L10n.T("settings.memory.factEdit.content"), value));
        RelayPicker days = new RelayPicker(ThemeBrush) { MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Right };
        // Six durations. choices[3] preselects 21 days, the same value used as the fallback when
        // nothing is selected.
        Choice[] choices = new[] { 3, 7, 14, 21, 30, 45 }
            .Select(d => new Choice(d.ToString(), L10n.F("settings.memory.working.days", d))).ToArray();
        days.SetOptions(choices);
        days.Selected = choices[3];
        // The duration picker is added only for a new item.
        if (existing == null) g.Children.Add(MemoryFactField(L10n.T("settings.memory.working.duration"), days));
        // A cancelled sheet returns without sending anything.
        if (!await ComfortSheetAsync(L10n.T(existing == null
                ? "settings.memory.working.addTitle" : "win.settings.memory.working.editTitle"),
            "", g, confirm, save, null, null, 500, existing == null ? 330 : 280))
            return;
        // An edit sends only the id and the trimmed text. An add sends the cloned account
        // generation, the text and the chosen number of days.
        JsonObject request = existing != null ? new JsonObject
        {
            ["action"] = "memory_edit_working",
            ["id"] = Text(existing, "id"),
            ["value"] = value.Text.Trim(),
        } : new JsonObject
        {
            ["action"] = "memory_add_working",
            ["account_generation"] = accountGeneration?.DeepClone(),
            ["value"] = value.Text.Trim(),
            ["days"] = int.Parse(days.Selected?.Id ?? "21"),
        };
        await SendAsync(request);
    }

    /*
     * The expiry is an absolute Unix time; the text is measured against the
     * current clock and only changes when the list is drawn again.
     */
    private static string WorkingExpiry(long expiresAt)
    {
        // Time left from now until the expiry, rounded to whole days for the branches below.
        TimeSpan r = DateTimeOffset.FromUnixTimeSeconds(expiresAt) - DateTimeOffset.Now;
        int days = (int)Math.Round(r.TotalDays);
        // Under 24 hours the hours are rounded up with a minimum of 1, so 5.2 hours reads as 6,
        // and a time already past still reads as 1.
        if (r.TotalHours < 24) return L10n.F("win.settings.memory.working.inHours",
            Math.Max(1, (int)Math.Ceiling(r.TotalHours)));
        // From 24 hours on, a remainder that rounds to one day, about 24 to 36 hours, reads as
        // tomorrow.
        if (days < 2) return L10n.T("win.settings.memory.working.tomorrow");
        // Seven days or more switch to weeks. For example, 10 days gives round(1.43) = 1 week, and
        // 11 days gives round(1.57) = 2.
        if (days >= 7) return L10n.F("win.settings.memory.working.inWeeks",
            (int)Math.Round(days / 7.0));
        // What is left here is 2 to 6 days, shown as a day count.
        return L10n.F("win.settings.memory.working.inDays", days);
    }

    /// <summary>
    /// Matching is case-insensitive on the trimmed notes, and the first listed prefix that matches
    /// wins. The remainder gets an uppercase first letter, so "The user's favourite editor" becomes
    /// "Favourite editor".
    /// </summary>
    private static string FactDisplayNotes(JsonNode fact)
    {
        string raw = Text(fact, "notes");
        string trimmed = raw.Trim();
        foreach (string prefix in new[]
        {
            "用户的", "用户团队", "The user's ", "User's ",
            "The user’s ", "User’s ", "ユーザーの",
        })
        {
            if (!trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            string rest = trimmed[prefix.Length..].TrimStart();
            // A prefix with nothing after it returns the original text rather than an empty
            // caption.
            if (rest.Length == 0) return raw;
            // For the 用户团队 prefix, 团队 is put back in front of the remainder.
            if (prefix == "用户团队") return "团队" + rest;
            return char.ToUpperInvariant(rest[0]) + rest[1..];
        }
        // Notes without a listed prefix go through the working-context clean-up as automatic text.
        return WorkingDisplayText(trimmed, false);
    }

    /// <summary>
    /// Manually edited text is only trimmed. Otherwise the first rule that matches rewrites the
    /// text, and text that matches no rule comes back trimmed.
    /// </summary>
    private static string WorkingDisplayText(string raw, bool manual)
    {
        string trimmed = raw.Trim();
        if (manual) return trimmed;
        // Text starting with 用户 loses those two characters only when one of the listed words
        // follows, so 用户正在搬家 becomes 正在搬家.
        if (trimmed.StartsWith("用户", StringComparison.Ordinal))
        {
            string rest = trimmed[2..].TrimStart();
            string[] verbs = { "正在", "在", "正准备", "准备", "计划",
                "希望", "打算", "即将", "目前", "近期", "最近", "需要" };
            if (verbs.Any(p => rest.StartsWith(p, StringComparison.Ordinal)))
                return rest;
        }
        // "The user is moving" becomes "Moving". The length check leaves a bare prefix unchanged.
        foreach (string prefix in new[] { "The user is ", "User is " })
        {
            if (trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
                trimmed.Length > prefix.Length)
            {
                char next = char.ToUpper(trimmed[prefix.Length]);
                return next + trimmed[(prefix.Length + 1)..];
            }
        }
        // After "The user ", only the listed verbs are stripped, so "The user plans a trip"
        // becomes "Plans a trip"; other verbs leave the text whole.
        if (trimmed.StartsWith("The user ", StringComparison.OrdinalIgnoreCase))
        {
            string rest = trimmed["The user ".Length..];
            string[] verbs = { "plans ", "wants ", "works ", "has ", "currently ", "recently " };
            if (verbs.Any(p => rest.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            {
                char first = char.ToUpper(rest[0]);
                return first + rest[1..];
            }
        }
        // The Japanese prefix is removed with no capitalisation step; the remainder is returned as
        // it is.
        if (trimmed.StartsWith("ユーザーは", StringComparison.Ordinal) &&
            trimmed.Length > "ユーザーは".Length)
            return trimmed["ユーザーは".Length..];
        return trimmed;
    }

    /// <summary>
    /// Draws the offline-log section for the paired device from QBle's offline_log node. The phase
    /// picks the status line, and buttons are added to start a read, cancel one in progress, or
    /// save or upload a finished file.
    /// </summary>
    private void QDeviceLogSection()
    {
        JsonNode log = QBle?["offline_log"];
        string phase = Text(log, "phase");
        string address = Text(QBle, "paired_address");
        string file = Text(log, "file");
        bool reading = phase is "opening" or "reading";
        bool uploading = Flag(log, "uploading");
        // Phases not listed fall back to the support flags: unsupported, busy when a read cannot
        // start, or no text when one can.
        string feedback = phase switch
        {
            "opening" => QT("win.q.offlineLog.opening"),
            "reading" => L10n.F("win.q.offlineLog.progress", Count(log, "received").ToString(), Count(log, "length").ToString()),
            "ready" => L10n.F("win.q.offlineLog.ready", Count(log, "length").ToString()),
            "failed" => L10n.F("win.q.offlineLog.error", Text(log, "error")),
            "cancelled" => QT("win.q.offlineLog.cancelled"),
            _ => Flag(log, "supported")
                ? (Flag(log, "can_start") ? "" : QT("win.q.offlineLog.busy"))
                : QT("win.q.offlineLog.unsupported"),
        };
        Button read = Button(QT("win.q.offlineLog.read"), async () =>
        {
            // Any earlier local feedback is cleared before a new read starts.
            deviceLogFeedback = "";
            await CommandAsync("q_offline_log_start", id: address);
        });
        // Start is enabled only when the engine allows it and nothing is being prepared or
        // uploaded.
        read.IsEnabled = Flag(log, "can_start") && !preparingDeviceLog && !uploading;
        WrappingPanel actions = new();
        actions.Children.Add(read);
        if (reading)
        {
            actions.Children.Add(Button(QT("common.cancel"), () =>
                CommandAsync("q_offline_log_cancel", id: address)));
        }
        if (phase == "ready" && file.Length > 0)
        {
            Button deliver = Button(QT("win.q.offlineLog.save"),
                () => QDeliverDeviceLog(log, address, false));
            Button upload = Button(QT("win.q.offlineLog.upload"),
                () => QDeliverDeviceLog(log, address, true));
            deliver.IsEnabled = !preparingDeviceLog;
            // Upload is disabled once a report id exists, as well as while uploading or preparing.
            upload.IsEnabled = !uploading && !preparingDeviceLog && Count(log, "report_id") == 0;
            actions.Children.Add(deliver);
            actions.Children.Add(upload);
        }

        string? uploadError = Text(log, "upload_error");
        // A missing report id reads as "0", the same as having no report.
        string? reportID = log?["report_id"]?.ToString() ?? "0";
        // Upload state replaces the phase text in this order: uploading, then a report id, then an
        // upload error.
        if (uploading) feedback = QT("win.q.offlineLog.uploading");
        else if (reportID != "0") feedback = L10n.F("win.q.offlineLog.report", reportID);
        else if (uploadError.Length > 0)
            feedback = L10n.F("win.q.offlineLog.uploadError", uploadError);
        // Local feedback wins only when it is not empty and belongs to the file shown now.
        if (deviceLogFeedbackFile == file && deviceLogFeedback.Length > 0)
            feedback = deviceLogFeedback;
        Section(QT("win.q.offlineLog.title"), Stack(actions, Label(feedback, 12, true)));
    }

    /// <summary>
    /// Ends the Q pair first, then resets the welcome step, the onboarding and capture flags and
    /// the held-key state, stops both timers and switches the probe off.
    /// </summary>
    private void EndOnboarding()
    {
        EndQPair(true);
        qWelcome = QWelcome.Keyboard;
        qOnboarding = qAsked = qReplySent = false;
        qKeyboardReturn = null;
        onboardingActive = false;
        onboardingReplayAccount = "";
        onboardingDemo = false;
        keyHeld = false;
        captureListening = pointerHeld = false;
        pointerReleasePending = false;
        microphoneCaptured = false;
        liveLevel = 0f;
        probeTimer.Stop();
        haloTimer.Stop();
        paintHeldKey = null;
        SetProbeAsync(false, false);
    }

    /*
     * One modifier on its own: a modifier alone never reaches an application, so it
     * cannot type a character. The combination and the other modifier are offered
     * as alternatives.
     */
    private static (string Id, string Pill, string Title)[] RecommendedKeys => new[]
    {
        (DefaultTriggerKey, "ALT", L10n.T("win.onboarding.key.title.rightAlt")),
    };

    /// <summary>
    /// Each tuple is the key id, the pill text and the title. Ctrl + Win uses the same literal for
    /// pill and title, and right Ctrl gets a localized title. A new array is built on every access.
    /// </summary>
    private static (string Id, string Pill, string Title)[] AlternativeKeys => new[]
    {
        ("ctrl_win", "Ctrl + Win", "Ctrl + Win"),
        ("right_ctrl", "CTRL", L10n.T("win.onboarding.key.title.rightCtrl")),
    };
}
