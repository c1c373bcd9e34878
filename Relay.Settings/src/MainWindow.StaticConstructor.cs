/*
 * Fills MainWindow's shared static data once, before the type is first used: fixed lists, caches,
 * an HTTP client for firmware history, contracts read from the Assets folder, and lazily built
 * values. C# runs this body after the static field initializers, so for fields that also have
 * initializers, for example in MainWindow.StaticDataAndCheckHelpers.cs, the values assigned here
 * are the ones that remain. The Assets files read directly here are loaded at once, and an
 * exception from those reads surfaces as TypeInitializationException and leaves the type unusable.
 * The Lazy factories defer the sidebar icon, the scene catalog and its lookups, and the share
 * background until first use.
 */
using System.Buffers.Binary;
using System.Collections;
using System.IO.Compression;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.ApplicationModel.DataTransfer;
using Windows.System;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using WinRT.Interop;
using System.Globalization;
using System.Xml.Linq;
using Windows.Media.SpeechSynthesis;
using Windows.Media.Ocr;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;
using Windows.Globalization;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.Core;
using Windows.Storage;
using Windows.UI.Core;
using Windows.Graphics.Imaging;
using Windows.Media.FaceAnalysis;
using Windows.Graphics.Capture;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using WinRT;
using MediaBrush = Microsoft.UI.Xaml.Media.Brush;
using MediaBrushTransform = Microsoft.UI.Xaml.Media.Transform;
using MediaColorAnimation = Microsoft.UI.Xaml.Media.Animation.ColorAnimation;
using MediaDoubleAnimation = Microsoft.UI.Xaml.Media.Animation.DoubleAnimation;
using MediaStoryboard = Microsoft.UI.Xaml.Media.Animation.Storyboard;
using Rect = Windows.Foundation.Rect;
using Point = Windows.Foundation.Point;
using System.Globalization;
using System.Threading;
using Path = System.IO.Path;

namespace Relay.Settings;
#pragma warning disable
#pragma warning disable CA1416, CS8602
// Relay — native WinUI rendering of the shared Relay Settings contract.

// ---------------------------------------------------------------
// Window shell, pages, scenes, cloud, firmware and diagnostics.
// ---------------------------------------------------------------

public partial class MainWindow
{
    static MainWindow()
    {
        SyncCategories = ["history", "memory", "scenes", "contacts"];
        comfortTheme = "Light";
        // Reads the embedded SVG and returns the d attribute of the first path element directly
        // under the root, so a path nested inside a group is not found. A missing resource throws
        // InvalidOperationException and a missing path throws InvalidDataException, both at the
        // first access of Value.
        RelayQSidebarPath = new Lazy<string>(() =>
        {
            using Stream icon = typeof(MainWindow).Assembly.GetManifestResourceStream("RelayQSidebarIcon.svg") ?? throw new InvalidOperationException("Missing Relay Q sidebar icon");
            XNamespace svg = "http://www.w3.org/2000/svg";
            return (string?)XDocument.Load(icon).Root?.Element(svg + "path")?.Attribute("d") ?? throw new InvalidDataException("Missing path in Relay Q sidebar icon");
        });
        // Each entry pairs a display name or localization key with a wildcard pattern; the list
        // matches the field initializer entry for entry.
        UrlPresets =
        [
            ("Gmail", "*mail.google.com*"),
            ("Outlook", "*outlook.live.com*"),
            ("Outlook 365", "*outlook.office.com*"),
            ("Google Docs", "*docs.google.com/document*"),
            ("Notion", "*notion.so*"),
            ("Slack", "*slack.com*"),
            ("Discord", "*discord.com*"),
            ("Twitter/X", "*twitter.com*"),
            ("LinkedIn", "*linkedin.com*"),
            ("Google Calendar", "*calendar.google.com*"),
            ("settings.scenes.site.feishuDocs", "*feishu.cn/docx*"),
            ("settings.scenes.site.yuque", "*yuque.com*"),
            ("settings.scenes.site.weibo", "*weibo.com*"),
            ("settings.scenes.site.qqMail", "*mail.qq.com*"),
            ("settings.scenes.site.neteaseMail", "*mail.163.com*"),
            ("Todoist", "*todoist.com*"),
        ];
        // Redirects and cookies are off, each request gets 12 seconds, and reading a response body
        // larger than 1 MiB into a buffer fails.
        HttpClient firmwareHistory = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
        firmwareHistory.Timeout = TimeSpan.FromSeconds(12);
        firmwareHistory.MaxResponseContentBufferSize = 1024 * 1024;
        FirmwareHistoryClient = firmwareHistory;
        // The caches below start empty. The app logo maps compare keys without regard to case.
        historyFadeCache = new Dictionary<Color, ImageBrush>();
        appLogoCache = new Dictionary<string, ImageSource>(StringComparer.OrdinalIgnoreCase);
        appLogoFailures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A count of one lets only one caller at a time hold the executable icon gate.
        executableIconGate = new SemaphoreSlim(1, 1);
        // The labStrings group of Assets/mac_contract.json is read and parsed at type
        // initialization.
        bundledLabLabels = L10n.ContractGroup(JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "mac_contract.json"))), "labStrings");
        LogoPlacementOptions =
        [
            ("系统 A1", "01-system-A1"),
            ("系统 B1", "02-system-B1"),
            ("系统 B2", "03-system-B2"),
            ("系统 A2", "04-system-A2"),
            ("系统 C", "05-system-C"),
            ("导航 A", "06-navigation-A"),
            ("导航 B", "07-navigation-B"),
            ("视觉 A", "08-visual-A"),
            ("视觉 B", "09-visual-B"),
        ];
        // The onboarding contract must be a JSON object; any other root makes AsObject throw
        // during type initialization.
        OnboardingContract = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "onboarding_contract.json")))!.AsObject();
        StoryFallbackEnvelope = [0.3f, 0.55f, 0.8f, 0.5f, 0.65f, 0.35f];
        QFinishCooldown = TimeSpan.FromSeconds(1.2);
        // The scene app catalog is built from Assets/scene_apps.json on first use. A missing apps
        // or browsers array counts as empty.
        sceneApps = new Lazy<SceneApp[]>(() =>
        {
            JsonNode catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "scene_apps.json")))!;
            IEnumerable<SceneApp> apps = (catalog["apps"] as JsonArray ?? new JsonArray()).Select(app =>
            {
                // Two process lists are built: every exe, then only the exes not flagged virtual.
                // For example [{exe a}, {exe b, virtual true}] gives [a, b] and [a].
                JsonArray processes = app!["processes"] as JsonArray ?? new JsonArray();
                return new SceneApp(
                    Text(app, "name", ""),
                    app["nameKey"]?.GetValue<string>(),
                    processes.Select(process => Text(process, "exe", "")).ToArray(),
                    processes.Where(process => !Flag(process, "virtual")).Select(process => Text(process, "exe", "")).ToArray(),
                    app["package"]?.GetValue<string>(),
                    app["aumid"]?.GetValue<string>(),
                    StringArray(app["mac"]),
                    app["logo"]?.GetValue<string>());
            });
            // A browser gets its single exe in both process lists, and has no name key, package,
            // aumid or logo.
            IEnumerable<SceneApp> browsers = (catalog["browsers"] as JsonArray ?? new JsonArray()).Select(browser =>
                new SceneApp(Text(browser, "name", ""), null, [Text(browser, "exe", "")], [Text(browser, "exe", "")], null, null, StringArray(browser!["mac"]), null));
            // Apps come before browsers, and that order decides which entry wins in the identity
            // lookup below.
            return apps.Concat(browsers).ToArray();
        });
        // Process and mac identities from all entries are added first, then names. Because TryAdd
        // keeps the first key, an identity outranks a name that spells the same text, earlier
        // entries outrank later ones, and keys match without regard to case.
        sceneAppByIdentity = new Lazy<Dictionary<string, SceneApp>>(() =>
        {
            Dictionary<string, SceneApp> byIdentity = new(StringComparer.OrdinalIgnoreCase);
            foreach (SceneApp app in sceneApps.Value)
            {
                foreach (string identity in app.Processes.Concat(app.Mac))
                {
                    byIdentity.TryAdd(identity, app);
                }
            }
            foreach (SceneApp app in sceneApps.Value)
            {
                byIdentity.TryAdd(app.Name, app);
            }
            return byIdentity;
        });
        // The set holds every non-null package of the catalog; case-insensitive comparison makes
        // package ids that differ only in case one entry.
        claimedPackages = new Lazy<HashSet<string>>(() => new HashSet<string>(sceneApps.Value.Where(app => app.Package != null).Select(app => app.Package!), StringComparer.OrdinalIgnoreCase));
        componentPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // The buffer holds 5,832,000 bytes, four per pixel, so HomeShareBackgroundWidth times
        // HomeShareBackgroundHeight times 4 must not exceed that size.
        HomeShareBackgroundPixels = new Lazy<byte[]>(() =>
        {
            byte[] pixels = new byte[5832000];
            for (int y = 0; y < HomeShareBackgroundHeight; y++)
            {
                // Each pixel is sampled at its centre in half-size coordinates, so row 0 samples y
                // = 0.25.
                double shareY = (y + 0.5) / 2;
                for (int x = 0; x < HomeShareBackgroundWidth; x++)
                {
                    double shareX = (x + 0.5) / 2;
                    // The diagonal term is 0 at the top-left and grows to the right and downward,
                    // darkening the base colour: at 1, red 240, green 241, blue 244.
                    double diagonal = (shareX / HomeShareWidth + shareY / HomeShareHeight) / 2;
                    double red = 255 - 15 * diagonal;
                    double green = 255 - 14 * diagonal;
                    double blue = 255 - 11 * diagonal;
                    double distance = Math.Sqrt((shareX - 480) * (shareX - 480) + (shareY - 617.5) * (shareY - 617.5));
                    // The blue tint falls off around a circle of radius 130 centred at (480,
                    // 617.5). At distance 130 the weight is 0.03, at the centre about 0.06, and at
                    // distance 164 it has dropped to about 0.009.
                    double glow = 0.06 / (1 + Math.Exp(1.702 * (distance - 130) / 34));
                    red += (8 - red) * glow;
                    green += (45 - green) * glow;
                    blue += (177 - blue) * glow;
                    int offset = (y * HomeShareBackgroundWidth + x) * 4;
                    // Bytes are stored in blue, green, red, alpha order, with alpha always 255.
                    pixels[offset] = (byte)Math.Round(blue);
                    pixels[offset + 1] = (byte)Math.Round(green);
                    pixels[offset + 2] = (byte)Math.Round(red);
                    pixels[offset + 3] = 255;
                }
            }
            return pixels;
        });
    }
}
