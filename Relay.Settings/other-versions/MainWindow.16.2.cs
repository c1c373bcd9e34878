// Code moved out of the build from src/MainWindow.16.2.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    /// <summary>
    /// Destination defaults to an empty string, so a result that only carries an action can leave
    /// it out.
    /// </summary>
    private sealed record PlaybookResult(PlaybookAction Action, string Destination = "");
    private sealed record QCorePairingContext(
        string Account,
        string Core,
        string Token);

    /// <summary>
    /// Collects the keys of one chord: Press and Release are called once per key event, and
    /// Candidate is set only when the last held key goes up. Example: press Ctrl, press K, release
    /// K (Ctrl still held, nothing set), release Ctrl, and Candidate becomes what RecordedHotkey
    /// returned for Ctrl and K.
    /// </summary>
    private sealed class HotkeyRecorder
    {
        private readonly HashSet<string> pressed = [];
        private string? pending;

        public string? Candidate { get; private set; }
        public bool Rejected { get; private set; }

        public void Press(string key)
        {
            // A press with no keys held starts a new chord, so the previous Candidate and Rejected
            // are cleared first.
            if (pressed.Count == 0) { Candidate = null; Rejected = false; }
            // HashSet.Add returns false for a key that is already held, such as an auto-repeated
            // key down, so pending is recomputed only when the chord grows.
            if (pressed.Add(key)) pending = RecordedHotkey(pressed);
        }

        public void Release(string key)
        {
            if (!pressed.Remove(key) || pressed.Count != 0) return;
            // If RecordedHotkey returned null for the chord, Candidate becomes null and the
            // attempt is marked Rejected.
            Candidate = pending; Rejected = Candidate == null;
        }

        public void Reset()
        {
            pressed.Clear(); pending = Candidate = null; Rejected = false;
        }

        /// <summary>
        /// Unlike Reset, this keeps Candidate and Rejected, so an accepted chord survives while the
        /// held keys and the unfinished chord are dropped.
        /// </summary>
        public void CancelPending()
        {
            pressed.Clear(); pending = null;
        }
    }

    /// <summary>
    /// Centers the ContentElement and PlaceholderTextContentPresenter template parts vertically
    /// once the template is applied; a template that lacks either part skips it through the pattern
    /// check.
    /// </summary>
    private sealed class SingleLineTextBox : TextBox
    {
        protected override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (GetTemplateChild("ContentElement") is FrameworkElement content)
                content.VerticalAlignment = VerticalAlignment.Center;
            if (GetTemplateChild("PlaceholderTextContentPresenter") is FrameworkElement placeholder)
                placeholder.VerticalAlignment = VerticalAlignment.Center;
        }
    }

    private void OnThemeChanged(FrameworkElement _, object __)
    {
        Render();
    }

    private async void OnTimerTick(object _, object __)
    {
        await RefreshAsync();
    }

    private void OnQBatteryTimerTick(object _, object __)
    {
        RefreshQBatteryDisplay();
    }

    private async void OnActivated(object _, WindowActivatedEventArgs __)
    {
        await RefreshAsync();
    }

    /// <summary>
    /// Ends onboarding, marks the window closed, cancels the pairing dialog and stops both timers
    /// so that no further refresh or battery ticks run.
    /// </summary>
    private void OnClosed(object _, WindowEventArgs __)
    {
        if (onboardingActive) EndOnboarding();
        closed = true;
        CancelQCorePairingDialog();
        timer.Stop();
        qBatteryTimer.Stop();
    }

    private void OnLoaded(object _, RoutedEventArgs __)
    {
        Render();
    }

    /// <summary>
    /// Walks the whole visual tree below parent: each node adds 1 when it is a ToggleSwitch whose
    /// automation name equals the localized live-text title, plus the counts from all of its
    /// children.
    /// </summary>
    internal static int CountLiveTextToggles(DependencyObject parent) =>
        (parent is ToggleSwitch toggle && AutomationProperties.GetName(toggle) == L10n.T("settings.general.liveText.title") ? 1 : 0)
        + Enumerable.Range(0, VisualTreeHelper.GetChildrenCount(parent)).Sum(i => CountLiveTextToggles(VisualTreeHelper.GetChild(parent, i)));

    /// <summary>
    /// Yields in pre-order: the element itself first when it is a T, then each child's subtree in
    /// child index order.
    /// </summary>
    internal static IEnumerable<T> Descendants<T>(DependencyObject element)
        where T : DependencyObject
    {
        if (element is T match) yield return match;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            foreach (var child in Descendants<T>(VisualTreeHelper.GetChild(element, i)))
                yield return child;
    }

    /// <summary>
    /// The stand-pairing flags follow phase: active for 1 to 5, can_start and can_reconnect for 0
    /// or 6 and up. Example: phase 3 gives active true and both can flags false.
    /// </summary>
    internal static JsonObject StandPairingDevice(
        int phase = 0, bool bound = false, bool connected = false)
    {
        return new JsonObject
        {
            ["link"] = "connected",
            ["readiness"] = "ready",
            ["paired_address"] = "112233445566",
            ["accessories"] = new JsonArray(new JsonObject
            {
                ["remote_type"] = 2, ["bound"] = bound, ["connected"] = connected
            }),
            ["stand_pairing"] = new JsonObject
            {
                ["support"] = "supported",
                ["phase"] = phase,
                ["session"] = "7",
                ["active"] = phase is >= 1 and <= 5,
                ["can_start"] = phase is >= 6 or 0,
                ["can_reconnect"] = phase is >= 6 or 0,
                ["remaining_seconds"] = 45,
                ["candidates"] = new JsonArray(
                    new JsonObject
                    {
                        ["id"] = 1,
                        ["address"] = "AABBCCDDEEFF",
                        ["pairable"] = true
                    },
                    new JsonObject
                    {
                        ["id"] = 2,
                        ["address"] = "AABBCCDD0011",
                        ["pairable"] = true
                    })
            }
        };
    }
}

partial class MainWindow
{

    partial class PlaybookSession
    {
        /// <summary>
        /// These members take their values from the primary constructor parameters declared on the
        /// other PlaybookSession partial.
        /// </summary>
        public ContentDialog Dialog { get; } = dialog;
        public Button BackButton { get; } = backButton;
        public Button CloseButton { get; } = closeButton;
        public PlaybookDemo? Demo { get; private set; }
        public int BackCount { get; private set; }
        public Exception? InspectionError { get; set; }
        private readonly MainWindow owner = owner;
        private readonly JsonNode home = home;
        private readonly Func<string, string, string> labels = labels;
        private readonly bool animateDemo = animateDemo;
        private double libraryOffset;
    }
}

partial class MainWindow
{

    private sealed partial class PlaybookSession(
        MainWindow owner, ContentDialog dialog, JsonNode home,
        Func<string, string, string> labels,
        Button backButton, Button closeButton, bool animateDemo) : IDisposable
    {
    }
}
