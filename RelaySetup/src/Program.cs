/*
 * Runs a Windows installer for Relay that unpacks an embedded setup executable, checks its SHA-256
 * digest and runs it silently into a user-chosen folder. After a successful run it writes Start
 * menu, desktop and taskbar shortcuts. Command-line switches select a payload check, built-in
 * self-tests or a series of preview screenshots instead of the interactive WPF window. Target
 * paths pass through NormalizeTarget and then ValidateTarget before Install extracts the payload.
 * Every path that extracts the payload deletes its temporary folder afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Win32.SafeHandles;
using Colors = System.Windows.Media.Colors;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;

internal static class Program {
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, StringBuilder path, uint length, uint flags);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern void SHChangeNotify(uint change, uint flags, string first, IntPtr second);

    [STAThread]
    private static int Main(string[] args) {
        // A leading "--language" pair sets the UI culture and is removed, so "--language fr-FR
        // --self-test" is handled as a plain "--self-test".
        if (args.Length >= 2 && args[0] == "--language") {
            CultureInfo.CurrentUICulture = new CultureInfo(args[1]);
            var forwarded = new string[args.Length - 2];
            Array.Copy(args, 2, forwarded, 0, forwarded.Length);
            args = forwarded;
        }
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        try {
            // Extracts the payload, runs it with "--help" and requires exit code 0. The temporary
            // folder is removed whether or not the probe passes.
            if (args.Length == 1 && args[0] == "--verify-payload") {
                var packaged = ExtractPayload();
                try {
                    var probe = Process.Start(new ProcessStartInfo(packaged, "--help") { UseShellExecute = false, CreateNoWindow = true });
                    probe.WaitForExit();
                    if (probe.ExitCode != 0) throw new Exception("Embedded installer help probe failed");
                } finally { Directory.Delete(Path.GetDirectoryName(packaged), true); }
                return 0;
            }
            if (args.Length == 1 && args[0] == "--self-test") { Tests(); return 0; }
            // Renders each installer screen offscreen. The option and completion screens are
            // captured at 1.0, 1.5 and 2.0 scale, giving files like "install-options-1.5.png". The
            // existing-install and progress screens are captured only at 1.5.
            if (args.Length == 2 && args[0] == "--preview") {
                Directory.CreateDirectory(args[1]);
                // A WPF Application instance is created before the window is built, even though
                // Run is never called here.
                new System.Windows.Application();
                var previewWindow = new InstallerWindow(true);
                previewWindow.Show();
                foreach (var previewScale in new[] { 1.0, 1.5, 2.0 })
                    previewWindow.CapturePreview(Path.Combine(args[1], "install-options-" + previewScale + ".png"), previewScale);
                previewWindow.PreviewExisting();
                previewWindow.CapturePreview(Path.Combine(args[1], "install-existing.png"), 1.5);
                previewWindow.ShowInstalling();
                previewWindow.CapturePreview(Path.Combine(args[1], "install-progress.png"), 1.5);
                previewWindow.ShowComplete("");
                foreach (var previewScale in new[] { 1.0, 1.5, 2.0 })
                    previewWindow.CapturePreview(Path.Combine(args[1], "install-complete-" + previewScale + ".png"), previewScale);
                previewWindow.Close();
                return 0;
            }
            new System.Windows.Application().Run(new InstallerWindow(false));
            return 0;
        } catch (Exception ex) {
            // Any command-line mode, including a language switch with forwarded arguments, reports
            // the full exception on stderr. Only the plain interactive launch shows a message box.
            if (args.Length > 0) { Console.Error.WriteLine(ex); return 1; }
            System.Windows.Forms.MessageBox.Show(ex.Message, Localizer.Translate("win.installer.title"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    /// <summary>
    /// Prefers the InstallLocation from the per-user uninstall key, then falls back to
    /// LocalAppData\Relay. Either location counts only if Update.exe exists there, and null means
    /// none was found.
    /// </summary>
    internal static string ExistingInstall() {
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Relay")) {
            var location = key == null ? null : key.GetValue("InstallLocation") as string;
            if (!string.IsNullOrEmpty(location) && File.Exists(Path.Combine(location, "Update.exe"))) {
                return location;
            }
        }
        var fallback = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Relay");
        return File.Exists(Path.Combine(fallback, "Update.exe")) ? fallback : null;
    }

    internal static string NormalizeTarget(string value) {
        value = value == null ? "" : value.Trim();
        // Colons beyond the drive prefix, including NTFS alternate streams, are
        // not paths Relay is willing to create.
        if (value.Length < 3 || !char.IsLetter(value[0]) || value[1] != ':'
            || (value[2] != '\\' && value[2] != '/')
            || value.IndexOfAny(new[] { '"', '<', '>', '|', '*', '?' }) >= 0) {
            throw new Exception(Localizer.Translate("win.installer.absolutePath"));
        }
        // For "D:\My Apps\Relay\" this yields "D:\My Apps\Relay". A bare root such as "C:\" trims
        // to "C:", and the length check rejects it.
        var path = Path.GetFullPath(value.Trim()).TrimEnd(Path.DirectorySeparatorChar);
        if (path.Length <= 3 || path.IndexOf(':', 2) >= 0) throw new Exception(Localizer.Translate("win.installer.dedicatedFolder"));
        return path;
    }

    /// <summary>
    /// No escaping is done. Target paths cannot contain quotes because NormalizeTarget rejects '"'.
    /// </summary>
    internal static string Quote(string value) { return "\"" + value + "\""; }

    internal static void ValidateTarget(string path) {
        // Accept a nonempty folder only when it already holds a Relay install;
        // any other content is refused.
        if (Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length != 0
            && (!File.Exists(Path.Combine(path, "Update.exe")) || !File.Exists(Path.Combine(path, "current", "sq.version")))) {
            throw new Exception(Localizer.Translate("win.installer.nonempty"));
        }
        // The random probe name keeps the write check from clashing with existing files. Only an
        // access-denied error is turned into the permission message.
        Directory.CreateDirectory(path);
        var probe = Path.Combine(path, ".relay-write-check-" + Guid.NewGuid().ToString("N"));
        try { File.WriteAllText(probe, ""); File.Delete(probe); }
        catch (UnauthorizedAccessException) { throw new Exception(Localizer.Translate("win.installer.noPermission")); }
        var drive = new DriveInfo(Path.GetPathRoot(path));
        // Requires at least 1,258,291,200 bytes (1200 MiB) free on the target's root drive.
        if (drive.AvailableFreeSpace < 1200L * 1024 * 1024) {
            throw new Exception(Localizer.Translate("win.installer.space"));
        }
    }

    internal static string ExtractPayload() {
        // Each call gets its own GUID-named temp folder. The returned file lives there, and the
        // caller must delete that folder.
        var directory = Path.Combine(Path.GetTempPath(), "RelaySetup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var payload = Path.Combine(directory, "RelayPayload.exe");
        try {
            using (var source = Assembly.GetExecutingAssembly().GetManifestResourceStream("Relay.SetupPayload"))
            using (var target = File.Create(payload)) source.CopyTo(target);
            using (var file = File.OpenRead(payload))
            using (var sha = SHA256.Create()) {
                var hash = BitConverter.ToString(sha.ComputeHash(file)).Replace("-", "");
                // The extracted bytes must match this fixed digest. The comparison ignores letter
                // case because BitConverter emits uppercase hex.
                if (!string.Equals(hash, "F79D7A1D349AE329B879CC9825BECCCD2BE9D67B73E8814A25A925DFBA0831CD",
                    StringComparison.OrdinalIgnoreCase)) {
                    throw new Exception(Localizer.Translate("win.installer.verification"));
                }
            }
            return payload;
        } catch { Directory.Delete(directory, true); throw; }
    }

    internal static string Install(string target, bool desktop) {
        ValidateTarget(target);
        var payload = ExtractPayload();
        var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RelayInstaller", "Logs");
        Directory.CreateDirectory(logs);
        // The timestamp has one-second resolution, so the log name is unique per second.
        var log = Path.Combine(logs, "install-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".log");
        try {
            var startInfo = new ProcessStartInfo(payload, "--silent --installto " + Quote(target) + " --log " + Quote(log)) {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(payload)
            };
            using (var setup = Process.Start(startInfo)) {
                setup.WaitForExit();
                if (setup.ExitCode != 0) throw new Exception(Localizer.Translate("win.installer.errorCode") + setup.ExitCode + Localizer.Translate("win.installer.errorLog") + log);
            }
            // A zero exit code is not trusted alone. Both the launcher and the version marker must
            // exist afterwards.
            if (!File.Exists(Path.Combine(target, "Relay.exe")) || !File.Exists(Path.Combine(target, "current", "sq.version")))
                throw new Exception(Localizer.Translate("win.installer.missingFiles") + log);
            var warning = "";
            try {
                var shortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Relay.lnk");
                UpdateShortcut(shortcut, target);
                UpdateExistingPinnedShortcut(target);
                // The desktop link is a copy of the Start menu link. It therefore depends on
                // UpdateShortcut having succeeded first.
                if (desktop) File.Copy(shortcut, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Relay.lnk"), true);
            } catch { warning = Localizer.Translate("win.installer.shortcutFailed"); }
            return warning;
        } finally { try { Directory.Delete(Path.GetDirectoryName(payload), true); } catch { } }
    }

    internal static void UpdateShortcut(string link, string target) {
        // Resolving physical paths makes the shortcut point at the final on-disk location. Both
        // files must already exist, because PhysicalPath opens them.
        var renderer = PhysicalPath(Path.Combine(target, "Relay.exe"));
        var icon = PhysicalPath(Path.Combine(target, "current", "Settings", "Assets", "Relay.ico"));
        // WScript.Shell is late-bound through dynamic. Both COM objects are released in the
        // finally block, even if Save throws.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        var shortcut = shell.CreateShortcut(link);
        try {
            shortcut.TargetPath = renderer;
            shortcut.Arguments = "";
            shortcut.WorkingDirectory = Path.GetDirectoryName(renderer);
            shortcut.IconLocation = icon + ",0";
            shortcut.Description = "Relay";
            shortcut.Save();
            // Notify the shell that the shortcut changed so Explorer can refresh
            // cached icons.
            const uint shcneUpdateItem = 0x00002000;
            const uint shcnfPathW = 0x00000005, shcnfFlush = 0x00001000;
            SHChangeNotify(shcneUpdateItem, shcnfPathW | shcnfFlush, link, IntPtr.Zero);
        } finally {
            Marshal.FinalReleaseComObject(shortcut);
            Marshal.FinalReleaseComObject(shell);
        }
    }

    internal static string PhysicalPath(string path) {
        // Ask Windows for the final path of the opened file and strip the
        // extended-length prefix from the result.
        using (var executable = File.OpenRead(path)) {
            var buffer = new StringBuilder(32768);
            // Flags 0 request the normalized name in drive-letter form. The 32768-character buffer
            // fits the longest extended-length path.
            var length = GetFinalPathNameByHandleW(executable.SafeFileHandle, buffer, (uint)buffer.Capacity, 0);
            // Zero means failure; a length that does not fit the buffer means
            // the path was not written.
            if (length == 0 || length >= buffer.Capacity)
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var value = buffer.ToString();
            const string uncPrefix = @"\\?\UNC\";
            // A network result such as "\\?\UNC\server\share\Relay.exe" becomes
            // "\\server\share\Relay.exe". A local "\\?\D:\Relay\Relay.exe" becomes
            // "D:\Relay\Relay.exe".
            if (value.StartsWith(uncPrefix, StringComparison.OrdinalIgnoreCase))
                return @"\\" + value.Substring(uncPrefix.Length);
            const string drivePrefix = @"\\?\";
            return value.StartsWith(drivePrefix, StringComparison.Ordinal) ? value.Substring(drivePrefix.Length) : value;
        }
    }

    private static void UpdateExistingPinnedShortcut(string target) {
        // Preserve a Relay-owned taskbar pin while pointing it at the newly
        // installed copy.  Never create a pin the user did not ask for, and
        // leave non-Relay shortcuts untouched.
        var pinned = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            @"Microsoft\Internet Explorer\Quick Launch\User Pinned\TaskBar\Relay.lnk");
        if (!File.Exists(pinned)) return;
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
        var shortcut = shell.CreateShortcut(pinned);
        bool owned;
        try {
            // The trailing separator stops a sibling folder like "D:\Relay2" from matching an
            // install in "D:\Relay".
            string previous = shortcut.TargetPath, trusted = Path.GetDirectoryName(PhysicalPath(Path.Combine(target, "Relay.exe")))
                + Path.DirectorySeparatorChar;
            // The pin counts as owned only when its current target exists and resolves inside the
            // new install folder.
            owned = File.Exists(previous) && PhysicalPath(previous).StartsWith(trusted, StringComparison.OrdinalIgnoreCase);
        } finally {
            Marshal.FinalReleaseComObject(shortcut);
            Marshal.FinalReleaseComObject(shell);
        }
        // The inspection objects are released before UpdateShortcut opens its own COM instances
        // for the same link.
        if (owned) UpdateShortcut(pinned, target);
    }

    private static void Tests() {
        var culture = CultureInfo.CurrentUICulture;
        try {
            var cultures = new[] { "en-US", "zh-CN", "ja-JP", "fr-FR" };
            // fr-FR is expected to fall back to the English text. Each culture must also have
            // welcome copy and return unknown keys unchanged.
            var expected = new[] { "Install Relay", "安装 Relay", "Relayをインストール", "Install Relay" };
            for (int index = 0; index < cultures.Length; index++) {
                CultureInfo.CurrentUICulture = new CultureInfo(cultures[index]);
                if (Localizer.Translate("win.installer.install") != expected[index]) throw new Exception("Installer language: " + cultures[index]);
                if (Localizer.Translate("auth.welcome") == "auth.welcome") throw new Exception("Missing welcome copy");
                if (Localizer.Translate("missing.test.key") != "missing.test.key") throw new Exception("Missing key fallback");
            }
        } finally { CultureInfo.CurrentUICulture = culture; }
        if (NormalizeTarget(@"D:\My Apps\Relay\") != @"D:\My Apps\Relay") throw new Exception("Path normalization");
        // Covers empty input, a bare root, relative and drive-relative forms, a UNC share, an
        // embedded quote and an alternate-stream colon.
        foreach (var invalid in new[] { "", @"C:\", "relative", @"C:relative", @"\\server\share", @"C:\a""b", @"C:\a:stream" }) {
            var rejected = false;
            try { NormalizeTarget(invalid); } catch { rejected = true; }
            if (!rejected) throw new Exception("Accepted invalid path: " + invalid);
        }
        var fixture = Path.Combine(Path.GetTempPath(), "Relay-installer-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(fixture);
        try {
            File.WriteAllText(Path.Combine(fixture, "unrelated.txt"), "keep");
            var rejected = false;
            try { ValidateTarget(fixture); } catch { rejected = true; }
            // The refusal must also leave the unrelated file in place.
            if (!rejected || !File.Exists(Path.Combine(fixture, "unrelated.txt"))) throw new Exception("Nonempty folder protection");
            File.WriteAllText(Path.Combine(fixture, "Relay.exe"), "fixture");
            var icon = Path.Combine(fixture, "current", "Settings", "Assets", "Relay.ico");
            Directory.CreateDirectory(Path.GetDirectoryName(icon));
            // The shortcut needs a loadable icon, so the executable's own associated icon is saved
            // as the fixture's Relay.ico.
            using (var assemblyIcon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location))
            using (var output = File.Create(icon)) assemblyIcon.Save(output);
            var shortcut = Path.Combine(fixture, "Relay.lnk");
            UpdateShortcut(shortcut, fixture);
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            // The link is reopened through a fresh COM object so the checks read what Save
            // actually wrote to disk.
            var saved = shell.CreateShortcut(shortcut);
            try {
                if ((string)saved.TargetPath != PhysicalPath(Path.Combine(fixture, "Relay.exe"))) throw new Exception("Shortcut target");
                if ((string)saved.IconLocation != PhysicalPath(icon) + ",0") throw new Exception("Shortcut icon");
                if ((string)saved.WorkingDirectory != Path.GetDirectoryName(PhysicalPath(Path.Combine(fixture, "Relay.exe")))) throw new Exception("Shortcut working directory");
                // Removing the two-character ",0" suffix recovers the icon file path so it can be
                // loaded and checked.
                var iconPath = ((string)saved.IconLocation).Substring(0, ((string)saved.IconLocation).Length - 2);
                using (var loaded = new System.Drawing.Icon(iconPath)) if (loaded.Width <= 0) throw new Exception("Shortcut icon could not be loaded");
            } finally { Marshal.FinalReleaseComObject(saved); Marshal.FinalReleaseComObject(shell); }
        } finally { Directory.Delete(fixture, true); }
    }
}
