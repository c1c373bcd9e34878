// Code moved out of the build from src/MainWindow.11.xaml.cs, kept here (with the fault mends the README lists); the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    private static async Task SaveSheetPreviewAsync(FrameworkElement surface,
        string directory, string name)
    {
        surface.UpdateLayout();
        var size = new Windows.Foundation.Size(surface.ActualWidth, surface.ActualHeight);
        var target = new RenderTargetBitmap();
        await target.RenderAsync(surface, (int)Math.Ceiling(size.Width),
            (int)Math.Ceiling(size.Height));
        var pixels = await target.GetPixelsAsync();
        var folder = await StorageFolder.GetFolderFromPathAsync(directory);
        var file = await folder.CreateFileAsync(name + ".png", CreationCollisionOption.ReplaceExisting);
        using var stream = await file.OpenAsync(FileAccessMode.ReadWrite);
        var encoder = await BitmapEncoder.CreateAsync(
            BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            (uint)target.PixelWidth, (uint)target.PixelHeight, 96, 96,
            pixels.ToArray());
        await encoder.FlushAsync();
    }

    private void QStandPairingSection()
    {
        var status = QBle?["stand_pairing"];
        var connected = QBleReady;
        var supported = Text(status, "support", "") == "supported";
        var phase = Count(status, "phase");
        var error = Count(status, "error");
        var pending = Flag(status, "pending");
        var active = Flag(status, "active");
        var busy = Flag(state, "busy") || Flag(QBle, "capturing")
            || Flag(QBle, "streaming") || Flag(QBle, "firmware_busy");
        var bound = false;
        var peerConnected = false;
        if (QBle?["accessories"] is JsonArray accessories)
            foreach (var accessory in accessories)
            {
                if (Count(accessory, "remote_type") != 2 || !Flag(accessory, "bound")) continue;
                bound = true;
                peerConnected = Flag(accessory, "connected");
            }

        var core = Text(QBle, "paired_address", "");
        var session = Text(status, "session", "");
        var unknown = Flag(status, "unknown");
        var recovering = Flag(status, "recovering");
        var content = new List<UIElement>();
        string stateKey;
        if (!connected) stateKey = "offline";
        else if (Text(status, "support", "") == "unsupported") stateKey = "unsupported";
        else if (recovering) stateKey = "recovering";
        else if (Flag(status, "cancelling")) stateKey = "cancelling";
        else if (Flag(status, "starting")) stateKey = "starting";
        else if (unknown) stateKey = "unknown";
        else if (!supported) stateKey = "checking";
        else stateKey = phase switch
        {
            1 => "searching",
            2 => "candidates",
            3 => "connecting",
            4 => "verifying",
            5 => "committing",
            6 => error == 0 ? "completed" : "failed",
            7 => "timeout",
            8 => "cancelled",
            9 => "failed",
            _ => peerConnected ? "connected" : bound ? "disconnected" : "unpaired",
        };
        var statusLabel = Label(L10n.T("win.q.stand." + stateKey), 12);
        statusLabel.Name = "QStandPairingStatus";
        content.Add(statusLabel);
        if (active && !recovering && Count(status, "remaining_seconds") > 0)
            content.Add(Label(L10n.F("win.q.stand.remaining",
                Count(status, "remaining_seconds")), 11.5, true));
        if (connected && supported && error > 0 && error <= 11)
            content.Add(QRecorderNotice(L10n.T("win.q.stand.error." + error), true));
        var open = Button(L10n.T(bound ? "win.q.stand.replace" : "win.q.stand.add"),
            PairStandAsync);
        open.Name = "QStandPairingOpen";
        open.IsEnabled = connected && !busy && Flag(status, "can_start");
        content.Add(QRecorderActions(open));
        if ((bound && !peerConnected) || recovering)
        {
            var reconnect = Button(L10n.T("win.q.stand.reconnect"), ReconnectStandAsync);
            reconnect.Name = "QStandPairingReconnect";
            reconnect.IsEnabled = connected && !busy && Flag(status, "can_reconnect");
            content.Add(QRecorderActions(reconnect));
        }
        if (connected && phase == 2 && !unknown && !recovering
            && status?["candidates"] is JsonArray candidates)
            foreach (var candidate in candidates)
            {
                var id = Count(candidate, "id");
                var address = Text(candidate, "address", "");
                var tail = address.Length >= 4 ? address[^4..] : address;
                var select = Button(L10n.F("win.q.stand.candidate", tail),
                    () => SelectStandCandidateAsync(id));
                select.Name = "QStandPairingCandidate" + id;
                select.IsEnabled = !busy && !pending && Flag(candidate, "pairable");
                content.Add(QRecorderActions(select));
            }
        if (connected && supported && !recovering && (active
            || (unknown && session != "0" && session.Length > 0)))
        {
            var cancel = Button(L10n.T("win.q.stand.cancel"), CancelPairingAsync);
            cancel.Name = "QStandPairingCancel";
            cancel.IsEnabled = !pending;
            content.Add(QRecorderActions(cancel));
        }
        if (connected && unknown && !pending)
            content.Add(QRecorderActions(Button(L10n.T("win.q.stand.check"),
                RefreshPairingStatusAsync)));
        if (connected && supported && !peerConnected)
            content.Add(Label(L10n.T("win.q.stand.instructions"), 11.5, true));
        if (active || phase == 7 || phase == 9)
            content.Add(new Expander
            {
                Header = L10n.T("win.q.stand.recoveryTitle"),
                Content = Label(L10n.T("win.q.stand.recoveryInstructions"), 11.5, true),
                HorizontalAlignment = HorizontalAlignment.Stretch,
            });
        Section(L10n.T("win.q.v4.remote.stand"), [.. content]);
    }
}
