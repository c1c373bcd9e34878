/*
 * Describes an installed app and keeps its executable's lowercase file name for matching.
 */
namespace Relay.Settings;

internal sealed record InstalledApp(string Name, string Aumid,
                                    string PackageFamily,
                                    string ExecutablePath) {
  public string Executable { get; } =
      Path.GetFileName(ExecutablePath).ToLowerInvariant();
}
