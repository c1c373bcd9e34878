// Code moved out of the build from src/MainWindow.11.2.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    /// <summary>
    /// Builds the Relay Q page, and renders nothing when the recorder is unavailable. The migration
    /// notice appears only when the device is not paired but the config still holds a paired
    /// address. The paired state picks which row set is shown and whether the stand pairing section
    /// appears.
    /// </summary>
    private void QRecorder()
    {
        if (!QRecorderAvailable) return;
        Header("Relay Q");
        if (!QBlePaired && Text(Config, "ble_paired_address").Length > 0) Page.Children.Add(QRecorderNotice(L10n.T("win.q.migration")));
        Section(L10n.T("win.q.section.title"), (QBlePaired ? QPairedRecorderRows() : QUnpairedRecorderRows()).ToArray());
        if (QBlePaired) QStandPairingSection();
        QFirmwareSection();
        Section(L10n.T("win.q.v4.debug.status.title"), QDebugRows("debug_status", "win.q.v4.debug.status.empty").ToArray());
        Section(L10n.T("win.q.v4.debug.conformance.title"), QDebugRows("debug_conformance").ToArray());
        QSessionsSection();
        Section(L10n.T("win.q.log.title"), QDiagnosticsRows().ToArray());
    }
}
