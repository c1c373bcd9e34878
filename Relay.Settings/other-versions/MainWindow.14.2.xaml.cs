/*
 * Builds the Memory settings page from the "memory" node of the shared state. The page shows, in
 * this order, a header and privacy row, the auto-learn toggle with a readout, pending questions,
 * the user name, one list of facts and working-context items, editors for the narrative and the
 * collaboration style, and a clear-all card that appears only when something is stored. Changes
 * reach the store only as JSON action objects passed to SendAsync, and the page never edits the
 * memory node itself. Adding or editing a fact and confirming a delete each await a sheet before
 * anything is sent. The helper methods build the add button, the fact-editor layouts, the readout
 * text, and generic section cards and buttons.
 */
namespace Relay.Settings;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;

// Settings. Account, Plan, Memory, About. The store owns truth; this page
// renders state and turns interactions into one-shot actions.
public partial class MainWindow : Window
{
    /// <summary>
    /// Reads state["memory"] once, and every closure below captures that snapshot. The order of the
    /// Page.Children.Add calls is the order of the cards on screen. Labels come from memory.labels
    /// with empty fallbacks, so a missing label shows as empty text.
    /// </summary>
    private void LegacyMemory()
    {
        var memory = state["memory"];
        var labels = memory?["labels"];
        string MemoryLabel(string key, string fallback) => Text(labels, key, fallback);
        Header(
            L10n.T("MEMORY"),
            "",
            null);
        Page.Children.Add(CategoryPrivacyRow("memory"));
        // The delegate lets the static Readout resolve label templates through MemoryLabel.
        // Readout returns an empty string when neither the remembered count nor the organizedAt
        // time is positive. In that case the toggle card gets no divider and no readout line.
        string readout = Readout(
            memory,
            delegate(
                string key, string fallback)
            {
                return MemoryLabel(
                    key, fallback);
            });
        var enabledRows = new List<UIElement> { Toggle("memory_enabled", MemoryLabel("autoLearn.title", ""), MemoryLabel("autoLearn.caption", ""), false) };
        // The divider and the small readout label are added only when the readout has text, so the
        // toggle can sit alone in its card.
        if (readout.Length > 0)
        {
            enabledRows.Add(Divider());
            enabledRows.Add(Label(readout, 12, true));
        }
        Page.Children.Add(Card(Stack(enabledRows.ToArray())));
        // The `as` cast treats a "questions" value that is not an array the same as a missing one.
        // The questions card is built only when at least one question exists.
        var questions = memory?["questions"] as System.Text.Json.Nodes.JsonArray;
        if (questions != null && questions.Count > 0)
        {
            var qs = new StackPanel { Spacing = 10 };
            foreach (var question in questions)
            {
                // Each iteration captures its own questionId, so every button sends the id of the
                // question it sits under.
                var questionId = Text(question, "id", "");
                var editable = Flag(question, "editable");
                var actions = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8
                };
                // Accept sends resolution "applied", with no text of its own.
                actions.Children.Add(DirectoryPrimaryButton(
                    MemoryLabel("questions.accept", ""),
                    async () => await SendAsync(
                        new System.Text.Json.Nodes.JsonObject
                        {
                            ["action"] = "resolve_question",
                            ["id"] = questionId,
                            ["resolution"] = "applied"
                        })
                ));
                // Only questions flagged editable get an Edit button. Other questions get Accept
                // and a second button labelled "keep current".
                if (editable)
                    actions.Children.Add(Button(
                        L10n.T("settings.memory.questions.edit"),
                        async () =>
                        {
                            // The edit box starts with the question's proposed text, so the user
                            // adjusts the proposal rather than writing from scratch.
                            var input = new TextBox
                            {
                                Text = Text(question, "proposed", "")
                            };
                            // The sheet's primary Save button starts disabled, even though the box
                            // is prefilled. The TextChanged handler below enables it once the text
                            // is not whitespace.
                            DirectorySetActions(new Button
                                {
                                    Content = L10n.T("win.settings.memory.save"),
                                    IsEnabled = false
                                }
, input);
                            input.Loaded += delegate
                            {
                                input.Focus(FocusState.Programmatic);
                            };
                            input.TextChanged += delegate
                            {
                                DirectorySheetPrimaryEnabled(
 !string.IsNullOrWhiteSpace(input.Text));
                            };
                            // A false result from PromptAsync means the sheet was dismissed, and
                            // the method returns without sending anything.
                            if (!await PromptAsync(
                                    L10n.T("win.settings.memory.edit"),
                                    Text(question, "question", ""),
                                    input,
                                    L10n.T("win.settings.memory.save"),
                                    null,
                                    null,
                                    420,
                                    270))
                                return;
                            // The edited text is sent as typed. It is not trimmed, unlike the user
                            // name below.
                            var answer = new System.Text.Json.Nodes.JsonObject
                            {
                                ["action"] = "resolve_question",
                                ["id"] = questionId,
                                ["resolution"] = "edited",
                                ["edited"] = input.Text
                            };
                            // Only questions whose kind is "lesson" also carry a scopeChange
                            // value, taken from the localization table.
                            if (Text(question, "kind", "") == "lesson")
                                answer["scopeChange"] = L10n.T("TEMPORARY UNTIL RELAY CLOSES");
                            await SendAsync(answer);
                        }));
                // The label of this button depends on editable, but both variants send resolution
                // "declined".
                actions.Children.Add(Button(
                    editable ? MemoryLabel("questions.decline", "") : MemoryLabel("questions.keepCurrent", ""), async () => await SendAsync(
                        new System.Text.Json.Nodes.JsonObject
                        {
                            ["action"] = "resolve_question",
                            ["id"] = questionId,
                            ["resolution"] = "declined"
                        })
                ));
                // A divider goes before every question except the first, so none appears above the
                // first question or below the last.
                if (qs.Children.Count > 0) qs.Children.Add(Divider());
                qs.Children.Add(Stack(Label(
                    Text(question, "question", ""), 13.5, false),
                    actions));
            }
            Page.Children.Add(DirectoryCard(
                MemoryLabel("questions.title", ""),
                MemoryLabel("questions.caption", ""),
                qs));
        }
        var name = new TextBox
        {
            Text = Text(memory, "userName", ""),
            PlaceholderText = MemoryLabel("name.placeholder", "")
        };
        name.HorizontalAlignment = HorizontalAlignment.Stretch;
        var saveName = DirectoryPrimaryButton(
            L10n.T("common.save"),
            async () =>
            {
                var text = name.Text.Trim();
                // A name that is empty after trimming sends clear_user_name rather than storing an
                // empty string. Otherwise the trimmed text is sent, so "  abc  " is stored as
                // "abc".
                if (text.Length == 0)
                    await SendAsync(
                        new System.Text.Json.Nodes.JsonObject
                        {
                            ["action"] = "clear_user_name"
                        });
                else await SendAsync(
                    new System.Text.Json.Nodes.JsonObject
                    {
                        ["action"] = "set_user_name",
                        ["value"] = text
                    });
            }
            );
        // Save starts disabled and is enabled only while the trimmed text differs from the stored
        // userName. For example, with "abc" stored, typing "abc " keeps Save disabled.
        saveName.IsEnabled = false;
        name.TextChanged +=
            delegate
            {
                saveName.IsEnabled =
                    name.Text.Trim() !=
                    Text(memory, "userName", "");
            };
        // Enter mirrors the Save button and sends the same two actions.
        name.KeyDown += async delegate(
            object _, KeyRoutedEventArgs
            keyArgs)
            {
                if (keyArgs.Key != Windows.System.VirtualKey.Enter) return;
                // Handled is set before the IsEnabled check, so Enter never propagates, even when
                // the unchanged text means nothing is sent.
                keyArgs.Handled = true;
                if (saveName.IsEnabled) await SendAsync(
                    name.Text.Trim().Length == 0
                        ? new System.Text.Json.Nodes.JsonObject
                        {
                            ["action"] = "clear_user_name"
                        }
                        : new System.Text.Json.Nodes.JsonObject
                        {
                            ["action"] = "set_user_name",
                            ["value"] = name.Text.Trim()
                        });
            };
        // The star column lets the name box fill the width, and the auto column sizes to the Save
        // button.
        var nameGrid = new Grid { ColumnSpacing = 8 };
        nameGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });
        nameGrid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto
            });
        nameGrid.Children.Add(name);
        Grid.SetColumn(saveName, 1);
        nameGrid.Children.Add(saveName);
        Page.Children.Add(DirectoryCard(
            L10n.T("profile.field.name"),
            MemoryLabel("name.caption", ""),
            nameGrid));
        // Categories map each entry's id and label to a Choice. The single "other" fallback
        // applies only when memory.categories is missing or not an array. An empty array yields an
        // empty list, not the fallback.
        var categories = (memory?["categories"]
                as System.Text.Json.Nodes.JsonArray)
            ?.Select(
                    delegate(
                        System.Text.Json.Nodes.JsonNode c
                    )
                    {
                        return new Choice(
                            Text(c, "id", ""),
                            Text(c, "label", ""));
                    })
                .ToArray() ??
            new[] { new Choice("other", L10n.T("profile.factCategory.other")) };
        var facts = memory?["facts"] as System.Text.Json.Nodes.JsonArray;
        // The workingContext array, held as intuition, is listed in the same card after the facts.
        var intuition = memory?["workingContext"] as System.Text.Json.Nodes.JsonArray;
        var entries = new StackPanel { Spacing = 8 };
        // Entry 0 of the list is this header, whose add button opens the fact editor with no
        // existing entry.
        var entriesHeader = DirectorySettingRow(
            MemoryLabel("facts.title", ""),
            MemoryLabel("facts.caption", ""),
            MemoryAddButton(async () => await EditMemoryFactAsync(categories)));
        entries.Children.Add(entriesHeader);
        // The empty message appears only when both facts and working context are empty or missing.
        if (facts == null || facts.Count == 0)
        {
            if (intuition == null || intuition.Count == 0)
                entries.Children.Add(Label(MemoryLabel("facts.empty", ""), 12, true));
        }
        foreach (var fact in facts ?? new JsonArray()) {
            var factId = Text(fact, "id", "");
            // The header is child 0, so "Count > 1" means at least one entry already follows it.
            // The first entry gets no divider. Working items continue the same count, so a divider
            // separates the last fact from the first working item.
            if (entries.Children.Count > 1) entries.Children.Add(Divider());
            // Edit passes the fact node itself, which prefills the editor and supplies its key.
            var editButton = DirectoryIconButton(
                "\uE70F",
                L10n.T("settings.memory.facts.editHelp"),
                async () => await EditMemoryFactAsync(
 categories,
 fact));
            // Delete first shows a confirmation sheet whose message is the fact's value.
            // memory_delete is sent only from that sheet's destructive button, keyed by the fact's
            // "id".
            var deleteButton = DirectoryIconButton(
                "\uE74D",
                L10n.T("common.delete"),
                async () => await
                ConfirmAsync(
                    L10n.T("win.settings.memory.facts.deleteConfirmTitle"),
                    Text(
                        fact,
                        "value",
                        ""),
                    L10n.T(
                        "win.settings.memory.deleteAction"),
                    async () => await
                    SendAsync(
                        new JsonObject
                        {
                            ["action"] = "memory_delete",
                            ["key"] = factId
                        }))
            );
            var row = DirectoryIconSettingRow(
                MemoryFactSymbol(Text(fact, "category", "")),
                Text(fact,
                    "value",
                    ""),
                Text(fact,
                    "notes",
                    ""),
                DirectoryActions(
                    editButton,
                    deleteButton));
            // The tooltip uses CategoryLabel, so a category id missing from the list shows as the
            // raw id.
            ToolTipService.SetToolTip(
                row,
                CategoryLabel(
                    categories,
                    Text(
                        fact,
                        "category",
                        "")));
            entries.Children.Add(row);
        }
        // Working items can only be deleted, not edited. Their caption is the auto-expiry text,
        // preceded by the context and " · " when the context is not blank.
        foreach (var working in intuition ?? new JsonArray()) {
            var workingId = Text(working, "id", "");
            string ctx = Text(working, "context", "");
            if (entries.Children.Count > 1) entries.Children.Add(Divider());
            entries.Children.Add(
                DirectoryIconSettingRow(
                    "clock",
                    Text(working, "text",
                        ""),
                    string.IsNullOrWhiteSpace(ctx)
                        ? L10n.T(
                            "win.settings.memory.working.autoExpires")
                        : ctx + " · " +
                        L10n.T(
                            "win.settings.memory.working.autoExpires"),
                    DirectoryIconButton(
                        "\uE74D",
                        L10n.T("win.settings.memory.working.delete"),
                        async () => await SendAsync(
                            new JsonObject
                            {
                                ["action"] = "memory_delete_working",
                                ["id"] = workingId
                            }))
                ));
        }
        // An empty title and caption make the list card headerless, since the header row above
        // serves as its title.
        Page.Children.Add(DirectoryCard(
            "",
            "",
            entries));
        // Two editors share one layout. "narrative" reads the state key "narrative" and sends
        // set_narrative. "style" reads "collaborationStyle" and sends set_collaboration_style.
        var sections = new[]
        {
                ("narrative",
                L10n.T("profile.field.about"),
                MemoryLabel("narrative.caption", "")),
                ("style",
                MemoryLabel("style.title", ""),
                MemoryLabel("style.caption", ""))
            };
        foreach (var section in sections)
        {
            var field = section.Item1;
            var title = section.Item2;
            var caption = section.Item3;
            var box = new TextBox
            {
                Text = Text(
                    memory,
                    field == "narrative"
                        ? "narrative"
                        : "collaborationStyle",
                    ""),
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinHeight = 96,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            // stableValue is the text at render time. Revert restores it, and the enable check
            // compares against it.
            var stableValue = box.Text;
            var footer = DirectoryActions(
                Button(
                    L10n.T("win.settings.memory.revertChanges"),
                    async () => box.Text = stableValue),
                DirectoryPrimaryButton(
                    L10n.T("common.save"),
                    async () => await SendAsync(
                        new System.Text.Json.Nodes.JsonObject
                        {
                            ["action"] =
                                field == "narrative"
                                    ? "set_narrative"
                                    : "set_collaboration_style",
                            ["value"] = box.Text.Trim()
                        }))
            );
            // Revert and Save start disabled and are enabled only while the trimmed text differs
            // from the trimmed snapshot. For example, if the snapshot is "abc", typing "abc  "
            // keeps both disabled. The saved value is also trimmed.
            foreach (var saveAction in footer.Children.OfType<Button>())
                saveAction.IsEnabled = false;
            box.TextChanged += delegate
            {
                foreach (var saveAction in footer.Children.OfType
                    <Button>())
                    saveAction.IsEnabled = box.Text.Trim() !=
                        stableValue.Trim();
            };
            Page.Children.Add(DirectoryCard(
                title,
                caption,
                box,
                footer));
        }
        // Shows the clear card when anything is stored: the counts of facts, working items,
        // questions and candidates, plus one each for a non-empty narrative, style and user name.
        // For example, with only a user name set the sum is 1, and the card appears.
        if ((facts?.Count ?? 0) + (intuition?.Count ?? 0) + (questions?.Count ?? 0) + ((memory?["candidates"] as System.Text.Json.Nodes.JsonArray)
                ?.Count ?? 0) + (Text(
                    memory,
                    "narrative",
                    "").Length > 0
                    ? 1
                    : 0) + (Text(
                    memory,
                    "collaborationStyle",
                    "").Length > 0
                    ? 1
                    : 0) + (Text(
                    memory, "userName", "").Length > 0
                    ? 1
                    : 0) > 0)
        {
            var clear = Button(
                MemoryLabel("clear.action", ""),
                async () => await SendAsync(
                    new System.Text.Json.Nodes.JsonObject
                    {
                        ["action"] = "memory_clear"
                    })
            );
            // The danger brush marks clear as destructive. The single memory_clear action is sent
            // without a confirmation sheet.
            clear.Foreground = ThemeBrush(
                "RelayDangerBrush");
            Page.Children.Add(DirectoryCard(
                "",
                "",
                DirectorySettingRow(
                    MemoryLabel("clear.title", ""),
                    MemoryLabel("clear.message", ""),
                    clear)));
        }
    }
    /// <summary>
    /// Builds a compact 28-pixel-high add button with a glyph and a label. Its content is a panel
    /// rather than a string, so the automation name is set explicitly to the add text.
    /// </summary>
    private static Button MemoryAddButton(
        Func<Task> click)
    {
        var glyph = new FontIcon
        {
            Glyph = "\uE710",
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center
        };
        var label = Label(L10n.T("common.add"), 11.5, false);
        label.VerticalAlignment = VerticalAlignment.Center;
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        content.Children.Add(glyph);
        content.Children.Add(label);
        var button = new Button
        {
            Content = content,
            Height = 28,
            Padding = new Thickness(10, 0, 10, 0),
            Background = ThemeBrush("RelayControlBrush"),
            BorderThickness = new Thickness(0),
            CornerRadius = new CornerRadius(4)
        };
        button.Click += async delegate
        {
            await click();
        };
        AutomationProperties.SetName(button, L10n.T("common.add"));
        return button;
    }
    // A Categories entry: Add, or edit an existing one.
    private async Task EditMemoryFactAsync(
        Choice[] categories,
        System.Text.Json.Nodes.JsonNode existing = null)
    {
        // Captures fact_sync.account_generation when the editor opens, so the later memory_put
        // carries the value seen when editing began. A JsonNode can have only one parent, so it is
        // cloned here and cloned again when placed into the request.
        var accountGeneration = state["fact_sync"]?["account_generation"]
            ?.DeepClone();
        // The value box is multi-line and wrapping. The notes box below is single-line.
        var value = Field(new TextBox
            {
                Text = Text(
                    existing, "value", ""),
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                Height = 120
            });
        var notes = Field(new SingleLineTextBox
            {
                Text = Text(
                    existing, "notes", "")
            });
        var category = new RelayPicker(ThemeBrush)
        {
            MinWidth = 140,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Terms are Relay's by nature, never filed by hand. Only an entry
        // already under term offers it, so editing never silently moves it.
        categories = categories.Where(
                c => c.Id != "term" || c.Id ==
                    Text(existing, "category", ""))
            .ToArray();
        // The picker receives the filtered list, so "term" appears only when the edited entry
        // already has that category.
        category.SetOptions(categories);
        // Selects the entry's current category, or else the first option. If the list is empty,
        // Selected stays null and the request falls back to "other".
        category.Selected = categories.FirstOrDefault(c => c.Id == Text(
                existing, "category", ""))
            ?? categories.FirstOrDefault();
        // The click callback does nothing. The button is handed to ComfortSheetAsync, which uses
        // it as the sheet's save control, and it is enabled only while the value text is not
        // whitespace.
        var save = DirectoryPrimaryButton(
            L10n.T("common.save"),
            () =>
            Task.CompletedTask);
        save.IsEnabled = !string.IsNullOrWhiteSpace(value.Text);
        value.TextChanged += delegate
        {
            save.IsEnabled = !string.IsNullOrWhiteSpace(value.Text);
        };
        value.Loaded += delegate
        {
            value.Focus(FocusState.Programmatic);
        };
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(MemoryFactField(
            L10n.T(
                "settings.memory.factEdit.category"),
            category));
        content.Children.Add(MemoryFactStack(
            L10n.T("win.settings.memory.factEdit.contentRequired"),
            value));
        content.Children.Add(MemoryFactStack(L10n.T("common.noteOptional"), notes));
        // The title key is "common.add" for a new entry and "common.edit" for an existing one. A
        // false result cancels, and nothing is sent.
        if (!await ComfortSheetAsync(
                L10n.T(
                    existing == null
                        ? "common.add"
                        : "common.edit"),
                "",
                content,
                L10n.T("common.save"),
                save,
                null,
                null,
                460,
                430))
            return;
        // The key is the entry's "key", falling back to its "id". Value and notes are sent
        // untrimmed.
        await SendAsync(new System.Text.Json.Nodes.JsonObject
            {
                ["action"] = "memory_put",
                ["account_generation"] =
                    accountGeneration?.DeepClone(),
                ["key"] =
                    Text(existing, "key", Text(existing, "id", "")),
                ["value"] =
                    value.Text,
                ["category"] =
                    category.Selected?.Id ??
                    "other",
                ["notes"] =
                    notes.Text
            });
    }
    // Settings field layout: title at the left, control at the right, using
    // the full content width so selectors read as a normal settings list.
    private static Grid MemoryFactField(
        string title,
        FrameworkElement control)
    {
        // Lays out one settings row: the label fills the left column, and the control takes its
        // natural width in the right column. Both are vertically centred within a 44-pixel minimum
        // height.
        var row = new Grid
        {
            MinHeight = 44,
            ColumnSpacing = 16
        };
        row.ColumnDefinitions.Add(
            new ColumnDefinition
            {
                Width = new GridLength(
                    1,
                    GridUnitType.Star)
            });
        row.ColumnDefinitions.Add(
            new ColumnDefinition
            {
                Width =
                GridLength
                    .Auto
            });
        var label = Label(title, 13, false);
        label.VerticalAlignment =
            VerticalAlignment
                .Center;
        row.Children.Add(
            label);
        Grid.SetColumn(
            control,
            1);
        control.VerticalAlignment =
            VerticalAlignment
                .Center;
        row.Children.Add(control);
        return row;
    }
    /// <summary>
    /// Stacks a small label above its control, using the RelayMonoFont resource from the
    /// application resources for the label.
    /// </summary>
    private static StackPanel MemoryFactStack(
        string title,
        FrameworkElement control)
    {
        var label = Label(title, 12, false);
        label.FontFamily = (Microsoft.UI.Xaml.Media.FontFamily)
            Microsoft.UI.Xaml.Application.Current.Resources[
                "RelayMonoFont"];
        return new StackPanel
        {
            Spacing = 6,
            Children =
                {
                    label,
                    control
                }
        };
    }
    /// <summary>
    /// Builds the readout from up to two parts joined by " · ". The remembered count replaces "%d"
    /// in one template, and the age of organizedAt replaces "%@" in the other. Values of zero or
    /// less omit their part.
    /// </summary>
    private static string Readout(
        System.Text.Json.Nodes.JsonNode memory,
        Func<string, string, string> label)
    {
        var parts = new System.Collections.Generic.List<string>();
        long remembered = memory?["remembered"]?.GetValue<long>() ?? 0;
        if (remembered > 0)
            parts.Add(label.Invoke(
            "readout.remembered", "").Replace(
            "%d",
            remembered.ToString()));
        long at = memory?["organizedAt"]?.GetValue<long>() ?? 0;
        if (at > 0)
        {
            // organizedAt is in Unix seconds and is converted to local time before the age is
            // computed.
            var time = System.DateTimeOffset.FromUnixTimeSeconds(at)
                .LocalDateTime;
            var age = System.DateTime.Now - time;
            // Picks a bucket for the age. Under a minute reads "just now", as does a future time,
            // because its negative age is also below one. For example, 90 minutes gives TotalHours
            // 1.5 and "1 hour ago". Between 1 and 2 days reads "a day ago". At 30 days or more,
            // the readout shows the date as yyyy-MM-dd.
            string when = age.TotalMinutes < 1
                ? L10n.T("win.settings.memory.readout.justNow")
                : age.TotalHours < 1
                ? L10n.F(
                    "win.settings.memory.readout.minutesAgo",
                    (int)age.TotalMinutes)
                : age.TotalDays < 1
                ? L10n.F(
                    "win.settings.memory.readout.hoursAgo",
                    (int)age.TotalHours)
                : age.TotalDays < 2
                ? L10n.T(
                    "win.settings.memory.readout.dayAgo")
                : age.TotalDays < 30
                ? L10n.F(
                    "win.settings.memory.readout.daysAgo",
                    (int)age.TotalDays)
                : time.ToString(
                    "yyyy-MM-dd");
            parts.Add(label.Invoke(
                "readout.lastOrganized",
                "").Replace(
                "%@",
                when));
        }
        return string.Join(" · ", parts);
    }
    /// <summary>
    /// Adds a muted heading, plus an optional caption when it is not blank, directly to the page
    /// without a card.
    /// </summary>
    private void SectionHeading(string title, string caption)
    {
        var heading = Label(title, 11.5, true);
        heading.FontWeight = FontWeights.Medium;
        var stack = Stack(heading);
        stack.Spacing = 4;
        if (!string.IsNullOrWhiteSpace(caption))
            stack.Children.Add(Label(caption, 11.5, true));
        Page.Children.Add(stack);
    }
    /// <summary>
    /// Shows a sheet with the message and a destructive button. confirmed runs only from that
    /// button's click, so the sheet's own result is not inspected.
    /// </summary>
    private async Task ConfirmAsync(
        string title,
        string message,
        string action,
        Func<Task> confirmed)
    {
        var content = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = message,
                    Foreground =
                    ThemeBrush(
                        "RelayMutedTextBrush"),
                    TextWrapping =
                    TextWrapping.Wrap
                }
            }
        };
        var confirm = DestructiveButton(
            action,
            async () => await confirmed());
        await ComfortSheetAsync(
            title,
            "",
            content,
            action,
            null,
            confirm);
    }
    /// <summary>
    /// Returns the name of the first choice with a matching id. An unknown id is returned as is,
    /// for example "work" becomes "work".
    /// </summary>
    private static string CategoryLabel(
        Choice[] categories,
        string id)
    {
        return categories.FirstOrDefault(c => c.Id == id)?.Name ?? id;
    }
    /// <summary>
    /// Wraps the rows in one card under a heading. A divider goes only before Grid rows that follow
    /// another row, and rows that are not Grids get 6-pixel vertical margins. For example, for
    /// [Grid, TextBlock, Grid], a divider appears only before the third row.
    /// </summary>
    private void Section(
        string title,
        params UIElement[] rows)
    {
        var heading = Label(title, 11.5, true);
        heading.FontWeight =
            FontWeights
                .Medium;
        var panel = new StackPanel
        {
            Spacing = 0
        };
        foreach (var row in rows)
        {
            if (panel.Children.Count > 0 && row is Grid)
                panel.Children.Add(Divider());
            if (row is FrameworkElement element && row is not Grid)
                element.Margin = new Thickness(0, 6, 0, 6);
            panel.Children.Add(row);
        }
        var card = Card(panel);
        card.Padding = new Thickness(20, 6, 20, 6);
        Page.Children.Add(Stack(heading, card));
    }
    /// <summary>
    /// Creates a text button whose Click awaits the callback, which keeps async work inside the
    /// handler.
    /// </summary>
    private static Button Button(string text,
        Func<Task> click)
    {
        var button = new Button
        {
            Content = text
        };
        button.Click += async delegate
        {
            await click();
        };
        return button;
    }
}
