/*
 * Builds the Relay Q system-firmware section from the JSON status in QBle, or passes the same
 * derived values to QFirmwareFocus when focused. Raw fields are read through Count, Flag and Text
 * and combined with FirmwareViewPolicy into a presentation error, busy and permission flags, and
 * one status line. Those values are then rendered as stacked panels of labels, progress bars and
 * buttons, and each button only sends a named command through CommandAsync. Each call creates new
 * controls, so the two fields this code writes, qFirmwareCommitted and qFirmwareOptionsExpanded,
 * are what carry over from one render to the next.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Relay.Settings;

public partial class MainWindow
{
    /// <summary>
    /// Everything is recomputed from QBle on every call; qFirmwareCommitted is updated before the
    /// focused early return, so both views see the same latched commit state.
    /// </summary>
    private void QFirmwareSection(bool focused = false)
    {
        var phase = (int)Count(QBle, "firmware_phase");
        var state = Count(QBle, "firmware_state");
        var systemAvailable = Flag(QBle, "firmware_system_available");
        var systemState = Count(QBle, "firmware_system_state");
        var systemAuthorized = Flag(QBle, "firmware_system_authorized");
        var systemActions = Count(QBle, "firmware_system_actions");
        var coreConnected = Flag(QBle, "firmware_connected");
        var busy = Flag(QBle, "firmware_busy");
        var confirmingDock = Flag(QBle, "firmware_confirming_dock");
        var fetching = Flag(QBle, "firmware_fetching");
        var error = Count(QBle, "firmware_error");
        // Folds the system-update state, authorization, block code and raw error into one code
        // that drives the waitDock, confirmDock and waitIdle overrides and the developer DFU line
        // below.
        var presentationError = FirmwareViewPolicy.PresentationError(
            systemAvailable,
            systemState,
            systemAuthorized,
            Count(QBle, "firmware_system_block"),
            error);
        // Only code 45 can mean waiting for idle, and then only while the device has no status
        // yet, is capturing or streaming, or has a nonzero pending count.
        var queryWaiting = presentationError == 45 && (
            !Flag(QBle, "has_status") ||
            Flag(QBle, "capturing") ||
            Flag(QBle, "streaming") ||
            Count(QBle, "pending") != 0);
        var total = Count(QBle, "firmware_size");
        // Cancellation is only considered on the system path; without it systemCancelling is false
        // and pause, abort and status fall back to the local policy.
        var systemCancelling = systemAvailable && FirmwareViewPolicy.IsSystemCancelling(
            systemState,
            systemAuthorized,
            systemActions);
        var accessories = QBle?["accessories"] as JsonArray;
        var physicalGripAttached = Flag(QBle, "physical_grip_attached");
        // The grip counts as connected only when a physical grip is attached and some accessory of
        // remote type 1 is both bound and connected.
        var gripConnected = physicalGripAttached && accessories != null &&
            accessories.Any(item => Count(item, "remote_type") == 1 &&
                Flag(item, "bound") && Flag(item, "connected"));
        // Tri-state: null when accessories is absent, there is no bound accessory of remote type
        // 2, or its connected value is missing or not a JSON boolean; otherwise that boolean. The
        // first bound match wins.
        var standConnected = accessories?
            .FirstOrDefault(item => Count(item, "remote_type") == 2 &&
                Flag(item, "bound"))?["connected"] is JsonValue standValue &&
            standValue.TryGetValue<bool>(out var standIsConnected)
            ? standIsConnected
            : (bool?)null;
        // For this check the core only counts as connected when QBleReady is also true.
        var waitingForStand = systemAvailable && FirmwareViewPolicy.IsWaitingForStand(
            coreConnected && QBleReady,
            gripConnected,
            standConnected,
            systemState,
            systemAuthorized,
            Count(QBle, "firmware_system_active_target"),
            Count(QBle, "firmware_system_included_mask"),
            Count(QBle, "firmware_system_applicable_mask"),
            Count(QBle, "firmware_system_confirmed_mask"),
            error,
            Count(QBle, "firmware_system_block"));
        var policy = new FirmwareViewPolicy(phase, state, error, total, coreConnected, busy, fetching,
            systemCancelling);
        var blocked = Flag(QBle?["stand_pairing"], "blocks_other_operations");
        // On the system path states 1 through 6 count as busy, so 0 and 7 do not; without the
        // system path the local policy decides.
        var systemBusy = systemAvailable
            ? systemState >= 1 && systemState <= 6
            : policy.Active;
        // Checking is refused while stand pairing blocks other operations or an update is busy.
        var canCheck = policy.CanStart &&
            !blocked && !systemBusy;
        // Unlike checking, a local package may still be chosen while the system path is busy, as
        // long as that update is not yet authorized.
        var canInstall = policy.CanStart && !blocked &&
            (!systemBusy || (systemAvailable && !systemAuthorized));
        // Keeps the byte counter within the known size: with total 100000, a reported 120000 shows
        // as 100000 and a negative value as 0; when total is zero or negative the result is always
        // 0.
        var visibleReceived = Math.Clamp(Count(QBle, "firmware_received"), 0, Math.Max(0, total));
        var canPause = systemAvailable
            ? !systemCancelling && !systemAuthorized && phase == 2 &&
                busy && !fetching
            : policy.CanPause;
        // Abort needs either the system actions bit with value 8 or dock confirmation in phase 3,
        // and is never offered while cancelling, disconnected or fetching.
        var canAbort = !systemCancelling && coreConnected && !fetching &&
            ((systemAvailable && (systemActions & 8) != 0) ||
             (confirmingDock && phase == 3));
        var systemTarget = QFirmwareDisplayVersion(
            Text(QBle, "firmware_system_version"),
            Text(QBle, "firmware_system_build_version"));
        // The system target version doubles as the current version only once the system state
        // reaches 7.
        var systemCurrentVersion = systemAvailable && systemState == 7 ? systemTarget : "";
        var deviceVersion = QFirmwareDisplayVersion(
            Text(QBle, "firmware_version"),
            Text(QBle, "firmware_build_version"));
        var selectedVersion = Text(QBle, "firmware_selected_system_version");
        var showInstallVersion = deviceVersion.Length > 0 && !systemBusy;
        // Phase 5 with error 39 reads as pending rather than waiting; 0 and any unlisted phase
        // read as ready.
        var phaseCode = phase switch
        {
            1 => "checking",
            2 => "transferring",
            3 => "verifying",
            4 => "restarting",
            5 => error == 39 ? "pending" : "waiting",
            6 => "paused",
            7 => "confirmed",
            8 => "failed",
            9 => "cancelled",
            _ => "ready",
        };
        // Earlier tests win: a failed query outranks everything, then waiting on the query, the
        // phase-5 pending result, fetching, low power (error 13), and a disconnected device in
        // phase 0 or 1, before the plain phase text.
        var displayPhase = policy.QueryFailed
            ? L10n.T("win.q.firmware.queryFailed")
            : policy.QueryWaiting
            ? QFirmwareCopy(coreConnected ? "status.checking" : "connectionRequired")
            : phase == 5 && error == 39
            ? QFirmwareCopy("status.pending")
            : fetching
            ? QFirmwareCopy("status.preparing")
            : error == 13
            ? L10n.T("settings.firmware.lowPower")
            : !coreConnected && phase is 0 or 1
            ? QFirmwareCopy("connectionRequired")
            : QFirmwareCopy("status." + phaseCode);
        // These overrides replace the text above in this order; cancellation applies even while
        // fetching, the others only when not fetching.
        if (systemCancelling)
        {
            displayPhase = QFirmwareCopy("status.cancelling");
        }
        else if (!fetching && policy.PartialSystemUnsupported)
        {
            displayPhase = QFirmwareCopy("status.partialUnsupported");
        }
        else if (!fetching && presentationError == 40)
        {
            displayPhase = QFirmwareCopy("status.waitDock");
        }
        else if (!fetching && (presentationError == 41 ||
            confirmingDock))
        {
            displayPhase = QFirmwareCopy("status.confirmDock");
        }
        else if (!fetching && queryWaiting)
        {
            displayPhase = QFirmwareCopy("status.waitIdle");
        }
        else if (!fetching && waitingForStand)
        {
            displayPhase = QFirmwareCopy("status.waitStand");
        }
        else if (!fetching && !systemAvailable && total > 0 && coreConnected &&
            error == 0)
        {
            displayPhase = QFirmwareCopy("status.bootstrap");
        }
        // The flag is derived from its own previous value, so it persists in the field across
        // renders.
        qFirmwareCommitted = FirmwareViewPolicy.Committed(qFirmwareCommitted, phase, systemAvailable,
            systemState, systemAuthorized);
        // Once committed, an active phase from 1 to 5 shows install-progress text instead, unless
        // a cancel, unsupported, dock or waitIdle message must stay visible; the stand wait is
        // passed into the key choice rather than kept.
        if (qFirmwareCommitted && phase >= 1 && phase <= 5 && !fetching &&
            !systemCancelling && !policy.PartialSystemUnsupported && !confirmingDock &&
            !queryWaiting && presentationError != 41 &&
            presentationError != 40)
        {
            displayPhase = L10n.T(FirmwareViewPolicy.InstallStatusKey(coreConnected,
                Count(QBle, "firmware_system_active_target"), waitingForStand));
        }
        // The focused view reuses every value computed above and builds none of the layout below.
        if (focused)
        {
            QFirmwareFocus(policy, presentationError, queryWaiting, waitingForStand, confirmingDock,
                systemAuthorized, canCheck, canPause, canAbort, blocked, deviceVersion,
                selectedVersion, systemTarget, displayPhase);
            return;
        }
        var layout = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Spacing = 16,
            Padding = new Microsoft.UI.Xaml.Thickness(0, 12, 0, 12),
        };
        layout.Children.Add(Label(QFirmwareCopy("systemHint"), 12, true));
        var systemUpdate = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 8 };
        if (coreConnected)
        {
            var title = Label(QFirmwareCopy("systemTitle"), 15, false);
            title.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
            systemUpdate.Children.Add(title);
            systemUpdate.Children.Add(Label(QFirmwareCopy("currentVersion") + "  " +
                (systemCurrentVersion.Length > 0 ? systemCurrentVersion : QFirmwareCopy("systemVersionUnknown")),
                12, true));
            // A selected version is shown as the target only while the package size is known and
            // the phase is neither confirmed (7) nor cancelled (9); otherwise a busy system path
            // shows its own target.
            if (selectedVersion.Length > 0 && total > 0 && phase != 7 &&
                phase != 9)
            {
                systemUpdate.Children.Add(Label(QFirmwareCopy("systemTargetVersion") + "  " + selectedVersion,
                    12, true));
            }
            else if (systemAvailable && systemBusy)
            {
                systemUpdate.Children.Add(Label(QFirmwareCopy("systemTargetVersion") + "  " + systemTarget,
                    12, true));
            }
        }
        var status = Label(displayPhase, 13, false);
        status.Name = "QFirmwareStatus";
        status.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
        // Failure, a failed query and low power use the danger brush and the confirmed phase the
        // accent brush, but neither applies while fetching.
        if (!fetching && (policy.QueryFailed ||
            phase == 8 ||
            error == 13))
            status.Foreground = ThemeBrush("RelayDangerBrush");
        else if (!fetching && phase == 7)
            status.Foreground = ThemeBrush("RelayAccentBrush");
        systemUpdate.Children.Add(status);
        if (phase == 2 && total > 0)
        {
            // The percent is floored: 40000 of 100000 bytes gives 40 and 99999 of 100000 gives 99,
            // so 100 only appears once every byte is counted.
            var percent = Math.Floor((double)visibleReceived / total * 100d);
            var transferProgress = new Microsoft.UI.Xaml.Controls.ProgressBar
            {
                Name = "QFirmwareTransferProgress",
                Minimum = 0,
                Maximum = 100,
                Value = percent,
                Height = 5,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            };
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(transferProgress,
                QFirmwareCopy("status.transferring"));
            systemUpdate.Children.Add(transferProgress);
            systemUpdate.Children.Add(Label(
                percent.ToString("0") + "%  ·  " + QFirmwareBytes(visibleReceived) + " / " +
                QFirmwareBytes(total), 12, true));
        }
        else if (fetching ||
            (coreConnected && (phase == 1 ||
             phase == 4 ||
             phase == 3)) ||
            (phase == 2 && total <= 0))
        {
            systemUpdate.Children.Add(new Microsoft.UI.Xaml.Controls.ProgressBar
            {
                Name = "QFirmwareWorking",
                IsIndeterminate = true,
                Height = 5,
            });
        }
        if (showInstallVersion)
        {
            systemUpdate.Children.Add(Label(QFirmwareCopy("availableVersion") + "  " + deviceVersion,
                13, false));
            var notes = Text(QBle, "firmware_notes");
            if (!string.IsNullOrWhiteSpace(notes))
            {
                systemUpdate.Children.Add(Label(notes, 12, true));
            }
        }
        QAddManualFirmwareNotes(systemUpdate);
        var message = Text(QBle, "firmware_message");
        if (message.Length > 0)
        {
            // Any message other than the localized already-current text is passed with the flag
            // set.
            systemUpdate.Children.Add(QRecorderNotice(message,
                message != L10n.T("settings.firmware.current")));
        }
        layout.Children.Add(systemUpdate);
        if (QDeveloper)
        {
            layout.Children.Add(QFirmwareComponentVersions(coreConnected && QBleReady, accessories));
        }
        // Check and install are left out entirely, not just disabled, while the update is busy.
        if (!systemBusy)
        {
            var primaryActions = new Microsoft.UI.Xaml.Controls.StackPanel
            {
                Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
                Spacing = 8,
            };
            // Inspection is requested instead of a check when the policy needs info or the device
            // reports no version.
            var needsInfo = policy.NeedsInfo || Text(QBle, "firmware_device_version").Length == 0;
            var checkLabel = policy.QueryFailed
                ? L10n.T("win.q.firmware.retryInfo")
                : QFirmwareCopy(needsInfo ? "action.inspect" : "check");
            Task CheckOrInspect()
            {
                return needsInfo
                    ? CommandAsync("q_firmware_inspect", "target", JsonValue.Create(4)!)
                    : CommandAsync("q_firmware_check");
            }
            // With an update offered, install becomes the primary button and check becomes a
            // normal button placed after it.
            var checkButton = showInstallVersion ? Button(checkLabel, CheckOrInspect) :
                DirectoryPrimaryButton(checkLabel, CheckOrInspect);
            // Controls named here are looked up by name through PreviewElement in the UI evidence
            // checks.
            checkButton.Name = "QFirmwareCheck";
            checkButton.IsEnabled = canCheck;
            if (showInstallVersion)
            {
                var installButton = DirectoryPrimaryButton(QFirmwareCopy("install"), () => CommandAsync("q_firmware_download"));
                installButton.Name = "QFirmwareInstall";
                // Install uses the same enablement as check, not canInstall.
                installButton.IsEnabled = canCheck;
                primaryActions.Children.Add(installButton);
            }
            primaryActions.Children.Add(checkButton);
            layout.Children.Add(primaryActions);
        }
        var operationActions = new Microsoft.UI.Xaml.Controls.StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 8,
        };
        if (canPause)
        {
            var pauseButton = Button(QFirmwareCopy("pause"), () => CommandAsync("q_firmware_pause"));
            pauseButton.Name = "QFirmwarePause";
            operationActions.Children.Add(pauseButton);
        }
        // Resume is never shown once the system update is authorized; when shown, it is only
        // enabled while connected, not fetching and not blocked by stand pairing.
        if (policy.ShowResume && !systemAuthorized)
        {
            var resumeButton = Button(QFirmwareCopy("resume"), () => CommandAsync("q_firmware_resume"));
            resumeButton.Name = "QFirmwareResume";
            resumeButton.IsEnabled = coreConnected && !fetching && !blocked;
            operationActions.Children.Add(resumeButton);
        }
        if (canAbort)
        {
            var abortButton = Button(QFirmwareCopy("cancel"), () => CommandAsync("q_firmware_abort"));
            abortButton.Name = "QFirmwareCancel";
            operationActions.Children.Add(abortButton);
        }
        // An empty action row is left out so no blank gap appears.
        if (operationActions.Children.Count > 0)
        {
            layout.Children.Add(operationActions);
        }
        layout.Children.Add(Label(L10n.T("settings.firmware.powerRequirement"), 11.5, true));
        var fileActions = new Microsoft.UI.Xaml.Controls.StackPanel { Spacing = 12 };
        // A cancelled picker yields null and sends nothing; otherwise the chosen .bin or .zip path
        // goes to q_firmware_prepare.
        var localButton = Button(QFirmwareCopy("open"), async () =>
        {
            var path = await PickOpenFile(L10n.T("pick.firmware.header"),
                L10n.T("pick.firmware.title"), ["*.bin", "*.zip"]);
            if (path is null)
            {
                return;
            }
            await CommandAsync("q_firmware_prepare", "path", JsonValue.Create(path)!);
        });
        localButton.Name = "QFirmwareOpen";
        localButton.IsEnabled = canInstall;
        // The local package button is built and enabled either way, but it is only added in
        // developer mode.
        if (QDeveloper)
        {
            fileActions.Children.Add(localButton);
        }
        if (policy.ShowSavedResume)
        {
            var resumeFileButton = Button(QFirmwareCopy("resume"), () => CommandAsync("q_firmware_resume"));
            resumeFileButton.Name = "QFirmwareSavedResume";
            resumeFileButton.IsEnabled = coreConnected && !fetching && !blocked;
            fileActions.Children.Add(resumeFileButton);
        }
        // Diagnostics are support-only. Consumers need the human status above,
        // never raw DFU identifiers or a synthetic terminal error number.
        if (QDeveloper && (total > 0 || error != 0))
        {
            fileActions.Children.Add(Label(QFirmwareCopy("details"), 12, false));
            if (total > 0)
            {
                fileActions.Children.Add(Label(
                    L10n.F("win.q.firmware.progressSaved", Count(QBle, "firmware_received"), total,
                        Count(QBle, "firmware_durable")), 11.5, true));
            }
            // Code 41 is hidden unless the phase is failed (8); codes print as four hex digits, so
            // 23 becomes DFU 0x0017.
            if (presentationError != 0 &&
                (presentationError != 41 || phase == 8))
            {
                fileActions.Children.Add(QMono("DFU 0x" + presentationError.ToString("X4")));
            }
        }
        var options = new Microsoft.UI.Xaml.Controls.Expander
        {
            Name = "QFirmwareOptions",
            Header = QFirmwareCopy("moreOptions"),
            Content = fileActions,
            IsExpanded = qFirmwareOptionsExpanded,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
        };
        // The expander state is kept in the field, so a rebuilt section reopens the way the user
        // left it.
        options.Expanding += (_, _) => qFirmwareOptionsExpanded = true;
        options.Collapsed += (_, _) => qFirmwareOptionsExpanded = false;
        // The expander is only added when it has content to show.
        if (fileActions.Children.Count > 0)
        {
            layout.Children.Add(options);
        }
        // History and manifest selection are always reachable after no-update,
        // failure, or restore even when every advanced install action is disabled.
        layout.Children.Add(QFirmwareHistoryButton());
        Section(QFirmwareCopy("systemTitle"), layout);
    }

    private Microsoft.UI.Xaml.Controls.StackPanel QFirmwareComponentVersions(
        bool coreConnected, JsonArray? accessories)
    {
        var section = new Microsoft.UI.Xaml.Controls.StackPanel { Name = "QFirmwareComponentVersions", Spacing = 6 };
        section.Children.Add(Label(QFirmwareCopy("componentVersions"), 12, true));
        // Targets 1 to 3 are core, grip and stand; accessories are matched by remote type target
        // minus one, so the grip is type 1 and the stand type 2. The core needs only
        // coreConnected, and the grip here does not require physical_grip_attached.
        for (var target = 1; target <= 3; target++)
        {
            var connected = coreConnected && (target == 1 ||
                (accessories?.Any(item => Count(item, "remote_type") == target - 1 &&
                    Flag(item, "bound") && Flag(item, "connected")) ?? false));
            var key = target == 1 ? "core" : target == 2 ? "grip" : "stand";
            // A version is only read for a connected component; an offline component shows the
            // offline copy, and a connected one with no reported version shows the unknown copy.
            var reported = connected ? Text(QBle, "firmware_" + key + "_version") : "";
            var version = reported.Length > 0
                ? reported
                : QFirmwareCopy(connected ? "componentVersionUnknown" : "componentVersionOffline");
            // The name takes the remaining width in column 0 and the version sits in the
            // auto-sized column 1.
            var row = new Microsoft.UI.Xaml.Controls.Grid { ColumnSpacing = 16 };
            row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
            {
                Width = new Microsoft.UI.Xaml.GridLength(1, Microsoft.UI.Xaml.GridUnitType.Star),
            });
            row.ColumnDefinitions.Add(new Microsoft.UI.Xaml.Controls.ColumnDefinition
            {
                Width = Microsoft.UI.Xaml.GridLength.Auto,
            });
            row.Children.Add(Label(QFirmwareDeviceName(target), 12, false));
            var value = Label(version, 12, true);
            value.Name = "QFirmwareComponentVersion" + target;
            Microsoft.UI.Xaml.Controls.Grid.SetColumn(value, 1);
            row.Children.Add(value);
            section.Children.Add(row);
        }
        section.Children.Add(Label(QFirmwareCopy("componentVersionHint"), 11.5, true));
        return section;
    }

    private Microsoft.UI.Xaml.Controls.Button QFirmwareHistoryButton()
    {
        var button = Button(QFirmwareCopy("history"), QFirmwareHistoryAsync);
        button.Name = "QFirmwareHistory";
        button.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left;
        return button;
    }
}
