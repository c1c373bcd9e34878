// Code moved out of the build from src/MainWindow.18.2.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    /// <summary>
    /// Holds one open sheet's dialog, delegates, size caps and flags for the handlers below.
    /// dismissed, which OnClosing sets, stops any later or pending submit from acting.
    /// </summary>
    private sealed class ComfortSheetState {
        public ContentDialog dialog;
        public bool dismissed;
        public bool sending;
        public Button primary;
        public Func<bool> canSubmit;
        public Func<Task<bool>> submit;
        public ScrollViewer scroll;
        public bool submitted;
        public MainWindow window;
        public Grid shell;
        public double width;
        public double height;
        public ComfortSheetState() {
        }
        internal Task CancelAsync() {
            dialog.Hide();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns early when the sheet is closing, a submit is in flight, the button is off or
        /// validation fails. While submit runs, the button and the scroll are disabled. Afterwards
        /// the button follows canSubmit again (on when it is absent) unless the sheet was
        /// dismissed. A false result or a dismissal during the await returns without marking the
        /// sheet submitted or hiding it.
        /// </summary>
        internal async Task SubmitAsync() {
            if (dismissed || sending || !primary.IsEnabled ||
                canSubmit?.Invoke() == false)
                return;
            if (submit != null) {
                sending = true;
                primary.IsEnabled = false;
                scroll.IsEnabled = false;
                try {
                    if (!await submit() || dismissed)
                        return;
                }
                finally {
                    sending = false;
                    scroll.IsEnabled = true;
                    primary.IsEnabled = !dismissed && (canSubmit?.Invoke() ?? true);
                }
            }
            submitted = true;
            dialog.Hide();
        }

        /// <summary>
        /// async void lets this serve as a Click handler; all the work happens in SubmitAsync.
        /// </summary>
        internal async void OnPrimaryClick(object b, RoutedEventArgs c) {
            await SubmitAsync();
        }

        internal void OnKeyDown(object b, KeyRoutedEventArgs args) {
            // Escape hides the sheet without submitting, so submitted stays false.
            if (args.Key == Windows.System.VirtualKey.Escape) {
                dialog.Hide();
                args.Handled = true;
            }
        }

        internal void OnClosing(ContentDialog b, ContentDialogClosingEventArgs c) {
            dismissed = true;
        }

        internal void UpdateSize() {
            var size = window.Root.XamlRoot.Size;
            // Keeps a 24-pixel margin on each side and never goes negative. A 500×400 root with
            // width 520 gives a width of 452 and a MaxHeight of 352. A NaN height leaves the
            // height automatic; any other height is capped by MaxHeight.
            shell.Width = Math.Min(width, Math.Max(0, size.Width - 48));
            shell.MaxHeight = Math.Max(0, size.Height - 48);
            shell.Height = double.IsNaN(height) ? double.NaN :
                Math.Min(height, shell.MaxHeight);
        }

        internal void OnRootSizeChanged(object sender, SizeChangedEventArgs args) {
            UpdateSize();
        }
    }

    private sealed class ChoiceMatch {
        public string value;
        public ChoiceMatch() {
        }
        internal bool Matches(Choice x) {
            // Matches on Id alone and ignores Name.
            return x.Id == value;
        }
    }
}

partial class MainWindow
{
    private sealed class ComfortSheetSubmitProbe {
        public Button primary;
        public int calls;
        public TaskCompletionSource<bool> completion;
        public bool valid;
        public fd owner;
        public Func<Task<bool>> submitHandler;
        public Func<bool> canSubmitHandler;
        public ComfortSheetSubmitProbe() {
        }
        internal async Task OpenSheetAsync() {
            await owner.ara.aqj.ComfortSheetAsync("提交状态", "", new TextBox(), "提交", primary,
                submitHandler ??= SubmitAsync, canSubmitHandler ??= CanSubmit, 520, double.NaN);
        }

        internal Task<bool> SubmitAsync() {
            calls++;
            return completion.Task;
        }

        internal bool CanSubmit() {
            return valid;
        }

        /// <summary>
        /// While completion is pending, the check expects exactly one submit call and both the
        /// button and the scroll disabled. Completing with false after setting valid to false
        /// should leave the sheet active with the button still off, because SubmitAsync's finally
        /// block reads canSubmit again.
        /// </summary>
        internal async Task VerifyAsync(Grid surface) {
            MainWindow.rt(primary);
            await Task.Delay(30);
            owner.ard(
                calls == 1 &&
                !primary.IsEnabled &&
                !((ScrollViewer)PreviewElement(surface, "ComfortSheetScroll")).IsEnabled,
                "in-flight request disables form and submission");
            valid = false;
            completion.SetResult(false);
            await Task.Delay(50);
            owner.ard(
                owner.ara.aqj.activeComfortSheet != null &&
                !primary.IsEnabled,
                "failed submit stays open and revalidates");
        }
    }
}
