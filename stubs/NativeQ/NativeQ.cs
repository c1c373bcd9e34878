// Stand-in for NativeQ, the Relay Q recorder's native library, which the Settings app asks to
// export the device (offline) log it read from the recorder over Bluetooth. The library can't be
// had here; this plain managed stand-in serves the one call the app makes,
// {"op":"q_ble_offline_export","file":PATH}: it packs the raw log file into a zip archive in the
// temp folder and returns the archive's path, which the app then saves or uploads.
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace Relay.Settings;

internal static class NativeQ
{
    public static string Call(string request)
    {
        var call = JsonNode.Parse(request) as JsonObject
            ?? throw new ArgumentException("NativeQ: the request is not a JSON object");
        var op = call["op"]?.GetValue<string>();
        if (op != "q_ble_offline_export") throw new NotSupportedException("NativeQ: unknown op " + op);
        var file = call["file"]?.GetValue<string>() ?? "";
        if (!File.Exists(file)) throw new FileNotFoundException("NativeQ: no device log", file);
        var archive = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(file) + ".zip");
        File.Delete(archive);
        using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            zip.CreateEntryFromFile(file, Path.GetFileName(file));
        return archive;
    }
}
