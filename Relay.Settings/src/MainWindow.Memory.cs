/*
 * Builds the memory settings page from the engine's snapshot in state["memory"], or draws the
 * legacy page until that snapshot reports upgradeComplete. Cards are appended to Page in a fixed
 * order. Every button on a row is bound to a small scope object that holds that row's node or id
 * plus one shared page scope. The page scope also keeps the learning switch, the dictionary draft
 * box, its add button and the fact categories. Label text comes from the snapshot's labels object
 * first and from localized defaults second.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Relay.Settings;

public partial class MainWindow
{
    // The dictionary shows this many terms until it is opened for editing.
    private const int CollapsedLexiconTerms = 24;

    /// <summary>
    /// The memory page. An account whose memory has not been upgraded yet still gets the legacy
    /// page. Otherwise the cards are: learning switch, pending questions, the three texts about
    /// the user, facts, working context, the dictionary, and the clear card when anything is
    /// remembered. Every change goes to the engine; the page only shows the snapshot.
    /// </summary>
    private void Memory()
    {
        var memory = state["memory"];
        // Until the engine sets upgradeComplete, the older page is drawn and none of the cards
        // below are built.
        if (!Flag(memory, "upgradeComplete"))
        {
            LegacyMemory();
            return;
        }
        var labels = memory?["labels"];
        // Label lookup for this page: the snapshot's labels entry for the key wins, and the
        // localized string "settings.memory." plus the same key is the fallback.
        string L(string key) => Text(labels, key, L10n.T("settings.memory." + key));
        // One page scope is shared by every row below. Categories arrive as id/label pairs, and
        // when the snapshot has no categories array a single "other" choice is used so the fact
        // editor still has a category to offer.
        var page = new MemoryPageScope
        {
            owner = this,
            categories = (memory?["categories"] as JsonArray)?.Select(c => new Choice(Text(c, "id"), Text(c, "label"))).ToArray()
                ?? [new Choice("other", L10n.T("profile.factCategory.other"))],
        };
        Header(L10n.T("Memory"), "");
        // The privacy row for the memory category sits directly under the header, above every
        // card.
        Page.Children.Add(CategoryPrivacyRow("memory"));

        // Empty On and Off content leaves only the switch, so the accessible name is set on the
        // next line instead. Its starting state is the snapshot's enabled flag.
        page.toggle = new ToggleSwitch { Name = "MemoryEnabled", IsOn = Flag(memory, "enabled"), OnContent = "", OffContent = "" };
        AutomationProperties.SetName(page.toggle, L("autoLearn.title"));
        page.toggle.Toggled += page.OnMemoryToggled;
        var learning = MemoryHeader(L("autoLearn.title"), L("autoLearn.caption"), page.toggle);
        // Readout gets the snapshot and a label lookup with a caller-chosen fallback. An empty
        // result adds no caption line to the card.
        var readout = Readout(memory, (key, fallback) => Text(labels, key, fallback));
        if (readout.Length > 0) learning.Children.Add(MemoryCaption(readout));
        Page.Children.Add(Card(learning));

        var questions = memory?["questions"] as JsonArray;
        // The questions card is built only when there is at least one pending question; a missing
        // or empty array draws no card.
        if (questions is { Count: > 0 })
        {
            var list = MemoryList();
            foreach (var item in questions)
            {
                // Each question gets its own scope holding the raw node and its id, so its buttons
                // act on that question alone.
                var question = new MemoryQuestionScope { item = item, id = Text(item, "id"), memory = page };
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                actions.Children.Add(DirectoryPrimaryButton(L10n.T("settings.memory.questions.accept"), question.AcceptAsync));
                // Edit appears only for questions the snapshot marks editable, while accept and
                // decline are added for every question.
                if (Flag(item, "editable")) actions.Children.Add(Button(L10n.T("settings.memory.questions.edit"), question.EditAnswerAsync));
                actions.Children.Add(Button(L("questions.decline"), question.RejectAsync));
                var row = Stack(MemoryItemText(Text(item, "question")), actions);
                row.Margin = new Thickness(0, 10, 0, 10);
                // MemoryListAdd puts a divider before every row except the first.
                MemoryListAdd(list, row);
            }
            Page.Children.Add(Card(Stack(MemoryHeader(L("questions.title"), L("questions.caption"), null), list)));
        }

        var about = MemoryList();
        // Each tuple is the engine field name, icon symbol, title and current text. The field name
        // also builds the caption key, so "style" reads its hint from L("style.caption"), while
        // its current text comes from collaborationStyle.
        foreach (var (field, symbol, title, current) in new[]
        {
            ("name", "person", L10n.T("profile.field.name"), Text(memory, "userName")),
            ("narrative", "text.quote", L10n.T("profile.field.about"), Text(memory, "narrative")),
            ("style", "bubble.left.and.bubble.right", L10n.T("settings.memory.style.title"), Text(memory, "collaborationStyle")),
        })
        {
            // Two scopes per text: this one holds the field identity and hint, the next one the
            // value shown now, which the editor starts from.
            var text = new MemoryTextScope { title = title, hint = L(field + ".caption"), field = field, memory = page };
            var value = new MemoryTextValueScope { current = current, text = text };
            // Tapping the row and pressing the edit icon start the same edit. The current text is
            // the caption, which MemoryEntry trims to two lines.
            MemoryListAdd(about, MemoryHoverRow(MemoryEntry(symbol, title, current, 3), 10, value.EditAsync,
                MemoryIconButton("\uE70F", L10n.T("common.edit"), value.EditAsync)));
        }
        Page.Children.Add(Card(about));

        var facts = memory?["facts"] as JsonArray;
        var factList = MemoryList();
        // A missing facts array is treated as empty, so the placeholder below is drawn instead.
        foreach (var fact in facts ?? [])
        {
            var entry = new MemoryFactScope { fact = fact, memory = page };
            var remove = new MemoryFactRemoveScope { id = Text(fact, "id"), entry = entry };
            // The fact value is the title, its cleaned notes are the caption and its category
            // chooses the icon. The delete icon is drawn in the danger colour.
            MemoryListAdd(factList, MemoryHoverRow(MemoryEntry(MemoryFactSymbol(Text(fact, "category")), Text(fact, "value"), FactDisplayNotes(fact), 2), 10, entry.EditAsync,
                MemoryIconButton("\uE70F", L10n.T("settings.memory.facts.editHelp"), entry.EditAsync),
                MemoryIconButton("\uE74D", L10n.T("common.delete"), remove.RemoveAsync, true)));
        }
        // When no fact rows were added, the list shows the empty-state text instead.
        if (factList.Children.Count == 0) factList.Children.Add(MemoryEmpty(L("facts.empty")));
        Page.Children.Add(Card(Stack(MemoryHeader(L10n.T("settings.memory.facts.title"), L("facts.caption"),
            MemoryCardButton(L10n.T("common.add"), page.AddFactAsync, true, "\uE710")), factList)));

        var working = memory?["workingContext"] as JsonArray;
        var workingList = MemoryList();
        foreach (var item in working ?? [])
        {
            var entry = new WorkingContextScope { item = item, memory = page };
            var remove = new WorkingContextRemoveScope { id = Text(item, "id"), entry = entry };
            // Working items always use the clock icon. Their text is cleaned unless marked
            // manually edited, and expiresAt in Unix seconds becomes a relative phrase.
            MemoryListAdd(workingList, MemoryHoverRow(MemoryEntry("clock", WorkingDisplayText(Text(item, "text"), Flag(item, "manuallyEdited")),
                    WorkingExpiry(Count(item, "expiresAt")), 2), 10, entry.EditAsync,
                MemoryIconButton("\uE70F", L10n.T("common.edit"), entry.EditAsync),
                MemoryIconButton("\uE74D", L10n.T("win.settings.memory.working.delete"), remove.RemoveAsync, true)));
        }
        // The working list has no empty-state text; the card caption states that items expire on
        // their own.
        Page.Children.Add(Card(Stack(MemoryHeader(L("working.title"), L10n.T("win.settings.memory.working.autoExpires"),
            MemoryCardButton(L10n.T("common.add"), page.AddWorkingContextAsync, false, "\uE710")), workingList)));

        // A missing lexicon becomes an empty array, so the Count checks below need no null
        // handling.
        var lexicon = memory?["lexicon"] as JsonArray ?? [];
        // The label follows the window-level editingLexicon field, which keeps its value across
        // redraws of the page.
        var lexiconToggle = MemoryCardButton(L10n.T(editingLexicon ? "common.done" : "common.edit"), page.ToggleLexiconEditingAsync);
        lexiconToggle.Name = "MemoryLexiconToggle";
        // With no terms there is nothing to edit, so the toggle is hidden.
        lexiconToggle.Visibility = lexicon.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        var dictionary = Stack(MemoryHeader(L10n.T("settings.memory.lexicon.title"), "", lexiconToggle));
        if (lexicon.Count == 0) dictionary.Children.Add(MemoryEmpty(L10n.T("settings.memory.lexicon.empty")));
        else
        {
            var terms = new WrappingPanel { Name = "MemoryLexicon" };
            // While editing, every term is listed so each can be deleted. Otherwise only the first
            // CollapsedLexiconTerms (24) are shown; with 30 terms, six are left out.
            foreach (var term in editingLexicon ? lexicon : lexicon.Take(CollapsedLexiconTerms))
            {
                var token = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
                token.Children.Add(Label(Text(term, "term"), 13));
                if (editingLexicon)
                    token.Children.Add(MemoryIconButton("\uE711", L10n.T("common.delete"), new LexiconTermScope { id = Text(term, "id"), memory = page }.RemoveAsync));
                // The right padding drops to 2 while editing so the delete icon sits close to the
                // term.
                terms.Children.Add(new Border
                {
                    Child = token, Padding = new Thickness(10, 4, editingLexicon ? 2 : 10, 4), Margin = new Thickness(0, 0, 6, 6),
                    CornerRadius = new CornerRadius(4), Background = ThemeBrush("RelayControlBrush"),
                });
            }
            dictionary.Children.Add(terms);
        }
        // The draft box and add button are stored on the page scope so its text-changed and key
        // handlers can reach both.
        page.draft = new SingleLineTextBox { HorizontalAlignment = HorizontalAlignment.Stretch };
        AutomationProperties.SetName(page.draft, L10n.T("settings.memory.lexicon.title"));
        page.addTerm = MemoryCardButton(L10n.T("common.add"), page.AddTermAsync, true, "\uE710");
        // The draft is empty when the page is drawn, so the add button starts disabled and dimmed.
        page.addTerm.IsEnabled = false;
        page.addTerm.Opacity = 0.45;
        page.draft.TextChanged += page.OnDraftChanged;
        page.draft.KeyDown += page.OnDraftKeyDown;
        // Two columns: the draft box stretches to fill the row, and the add button takes only its
        // own width.
        var addRow = new Grid { ColumnSpacing = 8 };
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        addRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        addRow.Children.Add(page.draft);
        Grid.SetColumn(page.addTerm, 1);
        addRow.Children.Add(page.addTerm);
        dictionary.Children.Add(addRow);
        Page.Children.Add(Card(dictionary));

        // Pending candidates count as remembered even though this page never lists them.
        bool hasMemory = (facts?.Count ?? 0) + (working?.Count ?? 0) + (questions?.Count ?? 0) + lexicon.Count
            + ((memory?["candidates"] as JsonArray)?.Count ?? 0) > 0
            || Text(memory, "userName").Length > 0 || Text(memory, "narrative").Length > 0 || Text(memory, "collaborationStyle").Length > 0;
        // The clear card appears when anything at all is remembered. For example, no list items
        // but a one-character narrative still shows it.
        if (hasMemory)
        {
            var clear = Button(L10n.T("common.clear"), page.ClearAsync);
            // The clear button is drawn in the danger colour.
            clear.Foreground = ThemeBrush("RelayDangerBrush");
            Page.Children.Add(DirectoryCard("", "", DirectorySettingRow(L10n.T("settings.memory.clear.title"), L10n.T("settings.memory.clear.message"), clear)));
        }
    }
}
