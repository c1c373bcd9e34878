/*
 * Offers a dialog to repair a lost pairing with the core device, shown only when recovery is
 * possible, no such dialog is already up and no other popup is open on the window. The dialog and
 * its pairing context are kept in shared fields while it shows, and other code can set the
 * invalidated flag to cancel the outcome. After it closes, the user's choice is sent only if the
 * dialog really opened and the pairing context is still current.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation.Metadata;
using Windows.Graphics;
using Windows.UI;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow
{
    private async Task MaybeNotifyQCorePairingLossAsync(
        QCorePairingContext expected)
    {
        if (!CanRecoverQCorePairing(expected)
            || qCorePairingDialog != null
            || ((UIElement)Root).XamlRoot == null)
        {
            return;
        }
        if (VisualTreeHelper.GetOpenPopupsForXamlRoot(((UIElement)Root).XamlRoot)
            .Any(popup => popup.IsOpen))
        {
            return;
        }

        StackPanel body = new() { Spacing = 12 };
        // Prefixes the address with "name · " only when a paired name is known.
        string name = Text(QBle, "paired_name");
        body.Children.Add(Label(
            $"{(name.Length > 0 ? $"{name} · " : "")}{QBluetoothAddress(expected.Core)}", 12, true));
        TextBlock recovery = Label(
            L10n.T("win.q.repair.confirm.body"), 13);
        recovery.TextWrapping = TextWrapping.Wrap;
        body.Children.Add(recovery);
        if (Count(QBle, "pending") > 0)
        {
            body.Children.Add(QRecorderNotice(L10n.T("win.q.repair.confirm.pending"), true));
        }
        ContentDialog dialog = new()
        {
            Name = "QCorePairingRecoveryDialog",
            XamlRoot = ((UIElement)Root).XamlRoot,
            RequestedTheme = ((FrameworkElement)Root).ActualTheme,
            Title = L10n.T("win.q.repair.confirm.title"),
            Content = body,
            PrimaryButtonText = L10n.T("win.q.repair.action"),
            CloseButtonText = L10n.T("win.q.repair.later"),
            DefaultButton = ContentDialogButton.Close
        };
        qCorePairingDialog = dialog;
        qCorePairingDialogContext = expected;
        qCorePairingDialogInvalidated = false;
        bool opened = false;
        // Tells a dialog that really appeared apart from one whose ShowAsync returned or threw
        // without showing it.
        dialog.Opened += (_, _) => opened = true;
        try
        {
            bool start = await dialog.ShowAsync() == ContentDialogResult.Primary;
            // Checked again after the await, because the window or the pairing may have changed
            // while the dialog was open.
            if (!opened || qCorePairingDialogInvalidated || closed
                || expected != CurrentQCorePairingContext())
            {
                return;
            }
            // start is false for Later, so that choice is sent too.
            await SendQCorePairingRecoveryAsync(expected, start);
        }
        catch (Exception)
        {
            // Transient WinUI content or engine failures should not
            // permanently hide recovery.
            if (!opened)
            {
                qCorePairingPresented.Remove(expected);
            }
        }
        finally
        {
            // Clears the fields only if they still hold this dialog, so a newer dialog's state is
            // kept.
            if (ReferenceEquals(qCorePairingDialog, dialog))
            {
                qCorePairingDialog = null;
                qCorePairingDialogContext = null;
            }
        }
    }
}
