/*
 * Supplies sample JSON for plays and for a device with stand pairing, and renders the
 * stand-pairing section into Page so tests can check its buttons and status text. It also handles
 * window events: activation and timer ticks trigger refreshes, a theme change or load re-renders,
 * and closing tears down pairing, onboarding and both timers. HotkeyRecorder turns a chord of held
 * keys into one candidate hotkey when the last key is released. PlaybookSession builds a
 * borderless ContentDialog whose surface is clamped to the window size and kept in step through
 * the root's SizeChanged event.
 */
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using Windows.Foundation;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace Relay.Settings;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds a play with one app and an empty name, instructions and URL list.
    /// </summary>
    internal static JsonObject TestPlay(string id, string app) => new()
    {
        ["id"] = id, ["name"] = "", ["instructions"] = "", ["apps"] = new JsonArray(app), ["urls"] = new JsonArray()
    };

    /// <summary>
    /// Always yields the fallback text, whatever key is passed.
    /// </summary>
    internal static string FallbackLabel(string key, string fallback) => fallback;

    /// <summary>
    /// The flags follow phase: active is true for phases 1 to 5, and can_start and can_reconnect
    /// are true for 0 or 6 and up. So phase 3 gives active true and can_start false, while phase 6
    /// gives active false and can_start true.
    /// </summary>
    internal static JsonObject StandPairingDevice(int phase = 0, bool bound = false, bool connected = false) => new()
    {
        ["link"] = "connected",
        ["readiness"] = "ready",
        ["paired_address"] = "112233445566",
        ["accessories"] = new JsonArray(new JsonObject { ["remote_type"] = 2, ["bound"] = bound, ["connected"] = connected }),
        ["stand_pairing"] = new JsonObject
        {
            ["support"] = "supported",
            ["phase"] = phase,
            ["session"] = "7",
            ["active"] = phase is >= 1 and <= 5,
            ["can_start"] = phase == 0 || phase >= 6,
            ["can_reconnect"] = phase == 0 || phase >= 6,
            ["remaining_seconds"] = 45,
            ["candidates"] = new JsonArray(
                new JsonObject { ["id"] = 1, ["address"] = "AABBCCDDEEFF", ["pairable"] = true },
                new JsonObject { ["id"] = 2, ["address"] = "AABBCCDD0011", ["pairable"] = true })
        }
    };

    private void OnLabPreviewKeyDown(object sender, KeyRoutedEventArgs key)
    {
        // Escape acts only while the top-layout preview is on and lab is not already selected. The
        // flag is cleared before NavigateTo runs.
        if (key.Key != VirtualKey.Escape || !labTopLayoutPreview || selected == "lab")
            return;
        key.Handled = true;
        labTopLayoutPreview = false;
        NavigateTo("lab");
    }

    private void OnThemeChanged(FrameworkElement sender, object value)
    {
        // Rebuilds the whole page under the new theme.
        Render();
    }

    private async void OnTimerTick(object sender, object args)
    {
        await RefreshAsync();
    }

    private void OnQBatteryTimerTick(object sender, object e)
    {
        RefreshQBatteryDisplay();
    }

    private async void OnActivated(object _, WindowActivatedEventArgs e)
    {
        // Both CodeActivated and PointerActivated count as active. A refresh runs only if
        // qWindowActive is set after the update.
        SetQWindowActive(e.WindowActivationState != WindowActivationState.Deactivated);
        if (qWindowActive)
            await RefreshAsync();
    }

    private void OnClosed(object _, WindowEventArgs args)
    {
        // Teardown runs in this order: close the stage, return to Home, end pairing, and end
        // onboarding if it is active. Then closed is set, the pairing dialog is cancelled and both
        // timers stop, so no further tick calls RefreshAsync or RefreshQBatteryDisplay.
        CloseQStage();
        ChangeQView(QView.Home);
        EndQPair(true);
        if (onboardingActive)
            EndOnboarding();
        closed = true;
        CancelQCorePairingDialog();
        timer.Stop();
        qBatteryTimer.Stop();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Render();
    }

    /// <summary>
    /// A null or non-array node yields an empty array. Any element that is not a JSON string makes
    /// GetValue throw.
    /// </summary>
    internal static string[] StringArray(JsonNode node) => (node as JsonArray ?? []).Select(value => value.GetValue<string>()).ToArray();
    private sealed record QCorePairingContext(string Account, string Core, string Token);

    private sealed class SingleLineTextBox : TextBox
    {
        protected override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Each template part is centred only if the template contains a FrameworkElement with
            // that name.
            if (GetTemplateChild("ContentElement") is FrameworkElement content)
                content.VerticalAlignment = VerticalAlignment.Center;
            if (GetTemplateChild("PlaceholderTextContentPresenter") is FrameworkElement placeholder)
                placeholder.VerticalAlignment = VerticalAlignment.Center;
        }
    }

    /// <summary>
    /// Tracks the keys held down; the chord is committed only when every key is up.
    /// </summary>
    private sealed class HotkeyRecorder
    {
        private readonly HashSet<string> pressed = new(StringComparer.Ordinal);
        private string pending;
        public string Candidate { get; private set; }
        public bool Rejected { get; private set; }

        public void Press(string key)
        {
            // The first key of a new chord clears the previous candidate and rejection.
            if (pressed.Count == 0)
            {
                Candidate = null;
                Rejected = false;
            }

            // A repeated press of a held key is ignored, so pending is recomputed only when the
            // set grows. Pressing Ctrl and then K computes pending from {Ctrl, K}.
            if (pressed.Add(key))
                pending = RecordedHotkey(pressed);
        }

        public void Release(string key)
        {
            // Releasing an untracked key, or any key while others are still held, changes nothing.
            // Pending is never recomputed on release, so releasing K then Ctrl still commits the
            // {Ctrl, K} value.
            if (!pressed.Remove(key) || pressed.Count != 0)
                return;

            Candidate = pending;
            // Rejected marks a chord for which RecordedHotkey produced null.
            Rejected = Candidate == null;
        }

        public void Reset()
        {
            pressed.Clear();
            pending = Candidate = null;
            Rejected = false;
        }

        /// <summary>
        /// Unlike Reset, this keeps the committed Candidate and Rejected.
        /// </summary>
        public void CancelPending()
        {
            pressed.Clear();
            pending = null;
        }
    }

    private sealed record PlaybookResult(PlaybookAction Action, string Destination = "");

    private sealed partial class PlaybookSession : IDisposable
    {
        private readonly MainWindow owner;
        private readonly JsonNode home;
        private readonly Func<string, string, string> labels;
        private readonly bool animateDemo;
        private double libraryOffset;

        public ContentDialog Dialog { get; }
        public Button BackButton { get; }
        public Button CloseButton { get; }
        public PlaybookDemo Demo { get; private set; }
        public int BackCount { get; private set; }
        public Exception InspectionError { get; set; }
    }
}
