/*
 * Runs the category-sync settings UI in an isolated preview and throws on the first check that
 * fails. It first tests how history rows match the origin filters. It then seeds the shared state
 * and Config with a logged-in internal account and with every category switched off. The privacy
 * copy is checked in three languages, for every combination of the Lab flag, the internal account
 * and the local switch. After that it renders each sidebar route and the general page, reads
 * toggles and expanders from the visual tree after short delays, and saves preview images along
 * the way.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Xml.XPath;
using Windows.Foundation;
using Windows.Media.SpeechRecognition;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI.Text;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls.Primitives;
using Windows.ApplicationModel.Core;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Windows.UI;
using Microsoft.Windows.AppLifecycle;
using Microsoft.Windows.AppNotifications;
using Microsoft.Win32;
using Path = System.IO.Path;
namespace Relay.Settings;

public sealed partial class MainWindow : Window
{
    async Task RunCategorySyncInteractionChecksAsync(string directory)
    {
        var checks = 0;
        // Check counts only conditions that pass. A failing one throws with its message, so the
        // count written to the log at the end covers a run in which every check passed.
        void Check(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException($"{message}.");
            }
            checks++;
        }

        // The method writes straight into state and Config, so it refuses to run unless it is in
        // preview mode with no engine attached.
        if (!preview || engine != null)
        {
            throw new InvalidOperationException("Category preview must be isolated.");
        }

        // A row marked synced must match filters 0 and 2 but not 1. A row with no synced key must
        // still match 1.
        Check(HistoryMatchesOrigin(new JsonObject { ["synced"] = true }, 0), "all includes imported history");
        Check(!HistoryMatchesOrigin(new JsonObject { ["synced"] = true }, 1), "local excludes imported history");
        Check(HistoryMatchesOrigin(new JsonObject { ["synced"] = true }, 2), "other includes imported history");
        Check(HistoryMatchesOrigin(new JsonObject(), 1), "older Windows local rows remain local");

        state["account"] = new JsonObject
        {
            ["logged_in"] = true,
            ["id"] = "sync-preview",
            ["internal"] = true
        };
        Config["lab_data_sync"] = true;
        Config["onboarded"] = true;
        var settings = new JsonObject { ["account_generation"] = 1 };
        // Each category starts with its local switch off, not paused and with an empty status. The
        // route checks below rely on this known default-off state.
        foreach (var category in SyncCategories)
        {
            settings[category] = new JsonObject
            {
                ["local"] = new JsonObject { ["enabled"] = false, ["paused"] = false },
                ["status"] = ""
            };
        }
        state["category_sync"] = settings;

        // The current language is kept so that the finally block can restore it even if a check
        // throws partway through the loops.
        var language = L10n.Language;
        try
        {
            foreach (var candidate in new[] { "zh-Hans", "en", "ja" })
            {
                L10n.SetLanguage(candidate);
                // There are 3 languages × 2 Lab values × 2 account values × 2 local values, so
                // each category gets 24 passes. Only when all three flags are true must the text
                // equal the category's "on" disclosure. In the other seven combinations, history
                // must use the device-neutral security caption, and the other categories are
                // checked only for resolved text.
                foreach (var labEnabled in new[] { false, true })
                {
                    foreach (var internalAccount in new[] { false, true })
                    {
                        foreach (var localEnabled in new[] { false, true })
                        {
                            Config["lab_data_sync"] = labEnabled;
                            state["account"]!["internal"] = internalAccount;
                            foreach (var category in SyncCategories)
                            {
                                settings[category]!["local"]!["enabled"] = localEnabled;
                                var text = CategoryPrivacyText(category);
                                // The first check rejects one device word in any casing. The
                                // second rejects text that still holds localization key fragments,
                                // which would mean the lookup did not resolve.
                                Check(!text.Contains("Mac", StringComparison.OrdinalIgnoreCase),
                                    $"{candidate} {category} never names the local device as a Mac");
                                Check(!text.Contains(".privacy.") && !text.Contains(".caption"),
                                    "privacy copy resolves to text");
                                if (labEnabled && internalAccount && localEnabled)
                                {
                                    Check(text == L10n.Platformize(L10n.T($"settings.categorySync.privacy.{category}.on")),
                                        "active sync keeps its accurate privacy disclosure");
                                }
                                else if (category == "history")
                                {
                                    Check(text == L10n.T("win.settings.home.security.caption"),
                                        "local history uses device-neutral copy even with stale sync consent");
                                }
                            }
                        }
                    }
                }
            }
        }
        finally
        {
            // Restores the language and leaves the Lab and internal flags on with every local
            // switch off. The route checks below need this baseline for their toggles to appear
            // and read off.
            L10n.SetLanguage(language);
            Config["lab_data_sync"] = true;
            state["account"]!["internal"] = true;
            foreach (var category in SyncCategories)
            {
                settings[category]!["local"]!["enabled"] = false;
            }
        }
        Check(!sidebarButtons.ContainsKey("sync"), "no standalone sync sidebar");
        var iconRoutes = new[]
        {
            ("home", "history"),
            ("memory", "memory"),
            ("scenes", "scenes"),
            ("people", "contacts")
        };

        // Each of the four routes must show exactly one sync toggle, named for its own category,
        // and that toggle must be off.
        foreach (var (route, category) in iconRoutes)
        {
            selected = route;
            Render();
            // The delay gives the newly rendered page time to build its visual tree before
            // Descendants walks it.
            await Task.Delay(120);
            var syncSwitches = Descendants<ToggleSwitch>(Page)
                .Where(t => t.Name.StartsWith("CategorySyncToggle_"))
                .ToArray();
            Check(syncSwitches.Length == 1 && syncSwitches[0].Name == $"CategorySyncToggle_{category}",
                $"{route} has exactly its own category switch");
            Check(syncSwitches[0].IsOn == false, $"{category} defaults off");
            await SaveLaunchPreviewAsync(directory, $"category-{category}");
        }

        // Only contacts is switched on, to show that switches are independent: the contacts toggle
        // must read on and the other three must stay off.
        settings["contacts"]!["local"]!["enabled"] = true;
        foreach (var route in iconRoutes)
        {
            selected = route.Item1;
            Render();
            await Task.Delay(80);
            var sync = Descendants<ToggleSwitch>(Page).Single(s => s.Name == $"CategorySyncToggle_{route.Item2}");
            Check(sync.IsOn == (route.Item2 == "contacts"), $"contacts state does not enable {route.Item2}");
        }

        selected = "general";
        Render();
        await Task.Delay(100);
        var settingsExpanders = Descendants<Expander>(Page);
        // Single throws if the options expander is missing or appears twice. It is expanded and
        // given time before its nested expanders are counted.
        var categoryExpander = settingsExpanders.Single(e => e.Header?.ToString() == L10n.T("settings.categorySync.options"));
        categoryExpander.IsExpanded = true;
        await Task.Delay(120);
        var managedPanels = Descendants<Expander>(categoryExpander).ToArray();
        Check(managedPanels.Length == 4, "settings manages all four categories");
        foreach (var category in SyncCategories)
        {
            Check(managedPanels.Any(e => e.Name == $"CategorySyncToggle_{category}"),
                $"settings includes {category}");
        }
        await SaveLaunchPreviewAsync(directory, "category-management");

        // All local switches are turned on, so anything hidden below can only be hidden by the Lab
        // gate.
        foreach (var category in SyncCategories)
        {
            settings[category]!["local"]!["enabled"] = true;
        }
        // The first pass has the internal account on but lab_data_sync off; the second has Lab on
        // but the internal account off. In both passes, the route toggles, the history origin
        // filter and the general management expander must all be absent.
        foreach (var labEnabled in new[] { true, false })
        {
            state["account"]!["internal"] = labEnabled;
            Config["lab_data_sync"] = !labEnabled;
            foreach (var route in iconRoutes)
            {
                selected = route.Item1;
                Render();
                await Task.Delay(80);
                Check(!Descendants<ToggleSwitch>(Page).Any(t => t.Name.StartsWith("CategorySyncToggle_")),
                    $"{route.Item1} hides sync outside Lab");
                Check(!Descendants<ComboBox>(Page).Any(c => c.Name == "HistoryOriginFilter"),
                    $"{route.Item1} hides device filter outside Lab");
            }
            selected = "general";
            Render();
            await Task.Delay(80);
            Check(!Descendants<Expander>(Page).Any(e => e.Header?.ToString() == L10n.T("settings.categorySync.options")),
                "general hides sync management outside Lab");
        }

        // This line is reached only when no check threw.
        File.WriteAllText(Path.Combine(directory, "category-interaction-checks.log"), $"PASS {checks} isolated category UI checks\n");
    }

}
