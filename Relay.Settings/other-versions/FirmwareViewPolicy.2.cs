/*
 * Turns one snapshot of firmware phase, device state, error code, package size and the connected,
 * busy and fetching flags into the firmware controls' enabled and visible states. Every property
 * is computed fresh from those seven values.
 */
namespace Relay.Settings;

internal readonly record struct FirmwareViewPolicy(
    int Phase,
    long DeviceState,
    long Error,
    long Size,
    bool Connected,
    bool Busy,
    bool Fetching)
{
    public bool HasPackage => Size > 0;
    public bool QueryFailed => !HasPackage && Error != 0 && Phase is 5 or 6 or 8;
    // Unknown/0 during power-up or after reconnect is not proof of no package.
    public bool QueryWaiting => !HasPackage && Phase == 5;
    public bool Unfinished => HasPackage && DeviceState is >= 1 and <= 7 or 9;
    public bool Active => Busy || Unfinished || (HasPackage && Phase is >= 1 and <= 6);
    public bool CanSelect => Connected && !Busy && !Fetching && !Unfinished;
    public bool CanStart => Connected && !Busy && !Fetching;
    public bool Transferring => HasPackage && Busy && Phase is 2 or 3 && DeviceState < 6;
    public bool CanPause => Transferring && !Fetching;
    /// <summary>
    /// Cancel needs a package, no fetch in progress and device state 1 to 5, 9 or 11. It then also
    /// needs either a live transfer or an idle phase of 5, 6 or 8.
    /// </summary>
    public bool CanCancel =>
        HasPackage && !Fetching && DeviceState is >= 1 and <= 5 or 9 or 11
        && (Transferring || !Busy && Phase is 5 or 6 or 8);
    public bool ShowResume => HasPackage && Phase is 5 or 6 or 8 && !(Phase == 8 && DeviceState == 11 && !Busy);
    public bool ShowSavedResume => !HasPackage && Phase == 0 && Error == 0 && !Busy;
    public bool NeedsInfo => !HasPackage && (QueryFailed || QueryWaiting);
}
