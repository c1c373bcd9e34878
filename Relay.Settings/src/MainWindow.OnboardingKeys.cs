using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Relay.Settings;

public partial class MainWindow
{
    // Physical keys on the "other key" step. A side Ctrl or Shift waits for its release
    // (OnboardingKeyUp), so the first key of a chord is never taken on its own. While the custom
    // entry is capturing, any other supported key is chosen at once and an unsupported one shows
    // the warning.
    private async void OnboardingKeyDown(object sender, KeyRoutedEventArgs args)
    {
        // PreviewKeyDown and KeyDown both arrive here, and a held key repeats: only the first press counts.
        if (!onboardingPressedKeys.Add(args.Key)) return;
        if (!onboardingActive || keyChosen || !awaitingOtherKey) return;
        string? id = PressedTriggerId(args);
        if (id is not null && args.Key is VirtualKey.Shift or VirtualKey.Control or VirtualKey.RightShift
            or VirtualKey.LeftControl or VirtualKey.RightControl)
        {
            pendingSingleKey = capturingCustomKey || AlternativeKeys.Any(key => key.Item1 == id) ? id : null;
            args.Handled = pendingSingleKey is not null;
            return;
        }
        // Another key joining a held Ctrl or Shift makes a chord, so nothing is taken on release.
        pendingSingleKey = null;
        if (!capturingCustomKey) return;
        args.Handled = true;
        if (id is null)
        {
            otherKeyRejected = true;
            if (unsupportedKeyLabel is not null) unsupportedKeyLabel.Visibility = Visibility.Visible;
            return;
        }
        await ChooseKeyAsync(id);
    }
}
