/*
 * Small handler classes that hold what one control or one list row needs, so event handlers and
 * button callbacks can be plain instance methods. The memory classes each hold a node or id plus a
 * MemoryPage, and act by sending a JSON action such as memory_answer or lexicon_remove through
 * that page's window. The logo placement classes cycle a preview image through
 * LogoPlacementOptions. The preview-check classes drive that preview and the category page,
 * throwing on the first failed expectation and counting the ones that pass. HoverTray keeps a
 * pointer flag and a focus flag, and shows its action tray while either one is set.
 */
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow : Window
{

    /// <summary>
    /// Holds the button used to pick a different key and an earlier set of level readings, so later
    /// readings can be compared with them.
    /// </summary>
    private sealed class HotkeyPreviewCapture
    {
        public Button otherKeyButton;
        public float[] beforeLevels;

        internal bool IsOtherKeyButton(UIElement element) => IsWithin(element, otherKeyButton);

        /// <summary>
        /// A level counts as changed when it moves more than 0.02 from the stored reading at the
        /// same index, so 0.10 to 0.13 counts. beforeLevels needs an entry at index i.
        /// </summary>
        internal bool LevelChanged(float value, int i) => Math.Abs(value - beforeLevels[i]) > 0.02;
    }

    /// <summary>
    /// Every visible part of the preview is redrawn from index, the dark switch and the english
    /// flag by Show.
    /// </summary>
    private sealed class LogoPlacementPreview
    {
        public int index;
        public ToggleSwitch dark;
        public Image image;
        public bool english;
        public TextBlock position;
        public List<Button> optionButtons;

        internal Task PreviousAsync()
        {
            // Length is added before subtracting so the modulo never goes negative. With five
            // options, index 0 becomes (0 + 5 - 1) % 5 = 4, which wraps to the last option.
            Show((index + LogoPlacementOptions.Length - 1) % LogoPlacementOptions.Length);
            return Task.CompletedTask;
        }

        internal Task NextAsync()
        {
            // Wraps from the last option back to 0.
            Show((index + 1) % LogoPlacementOptions.Length);
            return Task.CompletedTask;
        }

        /// <summary>
        /// option must be a valid index into LogoPlacementOptions. The image, its accessible name,
        /// the position label and the styling of every option button are all rebuilt from it.
        /// </summary>
        internal void Show(int option)
        {
            index = option;
            var placement = LogoPlacementOptions[index];
            var theme = dark.IsOn ? "dark" : "light";
            // The path is the theme folder plus the option's second item, so each option is looked
            // up in both the dark and the light folder.
            image.Source = new BitmapImage(new Uri($"ms-appx:///Assets/LogoPreview/{theme}/{placement.Item2}.png"));
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(image,
                placement.Item1 + " · " + (dark.IsOn ? english ? "dark" : "深色" : english ? "light" : "浅色"));
            // One-based, so index 0 reads as "1 / N".
            position.Text = $"{index + 1} / {LogoPlacementOptions.Length}";
            // Button i stands for option i. Only the selected one gets the accent text and border
            // and the control fill.
            for (var i = 0; i < optionButtons.Count; i++)
            {
                var selected = i == index;
                optionButtons[i].Foreground = ThemeBrush(selected ? "RelayAccentBrush" : "RelayTextBrush");
                optionButtons[i].BorderBrush = ThemeBrush(selected ? "RelayAccentBrush" : "RelayDividerBrush");
                optionButtons[i].Background = ThemeBrush(selected ? "RelayControlBrush" : "RelayCardBrush");
            }
        }

        internal void OnLoaded(object sender, RoutedEventArgs e) => Show(index);

        /// <summary>
        /// Left and right wrap the same way as PreviousAsync and NextAsync. Marking the event
        /// handled stops it from routing on to parent elements.
        /// </summary>
        internal void OnKeyDown(object sender, KeyRoutedEventArgs key)
        {
            if (key.Key == VirtualKey.Left)
            {
                key.Handled = true;
                Show((index + LogoPlacementOptions.Length - 1) % LogoPlacementOptions.Length);
                return;
            }
            if (key.Key == VirtualKey.Right)
            {
                key.Handled = true;
                Show((index + 1) % LogoPlacementOptions.Length);
            }
        }
    }

    /// <summary>
    /// Binds one option button to its fixed option index.
    /// </summary>
    private sealed class LogoPlacementTarget
    {
        public int target;
        public LogoPlacementPreview preview;

        internal Task SelectAsync()
        {
            preview.Show(target);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Expect throws with the description on the first false condition, and otherwise counts one
    /// more passed check.
    /// </summary>
    private sealed class LogoPreviewChecks
    {
        public int checks;
        public MainWindow window;

        internal void Expect(bool condition, string description)
        {
            if (!condition)
                throw new InvalidOperationException("Logo preview: " + description);
            checks++;
        }

        internal void Invoke(string name)
        {
            // Finds the named control under the window root and clicks it through its automation
            // Invoke pattern. A missing name or a control that is not a Button throws.
            var button = PreviewElement(window.Root, name) as Button
                ?? throw new InvalidOperationException("Missing logo preview control: " + name);
            ((Microsoft.UI.Xaml.Automation.Provider.IInvokeProvider)new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(button)
                .GetPattern(Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Invoke)).Invoke();
        }

        /// <summary>
        /// Polls up to 40 times at 50 ms, about two seconds, until the bitmap reports a non-zero
        /// pixel size. It then waits another 80 ms before returning, and throws if the image never
        /// decodes.
        /// </summary>
        internal async Task WaitForImageAsync()
        {
            var image = (Image)PreviewElement(window.Root, "LabLogoPreviewImage");
            for (var attempt = 0; attempt < 40; attempt++)
            {
                if (image.Source is BitmapImage bitmap && bitmap.PixelWidth > 0 && bitmap.PixelHeight > 0)
                {
                    await Task.Delay(80);
                    return;
                }
                await Task.Delay(50);
            }
            throw new InvalidOperationException("Logo preview image did not decode.");
        }
    }

    private sealed class MemoryPage
    {
        public MainWindow window;
        public ToggleSwitch toggle;
        public SingleLineTextBox draft;
        public Button addTerm;
        public Choice[] categories;

        internal async void OnToggled(object sender, RoutedEventArgs e)
        {
            // Returns early while hydrating, and when the switch already matches memory_enabled in
            // Config. Setting IsOn from a snapshot therefore sends no save.
            if (window.hydrating || toggle.IsOn == Flag(window.Config, "memory_enabled"))
                return;
            await window.CommandAsync("save", "memory_enabled", JsonValue.Create(toggle.IsOn), null);
        }

        internal Task ToggleLexiconEditingAsync()
        {
            // Flips the window-level flag, then redraws the whole page so the term list and button
            // label follow it.
            window.editingLexicon = !window.editingLexicon;
            window.Render();
            return Task.CompletedTask;
        }

        internal Task AddTermAsync()
        {
            // Blank or whitespace-only drafts send nothing, and the value that is sent is trimmed.
            if (!string.IsNullOrWhiteSpace(draft.Text))
                return window.SendAsync(new JsonObject { ["action"] = "lexicon_add", ["value"] = draft.Text.Trim() });
            return Task.CompletedTask;
        }

        internal void OnDraftChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps the add button in step with the draft: enabled at full opacity only when the
            // text is not blank, otherwise disabled at 0.45.
            addTerm.IsEnabled = !string.IsNullOrWhiteSpace(draft.Text);
            addTerm.Opacity = addTerm.IsEnabled ? 1 : 0.45;
        }

        internal async void OnDraftKeyDown(object sender, KeyRoutedEventArgs e)
        {
            // Enter adds the term. Marking the key handled stops it from routing on to parent
            // elements.
            if (e.Key == VirtualKey.Enter)
            {
                e.Handled = true;
                await AddTermAsync();
            }
        }

        /// <summary>
        /// A null fact tells the editor it is creating a new fact.
        /// </summary>
        internal Task AddFactAsync() => window.EditMemoryFactAsync(categories, null);

        internal Task AddWorkingContextAsync() => window.EditWorkingContextAsync(null);

        /// <summary>
        /// Puts a confirmation in front of ClearAsync. ClearAsync on its own sends memory_clear
        /// without asking.
        /// </summary>
        internal Task ConfirmClearAsync() =>
            window.ConfirmAsync(
                L10n.T("settings.memory.clear.title"),
                L10n.T("settings.memory.clear.message"),
                L10n.T("common.clear"),
                ClearAsync);

        internal Task ClearAsync() => window.SendAsync(new JsonObject { ["action"] = "memory_clear" });
    }

    private sealed class MemoryQuestion
    {
        public JsonNode item;
        public string id;
        public MemoryPage page;

        /// <summary>
        /// value is added only when given, so accepting an edited answer sends action, id, accept
        /// true and value, while a plain accept omits value.
        /// </summary>
        internal Task AnswerAsync(bool accept, string? value = null)
        {
            var request = new JsonObject { ["action"] = "memory_answer", ["id"] = id, ["accept"] = accept };
            if (value != null)
                request["value"] = value;
            return page.window.SendAsync(request);
        }

        internal Task AcceptAsync() => AnswerAsync(true);

        /// <summary>
        /// Opens an input prefilled with the question's stored value; confirming sends an
        /// acceptance that carries the typed text.
        /// </summary>
        internal Task EditAsync() =>
            page.window.DirectoryInputAsync(
                L10n.T("settings.memory.questions.edit.title"),
                MainWindow.Text(item, "question", ""),
                L10n.T("settings.memory.factEdit.content"),
                L10n.T("settings.memory.questions.accept"),
                value => AnswerAsync(true, value),
                MainWindow.Text(item, "value", ""));

        internal Task RejectAsync() => AnswerAsync(false);
    }

    private sealed class MemoryTextField
    {
        public string title;
        public string hint;
        public string field;
        public MemoryPage page;

        /// <summary>
        /// The name uses its own memory_name action with no field key, and every other field shares
        /// memory_text with the field name included.
        /// </summary>
        internal Task SaveAsync(string value)
        {
            JsonObject request;
            if (field == "name")
                request = new JsonObject { ["action"] = "memory_name", ["value"] = value };
            else
                request = new JsonObject { ["action"] = "memory_text", ["field"] = field, ["value"] = value };
            return page.window.SendAsync(request);
        }
    }

    private sealed class MemoryTextEntry
    {
        public string current;
        public MemoryTextField field;

        /// <summary>
        /// Every field except name gets the multi-line sheet, and the current text is the starting
        /// value.
        /// </summary>
        internal Task EditAsync() =>
            field.page.window.MemoryTextSheetAsync(field.title, field.hint, current, field.field != "name", field.SaveAsync);
    }

    private sealed class LexiconTerm
    {
        public string id;
        public MemoryPage page;

        internal Task RemoveAsync() =>
            page.window.SendAsync(new JsonObject { ["action"] = "lexicon_remove", ["id"] = id });
    }

    private sealed class MemoryFact
    {
        public JsonNode fact;
        public MemoryPage page;

        /// <summary>
        /// Passes the page's categories and the existing fact node, so the editor opens in edit
        /// mode.
        /// </summary>
        internal Task EditAsync() => page.window.EditMemoryFactAsync(page.categories, fact);
    }

    private sealed class MemoryFactRemoval
    {
        public string id;
        public MemoryFact fact;

        /// <summary>
        /// Facts are removed with memory_remove, while working items use memory_remove_working.
        /// </summary>
        internal Task RemoveAsync() =>
            fact.page.window.SendAsync(new JsonObject { ["action"] = "memory_remove", ["id"] = id });
    }

    private sealed class WorkingContextItem
    {
        public JsonNode item;
        public MemoryPage page;

        internal Task EditAsync() => page.window.EditWorkingContextAsync(item);
    }

    private sealed class WorkingContextRemoval
    {
        public string id;
        public WorkingContextItem item;

        internal Task RemoveAsync() =>
            item.page.window.SendAsync(new JsonObject { ["action"] = "memory_remove_working", ["id"] = id });
    }

    private sealed class CategorySync
    {
        public string status;
        public MainWindow window;
        public string category;
        public ToggleSwitch toggle;
        public bool enabled;

        /// <summary>
        /// Compares the stored status text with the localized string for the key, so both have to
        /// come from the same localization.
        /// </summary>
        internal bool HasStatus(string key) => status == L10n.T("settings.categorySync." + key);

        internal async void OnToggled(object sender, RoutedEventArgs e)
        {
            // Returns early while hydrating and when the switch already matches the enabled state
            // it was drawn with.
            if (window.hydrating || toggle.IsOn == enabled)
                return;
            // Turning sync on goes straight to the engine with no confirmation.
            if (toggle.IsOn)
            {
                await window.CategoryCommand(category, "enable", false, null, "");
                return;
            }
            // Turning sync off asks first, and DisableAsync runs only if the user confirms. The
            // page is redrawn afterwards whether or not it was confirmed.
            await window.ConfirmAsync(
                L10n.T("settings.categorySync.disableTitle"),
                L10n.T("settings.categorySync.keepCopies"),
                L10n.T("settings.categorySync.close"),
                DisableAsync);
            window.Render();
        }

        internal Task DisableAsync() => window.CategoryCommand(category, "disable", true, null, "");
    }

    private sealed class CategorySyncConflicts
    {
        public Flyout flyout;
        public CategorySync sync;

        internal async Task ShowAsync()
        {
            // The flyout is hidden before the conflicts are shown.
            flyout.Hide();
            await sync.window.ShowCategoryConflicts(sync.category);
        }
    }

    private sealed class HoverTray
    {
        public StackPanel tray;
        public bool pointer;
        public bool focus;
        public Func<Task> tap;

        /// <summary>
        /// The tray is fully visible while either the pointer is over the row or something inside
        /// it has focus, and transparent otherwise.
        /// </summary>
        internal void Update() => tray.Opacity = pointer || focus ? 1 : 0;

        internal void OnPointerEntered(object sender, PointerRoutedEventArgs e)
        {
            pointer = true;
            Update();
        }

        internal void OnPointerExited(object sender, PointerRoutedEventArgs e)
        {
            pointer = false;
            Update();
        }

        /// <summary>
        /// A cancelled pointer is treated the same as the pointer leaving.
        /// </summary>
        internal void OnPointerCanceled(object sender, PointerRoutedEventArgs e)
        {
            pointer = false;
            Update();
        }

        internal void OnGotFocus(object sender, RoutedEventArgs e)
        {
            focus = true;
            Update();
        }

        internal void OnLostFocus(object sender, RoutedEventArgs e)
        {
            focus = false;
            Update();
        }

        internal async void OnTapped(object sender, TappedRoutedEventArgs e)
        {
            // Walks from the tapped element up the visual tree. A tap that lands inside the tray,
            // such as on one of its buttons, is ignored so the row's own tap action does not also
            // run.
            for (var element = e.OriginalSource as DependencyObject; element != null; element = VisualTreeHelper.GetParent(element))
            {
                if (element == tray)
                    return;
            }
            await tap();
        }
    }

    private sealed class CategoryPreviewChecks
    {
        public int checks;
        public MainWindow window;

        /// <summary>
        /// Same rule as the logo checks: the first false value throws with the description, and
        /// every passing check is counted.
        /// </summary>
        internal void Expect(bool value, string description)
        {
            if (!value)
                throw new InvalidOperationException("Category preview: " + description);
            checks++;
        }
    }

    private sealed class CategoryToggleMatch
    {
        public string category;

        /// <summary>
        /// Toggles are found by the name pattern "CategorySyncToggle_" followed by the category.
        /// </summary>
        internal bool Matches(ToggleSwitch toggle) => toggle.Name == "CategorySyncToggle_" + category;
    }

    private sealed class CategoryExpanderMatch
    {
        public string category;
        public CategoryPreviewChecks preview;

        /// <summary>
        /// Matches an expander whose header text equals the window's title for the category.
        /// </summary>
        internal bool Matches(Expander expander) =>
            expander.Header?.ToString() == preview.window.CategoryTitle(category);
    }

    private sealed class OnboardingKeyMatch
    {
        public MainWindow window;
        public string id;

        /// <summary>
        /// True when any of the given keys is in onboardingPressedKeys; no keys gives false.
        /// </summary>
        internal bool AnyPressed(params VirtualKey[] keys) => keys.Any(window.onboardingPressedKeys.Contains);

        /// <summary>
        /// Matches on the first tuple item, the key id.
        /// </summary>
        internal bool HasId((string, string, string) key) => key.Item1 == id;
    }
}
