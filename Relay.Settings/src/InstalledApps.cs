using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Relay.Settings;

// Enumerates every app the Windows shell itself reports — the Start-menu catalog
// (`Shell.Application` → `shell:AppsFolder`).
static partial class InstalledApps
{
    static readonly object gate = new();

    static IReadOnlyList<InstalledApp>? cached;
    static DateTime loadedAt;

    // COM and the MSIX catalog are both thread-affine, so the enumeration runs on
    // its own STA thread; the parsed result is a plain list, safe to read anywhere.
    // It is cached for 30 seconds.
    public static IReadOnlyList<InstalledApp> All
    {
        get
        {
            lock (gate)
            {
                if (cached is null || DateTime.UtcNow - loadedAt > TimeSpan.FromSeconds(30))
                {
                    cached = Load();
                    loadedAt = DateTime.UtcNow;
                }
                return cached;
            }
        }
    }

    static IReadOnlyList<InstalledApp> Load()
    {
        var apps = new List<InstalledApp>();
        var thread = new Thread(() =>
        {
            try { Enumerate(apps); }
            catch (Exception) { /* an empty catalog is the fallback. */ }
        })
        { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return apps;
    }

    static void Enumerate(List<InstalledApp> apps)
    {
        var type = Type.GetTypeFromProgID("Shell.Application");
        if (type is null) return;
        var shell = Activator.CreateInstance(type);
        var folder = shell!.GetType().InvokeMember("NameSpace",
            System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { "shell:AppsFolder" });
        var items = folder?.GetType().InvokeMember("Items",
            System.Reflection.BindingFlags.InvokeMethod, null, folder, Array.Empty<object>());
        if (items is null) return;

        var packages = new Dictionary<string, (string Root, XDocument? Manifest)?>(StringComparer.OrdinalIgnoreCase);
        var count = (int)items.GetType().InvokeMember("Count",
            System.Reflection.BindingFlags.GetProperty, null, items, Array.Empty<object>())!;
        for (var index = 0; index < count; index++)
        {
            try
            {
                var item = items.GetType().InvokeMember("Item",
                    System.Reflection.BindingFlags.InvokeMethod, null, items, new object[] { index });
                var name = Convert.ToString(item!.GetType().InvokeMember("Name",
                    System.Reflection.BindingFlags.GetProperty, null, item, Array.Empty<object>())) ?? "";
                var parsing = Convert.ToString(item.GetType().InvokeMember("Path",
                    System.Reflection.BindingFlags.GetProperty, null, item, Array.Empty<object>())) ?? "";
                if (parsing.Length == 0) continue;

                // A plain desktop entry's ExtendedProperty("System.Link.TargetParsingPath")
                // *is* its executable; the packaged entries surface only the package-qualified
                // id, so the executable is read from the package manifest instead. A target
                // that is not an executable (a document, a URL) is skipped.
                var target = item.GetType().InvokeMember("ExtendedProperty",
                        System.Reflection.BindingFlags.InvokeMethod, null, item, new object[] { "System.Link.TargetParsingPath" }) as string;
                if (!string.IsNullOrEmpty(target))
                {
                    if (!target.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
                    var arguments = item.GetType().InvokeMember("ExtendedProperty",
                        System.Reflection.BindingFlags.InvokeMethod, null, item, new object[] { "System.Link.Arguments" }) as string ?? "";
                    apps.Add(new InstalledApp(name, parsing, null, SquirrelTarget(target, arguments) ?? target));
                    continue;
                }

                var separator = parsing.IndexOf('!');
                if (separator <= 0) continue;
                var family = parsing[..separator];
                if (!packages.TryGetValue(family, out var package)) packages[family] = package = LoadPackage(family);
                if (package is not { } loaded) continue;
                var applicationId = parsing[(separator + 1)..];
                var executable = loaded.Manifest?.Descendants()
                    .FirstOrDefault(element => element.Name.LocalName == "Application"
                        && string.Equals(element.Attribute("Id")?.Value, applicationId, StringComparison.OrdinalIgnoreCase))
                    ?.Attribute("Executable")?.Value;
                if (string.IsNullOrEmpty(executable)) continue;
                apps.Add(new InstalledApp(name, parsing, family, Path.GetFullPath(Path.Combine(loaded.Root, executable))));
            }
            catch (Exception)
            {
                // One unreadable entry should not empty the catalog.
            }
        }
    }

    static (string Root, XDocument? Manifest)? LoadPackage(string family)
    {
        try
        {
            var package = new Windows.Management.Deployment.PackageManager().FindPackagesForUser("", family).FirstOrDefault();
            if (package is null) return null;
            var root = package.InstalledLocation.Path;
            return (root, XDocument.Load(Path.Combine(root, "AppxManifest.xml")));
        }
        catch (Exception)
        {
            // The executable is then unresolvable, and the entry is skipped rather than
            // pinned to a path that does not exist.
            return null;
        }
    }

    // Squirrel shortcuts point at Update.exe with `--processStart <name>.exe`; the
    // real executable is looked up under `current\`, then the newest `app-*`
    // folder, and falls back to the install root.
    static string? SquirrelTarget(string target, string arguments)
    {
        if (!Path.GetFileName(target).Equals("Update.exe", StringComparison.OrdinalIgnoreCase)) return null;
        var match = ProcessStart().Match(arguments);
        if (!match.Success) return null;
        var executable = Path.GetFileName(match.Groups[1].Value);
        var installRoot = Path.GetDirectoryName(target)!;
        try
        {
            return new[] { Path.Combine(installRoot, "current", executable) }
                .Concat(Directory.EnumerateDirectories(installRoot, "app-*")
                    .OrderByDescending(Directory.GetLastWriteTimeUtc)
                    .Select(directory => Path.Combine(directory, executable)))
                .FirstOrDefault(File.Exists)
                ?? Path.Combine(installRoot, executable);
        }
        catch (Exception)
        {
            return Path.Combine(installRoot, executable);
        }
    }

    [GeneratedRegex(@"--processStart(?:AndWait)?\s+""?([^""]+?\.exe)""?(?:\s|$)", RegexOptions.IgnoreCase)]
    private static partial Regex ProcessStart();
}
