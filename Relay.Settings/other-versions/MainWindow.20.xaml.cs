// Code moved out of the build from src/MainWindow.20.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    private static string DeviceLogArchive(string raw, JsonNode log)
    {
        return OfflineDeviceLogArchive.Build(raw, Count(log, "length"), checked((uint)log["crc32"]!.GetValue<long>()), Text(log, "app_version", ""), Text(log, "core_version", ""), Text(log, "system_build", ""));
    }
}
