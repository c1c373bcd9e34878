/*
 * Turns a snapshot of a firmware update's phase, device state, error, package size and connection
 * flags into what the settings view shows and allows. The static helpers work from raw values
 * without an instance: whether a cancel is underway, whether the install is waiting on the stand,
 * whether the update counts as committed, which status text key to use and which error to display.
 * The instance properties combine the record's fields into button availability. Cancelling, Busy
 * and Fetching each block most actions. Many properties first check HasPackage.
 */
namespace Relay.Settings;

internal readonly record struct FirmwareViewPolicy(
    int Phase,
    long DeviceState,
    long Error,
    long Size,
    bool Connected,
    bool Busy,
    bool Fetching,
    bool Cancelling = false)
{
    /// <summary>
    /// True only in state 5, when not authorized and with bit 8 set in actions.
    /// </summary>
    public static bool IsSystemCancelling(long state, bool authorized, long actions) =>
        state == 5L && !authorized && (actions & 8) != 0;

    /// <summary>
    /// Every applicable bit must also be included, and bit 4 must be included. Bit 4 must be the
    /// only applicable bit not yet confirmed. For example, included 7, applicable 6 and confirmed 2
    /// give 6 &amp; ~2 = 4, so the result is true.
    /// </summary>
    public static bool IsWaitingForStand(
        bool coreReady,
        bool gripReady,
        bool? standConnected,
        long state,
        bool authorized,
        long activeTarget,
        long includedMask,
        long applicableMask,
        long confirmedMask,
        long error,
        long block) => coreReady && gripReady && standConnected == false && state == 5L && authorized &&
            (error is 0L or 24L) && (block is 0L or 24L) &&
            includedMask is >= 1L and <= 7L &&
            applicableMask is >= 1L and <= 7L &&
            confirmedMask is >= 0L and <= 7L &&
            (applicableMask & ~includedMask) == 0L &&
            (includedMask & 4) != 0 && (applicableMask & ~confirmedMask) == 4L &&
            activeTarget is 0L or 3L;

    /// <summary>
    /// Phase 4 or the available-system states return true, and the listed phases return false. Any
    /// other phase keeps the previous value `was`, so the caller must feed back the last result.
    /// </summary>
    public static bool Committed(bool was, int phase, bool systemAvailable, long state, bool authorized)
    {
        if (phase is 4 || systemAvailable && (state is 4L || authorized && state is 5L or 6L))
            return true;
        if (phase is 0 or 2 or 6 or 7 or 8 or 9)
            return false;
        return was;
    }

    /// <summary>
    /// The checks run in order: a lost connection wins over waiting for the stand, which wins over
    /// the target-specific key. Any unknown target gets the generic installing key.
    /// </summary>
    public static string InstallStatusKey(bool connected, long activeTarget, bool waitingForStand)
    {
        if (!connected) return "settings.relayQ.fw.status.restarting";
        if (waitingForStand) return "settings.relayQ.firmware.status.waitStand";
        return activeTarget switch
        {
            1 => "settings.relayQ.fw.status.installing.core",
            2 => "settings.relayQ.fw.status.installing.grip",
            3 => "settings.relayQ.fw.status.installing.stand",
            _ => "settings.relayQ.fw.status.installing",
        };
    }

    /// <summary>
    /// Reports 0 instead of raw errors 40, 41 or 45 only in authorized state 6 with no block.
    /// Otherwise rawError passes through.
    /// </summary>
    public static long PresentationError(
        bool systemAvailable,
        long state,
        bool authorized,
        long block,
        long rawError) =>
        systemAvailable && state == 6L && authorized && block == 0L &&
            rawError is >= 40L and <= 41L or 45L
        ? 0L
        : rawError;

    public bool HasPackage => Size > 0;
    public bool PartialSystemUnsupported => Error == 46;
    public bool QueryFailed => !HasPackage && Error != 0 && Phase is 5 or 6 or 8;
    public bool QueryWaiting => !HasPackage && Phase == 5;
    /// <summary>
    /// A package counts as unfinished for device states 1 to 7 and 9.
    /// </summary>
    public bool Unfinished => HasPackage && DeviceState is >= 1 and (<= 7 or 9);
    public bool Active => Cancelling || Busy || Unfinished ||
                          HasPackage && Phase is >= 1 and <= 6;
    public bool CanSelect => !Cancelling && Connected && !Busy && !Fetching && !Unfinished;
    public bool CanStart => !Cancelling && Connected && !Busy && !Fetching;
    public bool Transferring => HasPackage && Busy && Phase is 2 or 3 && DeviceState < 6;
    public bool CanPause => !Cancelling && Transferring && !Fetching;
    public bool CanCancel =>
        !Cancelling && HasPackage && !Fetching &&
        DeviceState is (>= 1 and <= 5) or 9 or 11 &&
        (Transferring || !Busy && Phase is 5 or 6 or 8);
    /// <summary>
    /// In phase 8 with device state 11, resume shows only while Busy.
    /// </summary>
    public bool ShowResume =>
        !Cancelling && HasPackage && Phase is 5 or 6 or 8 &&
        (Phase != 8 || DeviceState != 11 || Busy);
    public bool ShowSavedResume =>
        !Cancelling && !HasPackage && Phase == 0 && Error == 0 && !Busy;
    public bool NeedsInfo => !HasPackage && (QueryFailed || QueryWaiting);
}
