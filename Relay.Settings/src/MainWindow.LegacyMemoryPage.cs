/*
 * Renders the memory settings page from the JSON snapshot in state["memory"], with page text
 * looked up in that snapshot's "labels" object. The page never changes memory data itself. Every
 * user action becomes a JsonObject with an "action" field, sent through SendAsync. Deleting a fact
 * and clearing all memory first go through ConfirmAsync. Editing a fact goes through a sheet that
 * sends "memory_put" only when the user confirms it. The smaller helpers build the rows and
 * buttons, the sheet layout and a one-line readout of the remembered count and when memory was
 * last organized.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Windows.UI;
using System.Runtime.CompilerServices;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow
{
    /// <summary>
    /// Adds cards to Page in a fixed order: the learning toggle, any pending questions, the name
    /// editor, facts and working context, the about-me and style editors, and finally the clear
    /// card. The clear card appears only when there is something to clear.
    /// </summary>
    private void LegacyMemory()
    {
        var memory = state["memory"]; var labels = memory?["labels"];
        // Every backend-supplied label goes through this helper, which reads from the snapshot's
        // labels object. The fallback defaults to an empty string.
        string Backend(string key, string fallback = "") => Text(labels, key, fallback);
        Header(L10n.T("MEMORY"), "");
        Page.Children.Add(CategoryPrivacyRow("memory"));
        var readout = Readout(memory, Backend);
        var memoryRows = new List<UIElement> { Toggle("memory_enabled", Backend("autoLearn.title"),
            Backend("autoLearn.caption")) };
        // The readout is an empty string when neither a count nor an organize time is present, so
        // the divider and caption are skipped in that case.
        if (readout.Length > 0) { memoryRows.Add(Divider()); memoryRows.Add(Label(readout, 12, secondary: true)); }
        Page.Children.Add(Card(Stack(memoryRows.ToArray())));
        // If "questions" is missing or is not an array, the `as` cast yields null and the whole
        // questions card is left out.
        var questions = memory?["questions"] as JsonArray;
        if (questions is { Count: > 0 })
        {
            var qStack = new StackPanel { Spacing = 10 };
            foreach (var item in questions)
            {
                // questionId is captured inside the loop, so each button sends the id of its own
                // question.
                var questionId = Text(item, "id"); var editable = Flag(item, "editable");
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                // All three answers send "forget_question" and differ only in "result"
                // ("accepted", "edited" or "declined"). The edit choice appears only for editable
                // questions, and the decline button's label changes with the same flag.
                actions.Children.Add(DirectoryPrimaryButton(Backend("questions.accept"), async () =>
                    await SendAsync(new JsonObject { ["action"] = "forget_question", ["question_id"] = questionId, ["result"] = "accepted" })));
                if (editable) actions.Children.Add(Button(L10n.T("settings.memory.questions.edit"), () =>
                    SendAsync(new JsonObject { ["action"] = "forget_question", ["question_id"] = questionId, ["result"] = "edited" })));
                actions.Children.Add(Button(editable ? Backend("questions.decline") : Backend("questions.keepCurrent"), () =>
                    SendAsync(new JsonObject { ["action"] = "forget_question", ["question_id"] = questionId, ["result"] = "declined" })));
                // Dividers go only between questions, never above the first one.
                if (qStack.Children.Count > 0) qStack.Children.Add(Divider());
                qStack.Children.Add(Stack(Label(Text(item, "question"), 13.5), actions));
            }
            Page.Children.Add(DirectoryCard(Backend("questions.title"), Backend("questions.caption"), qStack));
        }
        var name = new TextBox { Text = Text(memory, "userName"), PlaceholderText = Backend("name.placeholder"),
            HorizontalAlignment = HorizontalAlignment.Stretch };
        var saveName = DirectoryPrimaryButton(L10n.T("common.save"), async () =>
            await SendAsync(new JsonObject { ["action"] = "save_name", ["user_name"] = name.Text, ["reason"] = "settings_name" }));
        // Save starts disabled and is enabled only while the trimmed text differs from the stored
        // name. For example, a stored "Ana" and typed "Ana " keep it disabled. The value sent is
        // the untrimmed text.
        saveName.IsEnabled = false;
        name.TextChanged += (_, _) => saveName.IsEnabled = name.Text.Trim() != Text(memory, "userName").Trim();
        // Enter invokes the save button through its automation peer, so the same click handler
        // runs. The check on IsEnabled keeps Enter from saving an unchanged name.
        name.KeyDown += (_, e) => { if (e.Key == Windows.System.VirtualKey.Enter && saveName.IsEnabled) new ButtonAutomationPeer(saveName).Invoke(); };
        var nameRow = new Grid { ColumnSpacing = 8 };
        // The star column gives the text box all remaining width, and the auto column fits the
        // save button.
        nameRow.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        nameRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        nameRow.Children.Add(name); Grid.SetColumn(saveName, 1); nameRow.Children.Add(saveName);
        Page.Children.Add(DirectoryCard(L10n.T("profile.field.name"), Backend("name.caption"), nameRow));
        // A single "other" category is used only when "categories" is absent or not an array. An
        // empty array gives an empty list.
        Choice[] categories = (memory?["categories"] as JsonArray)?.Select(c =>
                new Choice(Text(c, "id"), Text(c, "label"))).ToArray()
            ?? [new("other", L10n.T("profile.factCategory.other"))];
        var facts = memory?["facts"] as JsonArray;
        var working = memory?["workingContext"] as JsonArray;
        var memoryRowsPanel = new StackPanel { Spacing = 8 };
        var factActions = DirectorySettingRow(Backend("facts.title"), Backend("facts.caption"),
            MemoryAddButton(() => EditMemoryFactAsync(categories)));
        memoryRowsPanel.Children.Add(factActions);
        // The empty hint shows only when both facts and working context are missing or empty.
        if ((facts is not { Count: > 0 }) && (working is not { Count: > 0 }))
            memoryRowsPanel.Children.Add(Label(Backend("facts.empty"), 12, secondary: true));
        foreach (var fact in facts ?? [])
        {
            var factId = Text(fact, "id");
            // Child 0 is always the header row with the add button, so a count above 1 means a
            // data row already exists. The first fact sees count 1 and gets no divider. The second
            // sees count 3 (header, fact, divider rule) and gets one.
            if (memoryRowsPanel.Children.Count > 1) memoryRowsPanel.Children.Add(Divider());
            var row = DirectoryIconSettingRow(MemoryFactSymbol(Text(fact, "category")), Text(fact, "value"), Text(fact, "notes"),
                DirectoryActions(
                    DirectoryIconButton("\uE70F", L10n.T("settings.memory.facts.editHelp"), () => EditMemoryFactAsync(categories, fact)),
                    DirectoryIconButton("\uE74D", L10n.T("common.delete"), () => ConfirmAsync(Backend("facts.delete.title"),
                        Backend("facts.delete.message"), Backend("facts.delete.action"),
                        () => SendAsync(new JsonObject { ["action"] = "memory_delete", ["key"] = factId })))));
            // The tooltip shows the category's display name, or the raw id when the id is not in
            // the list.
            ToolTipService.SetToolTip(row, CategoryLabel(categories, Text(fact, "category")));
            memoryRowsPanel.Children.Add(row);
        }
        foreach (var item in working ?? [])
        {
            var workingId = Text(item, "id");
            var detail = Text(item, "context");
            // Working items share the panel and the divider rule with facts, so the first working
            // item gets a divider when facts precede it.
            if (memoryRowsPanel.Children.Count > 1) memoryRowsPanel.Children.Add(Divider());
            // The detail line always ends with the auto-expiry notice. A context of "trip" becomes
            // "trip · " followed by that notice. Unlike facts, these rows delete without
            // confirmation.
            memoryRowsPanel.Children.Add(DirectoryIconSettingRow("clock", Text(item, "text"),
                string.IsNullOrWhiteSpace(detail) ? L10n.T("win.settings.memory.working.autoExpires") : $"{detail} · {L10n.T("win.settings.memory.working.autoExpires")}",
                DirectoryIconButton("\uE74D", L10n.T("win.settings.memory.working.delete"), () =>
                    SendAsync(new JsonObject { ["action"] = "memory_delete_working", ["id"] = workingId }))));
        }
        Page.Children.Add(DirectoryCard("", "", memoryRowsPanel));
        // One loop builds both editors. The field name is the key sent to save_profile and the
        // "settings_" suffix of the reason. It is not the key read back: "style" loads
        // "collaborationStyle".
        foreach (var (field, title, caption) in new[] { ("narrative", L10n.T("profile.field.about"), Backend("narrative.caption")),
            ("style", Backend("style.title"), Backend("style.caption")) })
        {
            var box = new TextBox { Text = Text(memory, field == "narrative" ? "narrative" : "collaborationStyle"),
                AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 96,
                HorizontalAlignment = HorizontalAlignment.Stretch };
            // stableValue is the text as loaded. Revert restores it, and both buttons stay enabled
            // only while the box differs from it, compared exactly with no trimming.
            var stableValue = box.Text;
            var footer = DirectoryActions(Button(L10n.T("win.settings.memory.revertChanges"), () =>
                { box.Text = stableValue; return Task.CompletedTask; }),
                DirectoryPrimaryButton(L10n.T("common.save"), () => SendAsync(new JsonObject
                { ["action"] = "save_profile", [field] = box.Text, ["reason"] = $"settings_{field}" })));
            // Both Button children of the footer start disabled, and they stay in step through the
            // TextChanged handler below.
            foreach (var button in footer.Children.OfType<Button>()) button.IsEnabled = false;
            box.TextChanged += (_, _) =>
            {
                foreach (var button in footer.Children.OfType<Button>()) button.IsEnabled = box.Text != stableValue;
            };
            Page.Children.Add(DirectoryCard(title, caption, box, footer));
        }
        // Pending candidates count toward hasMemory even though this page never lists them. A page
        // whose only content is a user name still gets the clear card. A snapshot with every list
        // empty and every text empty hides it.
        var hasMemory = (facts?.Count ?? 0) + (working?.Count ?? 0) + (questions?.Count ?? 0)
            + ((memory?["candidates"] as JsonArray)?.Count ?? 0) > 0
            || Text(memory, "narrative").Length > 0 || Text(memory, "collaborationStyle").Length > 0
            || Text(memory, "userName").Length > 0;
        if (hasMemory)
        {
            var clear = Button(Backend("clear.action"),
                () => ConfirmAsync(Backend("clear.title"), Backend("clear.message"), Backend("clear.action"), () =>
                    SendAsync(new JsonObject { ["action"] = "memory_clear" })));
            clear.Foreground = ThemeBrush("RelayDangerBrush");
            Page.Children.Add(DirectoryCard("", "", DirectorySettingRow(Backend("clear.title"), Backend("clear.message"), clear)));
        }
    }

    /// <summary>
    /// The button's content is a panel with an icon and a label, so the automation name is set
    /// explicitly to the localized "add" text.
    /// </summary>
    static Button MemoryAddButton(Func<Task> click)
    {
        var glyph = new FontIcon { Glyph = "\uE710", FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
        var label = Label(L10n.T("common.add"), 11.5);
        label.VerticalAlignment = VerticalAlignment.Center;
        var button = new Button
        {
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Children = { glyph, label } },
            Height = 28,
            Padding = new Thickness(10, 0, 10, 0),
            Background = ThemeBrush("RelayControlBrush"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4)
        };
        button.Click += async (_, _) => await click();
        AutomationProperties.SetName(button, L10n.T("common.add"));
        return button;
    }

    /// <summary>
    /// With existing null the sheet adds a fact. Otherwise it edits that fact and sends its "key"
    /// back, or its "id" when it has no key, so the put targets the same entry.
    /// </summary>
    async Task EditMemoryFactAsync(Choice[] categories, JsonNode? existing = null)
    {
        // The account generation is captured before the sheet opens, so the put carries the
        // generation that was current when editing began. It is cloned because a JsonNode that
        // already has a parent cannot be added to another object. The same reason applies to the
        // second clone at send time.
        var accountGeneration = state["fact_sync"]?["account_generation"]?.DeepClone();
        var value = Field(new TextBox { Text = Text(existing, "value"), AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, Height = 120 });
        var notes = Field(new SingleLineTextBox { Text = Text(existing, "notes") });
        var category = new RelayPicker(ThemeBrush) { MinWidth = 140, HorizontalAlignment = HorizontalAlignment.Right };
        // The "term" category is offered only when the fact being edited already uses it, so it
        // cannot be chosen for new or other facts.
        categories = categories.Where(c => c.Id != "term" || c.Id == Text(existing, "category")).ToArray();
        category.SetOptions(categories);
        // The fact's current category is preselected when it is in the list. Otherwise the first
        // option is used, or null when the list is empty.
        category.Selected = categories.FirstOrDefault(c => c.Id == Text(existing, "category")) ?? categories.FirstOrDefault();
        // This button's own click handler does nothing. Sending happens only after
        // ComfortSheetAsync returns true. Its enabled state requires non-whitespace content.
        var save = DirectoryPrimaryButton(L10n.T("common.save"), () => Task.CompletedTask);
        save.IsEnabled = !string.IsNullOrWhiteSpace(value.Text);
        value.TextChanged += (_, _) => save.IsEnabled = !string.IsNullOrWhiteSpace(value.Text);
        value.Loaded += (_, _) => value.Focus(FocusState.Programmatic);
        var page = new StackPanel { Spacing = 12 };
        page.Children.Add(MemoryFactField(L10n.T("settings.memory.factEdit.category"), category));
        page.Children.Add(MemoryFactStack(L10n.T("win.settings.memory.factEdit.contentRequired"), value));
        page.Children.Add(MemoryFactStack(L10n.T("common.noteOptional"), notes));
        if (!await ComfortSheetAsync(L10n.T(existing == null ? "common.add" : "common.edit"), "", page,
            L10n.T("common.save"), save, null, null, 460, 430)) return;
        // When no category is selected, which happens with an empty category list, "other" is
        // sent.
        await SendAsync(new JsonObject { ["action"] = "memory_put", ["account_generation"] = accountGeneration?.DeepClone(),
            ["key"] = Text(existing, "key", Text(existing, "id")), ["value"] = value.Text,
            ["category"] = category.Selected?.Id ?? "other", ["notes"] = notes.Text });
    }

    /// <summary>
    /// The title fills the star column on the left, and the control is right-aligned in the auto
    /// column. Both are vertically centered within the 44-pixel minimum height.
    /// </summary>
    static Grid MemoryFactField(string title, FrameworkElement control)
    {
        var row = new Grid { MinHeight = 44, ColumnSpacing = 16 };
        row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        var label = Label(title, 13); label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        Grid.SetColumn(control, 1); control.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(control);
        return row;
    }

    static StackPanel MemoryFactStack(string title, FrameworkElement control)
    {
        // The title uses the application-wide "RelayMonoFont" resource and sits above the control.
        var label = Label(title, 12); label.FontFamily = (FontFamily)Microsoft.UI.Xaml.Application.Current.Resources["RelayMonoFont"];
        return new StackPanel { Spacing = 6, Children = { label, control } };
    }

    /// <summary>
    /// Joins up to two parts with " · " and returns an empty string when neither applies. Missing
    /// or zero values count as absent.
    /// </summary>
    static string Readout(JsonNode? memory, Func<string,string,string> label)
    {
        List<string> parts = [];
        if ((memory?["remembered"]?.GetValue<long>() ?? 0) is > 0 and var count)
            parts.Add(label("readout.remembered", "").Replace("%d", count.ToString()));
        if ((memory?["organizedAt"]?.GetValue<long>() ?? 0) is > 0 and var seconds)
        {
            // organizedAt holds Unix seconds, converted to local time and compared with the local
            // clock.
            var at = DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime;
            var ago = DateTime.Now - at;
            // The buckets run from smallest to largest. 90 minutes gives TotalHours 1.5, so
            // hoursAgo with 1. 36 hours gives TotalDays 1.5, so the one-day text. 10 days gives
            // daysAgo with 10. 30 days or more shows the date itself.
            var when = ago.TotalMinutes < 1 ? L10n.T("win.settings.memory.readout.justNow") :
                ago.TotalHours < 1 ? L10n.F("win.settings.memory.readout.minutesAgo", (int)ago.TotalMinutes) :
                ago.TotalDays < 1 ? L10n.F("win.settings.memory.readout.hoursAgo", (int)ago.TotalHours) :
                ago.TotalDays < 2 ? L10n.T("win.settings.memory.readout.dayAgo") :
                ago.TotalDays < 30 ? L10n.F("win.settings.memory.readout.daysAgo", (int)ago.TotalDays) : at.ToString("yyyy-MM-dd");
            parts.Add(label("readout.lastOrganized", "").Replace("%@", when));
        }
        return string.Join(" · ", parts);
    }

    void SectionHeading(string title, string caption)
    {
        // The heading and the optional caption use the same size. The caption is added only when
        // it is not blank.
        var heading = Label(title, 11.5, true); heading.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
        var stack = Stack(heading); stack.Spacing = 4;
        if (!string.IsNullOrWhiteSpace(caption)) stack.Children.Add(Label(caption, 11.5, true));
        Page.Children.Add(stack);
    }
    /// <summary>
    /// Runs confirmed only when the primary button is chosen. Cancel, Escape and Enter all skip it,
    /// because the default button is Close. XamlRoot must be set for a ContentDialog to show in a
    /// WinUI 3 window.
    /// </summary>
    async Task ConfirmAsync(string title, string message, string action, Func<Task> confirmed)
    {
        var prompt = new Microsoft.UI.Xaml.Controls.ContentDialog { Title = title,
            Content = new TextBlock { Text = message, Width = 340, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = action, CloseButtonText = L10n.T("common.cancel"), DefaultButton =
                Microsoft.UI.Xaml.Controls.ContentDialogButton.Close, XamlRoot = Content.XamlRoot };
        if (await prompt.ShowAsync() == Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary)
            await confirmed();
    }

    static string CategoryLabel(Choice[] categories, string id)
    {
        return categories.FirstOrDefault(c => c.Id == id)?.Name ?? id;
    }

    /// <summary>
    /// Null rows are skipped. A divider goes before each Grid row except the first child, and
    /// non-grid rows get margins instead of dividers.
    /// </summary>
    void Section(string title, params UIElement[] rows)
    {
        var heading = Label(title, 11.5, true); heading.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
        var stack = new StackPanel { Spacing = 0 };
        foreach (var row in rows) if (row != null) {
            if (stack.Children.Count > 0 && row is Grid) stack.Children.Add(Divider());
            // Rows that are not setting grids get vertical padding inside the card.
            if (row is FrameworkElement block and not Grid)
                block.Margin = new Thickness(0, 6, 0, 6);
            stack.Children.Add(row);
        }
        var container = Card(stack);
        container.Padding = new Thickness(20, 6, 20, 6);
        Page.Children.Add(Stack(heading, container));
    }
    /// <summary>
    /// The click handler awaits the supplied task, so a failure inside it surfaces from an async
    /// void event handler.
    /// </summary>
    static Button Button(string text, Func<Task> click) { var b = new Button { Content = text }; b.Click += async (_, _) => await click(); return b; }
}
