// Member copies from src/MainWindow.18.2.xaml.cs that lose to their twins in the build; kept here unchanged, outside the build.
namespace Relay.Settings;

partial class MainWindow
{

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

        internal async void OnPrimaryClick(object b, RoutedEventArgs c) {
            await SubmitAsync();
        }

        internal void OnKeyDown(object b, KeyRoutedEventArgs args) {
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
            return x.Id == value;
        }
    }
}
