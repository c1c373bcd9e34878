/*
 * Small private classes that each hold, in public fields, the controls and values one group of
 * window event handlers reads, so those handlers can be plain instance methods. The fields are
 * declared null! and must be assigned before any handler runs. Classes that act on the window keep
 * an owner reference and route through MainWindow members such as state, Render and CommandAsync.
 * CreateProfileAsync builds the Relay Q page from a device object and then saves a launch preview
 * of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.Web.WebView2.Core;
using Windows.System;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>
    /// Stores the device under state["relayQ"] and selects that page. It refreshes the theme and
    /// sidebar, then rebuilds Page with just a header and the firmware section.
    /// SaveLaunchPreviewAsync runs only after the scroll reset and a 140 ms pause.
    /// </summary>
    private async Task CreateProfileAsync(JsonObject device, string name, string directory)
    {
        state["relayQ"] = device;
        selected = "relayQ";
        UpdateComfortTheme();
        UpdateSidebar();
        Page.Margin = new Thickness(36, 24, 36, 16);
        Page.Children.Clear();
        Header("Relay Q", "", null);
        QFirmwareSection();
        // Scrolls to the top (vertical offset 0) with animation disabled, so the page is at rest
        // at its start before the save.
        PageScroll.ChangeView(null, 0, null, true);
        await Task.Delay(140);
        await SaveLaunchPreviewAsync(directory, name);
    }

    // Keeps every row but the first one.
    private sealed class RowFilter
    {
        /// <summary>
        /// IsNotFirstRow compares by reference against rows[0], so rows must be set and non-empty
        /// before the filter is used.
        /// </summary>
        public Grid[] rows = null!;

        internal bool IsNotFirstRow(FrameworkElement e) => e != rows[0];
    }

    // Keeps every action but the delete button.
    private sealed class ActionFilter
    {
        /// <summary>
        /// Reference comparison: only this exact button instance is filtered out.
        /// </summary>
        public Button delete = null!;

        internal bool IsNotDelete(Button action) => action != delete;
    }

    /// <summary>
    /// Supplies labels for the home promotion, routes dismissal and preorder to the window, and
    /// shows the close button only while the pointer is over it or it has focus.
    /// </summary>
    private sealed class HomePromotion
    {
        public JsonNode? home;
        public MainWindow owner = null!;
        public Button close = null!;

        /// <summary>
        /// For key "title" this reads home["labels"]["title"] and passes L10n.T("home.title") as
        /// the fallback for a missing node.
        /// </summary>
        internal string Label(string key) => Text(home?["labels"], key, L10n.T("home." + key));

        internal Task Dismiss()
        {
            owner.DismissHomePromotion();
            return Task.CompletedTask;
        }

        internal async Task OpenPreorderAsync()
        {
            // In preview mode nothing is launched.
            if (owner.preview) return;
            await Launcher.LaunchUriAsync(new Uri("https://vendor.example/product?source=windows#preorder"));
        }

        /// <summary>
        /// Opacity and IsHitTestVisible change together, so the close button cannot be clicked
        /// while it is invisible.
        /// </summary>
        internal void Close_PointerEntered(object sender, PointerRoutedEventArgs e)
        {
            close.Opacity = 1;
            close.IsHitTestVisible = true;
        }

        internal void Close_PointerExited(object sender, PointerRoutedEventArgs e)
        {
            close.Opacity = 0;
            close.IsHitTestVisible = false;
        }

        /// <summary>
        /// Focus also reveals the button, so keyboard users can reach it without a pointer.
        /// </summary>
        internal void Close_GotFocus(object sender, RoutedEventArgs e)
        {
            close.Opacity = 1;
            close.IsHitTestVisible = true;
        }
    }

    /// <summary>
    /// Mirrors a HotkeyRecorder into the dialog. Every key or focus handler that changes the
    /// recorder calls Refresh afterward, so the button face, the advice text and the confirm button
    /// always match recorder state.
    /// </summary>
    private sealed class HotkeyCapture
    {
        public Button capture = null!;
        public HotkeyRecorder recorder = null!;
        public TextBlock advice = null!;
        public ContentDialog dialog = null!;

        internal void Refresh()
        {
            string? candidate = recorder.Candidate;
            // Shows the second item of KeyFace's result for a candidate, or the localized prompt
            // when nothing has been captured.
            capture.Content = candidate != null ? KeyFace(candidate).Item2 : L10n.T("win.onboarding.customKey.prompt");
            string text;
            // A rejected combination shows the unsupported message whether or not a candidate
            // exists. Otherwise advice appears only for a candidate.
            if (!recorder.Rejected)
            {
                string? current = recorder.Candidate;
                text = current != null ? CustomKeyAdvice(current) : "";
            }
            else
            {
                text = L10n.T("win.settings.hotkey.unsupported");
            }
            advice.Text = text;
            // The primary (confirm) button is enabled only while there is a candidate.
            dialog.IsPrimaryButtonEnabled = recorder.Candidate != null;
        }

        internal void Reset_Click(object sender, RoutedEventArgs e)
        {
            recorder.Reset();
            Refresh();
            capture.Focus(FocusState.Programmatic);
        }

        internal void Capture_KeyDown(object sender, KeyRoutedEventArgs args)
        {
            // Tab and Escape cancel any pending press but stay unhandled, so they keep their
            // normal focus and dismiss behaviour.
            if (args.Key is VirtualKey.Tab or VirtualKey.Escape)
            {
                recorder.CancelPending();
                Refresh();
                return;
            }
            // Every other key is marked handled before recording, so it does not also act on other
            // controls.
            args.Handled = true;
            recorder.Press(CaptureKey(args));
            Refresh();
        }

        internal void Capture_KeyUp(object sender, KeyRoutedEventArgs args)
        {
            // Matches KeyDown: releases of Tab and Escape are not recorded.
            if (args.Key is VirtualKey.Tab or VirtualKey.Escape) return;
            args.Handled = true;
            string key = CaptureKey(args);
            recorder.Release(key);
            Refresh();
        }

        internal void Capture_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving the button with only a partial press clears it. A finished candidate is
            // kept.
            if (recorder.Candidate == null)
            {
                recorder.Reset();
                Refresh();
            }
        }

        /// <summary>
        /// Focuses the capture button when the dialog opens, so the first key press goes straight
        /// to the recorder.
        /// </summary>
        internal void Dialog_Opened(ContentDialog sender, ContentDialogOpenedEventArgs args)
        {
            capture.Focus(FocusState.Programmatic);
        }
    }

    private sealed class AppIconSource
    {
        public string identifier = null!;

        internal string Resolve() => ResolveAppIconSource(identifier, false);
    }

    /// <summary>
    /// Saves the trimmed fast_model text through CommandAsync when Save is clicked or Enter is
    /// pressed.
    /// </summary>
    private sealed class FastModelEditor
    {
        public TextBox model = null!;
        public string modelAccount = null!;
        public MainWindow owner = null!;

        internal async Task SaveAsync()
        {
            string value = model.Text.Trim();
            // Skips the save when internal features are off, the state is busy, or the signed-in
            // account id no longer equals the one the editor was built for. It also skips when the
            // value is unchanged; for example, " m1 " trims to "m1" and sends nothing if
            // fast_model is already "m1".
            if (!owner.InternalFeatures || Flag(owner.state, "busy") ||
                modelAccount != Text(owner.state["account"], "id", "") ||
                value == Text(owner.Config, "fast_model", "")) return;
            await owner.CommandAsync("save", "fast_model", JsonValue.Create(value), null);
        }

        internal async void Save_Click(object sender, RoutedEventArgs e)
        {
            await SaveAsync();
        }

        internal async void Model_KeyDown(object sender, KeyRoutedEventArgs args)
        {
            // Only Enter saves. Other keys pass through to normal text editing.
            if (args.Key == VirtualKey.Enter)
            {
                args.Handled = true;
                await SaveAsync();
            }
        }
    }

    /// <summary>
    /// Loads a bundled HTML page into the overlay's WebView2 and closes the overlay when the page
    /// posts "exit-dictionary-preview".
    /// </summary>
    private sealed class LabDictionaryPreview
    {
        public WebView2 browser = null!;
        public MainWindow owner = null!;
        public Grid overlay = null!;

        internal async void Browser_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await browser.EnsureCoreWebView2Async();
                // If the window's current overlay is no longer this one after the await, the
                // handler stops without subscribing or navigating.
                if (owner.labDictionaryPreviewOverlay != overlay) return;
                browser.CoreWebView2.WebMessageReceived += Browser_WebMessageReceived;
                // Builds an absolute path under the app's base directory, which new Uri turns into
                // a file URI.
                string path = Path.Combine(AppContext.BaseDirectory, "Assets", "LabDictionaryPreview", "index.html");
                browser.Source = new Uri(path);
            }
            catch (Exception)
            {
                // Any failure during init or navigation closes the overlay and opens Notice. The
                // title is English when L10n.Language is "en" and the Chinese literal otherwise.
                owner.CloseLabDictionaryPreview();
                owner.Notice.Title = L10n.Language == "en" ? "Could not open dictionary preview" : "无法打开加入词典预览";
                owner.Notice.IsOpen = true;
            }
        }

        internal void Browser_WebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            if (args.TryGetWebMessageAsString() == "exit-dictionary-preview")
            {
                owner.CloseLabDictionaryPreview();
            }
        }
    }

    /// <summary>
    /// Same pattern as LabDictionaryPreview, with its own asset folder, exit message and notice
    /// text.
    /// </summary>
    private sealed class LabInsightsPreview
    {
        public WebView2 browser = null!;
        public MainWindow owner = null!;
        public Grid overlay = null!;

        internal async void Browser_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                await browser.EnsureCoreWebView2Async();
                if (owner.labInsightsPreviewOverlay != overlay) return;
                browser.CoreWebView2.WebMessageReceived += Browser_WebMessageReceived;
                string path = Path.Combine(AppContext.BaseDirectory, "Assets", "LabInsightsPreview", "index.html");
                browser.Source = new Uri(path);
            }
            catch (Exception)
            {
                owner.CloseLabInsightsPreview();
                owner.Notice.Title = L10n.Language == "en" ? "Could not open Insights preview" : "无法打开 Insights 预览";
                owner.Notice.IsOpen = true;
            }
        }

        internal void Browser_WebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            if (args.TryGetWebMessageAsString() == "exit-insights-preview")
            {
                owner.CloseLabInsightsPreview();
            }
        }
    }

    /// <summary>
    /// Draws a preview into surface for the picker's choice. "login" shows the real sign-in gate;
    /// any other choice shows a status placeholder.
    /// </summary>
    private sealed class AuthPreview
    {
        public RelayPicker choices = null!;
        public MainWindow owner = null!;
        public Border surface = null!;

        internal void Render()
        {
            if (choices.Selected?.Id == "login")
            {
                // Swaps in a logged-out state so RenderGate builds the sign-in gate. The finally
                // block restores the real state and re-renders even if building throws.
                JsonObject saved = owner.state;
                try
                {
                    owner.state = new JsonObject { ["account"] = new JsonObject { ["logged_in"] = false } };
                    owner.RenderGate(true);
                    UIElement gate = owner.GateHost.Child;
                    // The gate is detached from GateHost first, because a XAML element can have
                    // only one parent at a time.
                    owner.GateHost.Child = null;
                    if (gate is FrameworkElement element)
                    {
                        // The borrowed gate is display only, so it takes no input.
                        element.IsHitTestVisible = false;
                    }
                    surface.Child = gate;
                }
                finally
                {
                    owner.state = saved;
                    owner.Render();
                }
            }
            else
            {
                StackPanel panel = new() { Spacing = 18, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                // "connecting" shows an active ring and the restoring-session text. Any other id,
                // or no selection, hides the ring and shows the unreachable text.
                bool connecting = choices.Selected?.Id == "connecting";
                panel.Children.Add(new ProgressRing { Width = 28, Height = 28, IsActive = connecting, Visibility = connecting ? Visibility.Visible : Visibility.Collapsed });
                panel.Children.Add(new TextBlock { Text = L10n.T(connecting ? "win.lab.authPreview.restoringSession" : "win.lab.authPreview.unreachable"), Foreground = White(242), FontSize = 15 });
                panel.Children.Add(new TextBlock { Text = L10n.T("win.lab.authPreview.notice"), Foreground = White(158), FontSize = 12 });
                surface.Child = panel;
            }
        }

        internal void Choices_SelectionChanged(object? sender, EventArgs e)
        {
            Render();
        }
    }

    /// <summary>
    /// Moves groups of canvas children by per-group offsets taken from two sliders. Offsets are
    /// remembered per picker id, and syncing stops slider updates made during a selection change
    /// from writing back.
    /// </summary>
    private sealed class LayoutOffsets
    {
        public Canvas canvas = null!;
        public RelayPicker picker = null!;
        public bool syncing;
        public Dictionary<string, (double, double)> offsets = null!;
        public Slider x = null!;
        public Slider y = null!;

        /// <summary>
        /// Indexes count only FrameworkElement children. period is child 1, hero 2–4, panel 5–8 and
        /// footer 9 onward. Child 0 and unknown ids are never moved.
        /// </summary>
        internal IEnumerable<FrameworkElement> Targets() =>
            canvas.Children.OfType<FrameworkElement>().Where((_, index) => picker.Selected?.Id switch
            {
                "period" => index == 1,
                "hero" => index >= 2 && index <= 4,
                "panel" => index >= 5 && index <= 8,
                "footer" => index >= 9,
                _ => false
            });

        internal void Apply()
        {
            // While Picker_SelectionChanged sets the sliders one at a time, this guard stops a
            // half-updated pair (new x, old y) from being stored and applied.
            if (syncing || picker.Selected == null) return;
            // With "hero" selected, x 12 and y -4, offsets["hero"] becomes (12, -4) and children
            // 2–4 each get TranslateTransform(12, -4).
            offsets[picker.Selected.Id] = (x.Value, y.Value);
            foreach (FrameworkElement element in Targets())
            {
                element.RenderTransform = new TranslateTransform { X = x.Value, Y = y.Value };
            }
        }

        internal void X_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            Apply();
        }

        internal void Y_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
        {
            Apply();
        }

        internal void Picker_SelectionChanged(object? sender, EventArgs e)
        {
            syncing = true;
            (double, double) offset = offsets.GetValueOrDefault(picker.Selected?.Id ?? "");
            x.Value = offset.Item1;
            y.Value = offset.Item2;
            syncing = false;
        }

        internal Task Reset()
        {
            // Clears every stored offset and every child's transform, including children outside
            // all groups. The slider reset then runs Apply, which can store (0, 0) for the
            // selected group.
            offsets.Clear();
            foreach (FrameworkElement element in canvas.Children.OfType<FrameworkElement>())
            {
                element.RenderTransform = null;
            }
            x.Value = y.Value = 0;
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Finds the onboarding status text in GateHost and builds the state objects the onboarding
    /// story renders from.
    /// </summary>
    private sealed class OnboardingStory
    {
        public MainWindow owner = null!;
        public string directory = null!;

        /// <summary>
        /// The cast assumes the named element is a TextBlock.
        /// </summary>
        internal TextBlock StatusText() => (TextBlock)PreviewElement(owner.GateHost, "OnboardingStoryStatus");

        /// <summary>
        /// The nested onboarding object is stamped with the window's current storyEpoch, along with
        /// the given busy, turn and output values.
        /// </summary>
        internal JsonObject StoryState(bool recording, bool busy, int turn, string output = "") => new()
        {
            ["recording"] = recording,
            ["level"] = 0.05,
            ["held_ms"] = 900,
            ["onboarding"] = new JsonObject
            {
                ["epoch"] = owner.storyEpoch,
                ["busy"] = busy,
                ["turn"] = turn,
                ["output"] = output
            }
        };
    }
}
