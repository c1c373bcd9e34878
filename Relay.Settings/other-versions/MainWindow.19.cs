// Code moved out of the build from src/MainWindow.19.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    /// <summary>
    /// Shared state of the memory page. Its label lookup and the window and categories it holds are
    /// reused by the per-fact, per-question and per-text scopes that point back to it.
    /// </summary>
    private sealed class MemoryPageScope {
        public JsonNode? labels;
        public MainWindow? window;
        public TextBox? name;
        public Button? saveName;
        public JsonNode? memory;
        public MainWindow.Choice[]? categories;
        public Func<Task>? action;
        public MemoryPageScope() {
        }
        /// <summary>
        /// Looks the key up in labels first, using the localized "settings.memory." string, or else
        /// fallback, as Text's default.
        /// </summary>
        internal string Label(string key, string fallback = "") {
            return Relay.Settings.MainWindow.Text(labels, key, L10n.TryGet("settings.memory." + key) ?? fallback);
        }
        internal Task SaveNameAsync() {
            return window!.SendAsync(new JsonObject {
                ["action"] = "memory_name",
                ["value"] = name!.Text.Trim()
            });
        }
        /// <summary>
        /// Save is enabled only when the trimmed text differs from the stored userName. With "Ana"
        /// stored, typing "Ana " leaves it disabled.
        /// </summary>
        internal void OnNameChanged(object? sender, TextChangedEventArgs e) {
            saveName!.IsEnabled = name!.Text.Trim() != Relay.Settings.MainWindow.Text(memory, "userName", "");
        }
        /// <summary>
        /// Enter saves only while the button would, and marking the event handled keeps the key
        /// from reaching other handlers.
        /// </summary>
        internal async void OnNameKeyDown(object? sender, KeyRoutedEventArgs args) {
            if (args.Key != VirtualKey.Enter || !saveName!.IsEnabled) {
                return;
            }
            args.Handled = true;
            await window!.SendAsync(new JsonObject {
                ["action"] = "memory_name",
                ["value"] = name!.Text.Trim()
            });
        }
        internal Task AddFactAsync() {
            return window!.EditMemoryFactAsync(categories!, null);
        }
        internal Task ConfirmClearAsync() {
            // ClearAsync is passed to ConfirmAsync as its action rather than being called here.
            return window!.ConfirmAsync(Label("clear.title"), Label("clear.message"), L10n.T("common.clear"), ClearAsync);
        }
        internal Task ClearAsync() {
            return window!.SendAsync(new JsonObject {
                ["action"] = "memory_clear"
            });
        }
    }
    /// <summary>
    /// Actions for one open memory question, keyed by questionId.
    /// </summary>
    private sealed class MemoryQuestionScope {
        public JsonNode? item;
        public string? questionId;
        public bool editable;
        public MainWindow.MemoryPageScope? memoryScope;
        public Func<string, Task>? saveAnswer;
        public MemoryQuestionScope() {
        }
        /// <summary>
        /// Accepting sends the item's stored value only when the question is editable, and an empty
        /// string otherwise.
        /// </summary>
        internal Task AcceptAsync() {
            return memoryScope!.window!.SendAsync(new JsonObject {
                ["action"] = "memory_answer",
                ["id"] = questionId,
                ["accept"] = true,
                ["value"] = editable ? Relay.Settings.MainWindow.Text(item, "value", "") : ""
            });
        }
        /// <summary>
        /// Opens a text input prefilled with the current value, and passes SaveAnswerAsync to it to
        /// send the edited answer as an accepted one.
        /// </summary>
        internal Task EditAsync() {
            return memoryScope!.window!.DirectoryInputAsync(L10n.T("settings.memory.questions.edit.title"), Relay.Settings.MainWindow.Text(item, "question", ""), L10n.T("settings.memory.factEdit.content"), L10n.T("settings.memory.questions.edit.save"), SaveAnswerAsync, Relay.Settings.MainWindow.Text(item, "value", ""));
        }
        internal Task SaveAnswerAsync(string value) {
            return memoryScope!.window!.SendAsync(new JsonObject {
                ["action"] = "memory_answer",
                ["id"] = questionId,
                ["accept"] = true,
                ["value"] = value
            });
        }
        internal Task RejectAsync() {
            return memoryScope!.window!.SendAsync(new JsonObject {
                ["action"] = "memory_answer",
                ["id"] = questionId,
                ["accept"] = false
            });
        }
    }
    /// <summary>
    /// Binds one stored fact to the shared page so that editing reuses the page's category list.
    /// </summary>
    private sealed class MemoryFactScope {
        public JsonNode? fact;
        public MainWindow.MemoryPageScope memoryScope;
        public MemoryFactScope() {
        }
        internal Task EditAsync() {
            return memoryScope.window!.EditMemoryFactAsync(memoryScope.categories!, fact);
        }
    }
    /// <summary>
    /// Removal is keyed only by factId and goes through the window held by the fact's page scope.
    /// </summary>
    private sealed class MemoryFactRemoveScope {
        public string? factId;
        public MainWindow.MemoryFactScope factScope;
        public MemoryFactRemoveScope() {
        }
        internal Task RemoveAsync() {
            return factScope.memoryScope.window!.SendAsync(new JsonObject {
                ["action"] = "memory_remove",
                ["id"] = factId
            });
        }
    }
    /// <summary>
    /// Edits one free-text field. The footer buttons are enabled only while the box differs from
    /// stableValue, the last saved text.
    /// </summary>
    private sealed class MemoryTextScope {
        public string? field;
        public TextBox? box;
        public string? stableValue;
        public StackPanel? footer;
        public MainWindow.MemoryPageScope memoryScope;
        public MemoryTextScope() {
        }
        /// <summary>
        /// Setting the text raises TextChanged, which disables the footer buttons again.
        /// </summary>
        internal Task RevertAsync() {
            box!.Text = stableValue!;
            return Task.CompletedTask;
        }
        internal Task SaveAsync() {
            return memoryScope.window!.SendAsync(new JsonObject {
                ["action"] = "memory_text",
                ["field"] = field,
                ["value"] = box!.Text
            });
        }
        internal void OnTextChanged(object? sender, TextChangedEventArgs e) {
            // Every Button in the footer is toggled together, with no per-button checks.
            foreach (Button button in footer!.Children.OfType<Button>()) {
                button.IsEnabled = box!.Text != stableValue;
            }
        }
    }
}
