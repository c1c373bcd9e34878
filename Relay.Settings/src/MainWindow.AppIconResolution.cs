/*
 * Decides whether an application is installed and finds a file to draw its icon from, trying
 * increasingly broad lookups. Identifiers are normalized to lowercase letters and digits, then
 * expanded into alias sets and expected process names. These are matched in order against a direct
 * path, running processes, App Paths registrations, uninstall registry entries and the Programs
 * folders. IsSceneAppInstalled runs the same chain in a stricter evidence mode that bypasses the
 * cache, then falls back to installed packages. Normal lookups are cached in appIconSourceCache,
 * while BundledAppLogo maps names to bundled logo files regardless of what is installed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Text;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Windows.Graphics;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using WinRT;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Graphics.Imaging;
using Windows.Media;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Core;
using Windows.Media.FaceAnalysis;
using Windows.Media.Audio;
using Windows.Media.MediaProperties;
using Windows.Media.SpeechRecognition;
using Windows.Media.SpeechSynthesis;
using Windows.Media.Render;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.Security.Credentials;
using Windows.Security.Cryptography;

namespace Relay.Settings;

public partial class MainWindow : Window
{

    /// <summary>
    /// Reports installed when the strict icon lookup finds a file, or else when a package for the
    /// user matches an alias by display name or by a dotted name ending, e.g. alias abc matches a
    /// package named Vendor.abc; one identifier excludes one specific package name, and any
    /// exception yields false.
    /// </summary>
    private static bool IsSceneAppInstalled(string identifier)
    {
        if (ResolveAppIconSource(identifier, installationEvidence: true) is not null) return true;
        try
        {
            var wanted = AppIdentifierKeys(identifier);
            return new Windows.Management.Deployment.PackageManager().FindPackagesForUser("")
                .Any(package => !(NormalizeAppIdentifier(identifier) == "chatgpt"
                    && package.Id.Name.Equals("OpenAI.Codex", StringComparison.OrdinalIgnoreCase))
                    && (wanted.Contains(NormalizeAppIdentifier(package.DisplayName))
                        || wanted.Any(key => package.Id.Name.EndsWith("." + key, StringComparison.OrdinalIgnoreCase))));
        }
        catch (Exception) { return false; }
    }

    private static string? ResolveAppIconSource(string identifier, bool installationEvidence = false)
    {
        // A cached null is also returned from this path, so a lookup that found nothing is not
        // retried in normal mode.
        if (!installationEvidence)
        {
            // Exact application identity is an environment invariant. Cache only
            // after launched/registry/start-menu evidence has been checked.
            lock (appIconSourceCache) if (appIconSourceCache.TryGetValue(identifier, out string? cachedIcon)) return cachedIcon;
        }
        var wanted = AppIdentifierKeys(identifier);
        // ChatGPT and Codex are different applications even though both are
        // distributed by OpenAI. Only exact selectable identities (or a running
        // executable observed below) may cross that boundary.
        if (installationEvidence) wanted.Remove("openai");
        // A fully qualified path to an existing file is its own answer; anything else continues to
        // the running-process search.
        string? executable = System.IO.Path.IsPathFullyQualified(identifier) && System.IO.File.Exists(identifier) ? identifier : null;
        if (executable is null)
        {
            foreach (string process in AppProcessNames(identifier))
            {
                // Each process object is disposed after inspection; reading MainModule can throw
                // for processes this one may not inspect, and the empty catch moves on to the next
                // process.
                foreach (var running in Process.GetProcessesByName(process))
                using (running)
                {
                    try
                    {
                        string? candidate = running.MainModule?.FileName;
                        // For one identifier, only executables whose path contains a specific
                        // package name are accepted, so a process sharing the alias stem but
                        // installed elsewhere is skipped.
                        if (NormalizeAppIdentifier(identifier) == "codex" &&
                            candidate?.Contains("OpenAI.Codex", StringComparison.OrdinalIgnoreCase) != true) continue;
                        // Chat setup must render the truthful inert Chat tile even
                        // if Codex is running. Never turn a ChatGPT choice into
                        // Codex; that would silently run the other application.
                        if (installationEvidence && NormalizeAppIdentifier(identifier) == "chatgpt" &&
                            candidate?.Contains("OpenAI.Codex_", StringComparison.OrdinalIgnoreCase) == true) continue;
                        if (!string.IsNullOrWhiteSpace(candidate) && System.IO.File.Exists(candidate))
                        { executable = candidate; break; }
                    }
                    catch (Exception) { }
                }
                // The search stops at the first process name that produced an executable, so the
                // order returned by AppProcessNames sets the priority.
                if (executable is not null) break;
            }
        }
        // Windows application registration is authoritative for executables
        // outside %PATH% (for example Discord under %LocalAppData%) and must be
        // checked before the more general uninstall-registry scan.
        if (executable is null) foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
        {
            try
            {
                // Only the file-name part of the identifier is used as the App Paths subkey; its
                // default value is taken as the executable path and kept only if that file exists.
                using var key = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + System.IO.Path.GetFileName(identifier));
                if (key?.GetValue(null) is string registered && System.IO.File.Exists(registered)) { executable = registered; break; }
            }
            catch (Exception) { }
        }
        // The uninstall-registry scan comes next; in evidence mode it requires display names to
        // match an alias exactly.
        executable ??= ResolveInstalledAppIcon(wanted, installationEvidence);
        if (executable is null)
        {
            // As a last resort, the two Start menu program folders and the per-user Programs
            // folder are searched recursively for a .lnk or .exe whose stem normalizes to an
            // alias; a shortcut's own path is returned, and an enumeration error abandons that
            // folder.
            foreach (string folder in new[] { Environment.GetFolderPath(Environment.SpecialFolder.Programs), Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs") }.Where(System.IO.Directory.Exists))
            try
            {
                executable = System.IO.Directory.EnumerateFiles(folder, "*", System.IO.SearchOption.AllDirectories)
                    .Where(path => path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault(path => wanted.Contains(NormalizeAppIdentifier(System.IO.Path.GetFileNameWithoutExtension(path))));
                if (executable is not null) break;
            }
            catch (Exception) { }
        }
        // A miss is stored as null too; evidence-mode results are never cached because they were
        // computed with a reduced alias set and exact matching.
        if (!installationEvidence) lock (appIconSourceCache) appIconSourceCache[identifier] = executable!;
        return executable;
    }

    /// <summary>
    /// Example: "C:\Tools\My Tool-2.exe" becomes "mytool2", with the directory and extension
    /// dropped, non-alphanumerics removed and letters lowercased; char.IsLetterOrDigit keeps
    /// non-Latin letters, so localized names survive.
    /// </summary>
    private static string NormalizeAppIdentifier(string value) => new(System.IO.Path.GetFileNameWithoutExtension(value).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    // Package display names follow the caller's UI language. Treat localized
    // Chinese Store names as the same fixed application identity as their Win32
    // bundle aliases rather than language-selectable ChatGPT names.
    private static HashSet<string> AppIdentifierKeys(string identifier)
    {
        // The normalized value is always in the set; when it belongs to an alias group, every
        // member of that group is added, and the set compares case-insensitively.
        string value = NormalizeAppIdentifier(identifier);
        HashSet<string> keys = new(StringComparer.OrdinalIgnoreCase) { value };
        string[] aliases = value switch
        {
            "wechat" or "weixin" or "微信" => ["wechat", "weixin", "微信"],
            "wxwork" or "wecom" => ["wecom", "wxwork", "企业微信"],
            "feishu" or "飞书" or "lark" => ["feishu", "lark", "飞书"],
            "dingtalk" => ["dingtalk", "钉钉"],
            "cherry" or "cherrystudio" => ["cherrystudio", "cherry"],
            "chatgpt" => ["chatgpt", "openai"],
            "vscode" or "code" => ["vscode", "visualstudiocode", "code"],
            _ => [value]
        };
        foreach (string key in aliases) keys.Add(key);
        return keys;
    }

    // Display names and installation locations are per-user/localized. These
    // executable stems are the same identities the CLI resolves at launch time.
    private static IEnumerable<string> AppProcessNames(string identifier) => NormalizeAppIdentifier(identifier) switch
    {
        "wechat" or "weixin" or "微信" => ["Weixin", "WeChat", "WeChatAppEx"],
        "wxwork" or "wecom" => ["WXWork", "WeCom"],
        "feishu" or "飞书" or "lark" => ["Feishu", "Lark"],
        "cherry" or "cherrystudio" => ["Cherry Studio", "cherry-studio", "CherryStudio"],
        "vscode" => ["Code"],
        // Do not fall through to Path.GetFileNameWithoutExtension(identifier):
        // Codex.exe inside a AUMID path is not one public application even if a
        // platform chooses to name its helper process Codex.
        "codex" => ["ChatGPT"],
        _ => [System.IO.Path.GetFileNameWithoutExtension(identifier)]
    };

    /// <summary>
    /// Scans the per-user, machine and 32-bit machine uninstall keys; an entry matches when its
    /// normalized DisplayName equals an alias or, unless exactMatch, contains one, e.g. alias abc
    /// matches display name abcpro.
    /// </summary>
    private static string? ResolveInstalledAppIcon(HashSet<string> wanted, bool exactMatch = false)
    {
        foreach (var (root, path) in new[] {
            (Microsoft.Win32.Registry.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Microsoft.Win32.Registry.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Microsoft.Win32.Registry.LocalMachine, @"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall") })
        try
        {
            // An exception anywhere in one hive's scan abandons the rest of that hive and
            // continues with the next key path.
            using var uninstall = root.OpenSubKey(path);
            foreach (string childName in uninstall?.GetSubKeyNames() ?? [])
            using (var child = uninstall!.OpenSubKey(childName))
            {
                string displayName = child?.GetValue("DisplayName") as string ?? "";
                string displayKey = NormalizeAppIdentifier(displayName);
                if (!wanted.Any(key => displayKey == key || (!exactMatch && displayKey.Contains(key)))) continue;
                // DisplayIcon may end in a ",index" resource suffix; a numeric part after a comma
                // past position 2 is cut, so "C:\App\app.exe",0 becomes C:\App\app.exe once the
                // quotes are trimmed.
                string icon = (child?.GetValue("DisplayIcon") as string ?? "").Trim().Trim('"');
                int iconIndex = icon.LastIndexOf(',');
                if (iconIndex > 2 && int.TryParse(icon[(iconIndex + 1)..], out _)) icon = icon[..iconIndex].Trim('"');
                if (System.IO.File.Exists(icon)) return icon;
                // If no icon file exists, the first .exe under InstallLocation whose stem
                // normalizes to an alias is used instead; an enumeration error for that entry is
                // ignored and the scan continues.
                string location = (child?.GetValue("InstallLocation") as string ?? "").Trim().Trim('"');
                if (System.IO.Directory.Exists(location))
                {
                    try
                    {
                        var executable = System.IO.Directory.EnumerateFiles(location, "*.exe", System.IO.SearchOption.AllDirectories)
                            .FirstOrDefault(candidate => wanted.Contains(NormalizeAppIdentifier(System.IO.Path.GetFileNameWithoutExtension(candidate))));
                        if (executable is not null) return executable;
                    }
                    catch (Exception) { }
                }
            }
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>
    /// Returns the first matching rule, so order matters with broad substring tests: a name
    /// containing two of the keys gets the earlier one, while short names such as line and warp are
    /// matched exactly to avoid catching longer names that merely contain them.
    /// </summary>
    private static string? BundledAppLogo(string identifier)
    {
        string value = NormalizeAppIdentifier(identifier);
        if (value is "code" or "vscode" or "visualstudiocode") return "vscode.svg";
        if (value.Contains("cursor")) return "cursor.svg";
        if (value.Contains("windsurf")) return "windsurf.svg";
        if (value.Contains("trae")) return "trae.svg";
        if (value.Contains("zed")) return "zed.svg";
        if (value.Contains("idea")) return "idea.svg";
        if (value.Contains("pycharm")) return "pycharm.svg";
        if (value.Contains("webstorm")) return "webstorm.svg";
        if (value.Contains("goland")) return "goland.svg";
        if (value.Contains("clion")) return "clion.svg";
        if (value.Contains("rider")) return "rider.svg";
        if (value.Contains("alacritty")) return "alacritty.svg";
        if (value.Contains("wezterm")) return "wezterm.svg";
        if (value is "warp" or "warpexe") return "warp.svg";
        if (value.Contains("hyper")) return "hyper.svg";
        if (value is "wechat" or "weixin" or "comtencentxinwechat") return "wechat.svg";
        if (value.Contains("telegram")) return "telegram.svg";
        if (value.Contains("discord")) return "discord.svg";
        if (value.Contains("signal")) return "signal.svg";
        if (value is "line" or "lineexe") return "line.svg";
        if (value.Contains("kakao")) return "kakaotalk.svg";
        if (value.Contains("notion")) return "notion.svg";
        if (value.Contains("obsidian")) return "obsidian.svg";
        if (value.Contains("thunderbird")) return "thunderbird.svg";
        if (value.Contains("ticktick")) return "ticktick.svg";
        if (value.Contains("todoist")) return "todoist.svg";
        // The last few rules return PNG rather than SVG assets; a name matching no rule returns
        // null.
        if (value.Contains("claude")) return "claude.png";
        if (value.Contains("slack")) return "slack.png";
        if (value.Contains("whatsapp")) return "whatsapp.png";
        if (value.Contains("codex")) return "codex.png";
        return null;
    }
}
