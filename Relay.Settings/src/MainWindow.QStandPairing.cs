/*
 * Saves a rendered element as a PNG and builds the settings section for stand pairing.
 * SaveSheetPreviewAsync lays out the element, renders it at the display's scale within a size cap,
 * and writes it to disk. QStandPairingSection reads the QBle stand_pairing object and its
 * accessories. It picks one status key, then adds the buttons, candidate list, notices and
 * recovery help that fit that status. Every action button calls an async stand command with the
 * paired core address. Whether each button is enabled depends on readiness, busy flags and the
 * can_* flags in the phase.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Relay.Settings;
public partial class MainWindow {

    /// <summary>
    /// Output size is capped at 760×1600 DIPs, then scaled to pixels. At scale 1.5, an 800×500
    /// element gives 760×500, which is 1140×750 pixels at 144 DPI.
    /// </summary>
    private static async Task SaveSheetPreviewAsync(FrameworkElement surface, string directory, string name) {
        surface.UpdateLayout();
        // A short wait lets pending layout and rendering settle before capture.
        await Task.Delay(100);
        Windows.Foundation.Size size = surface.DesiredSize;
        double scale = surface.XamlRoot.RasterizationScale;
        double width = Math.Min(Math.Ceiling(size.Width), 760);
        double height = Math.Min(Math.Ceiling(size.Height), 1600);
        RenderTargetBitmap bitmap = new();
        await bitmap.RenderAsync(surface, (int)Math.Ceiling(width * scale),
            (int)Math.Ceiling(height * scale));
        IBuffer buffer = await bitmap.GetPixelsAsync();
        InMemoryRandomAccessStream stream = new();
        BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, (uint)bitmap.PixelWidth,
            (uint)bitmap.PixelHeight, 96 * scale, 96 * scale, buffer.ToArray());
        await encoder.FlushAsync();
        using var input = stream.AsStreamForRead();
        // FileMode.Create overwrites an existing PNG of the same name.
        using var output = new FileStream(Path.Combine(directory, name + ".png"), FileMode.Create);
        await input.CopyToAsync(output);
    }

    private void QStandPairingSection() {
        JsonNode? phase = QBle?["stand_pairing"];
        bool ready = QBleReady;
        bool supported = Text(phase, "support", "") == "supported";
        long value = Count(phase, "phase");
        long error = Count(phase, "error");
        bool active = Flag(phase, "active"), pending = Flag(phase, "pending"), unknown = Flag(phase, "unknown"), recovering = Flag(phase, "recovering");
        bool bound = false, connected = false;
        // Only accessories with remote_type 2 count as a stand. connected comes from the last
        // bound one found.
        if (QBle?["accessories"] is JsonArray accessories)
            foreach (JsonNode? accessory in accessories)
                if (Count(accessory, "remote_type") == 2 && Flag(accessory, "bound")) {bound = true; connected = Flag(accessory, "connected");}
        // Any capture, stream, firmware work or global busy state blocks starting or reconnecting.
        bool busy = Flag(state, "busy") || Flag(QBle, "capturing") || Flag(QBle, "streaming") || Flag(QBle, "firmware_busy");
        string core = Text(QBle, "paired_address", ""), session = Text(phase, "session", "");
        List<UIElement> rows = new(); string key;
        // The first match wins. Offline, unsupported, recovering, cancelling, starting and unknown
        // all override the phase number. Support not yet "supported" gives "checking". Phases 1–9
        // map to fixed keys, and any other phase falls back to the connection state. For example,
        // phase 6 with error 3 gives "failed".
        key = !ready ? "offline" : Text(phase, "support", "") == "unsupported" ? "unsupported" : recovering ? "recovering" : Flag(phase, "cancelling") ? "cancelling" : Flag(phase, "starting") ? "starting" : unknown ? "unknown" :
            !supported ? "checking" : value switch {1 => "searching", 2 => "candidates", 3 => "connecting", 4 => "verifying", 5 => "committing", 6 => error == 0 ? "completed" : "failed",
                7 => "timeout", 8 => "cancelled", 9 => "failed", _ => connected ? "connected" : bound ? "disconnected" : "unpaired"};
        TextBlock label = Label(L10n.T("win.q.stand." + key), 12); label.Name = "QStandPairingStatus"; rows.Add(label);
        // The countdown shows only while a pairing is active, not recovering, and has time left.
        if (active && !recovering && Count(phase, "remaining_seconds") > 0)
            rows.Add(Label(L10n.F("win.q.stand.remaining", Count(phase, "remaining_seconds")), 11.5, true));
        // Only error codes 1 through 11 have a localized notice.
        if (ready && supported && error > 0 && error <= 11) rows.Add(QRecorderNotice(L10n.T("win.q.stand.error." + error), true));
        // A bound stand turns the button into "replace".
        Button open = Button(L10n.T(bound ? "win.q.stand.replace" : "win.q.stand.add"), () => OpenStandAsync(core));
        open.Name = "QStandPairingOpen"; open.IsEnabled = ready && !busy && Flag(phase, "can_start");
        rows.Add(QRecorderActions(open));
        // Reconnect appears for a bound stand that is disconnected, or during recovery.
        if ((bound && !connected) || recovering) { Button reconnect = Button(L10n.T("win.q.stand.reconnect"),
            () => ReconnectStandAsync(core)); reconnect.Name = "QStandPairingReconnect"; reconnect.IsEnabled = ready && !busy && Flag(phase, "can_reconnect"); rows.Add(QRecorderActions(reconnect));}
        // Candidates are listed only in phase 2, when the phase is neither unknown nor recovering.
        if (ready && value == 2 && !unknown && !recovering && phase?["candidates"] is JsonArray candidates) foreach (JsonNode? candidate in candidates) {
            // Each candidate is labelled by the last four characters of its address, or the whole
            // address if it is shorter.
            string address = Text(candidate, "address", ""), last = address.Length >= 4 ? address.Substring(address.Length - 4) : address; long id = Count(candidate, "id");
            Button choose = Button(L10n.F("win.q.stand.candidate", last), () => SelectStandAsync(core, session, id));
            // A candidate can be chosen only if it is pairable and no other request is pending.
            choose.Name = "QStandPairingCandidate" + id; choose.IsEnabled = !busy && !pending && Flag(candidate, "pairable");
            rows.Add(QRecorderActions(choose));
        }
        if (ready && supported && !recovering) {
            // An unknown phase can still be cancelled if it has a real session, meaning one that
            // is non-empty and not "0".
            bool canCancel = active || (unknown && session != "0" && session.Length > 0);
            if (canCancel) {
                 Button cancel = Button(L10n.T("win.q.stand.cancel"), () => CancelStandAsync(core, session));
                 cancel.Name = "QStandPairingCancel"; cancel.IsEnabled = !pending; rows.Add(QRecorderActions(cancel));
            }
        }
        if (ready && unknown && !pending) rows.Add(QRecorderActions(Button(L10n.T("win.q.stand.check"), () => QueryStandAsync(core))));
        if (ready && supported && !connected)
            rows.Add(Label(L10n.T("win.q.stand.instructions"), 11.5, true));
        // Recovery help shows while a pairing is active, and after timeout (7) or failure (9).
        if (active || value == 7 || value == 9) rows.Add(new Expander { Header = L10n.T("win.q.stand.recoveryTitle"),
            Content = Label(L10n.T("win.q.stand.recoveryInstructions"), 11.5, true), HorizontalAlignment = HorizontalAlignment.Stretch});
        Section(L10n.T("win.q.v4.remote.stand"), rows.ToArray());
    }
}
