/*
 * Builds the recorder's firmware update page from the `QBle` JSON state and a
 * `FirmwareViewPolicy`. It first picks one screen from a priority chain, then adds that screen's
 * heading, progress, step row and buttons, and hands everything to `QGuideColumns`. The fields
 * `qFirmwareExpected`, `qFirmwareSubmitted`, `qFirmwareFollowed` and `qFirmwareTarget` carry the
 * user's request from one render to the next. The start button records the request, and a later
 * render that sees live progress marks it as followed. Known-progress rows publish their bar and
 * percentage label through fields so `RefreshQFirmwarePercentage` can update them between renders.
 * The file also bands signal strength and orders pairing candidates.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Storage;
using WinRT;

namespace Relay.Settings;

public partial class MainWindow
{
    /// <summary>
    /// Each call builds a fresh control tree and gives it to QGuideColumns, which appends it to
    /// Page. Its only lasting effects are on the qFirmware fields. Nothing in this method sets
    /// qFirmwareFollowed back to false; only DownloadAsync and ChangeQView do that.
    /// </summary>
    private void QFirmwareFocus(FirmwareViewPolicy policy, long error, bool waitingForAudio, bool waitingForStand, bool confirmingDock, bool authorized, bool canStart, bool canPause, bool canCancel, bool pairingBusy, string offer, string selectedVersion, string systemVersion, string statusText)
    {
        // Any sign of live progress marks the update as followed: an ongoing state, or a package
        // in phases 1–6.
        if (QFirmwareOngoing || policy.HasPackage && policy.Phase >= 1 && policy.Phase <= 6) qFirmwareFollowed = true;
        // The report briefly predates this process's staging, and the
        // replacement process may inherit that stale report. Once followed, its
        // live upgrade/error identity outranks the matching pre-submit report.
        if (qFirmwareFollowed && !qFirmwareSubmitted) qFirmwareExpected = "";

        // The selected version wins over the system version. Once the update is followed, the last
        // non-empty value is kept in qFirmwareTarget, so a later empty report does not blank it.
        string reportedTarget = selectedVersion.Length > 0 ? selectedVersion : systemVersion;
        if (qFirmwareFollowed && reportedTarget.Length > 0) qFirmwareTarget = reportedTarget;
        // Target priority runs from the version the start button recorded, to the remembered
        // target once followed, to the current offer. Example: with offer "2.1", not submitted and
        // not followed, the target is "2.1".
        string target = qFirmwareExpected.Length > 0 ? qFirmwareExpected : qFirmwareFollowed ? qFirmwareTarget : offer;
        string message = Text(QBle, "firmware_message");
        // The report counts as current when nothing is expected or the system version equals the
        // expected string. It also counts when the expected string has no " · Build " part and the
        // bare system version matches. Example: expected "1.4" matches a reported "1.4", but an
        // expected value that carries a build part needs an exact systemVersion match.
        bool systemReportCurrent = qFirmwareExpected.Length == 0 || systemVersion == qFirmwareExpected ||
            (!qFirmwareExpected.Contains(" · Build ") && Text(QBle, "firmware_system_version") == qFirmwareExpected);
        // The first true condition wins, so order is priority: cancelling beats everything, then a
        // submitted fetch, a submitted unfollowed request with a message, and an unfollowed offer.
        // Phase 7 is Done only if followed, available, in state 7 and current. Otherwise a
        // followed phase 7 or any phase 8 fails. Errors 40, 13 and 41 select Dock, LowPower and
        // ConfirmDock. Example: followed, uncommitted, phase 2 with a package gives Transfer;
        // phase 5 gives Wait.
        QUpdateScreen screen = policy.Cancelling ? QUpdateScreen.Cancelling :
            qFirmwareSubmitted && policy.Fetching ? QUpdateScreen.Download :
            qFirmwareSubmitted && !qFirmwareFollowed && message.Length > 0 ? QUpdateScreen.Failed :
            !qFirmwareFollowed && !qFirmwareSubmitted && offer.Length > 0 ? QUpdateScreen.Ready :
            policy.Phase == 7 && qFirmwareFollowed && Flag(QBle, "firmware_system_available") && Count(QBle, "firmware_system_state") == 7 && systemReportCurrent ? QUpdateScreen.Done :
            policy.Phase == 7 && qFirmwareFollowed || policy.Phase == 8 ? QUpdateScreen.Failed :
            policy.QueryFailed || policy.PartialSystemUnsupported ? QUpdateScreen.Failed :
            !qFirmwareFollowed ? QUpdateScreen.Ready :
            error == 40 ? QUpdateScreen.Dock :
            error == 13 ? QUpdateScreen.LowPower :
            waitingForAudio ? QUpdateScreen.Idle :
            qFirmwareCommitted && policy.Phase is >= 1 and <= 5 ? QUpdateScreen.Install :
            confirmingDock || error == 41 ? QUpdateScreen.ConfirmDock :
            policy.Phase is >= 1 and <= 3 && (policy.HasPackage || QFirmwareOngoing) ? QUpdateScreen.Transfer :
            policy.Phase is 1 or 5 ? QUpdateScreen.Wait :
            policy.Phase == 6 ? QUpdateScreen.Pause :
            QFirmwareOngoing ? QUpdateScreen.Wait :
            QUpdateScreen.Ready;
        // Cleared so screens without a determinate bar leave no stale targets for percentage
        // refreshes; QFirmwareProgress sets them again when progress is known.
        qFirmwareBar = null;
        qFirmwarePercentage = null;
        var body = new StackPanel { Name = "QFirmwareBody", Spacing = 12 };
        // Bottom row passed as the footer: column 0 holds the quiet actions panel, and the
        // auto-width column 1 holds only the cancel button.
        var grid = new Grid { MinHeight = 36, ColumnSpacing = 14 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var actionsPanel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
        grid.Children.Add(actionsPanel);
        // Resume is offered only when the policy allows it and the link is connected, not
        // fetching, not authorized and not busy pairing.
        bool showResume = policy.ShowResume && !authorized && policy.Connected && !policy.Fetching && !pairingBusy;
        // Low-emphasis button: transparent background, no border, secondary text colour, tight
        // padding.
        Button Quiet(string key, Func<Task> action)
        {
            var button = Button(Fw(key), action);
            button.Padding = new(4, 6, 4, 6);
            button.Background = new SolidColorBrush(Colors.Transparent);
            button.BorderThickness = new(0);
            button.Foreground = ThemeBrush("RelaySecondaryTextBrush");
            return button;
        }
        Task CloseAccount()
        {
            // Remembers whether an update was still running when the user left. ShowQView then
            // goes home, and leaving Firmware resets the request fields in ChangeQView.
            qFirmwareDismissed = QFirmwareOngoing;
            ShowQView(QView.Home);
            return Task.CompletedTask;
        }
        void AddActions(Button main, Button? secondary = null)
        {
            StackPanel actions = new()
            {
                Orientation = Orientation.Horizontal, Spacing = 16,
                Margin = new(0, 8, 0, 0)
            };
            actions.Children.Add(main);
            if (secondary is not null) actions.Children.Add(secondary);
            body.Children.Add(actions);
        }
        // The title gets a success icon in an auto-width column only on Done. A blank lead adds
        // nothing, which the ConfirmDock and Cancelling case relies on by passing "".
        void Heading(string text, string lead)
        {
            TextBlock title = Label(text, 26);
            title.Name = "QFirmwareTitle";
            title.FontWeight = FontWeights.SemiBold;
            if (screen == QUpdateScreen.Done)
            {
                Grid row = new() { ColumnSpacing = 10 };
                row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                row.ColumnDefinitions.Add(new());
                row.Children.Add(new FontIcon
                {
                    Glyph = "\uE930", FontSize = 20,
                    Foreground = ThemeBrush("RelaySuccessBrush")
                });
                Grid.SetColumn(title, 1); row.Children.Add(title); body.Children.Add(row);
            }
            else body.Children.Add(title);
            if (!string.IsNullOrWhiteSpace(lead)) body.Children.Add(Label(lead, 15, true));
        }
        async Task Resume() => await CommandAsync("q_firmware_resume");
        async Task CheckAsync()
        {
            // Leaves the page before asking the device for a new check.
            await CloseAccount();
            await CommandAsync("q_firmware_check");
        }
        async Task DownloadAsync()
        {
            // Records the offered version as expected and marks it submitted before sending. While
            // submitted, QFirmwareFocus no longer clears the expected version, so a stale
            // pre-submit report cannot count as this request's result.
            qFirmwareExpected = offer;
            qFirmwareSubmitted = true;
            qFirmwareFollowed = false;
            await CommandAsync("q_firmware_download");
        }
        // Spinner plus status text for screens without a measurable bar. Each switch case adds
        // either this or a progress row, never both, so only one element is named QFirmwareStatus.
        void AccountNotice(string text)
        {
            Grid grid = new()
            {
                ColumnSpacing = 8, Margin = new(0, 4, 0, 0)
            };
            grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new());
            ProgressRing spinner = new()
                { IsActive = true, Width = 16, Height = 16,
                  Foreground = ThemeBrush("RelayAccentBrush") };
            grid.Children.Add(spinner);
            TextBlock note = Label(text, 13, true);
            note.Name = "QFirmwareStatus";
            Grid.SetColumn(note, 1); grid.Children.Add(note);
            body.Children.Add(grid);
        }
        async Task QFirmwarePause() => await CommandAsync("q_firmware_pause");
        async Task QFirmwareCancel() => await CommandAsync("q_firmware_abort");
        async Task QFirmwareResume() => await CommandAsync("q_firmware_resume");
        switch (screen)
        {
            case QUpdateScreen.Ready:
                Heading(Fw("ready.title"), Text(QBle, "firmware_notes"));
                // The checklist reports ready only if every item is met. Start also needs canStart
                // and a non-empty offer.
                Border checklist = QFirmwareChecklist(out bool ready);
                body.Children.Add(checklist);
                body.Children.Add(Label(Fw("note"), 12, true));
                Button start = DirectoryPrimaryButton(Fw("start"), DownloadAsync);
                start.Name = "QFirmwareStart";
                start.IsEnabled = ready && canStart && offer.Length > 0;
                AddActions(start, Quiet("later", CloseAccount));
                break;
            case QUpdateScreen.Download:
            case QUpdateScreen.Transfer:
                Heading(Fw("working.title"), Fw("working.lead"));
                // Captions map as: Download shows downloading, Transfer in phase 3 shows
                // verifying, and other Transfer phases show transferring. The bar is determinate
                // only while transferring in phase 2 with a package. Steps index 0, 2 or 1 picks
                // download, verify or transfer.
                QFirmwareProgress(body, Fw(screen == QUpdateScreen.Download ? "status.downloading" : policy.Phase == 3 ? "status.verifying" : "status.transferring"), screen == QUpdateScreen.Transfer && policy.Phase == 2 && policy.HasPackage);
                body.Children.Add(QFirmwareSteps(screen == QUpdateScreen.Download ? 0 : policy.Phase == 3 ? 2 : 1));
                break;
            case QUpdateScreen.Install:
                Heading(Fw("installing.title"), Fw("installing.lead"));
                // Connected highlights the install step (3). Disconnected highlights restart (4),
                // since the device is expected to drop the link while rebooting.
                AccountNotice(QT(FirmwareViewPolicy.InstallStatusKey(policy.Connected, Count(QBle, "firmware_system_active_target"), waitingForStand)));
                body.Children.Add(QFirmwareSteps(policy.Connected ? 3 : 4));
                break;
            case QUpdateScreen.Wait:
                Heading(Fw("working.title"), Fw("working.lead"));
                // Wait always marks the transfer step current and tells connected from
                // reconnecting.
                AccountNotice(Fw(policy.Connected ? "status.waiting" : "status.reconnecting"));
                body.Children.Add(QFirmwareSteps(1));
                break;
            case QUpdateScreen.ConfirmDock:
            case QUpdateScreen.Cancelling:
                // The phase prompt above carries the user's next action; keep
                // this transition quiet instead of redundantly spelling it out.
                Heading(Fw("working.title"), "");
                AccountNotice(statusText);
                break;
            case QUpdateScreen.Dock:
            case QUpdateScreen.LowPower:
            case QUpdateScreen.Pause:
                // Dock has its own title and lead. LowPower and Pause share the paused title but
                // use different leads. The paused bar shows a value only with a package in phase 2
                // or 6.
                Heading(Fw(screen == QUpdateScreen.Dock ? "dock.title" : "paused.title"), Fw(screen == QUpdateScreen.Dock ? "dock.lead" : screen == QUpdateScreen.LowPower ? "lowPower.lead" : "paused.lead"));
                QFirmwareProgress(body, Fw("status.paused"), policy.HasPackage && policy.Phase is 2 or 6);
                break;
            case QUpdateScreen.Idle:
                Heading(Fw("idle.title"), Fw("idle.lead"));
                break;
            case QUpdateScreen.Done:
                Heading(Fw("done.title"), Fw("done.lead"));
                AddActions(DirectoryPrimaryButton(Fw("done.action"), CloseAccount));
                break;
            case QUpdateScreen.Failed:
                // When the policy reports a partial system as unsupported, the live status text
                // replaces the generic failure lead. The raw device message appears only in
                // developer mode.
                Heading(Fw("failed.title"), policy.PartialSystemUnsupported ? statusText : Fw("failed.lead"));
                if (QDeveloper && message.Length > 0) body.Children.Add(Label(message, 12, true));
                // Retry prefers resuming, then downloading the current offer again, then a refresh
                // command for the paired address. It is enabled when resume is allowed or a start
                // is possible.
                Button retry = DirectoryPrimaryButton(Fw("retry"), showResume ? QFirmwareResume : offer.Length > 0 ? DownloadAsync : () => CommandAsync("q_firmware_refresh", id: Text(QBle, "paired_address")));
                retry.IsEnabled = showResume || canStart;
                AddActions(retry, Quiet("close", CloseAccount));
                break;
        }
        QAddManualFirmwareNotes(body);
        // The resume button is appended below the body on in-progress screens, separate from the
        // footer row.
        if (showResume && screen is QUpdateScreen.Download or QUpdateScreen.Transfer or QUpdateScreen.Verify or QUpdateScreen.Install or QUpdateScreen.Wait)
        {
            Button resume = DirectoryPrimaryButton(Fw("resume"), QFirmwareResume);
            resume.Name = "QFirmwareResume";
            AddActions(resume);
        }
        // Dock, Done and Failed offer a quiet way back to settings in the footer.
        if (screen == QUpdateScreen.Dock || screen is QUpdateScreen.Done or QUpdateScreen.Failed)
        {
            Button back = Quiet("backToSettings", CloseAccount);
            back.Name = "QFirmwareBack";
            actionsPanel.Children.Add(back);
        }
        if (canPause)
        {
            Button pause = Quiet("pause", QFirmwarePause);
            pause.Name = "QFirmwarePause";
            actionsPanel.Children.Add(pause);
        }
        if (canCancel)
        {
            Button cancel = Quiet("cancel", QFirmwareCancel);
            cancel.Name = "QFirmwareCancel";
            // Cancel sits alone in the right-hand auto column, apart from the other quiet actions.
            Grid.SetColumn(cancel, 1);
            grid.Children.Add(cancel);
        }
        if (screen is QUpdateScreen.Ready or QUpdateScreen.Done)
            actionsPanel.Children.Add(QFirmwareHistoryButton());
        TextBlock header = Label(Fw("header"), 12, true);
        header.FontWeight = FontWeights.SemiBold;
        // Artwork follows the theme. The stage's breathing flag is on for every screen except
        // Ready, Done and Failed.
        QGuideColumns("QFirmwareFocus", header, body, grid,
            QDeviceStage("upright", 380, comfortTheme == "Dark", screen is not (QUpdateScreen.Ready or QUpdateScreen.Done
                or QUpdateScreen.Failed), true, "", default));
    }
    /// <summary>
    /// There is one requirement: the grip must be attached. The dock state is unknown (null) until
    /// BLE is ready and has a status. The grip image shows unless the grip is known to be detached,
    /// and ready is true only for a confirmed attachment. Example: with no status yet, docked is
    /// null, the grip image shows, "req.docked.no" is listed and ready is false.
    /// </summary>
    private Border QFirmwareChecklist(out bool ready)
    {
        var panel = new StackPanel { Spacing = 9 };
        bool ok = true;
        void Model(int icon, string model)
        {
            panel.Children.Add(new Image { Name = "QFirmwareModel" + icon, Source = QPng(model), Width = 20, Height = 20, HorizontalAlignment = HorizontalAlignment.Left, Stretch = Stretch.Uniform });
        }
        void Item(string text, bool met)
        {
            // Accumulates the result, so one unmet item makes the whole checklist not ready.
            ok &= met;
            panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Foreground = ThemeBrush("RelaySecondaryTextBrush") });
        }
        bool? docked = !QBleReady || !Flag(QBle, "has_status") ? null : QBle?["physical_grip_attached"]?.GetValue<bool>();
        Model(1, "core");
        if (docked != false) Model(2, "grip");
        Item(Fw(docked == true ? "req.docked.ok" : "req.docked.no"), docked == true);
        ready = ok;
        return new() { Name = "QFirmwareChecklist", CornerRadius = new(12), Background = ThemeBrush("RelayCardBrush"), Padding = new(14, 12, 14, 12), Child = panel };
    }
    /// <summary>
    /// With known progress, the bar is determinate and is stored in qFirmwareBar. A percentage
    /// label goes in the auto column, and RefreshQFirmwarePercentage fills it at once. Otherwise
    /// the bar spins indeterminately and the fields stay null as QFirmwareFocus left them. The
    /// caption also serves as the bar's accessible name.
    /// </summary>
    private void QFirmwareProgress(StackPanel body, string caption, bool known)
    {
        var row = new StackPanel { Spacing = 7, Margin = new(0, 8, 0, 0) };
        ProgressBar bar = new() { Name = "QFirmwareTransferProgress", Minimum = 0, Maximum = 100, IsIndeterminate = !known, Height = 5, Foreground = ThemeBrush("RelayAccentBrush") };
        AutomationProperties.SetName(bar, caption);
        row.Children.Add(bar);
        Grid footer = new() { ColumnSpacing = 8 };
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock text = Label(caption, 12.5, true);
        text.Name = "QFirmwareStatus";
        footer.Children.Add(text);
        if (known)
        {
            qFirmwareBar = bar;
            qFirmwarePercentage = Label("", 12.5, true);
            Grid.SetColumn(qFirmwarePercentage, 1);
            footer.Children.Add(qFirmwarePercentage);
            RefreshQFirmwarePercentage();
        }
        row.Children.Add(footer);
        body.Children.Add(row);
    }
    /// <summary>
    /// Five steps, each a dot plus a label. Earlier steps get a success dot, the current one an
    /// accent dot and semibold text, and later ones a divider dot and tertiary text. Example:
    /// current 2 marks download and transfer done, highlights verify, and dims install and restart.
    /// The last item has no right margin.
    /// </summary>
    private Panel QFirmwareSteps(int current)
    {
        WrappingPanel panel = new() { Name = "QFirmwareSteps", Margin = new(0, 10, 0, 0) };
        string[] steps = ["download", "transfer", "verify", "install", "restart"];
        for (int i = 0; i < steps.Length; i++)
        {
            StackPanel row = new()
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Margin = new(0, 0, i < steps.Length - 1 ? 16 : 0, 6)
            };
            TextBlock text = Label(Fw("step." + steps[i]), 12.5, i != current);
            if (i == current) text.FontWeight = FontWeights.SemiBold;
            if (i > current) text.Foreground = ThemeBrush("RelayTertiaryTextBrush");
            row.Children.Add(new Ellipse
            {
                Width = 7,
                Height = 7,
                VerticalAlignment = VerticalAlignment.Center,
                Fill = ThemeBrush(i < current ? "RelaySuccessBrush" : i == current ? "RelayAccentBrush" : "RelayDividerBrush")
            });
            row.Children.Add(text);
            panel.Children.Add(row);
        }
        return panel;
    }
    /// <summary>
    /// Sets the page margin and splits it into two equal columns. The left column stacks header
    /// (auto), body (star, top-aligned) and optional footer (auto), and the stage goes in column 1.
    /// </summary>
    private void QGuideColumns(string name, FrameworkElement header, StackPanel body, FrameworkElement footer, Grid stage)
    {
        Page.Margin = new(36, 8, 36, 24);
        Grid grid = new() { Name = name, ColumnSpacing = 32 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        Grid left = new() { RowSpacing = 0 };
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        left.RowDefinitions.Add(new RowDefinition());
        left.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        header.MinHeight = 30;
        left.Children.Add(header);
        body.VerticalAlignment = VerticalAlignment.Top;
        Grid.SetRow(body, 1);
        left.Children.Add(body);
        if (footer is not null)
        {
            Grid.SetRow(footer, 2);
            left.Children.Add(footer);
        }
        Grid.SetColumn(stage, 1);
        grid.Children.Add(left);
        grid.Children.Add(stage);
        Page.Children.Add(grid);
    }
    private bool QRepairBoot => Flag(QBle, "repair_boot");
    private bool QDeveloper => InternalFeatures && Flag(Config, "lab_relay_q_dev");
    /// <summary>
    /// Ongoing needs target 4 and either a system state of 1–6, or a selected system version with a
    /// firmware phase of 1–6.
    /// </summary>
    private bool QFirmwareOngoing => Count(QBle, "firmware_target") == 4 &&
        (Count(QBle, "firmware_system_state") is >= 1 and <= 6 ||
            (Text(QBle, "firmware_selected_system_version").Length > 0 &&
             Count(QBle, "firmware_phase") is >= 1 and <= 6));
    private bool QEntryDot => QRecorderAvailable && Flag(QBle, "whitelisted") && !QBlePaired && !Flag(Config, "q_entry_seen");
    private string QFirmwareOfferKey => QRecorderAvailable ? Text(QBle, "firmware_offer_key") : "";
    /// <summary>
    /// The dot shows while an offer key exists and differs from the key last saved as seen in
    /// Config.
    /// </summary>
    private bool QFirmwareDot => QFirmwareOfferKey.Length > 0 && QFirmwareOfferKey != Text(Config, "q_firmware_seen");
    private static string QT(string key) => L10n.Platformize(L10n.T(key));
    /// <summary>
    /// Bands the rssi into levels so small fluctuations do not change ordering or signatures. A
    /// non-negative value gives 0, below -78 gives 1, -78 to -67 gives 2, -66 to -56 gives 3, and
    /// -55 or above gives 4. Example: -60 is neither below -78 nor at least -55, but is at least
    /// -66, so it gives 3.
    /// </summary>
    private static int QSignalLevel(JsonNode? device)
    {
        long rssi = Count(device, "rssi");
        if (rssi >= 0) return 0;
        if (rssi < -78) return 1;
        if (rssi >= -55) return 4;
        return rssi >= -66 ? 3 : 2;
    }
    /// <summary>
    /// Strongest band first, with ties ordered by address (ordinal), so the list keeps a stable
    /// order while rssi wanders within a band.
    /// </summary>
    private IEnumerable<JsonNode?> QPairCandidates() =>
        ((QBle?["devices"] as JsonArray) ?? [])
        .OrderByDescending(QSignalLevel)
        .ThenBy(i => Text(i, "address"), StringComparer.Ordinal);
}
