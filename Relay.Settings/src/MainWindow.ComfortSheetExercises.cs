/*
 * Runs comfort sheets through automated layout and behaviour checks, and also holds the state
 * object that live sheets use plus small account and stand command wrappers.
 * ExerciseComfortSheetAsync starts a sheet through a caller-supplied open delegate and waits for
 * activeComfortSheet to load. It then asserts size, padding and focus-border rules, runs an
 * optional per-sheet exercise, saves a preview and clicks Cancel. The feedback, memory-fact and
 * short-window exercises and SubmitStateProbe plug into that exercise slot. ComfortSheetState
 * keeps the dialog, primary button and scroll viewer together, so submission, dismissal and
 * resizing all read the same dismissed and sending flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Storage;
using Windows.System;
using Windows.UI;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>
    /// The open task starts before polling and is awaited after Cancel and again in finally, so a
    /// failed assertion still hides the dialog and lets open() finish. Polling allows 40 × 25 ms ≈
    /// 1 s for the dialog to load, and the extra 150 ms wait lets layout settle before anything is
    /// measured.
    /// </summary>
    async Task ExerciseComfortSheetAsync(string directory, Func<Task> open, string name, Func<Grid, Task>? exercise = null)
    {
        var pending = open();
        try
        {
            for (var attempt = 0; attempt < 40 && activeComfortSheet?.IsLoaded != true; attempt++) await Task.Delay(25);
            Assert(activeComfortSheet?.IsLoaded ?? false, name + " opens the real dialog");
            await Task.Delay(150);
            var surface = (Grid)activeComfortSheet!.Content;
            surface.UpdateLayout();
            // The 46 px slack sits just inside the 48 px that ComfortSheetState.Fit takes off the
            // root size; for example, an 800 × 600 root allows a surface of at most 754 × 554.
            Assert(surface.ActualWidth <= Root.XamlRoot.Size.Width - 46 && surface.ActualHeight <= Root.XamlRoot.Size.Height - 46, name + " fits viewport");
            // The cast only checks that an element found under that name is a ScrollViewer. A
            // different type throws InvalidCastException, while a missing element gives null and
            // passes.
            _ = (ScrollViewer?)PreviewElement(surface, "ComfortSheetScroll");
            // Only visible, laid-out text boxes are checked. Each must sit at least 19 px inside
            // both sides of the surface, and is then focused so its template border is read in the
            // focused state.
            foreach (var field in Descendants<TextBox>(surface).Where(field => field.Visibility == Visibility.Visible && field.ActualWidth > 0 && field.ActualHeight > 0))
            {
                var origin = field.TransformToVisual(surface).TransformPoint(default);
                Assert(origin.X >= 19 && origin.X + field.ActualWidth <= surface.ActualWidth - 19, name + " field right and left borders remain inside content padding");
                field.Focus(FocusState.Programmatic);
                await Task.Delay(25);
                var border = PreviewElement(field, "BorderElement") as Border;
                Assert(border != null && border.BorderThickness == new Thickness(1), name + " uniform focused field border");
            }
            // Cancel is fetched first because its position drives the footer check and it is
            // clicked at the end to close the sheet; the null-forgiving cast throws if it is
            // absent.
            var cancel = (Button)PreviewElement(surface, "ComfortSheetCancel")!;
            foreach (var button in Descendants<Button>(surface).Where(button => button.Visibility == Visibility.Visible && button.ActualWidth > 0))
            {
                var origin = button.TransformToVisual(surface).TransformPoint(default);
                // A button may reach at most 1 px past the surface's right edge.
                Assert(origin.X >= 0 && origin.X + button.ActualWidth <= surface.ActualWidth + 1, name + " button fits width: " + button.Content?.ToString());
            }
            var footer = cancel.TransformToVisual(surface).TransformPoint(default);
            // The bottom of the Cancel button must end at least 16 px above the bottom of the
            // surface.
            Assert(footer.Y + cancel.ActualHeight <= surface.ActualHeight - 16, name + " footer is visible");
            if (exercise != null) await exercise(surface);
            await SaveSheetPreviewAsync(surface, directory, name);
            ClickButton(cancel);
            await pending;
        }
        finally
        {
            activeComfortSheet?.Hide();
            await pending;
        }
    }

    /// <summary>
    /// Expects a 560 × 400 surface within 2 px, then walks the form through empty, whitespace-only,
    /// title-only and filled states. The primary button must stay disabled, at opacity below 0.5,
    /// until both fields hold non-whitespace text. Each polling loop waits up to 20 × 25 ms for
    /// enabled and opacity to settle before asserting.
    /// </summary>
    async Task ExerciseFeedbackSheetAsync(Grid surface)
    {
        Assert(Math.Abs(surface.ActualWidth-560)<2&&Math.Abs(surface.ActualHeight-400)<2,"feedback matches 560 x 400 Mac geometry");
        var title=(TextBox)PreviewElement(surface,"FeedbackTitle")!;
        var detail=(TextBox)PreviewElement(surface,"FeedbackDetail")!;
        var primary=(Button)PreviewElement(surface,"ComfortSheetPrimary")!;
        Assert(!primary.IsEnabled&&primary.Opacity<0.5,$"empty feedback visibly disabled (enabled={primary.IsEnabled}, opacity={primary.Opacity})");
        title.Text=" ";detail.Text="\n";await Task.Delay(30);Assert(!primary.IsEnabled,"whitespace cannot submit");
        title.Text="边框与布局反馈";await Task.Delay(30);Assert(!primary.IsEnabled,"both fields required");
        detail.Text="多行内容\n第二行";await Task.Delay(30);
        for(var attempt=0;attempt<20&&(!primary.IsEnabled||primary.Opacity!=1);attempt++)await Task.Delay(25);
        Assert(primary.IsEnabled&&primary.Opacity==1,$"valid feedback enables submission (enabled={primary.IsEnabled}, opacity={primary.Opacity})");
        // Pins the limits at 200 characters for the title and 10,000 for the detail.
        Assert(title.MaxLength==200&&detail.MaxLength==10_000,"feedback respects server limits");
        // Clearing both fields and refocusing the title checks that the disabled appearance comes
        // back, not just IsEnabled.
        title.Text=string.Empty;detail.Text=string.Empty;title.Focus(FocusState.Programmatic);
        for(var attempt=0;attempt<20&&(primary.IsEnabled||primary.Opacity>=0.5);attempt++)await Task.Delay(25);
        Assert(!primary.IsEnabled&&primary.Opacity<0.5,"clearing a valid form restores disabled appearance");
    }

    /// <summary>
    /// Expects exactly two laid-out text boxes, the first multiline and the second single-line. It
    /// fills them and focuses the first, so the preview saved afterwards shows a filled, focused
    /// form.
    /// </summary>
    Task ExerciseMemoryFactSheet(Grid surface)
    {
        var fields = Descendants<TextBox>(surface).Where(field => field.ActualWidth > 0).ToArray();
        Assert(fields.Length == 2, "memory fact has content and optional note fields");
        Assert(fields[0].AcceptsReturn && !fields[1].AcceptsReturn, "memory fact content is multiline, the note stays one line");
        fields[0].Text = "13000000000";
        fields[1].Text = "工作电话";
        fields[0].Focus(FocusState.Programmatic);
        surface.UpdateLayout();
        return Task.CompletedTask;
    }

    /// <summary>
    /// A ScrollableHeight above zero means the form content overflowed into the scroll viewer.
    /// </summary>
    Task ExerciseShortWindowSheet(Grid surface)
    {
        var scroll = (ScrollViewer)PreviewElement(surface, "ComfortSheetScroll")!;
        Assert(scroll.ScrollableHeight > 0, "short window scrolls form and keeps footer reachable");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens a sheet whose submit delegate returns a caller-held TaskCompletionSource, so the test
    /// decides when the request finishes. ExerciseAsync clicks submit, checks there was exactly one
    /// call and that the button and scroll viewer are disabled while the request is pending. It
    /// then makes the form invalid and completes with false. The sheet must stay open with the
    /// button disabled, which matches the revalidation in ComfortSheetState.SubmitAsync's finally
    /// block.
    /// </summary>
    private sealed class SubmitStateProbe
    {
        readonly MainWindow owner;
        readonly Button primary;
        readonly TaskCompletionSource<bool> completion;
        int calls;
        bool valid;

        public SubmitStateProbe(MainWindow owner, Button primary, TaskCompletionSource<bool> completion, bool valid)
        {
            this.owner = owner;
            this.primary = primary;
            this.completion = completion;
            this.valid = valid;
        }

        public async Task OpenAsync()
        {
            // Passes a fresh text box as content and the probe's own Submit and IsValid as
            // callbacks.
            await owner.ComfortSheetAsync("提交状态", "", new TextBox(), "提交", primary, Submit, IsValid, 520, double.NaN);
        }

        Task<bool> Submit()
        {
            // calls counts invocations, so a double submit would show as a value above 1.
            calls++;
            return completion.Task;
        }

        bool IsValid() => valid;

        public async Task ExerciseAsync(Grid surface)
        {
            ClickButton(primary);
            await Task.Delay(30);
            owner.Assert(calls == 1 && !primary.IsEnabled && !((ScrollViewer)PreviewElement(surface, "ComfortSheetScroll")!).IsEnabled, "in-flight request disables form and submission");
            valid = false;
            completion.SetResult(false);
            await Task.Delay(50);
            owner.Assert(owner.activeComfortSheet != null && !primary.IsEnabled, "failed submit stays open and revalidates");
        }
    }

    /// <summary>
    /// The glyph comes from RelaySymbolGlyph with a fallback code point, and only visible icons
    /// count.
    /// </summary>
    static List<FontIcon> VisibleBadgeIcons(Grid surface) =>
        PreviewDescendants<FontIcon>(surface).Where(icon => icon.Glyph == RelaySymbolGlyph("app.badge", "\uE945") && icon.Visibility == Visibility.Visible).ToList();

    /// <summary>
    /// Images with no source or with zero opacity are left out.
    /// </summary>
    static List<Image> VisibleImages(Grid surface) =>
        PreviewDescendants<Image>(surface).Where(image => image.Opacity > 0 && image.Source != null).ToList();

    /// <summary>
    /// Only a SolidColorBrush can match; any other brush type gives false.
    /// </summary>
    static bool UsesAccent(TextBlock text, Color accent) => text.Foreground is SolidColorBrush brush && brush.Color == accent;

    /// <summary>
    /// Shared state for one open sheet. OnClosing sets dismissed, and SubmitAsync checks it both
    /// before and after awaiting submit. A request that finishes after the dialog closed therefore
    /// leaves the button disabled and never sets submitted. sending blocks re-entry from repeated
    /// clicks while a request is in flight.
    /// </summary>
    private sealed class ComfortSheetState
    {
        public ContentDialog dialog = null!;
        public bool dismissed;
        public bool sending;
        public Button primary = null!;
        public Func<bool>? canSubmit;
        public Func<Task<bool>>? submit;
        public ScrollViewer scroll = null!;
        public bool submitted;
        public MainWindow owner = null!;
        public Grid shell = null!;
        public double width;
        public double height;

        public Task Dismiss()
        {
            dialog.Hide();
            return Task.CompletedTask;
        }

        public async Task SubmitAsync()
        {
            // Any one of dismissed, in flight, a disabled button or canSubmit returning false
            // stops the call; a null canSubmit counts as valid.
            if (dismissed || sending || !primary.IsEnabled || canSubmit?.Invoke() == false) return;
            if (submit != null)
            {
                // Disabling the button and scroll viewer freezes the form during the await. The
                // finally block re-enables scrolling and recomputes the button from canSubmit, so
                // a submit that returns false keeps the dialog open with freshly validated state.
                sending = true;
                primary.IsEnabled = false;
                scroll.IsEnabled = false;
                try
                {
                    if (!await submit() || dismissed) return;
                }
                finally
                {
                    sending = false;
                    scroll.IsEnabled = true;
                    primary.IsEnabled = !dismissed && (canSubmit?.Invoke() ?? true);
                }
            }
            // Reached either with no submit delegate, or after submit returned true while the
            // dialog was still open.
            submitted = true;
            dialog.Hide();
        }

        /// <summary>
        /// Declared async void because it is an event handler; the guards in SubmitAsync decide
        /// whether anything happens.
        /// </summary>
        public async void OnPrimaryClick(object sender, RoutedEventArgs args) => await SubmitAsync();

        public void OnKeyDown(object sender, KeyRoutedEventArgs args)
        {
            // Escape hides the dialog without setting submitted, and is marked handled so it does
            // not travel further.
            if (args.Key == VirtualKey.Escape)
            {
                dialog.Hide();
                args.Handled = true;
            }
        }

        /// <summary>
        /// Every Hide, whether from submit, Cancel or Escape, passes through Closing and so sets
        /// dismissed.
        /// </summary>
        public void OnClosing(ContentDialog sender, ContentDialogClosingEventArgs args) => dismissed = true;

        /// <summary>
        /// Keeps a 24 px margin on each side. Width is the requested width capped at root width −
        /// 48, so 560 in a 500-wide root gives 452. MaxHeight is root height − 48, and an explicit
        /// height is capped by it. A NaN height stays NaN so the shell sizes to its content. The
        /// Max(0, …) calls prevent negative sizes in a tiny root.
        /// </summary>
        public void Fit()
        {
            var size = owner.Root.XamlRoot.Size;
            shell.Width = Math.Min(width, Math.Max(0, size.Width - 48));
            shell.MaxHeight = Math.Max(0, size.Height - 48);
            shell.Height = double.IsNaN(height) ? double.NaN : Math.Min(height, shell.MaxHeight);
        }

        public void OnRootSizeChanged(object sender, SizeChangedEventArgs args) => Fit();
    }

    /// <summary>
    /// Passes null as the second argument, wraps an optional selection as a JSON string value and
    /// puts the core id last.
    /// </summary>
    Task StandCommandAsync(string core, string action, string? selection = null) =>
        CommandAsync(action, null, selection == null ? null : JsonValue.Create(selection), core);

    Task OpenStandAsync(string core) => StandCommandAsync(core, "q_stand_open");

    Task ReconnectStandAsync(string core) => StandCommandAsync(core, "q_stand_reconnect");

    Task CancelStandAsync(string core, string session) => StandCommandAsync(core, "q_stand_cancel", session);

    Task QueryStandAsync(string core) => StandCommandAsync(core, "q_stand_query");

    /// <summary>
    /// The selection is sent as session/id; for example, session s1 and id 7 become s1/7.
    /// </summary>
    Task SelectStandAsync(string core, string session, long id) => StandCommandAsync(core, "q_stand_select", session + "/" + id);

    Task ReloadAccountStatusAsync() => RefreshAccountStatusAsync(true);

    Task OpenRedeemPageAsync() => OpenAccountWebsiteAsync("redeem");

    Task OpenSupportPageAsync() => OpenAccountWebsiteAsync("support");

    async Task SendAccountFeedbackAsync(TextBlock feedbackSent)
    {
        // The sent notice is shown only when the sheet reports true; a cancelled sheet leaves it
        // as it was.
        if (await FeedbackSheetAsync("")) feedbackSent.Visibility = Visibility.Visible;
    }

    async Task OpenCommunityAsync()
    {
        // Preview runs never launch the external URI.
        if (preview) return;
        await Launcher.LaunchUriAsync(new Uri("https://community.example/invite"));
    }

    void ArrangeAccountColumns(Grid columns, Border right, SizeChangedEventArgs args)
    {
        // Below 650 px the second column collapses to zero width and the right card moves under
        // the left one, at column 0 and row 1, with spacing switched from columns to rows. At 650
        // px or more the card sits in column 1 of row 0.
        var narrow = args.NewSize.Width < 650;
        columns.ColumnDefinitions[1].Width = narrow ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
        columns.ColumnSpacing = narrow ? 0 : AccountCardSpacing;
        columns.RowSpacing = narrow ? AccountCardSpacing : 0;
        Grid.SetColumn(right, narrow ? 0 : 1);
        Grid.SetRow(right, narrow ? 1 : 0);
    }

    static byte[] BuildDiagnosticPackage(JsonObject snapshot) => DiagnosticPackage.Build(snapshot, null);

    /// <summary>
    /// Writes through StorageFile.Path, so the file needs a real file-system path.
    /// </summary>
    static void SaveDiagnosticPackage(StorageFile file, byte[] zip) => DiagnosticPackage.SaveAtomically(file.Path, zip);

    /// <summary>
    /// Expects the output directory at previewIndex + 1 in args.
    /// </summary>
    async void ExportPreviewFromArguments(string[] args, int previewIndex) => await ExportPreviewAsync(args[previewIndex + 1]);
}
