/*
 * Holds the small per-feature state objects behind the settings window's lab previews and memory
 * page; each is wired to control events and calls back into the owning MainWindow. The preview
 * scopes draw sign-in screens into a separate surface, shift groups of canvas elements by slider
 * offsets, and cycle logo placement images. The check scopes count passed conditions and throw on
 * the first one that fails. The memory scopes turn user actions into JsonObject messages keyed by
 * "action" and send them through the owner's SendAsync, or open the owner's edit and confirm
 * sheets with a callback that sends only once the user commits. Row scopes keep the id or JSON
 * node of one term, fact, question or context item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Windows.System;

namespace Relay.Settings;

public partial class MainWindow : Window
{
  private sealed class AuthPreviewScope
  {
    /// <summary>
    /// Its Selected id picks the screen: "login" borrows the real gate rendering, "connecting"
    /// shows a spinner, and any other id shows the unreachable text.
    /// </summary>
    public RelayPicker choices;

    public MainWindow owner;

    /// <summary>
    /// Receives whichever preview element Refresh builds, replacing the previous one.
    /// </summary>
    public Border surface;

    internal void Refresh()
    {
      if (choices.Selected?.Id == "login")
      {
        // The window's real state is swapped for a logged-out account just long enough for
        // RenderGate to build the sign-in gate, then restored in the finally block.
        JsonObject previous = this.owner.state;
        try
        {
          this.owner.state = new JsonObject
          {
            ["account"] = new JsonObject
            {
              ["logged_in"] = false
            }
          };
          this.owner.RenderGate(true);
          UIElement child = this.owner.GateHost.Child;
          // Detaching the child from GateHost lets it be parented to the preview surface, since an
          // element can have only one parent; hit testing is turned off so the copy cannot be
          // used.
          this.owner.GateHost.Child = null;
          if (child is FrameworkElement element)
          {
            element.IsHitTestVisible = false;
          }
          this.surface.Child = child;
          return;
        }
        finally
        {
          this.owner.state = previous;
          // Runs even on the early return, so the window redraws from its restored state after the
          // borrowed gate has been moved away.
          this.owner.Render();
        }
      }
      StackPanel stackPanel = new StackPanel
      {
        Spacing = 18.0,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center
      };
      bool loading = this.choices.Selected?.Id == "connecting";
      stackPanel.Children.Add(new ProgressRing
      {
        Width = 28.0,
        Height = 28.0,
        IsActive = loading,
        Visibility = ((!loading) ? Visibility.Collapsed : Visibility.Visible)
      });
      stackPanel.Children.Add(new TextBlock
      {
        Text = L10n.T(loading ? "win.lab.authPreview.restoringSession" : "win.lab.authPreview.unreachable"),
        Foreground = MainWindow.White(242),
        FontSize = 15.0
      });
      stackPanel.Children.Add(new TextBlock
      {
        Text = L10n.T("win.lab.authPreview.notice"),
        Foreground = MainWindow.White(158),
        FontSize = 12.0
      });
      this.surface.Child = stackPanel;
    }

    internal void OnSelectionChanged(object _, EventArgs __)
    {
      this.Refresh();
    }
  }

  private sealed class LayoutOffsetScope
  {
    public Canvas canvas;

    public RelayPicker picker;

    /// <summary>
    /// Set while OnSelectionChanged loads stored values into the sliders, so the resulting
    /// ValueChanged events do not overwrite offsets or move elements.
    /// </summary>
    public bool syncing;

    /// <summary>
    /// Keyed by picker id; a group with no entry reads back as (0, 0) through GetValueOrDefault.
    /// </summary>
    public Dictionary<string, (double X, double Y)> offsets;

    public Slider x;

    public Slider y;

    internal IEnumerable<FrameworkElement> SelectedElements()
    {
      // Groups canvas children by position: "period" is child 1, "hero" children 2 to 4, "panel" 5
      // to 8 and "footer" 9 onward. Child 0 is never in a group, and an unknown or missing
      // selection matches nothing.
      return this.canvas.Children.OfType<FrameworkElement>().Where((_, index) => this.picker.Selected?.Id switch
      {
        "period" => index == 1,
        "hero" => index >= 2 && index <= 4,
        "panel" => index >= 5 && index <= 8,
        "footer" => index >= 9,
        _ => false
      });
    }

    internal void ApplyOffset()
    {
      if (this.syncing || this.picker.Selected == null)
      {
        return;
      }
      // Stores both slider values for the selected group, then replaces every member's transform
      // with a new translation, so offsets are absolute rather than added up.
      this.offsets[this.picker.Selected.Id] = (this.x.Value, this.y.Value);
      foreach (FrameworkElement element in this.SelectedElements())
      {
        element.RenderTransform = new TranslateTransform
        {
          X = this.x.Value,
          Y = this.y.Value
        };
      }
    }

    internal void OnXChanged(object _, RangeBaseValueChangedEventArgs __)
    {
      this.ApplyOffset();
    }

    internal void OnYChanged(object _, RangeBaseValueChangedEventArgs __)
    {
      this.ApplyOffset();
    }

    internal void OnSelectionChanged(object _, EventArgs __)
    {
      this.syncing = true;
      (double X, double Y) offset = this.offsets.GetValueOrDefault(this.picker.Selected?.Id ?? "");
      this.x.Value = offset.X;
      this.y.Value = offset.Y;
      this.syncing = false;
    }

    internal Task ResetAsync()
    {
      this.offsets.Clear();
      foreach (FrameworkElement item in this.canvas.Children.OfType<FrameworkElement>())
      {
        item.RenderTransform = null;
      }
      // y is set first, then x. Since syncing is false, each change runs ApplyOffset, so the
      // selected group ends with a stored (0, 0) and zero translations.
      this.x.Value = (this.y.Value = 0.0);
      return Task.CompletedTask;
    }
  }

  private sealed class LaunchStoryScope
  {
    public MainWindow owner;

    public string directory;

    internal TextBlock StoryStatus()
    {
      return (TextBlock)MainWindow.PreviewElement(this.owner.GateHost, "OnboardingStoryStatus");
    }

    /// <summary>
    /// Builds a fake recording state for the onboarding preview, stamped with the owner's current
    /// storyEpoch; output defaults to an empty string.
    /// </summary>
    internal JsonObject StoryState(bool recording, bool busy, int turn, string output = "")
    {
      return new JsonObject
      {
        ["recording"] = recording,
        ["level"] = 0.05,
        ["held_ms"] = 900,
        ["onboarding"] = new JsonObject
        {
          ["epoch"] = this.owner.storyEpoch,
          ["busy"] = busy,
          ["turn"] = turn,
          ["output"] = output
        }
      };
    }
  }

  private sealed class LaunchCheckScope
  {
    /// <summary>
    /// Counts conditions that passed; a failed one throws instead of counting.
    /// </summary>
    public int checks;

    public LaunchStoryScope story;

    internal void Check(bool condition, string description)
    {
      if (!condition)
      {
        throw new InvalidOperationException("Launch preview: " + description);
      }
      checks++;
    }

    internal async Task HoverKeyAsync(string name)
    {
      // Expects the named button's content to be a StackPanel whose first child is a Border
      // wrapping the keycap, and the keycap's RenderTransform to be a ScaleTransform; any other
      // shape throws on a cast.
      StackPanel content = (StackPanel)((Button)MainWindow.PreviewElement(this.story.owner.GateHost, name)).Content;
      Border border = (Border)content.Children[0];
      FrameworkElement keycap = (FrameworkElement)border.Child;
      ScaleTransform scale = (ScaleTransform)keycap.RenderTransform;
      scale.ScaleX = scale.ScaleY = 1.05;
      await Task.Delay(60);
      // After a 60 ms pause for layout, the scaled keycap bounds are mapped into the border's
      // space. Each edge must lie inside the border's actual size, so a 1.05 scale that spills
      // past the border fails the check.
      Rect rect = keycap.TransformToVisual(border).TransformBounds(new Rect(0.0, 0.0, keycap.ActualWidth, keycap.ActualHeight));
      this.Check(rect.Left >= 0.0 && rect.Top >= 0.0 && rect.Right <= border.ActualWidth && rect.Bottom <= border.ActualHeight, "hovered keycap stays within its layout bounds: " + name);
      // The hover capture is saved before the scale goes back to 1.0, so the image shows the
      // enlarged state.
      await this.story.owner.SaveLaunchPreviewAsync(this.story.directory, name + "-hover");
      scale.ScaleX = scale.ScaleY = 1.0;
    }
  }

  private sealed class KeyLevelScope
  {
    public Button otherKeyButton;

    public float[] beforeLevels;

    internal bool IsOtherKey(UIElement element)
    {
      return MainWindow.IsWithin(element, this.otherKeyButton);
    }

    internal bool LevelChanged(float value, int i)
    {
      // The difference is taken in float and then widened. For example, a before level of 0.10 and
      // a value of 0.13 differ by 0.03 and count as changed; 0.115 does not.
      return Math.Abs((double)(value - this.beforeLevels[i])) > 0.02;
    }
  }

  private sealed class LogoPreviewScope
  {
    /// <summary>
    /// Position in LogoPlacementOptions; each tuple's first item is the display label and its
    /// second is the asset file name.
    /// </summary>
    public int index;

    public ToggleSwitch dark;

    public Image image;

    public bool english;

    public TextBlock position;

    public List<Button> optionButtons;

    internal Task PreviousAsync()
    {
      // Adding Length before subtracting keeps the modulo non-negative, so stepping back from
      // index 0 wraps to the last option.
      this.Show((this.index + MainWindow.LogoPlacementOptions.Length - 1) % MainWindow.LogoPlacementOptions.Length);
      return Task.CompletedTask;
    }

    internal Task NextAsync()
    {
      this.Show((this.index + 1) % MainWindow.LogoPlacementOptions.Length);
      return Task.CompletedTask;
    }

    internal void Show(int option)
    {
      this.index = option;
      (string, string) tuple = MainWindow.LogoPlacementOptions[this.index];
      string theme = ((!this.dark.IsOn) ? "light" : "dark");
      // Builds the asset path from the dark switch's theme folder and the option's file name.
      this.image.Source = new BitmapImage(new Uri($"ms-appx:///Assets/LogoPreview/{theme}/{tuple.Item2}.png"));
      // The accessible name joins the option label with a theme word, chosen by the english flag
      // and the dark switch.
      AutomationProperties.SetName(this.image, tuple.Item1 + " · " + (this.dark.IsOn ? (this.english ? "dark" : "深色") : this.english ? "light" : "浅色"));
      this.position.Text = $"{this.index + 1} / {MainWindow.LogoPlacementOptions.Length}";
      // Restyles every option button on each call, so exactly the button at index gets the accent
      // foreground and border.
      for (int i = 0; i < this.optionButtons.Count; i++)
      {
        bool selected = i == this.index;
        this.optionButtons[i].Foreground = MainWindow.ThemeBrush(selected ? "RelayAccentBrush" : "RelayTextBrush");
        this.optionButtons[i].BorderBrush = MainWindow.ThemeBrush(selected ? "RelayAccentBrush" : "RelayDividerBrush");
        this.optionButtons[i].Background = MainWindow.ThemeBrush(selected ? "RelayControlBrush" : "RelayCardBrush");
      }
    }

    internal void OnThemeToggled(object _, RoutedEventArgs __)
    {
      this.Show(this.index);
    }

    internal void OnKeyDown(object _, KeyRoutedEventArgs key)
    {
      // Left and Right use the same wrap-around stepping as PreviousAsync and NextAsync and mark
      // the key handled.
      if (key.Key == VirtualKey.Left)
      {
        key.Handled = true;
        this.Show((this.index + MainWindow.LogoPlacementOptions.Length - 1) % MainWindow.LogoPlacementOptions.Length);
      }
      else if (key.Key == VirtualKey.Right)
      {
        key.Handled = true;
        this.Show((this.index + 1) % MainWindow.LogoPlacementOptions.Length);
      }
    }
  }

  private sealed class LogoOptionScope
  {
    public int target;

    public LogoPreviewScope logo;

    internal Task SelectAsync()
    {
      this.logo.Show(this.target);
      return Task.CompletedTask;
    }
  }

  private sealed class LogoCheckScope
  {
    public int checks;

    public MainWindow owner;

    internal void Check(bool condition, string description)
    {
      if (!condition)
      {
        throw new InvalidOperationException("Logo preview: " + description);
      }
      checks++;
    }

    internal void Invoke(string name)
    {
      Button button = MainWindow.PreviewElement(this.owner.Root, name) as Button ?? throw new InvalidOperationException("Missing logo preview control: " + name);
      ((IInvokeProvider)new ButtonAutomationPeer(button).GetPattern(PatternInterface.Invoke)).Invoke();
    }

    internal async Task WaitForImageAsync()
    {
      Image image = (Image)MainWindow.PreviewElement(this.owner.Root, "LabLogoPreviewImage");
      // Polls up to 40 times, 50 ms apart, for a BitmapImage with nonzero pixel size, then waits a
      // further 80 ms before returning; otherwise it throws.
      for (int attempt = 0; attempt < 40; attempt++)
      {
        if (image.Source is BitmapImage { PixelWidth: > 0, PixelHeight: > 0 })
        {
          await Task.Delay(80);
          return;
        }
        await Task.Delay(50);
      }
      throw new InvalidOperationException("Logo preview image did not decode.");
    }
  }

  private sealed class MemoryPageScope
  {
    public MainWindow owner;

    public ToggleSwitch toggle;

    public SingleLineTextBox draft;

    public Button addTerm;

    public MainWindow.Choice[] categories;

    internal async void OnMemoryToggled(object _, RoutedEventArgs __)
    {
      // Skips while the owner is hydrating and when the switch already equals the stored
      // memory_enabled flag, so only a user change that differs from the config sends a save.
      if (this.owner.hydrating || this.toggle.IsOn == MainWindow.Flag(this.owner.Config, "memory_enabled"))
      {
        return;
      }
      await this.owner.CommandAsync("save", "memory_enabled", JsonValue.Create(this.toggle.IsOn));
    }

    internal Task ToggleLexiconEditingAsync()
    {
      // Flips the owner's editing flag and re-renders the whole window so the lexicon section
      // picks up the new mode.
      this.owner.editingLexicon = !this.owner.editingLexicon;
      this.owner.Render();
      return Task.CompletedTask;
    }

    internal Task AddTermAsync()
    {
      // Blank or whitespace-only drafts send nothing; otherwise the trimmed text is sent.
      if (!string.IsNullOrWhiteSpace(this.draft.Text))
      {
        return this.owner.SendAsync(new JsonObject
        {
          ["action"] = "lexicon_add",
          ["value"] = this.draft.Text.Trim()
        });
      }
      return Task.CompletedTask;
    }

    internal void OnDraftChanged(object _, TextChangedEventArgs __)
    {
      this.addTerm.IsEnabled = !string.IsNullOrWhiteSpace(this.draft.Text);
      // A disabled add button is also dimmed to 0.45 opacity as a visual cue.
      this.addTerm.Opacity = (this.addTerm.IsEnabled ? 1.0 : 0.45);
    }

    internal async void OnDraftKeyDown(object _, KeyRoutedEventArgs e)
    {
      if (e.Key == VirtualKey.Enter)
      {
        // Handled is set before the await, so the Enter key does not continue routing while the
        // send is pending.
        e.Handled = true;
        await this.AddTermAsync();
      }
    }

    internal Task AddFactAsync()
    {
      return this.owner.EditMemoryFactAsync(this.categories, null);
    }

    internal Task AddWorkingContextAsync()
    {
      return this.owner.EditWorkingContextAsync(null);
    }

    internal Task ClearAsync()
    {
      // memory_clear is sent only through ClearConfirmedAsync, which is passed to the confirm
      // sheet as its callback.
      return this.owner.ConfirmAsync(L10n.T("settings.memory.clear.title"), L10n.T("settings.memory.clear.message"), L10n.T("common.clear"), this.ClearConfirmedAsync);
    }

    internal Task ClearConfirmedAsync()
    {
      return this.owner.SendAsync(new JsonObject
      {
        ["action"] = "memory_clear"
      });
    }
  }

  private sealed class MemoryQuestionScope
  {
    public JsonNode item;

    public string id;

    public MemoryPageScope memory;

    internal Task AnswerAsync(bool accept, string value = null)
    {
      JsonObject jsonObject = new JsonObject
      {
        ["action"] = "memory_answer",
        ["id"] = this.id,
        ["accept"] = accept
      };
      // The value key is added only for an edited answer; plain accept and reject send just the id
      // and the decision.
      if (value != null)
      {
        jsonObject["value"] = value;
      }
      return this.memory.owner.SendAsync(jsonObject);
    }

    internal Task AcceptAsync()
    {
      return this.AnswerAsync(true);
    }

    internal Task EditAnswerAsync()
    {
      // The sheet is prefilled with the item's current value, and AcceptEditedAsync receives the
      // edited text.
      return this.memory.owner.DirectoryInputAsync(L10n.T("settings.memory.questions.edit.title"), MainWindow.Text(this.item, "question"), L10n.T("settings.memory.factEdit.content"), L10n.T("settings.memory.questions.accept"), this.AcceptEditedAsync, MainWindow.Text(this.item, "value"));
    }

    internal Task AcceptEditedAsync(string value)
    {
      return this.AnswerAsync(true, value);
    }

    internal Task RejectAsync()
    {
      return this.AnswerAsync(false);
    }
  }

  private sealed class MemoryTextScope
  {
    public string title;

    public string hint;

    public string field;

    public MemoryPageScope memory;

    internal Task SaveAsync(string value)
    {
      // The "name" field uses its own memory_name action without a field key; every other field
      // goes through memory_text with the field name.
      return this.memory.owner.SendAsync((this.field == "name") ? new JsonObject
      {
        ["action"] = "memory_name",
        ["value"] = value
      } : new JsonObject
      {
        ["action"] = "memory_text",
        ["field"] = this.field,
        ["value"] = value
      });
    }
  }

  private sealed class MemoryTextValueScope
  {
    public string current;

    public MemoryTextScope text;

    internal Task EditAsync()
    {
      // The boolean passed to the sheet is false only for the name field.
      return this.text.memory.owner.MemoryTextSheetAsync(this.text.title, this.text.hint, this.current, this.text.field != "name", this.text.SaveAsync);
    }
  }

  private sealed class LexiconTermScope
  {
    public string id;

    public MemoryPageScope memory;

    internal Task RemoveAsync()
    {
      return this.memory.owner.SendAsync(new JsonObject
      {
        ["action"] = "lexicon_remove",
        ["id"] = this.id
      });
    }
  }

  private sealed class MemoryFactScope
  {
    public JsonNode fact;

    public MemoryPageScope memory;

    internal Task EditAsync()
    {
      return this.memory.owner.EditMemoryFactAsync(this.memory.categories, this.fact);
    }
  }

  private sealed class MemoryFactRemoveScope
  {
    public string id;

    /// <summary>
    /// The removal reaches the owner through the fact entry it belongs to.
    /// </summary>
    public MemoryFactScope entry;

    internal Task RemoveAsync()
    {
      return this.entry.memory.owner.SendAsync(new JsonObject
      {
        ["action"] = "memory_remove",
        ["id"] = this.id
      });
    }
  }

  private sealed class WorkingContextScope
  {
    public JsonNode item;

    public MemoryPageScope memory;

    internal Task EditAsync()
    {
      return this.memory.owner.EditWorkingContextAsync(this.item);
    }
  }

  private sealed class WorkingContextRemoveScope
  {
    public string id;

    /// <summary>
    /// The removal reaches the owner through the context entry it belongs to.
    /// </summary>
    public WorkingContextScope entry;

    internal Task RemoveAsync()
    {
      return this.entry.memory.owner.SendAsync(new JsonObject
      {
        ["action"] = "memory_remove_working",
        ["id"] = this.id
      });
    }
  }

  private sealed partial class HoverTrayScope
  {
    public StackPanel tray;

    public bool pointer;

    public bool focus;

    public Func<Task> tap;

    internal void UpdateTray()
    {
      // The tray stays fully visible while either the pointer is over it or focus is inside, and
      // hides only when both are false.
      this.tray.Opacity = (this.pointer || this.focus ? 1 : 0);
    }

    internal void OnPointerEntered(object _, PointerRoutedEventArgs __)
    {
      this.pointer = true;
      this.UpdateTray();
    }

    internal void OnPointerExited(object _, PointerRoutedEventArgs __)
    {
      this.pointer = false;
      this.UpdateTray();
    }

    internal void OnPointerLost(object _, PointerRoutedEventArgs __)
    {
      // Losing the pointer clears the hover flag the same way leaving does, so the tray cannot
      // stay stuck visible while focus is also gone.
      this.pointer = false;
      this.UpdateTray();
    }

    internal void OnGotFocus(object _, RoutedEventArgs __)
    {
      this.focus = true;
      this.UpdateTray();
    }

    internal void OnLostFocus(object _, RoutedEventArgs __)
    {
      this.focus = false;
      this.UpdateTray();
    }
  }
}
