/*
 * Drives the settings window in an isolated preview and checks that the per-category sync UI
 * follows account, Lab consent and per-category state. It edits the shared `state` and `Config`
 * JSON in place, calls Render after each change, waits briefly and then searches Page for named
 * controls. Screenshots are saved for each category page, and a pass count is written at the end.
 * The privacy-text loop restores the language and flags in a finally block before the UI checks
 * begin.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.Graphics;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.UI;
using Microsoft.Web.WebView2.Core;
using WinRT.Interop;
using Windows.Security.Credentials;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;
using Windows.Security.Cryptography.Core;
using Windows.System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml.Media.Animation;
using System.Text.Json.Serialization;
using Windows.UI.ViewManagement;
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading.Channels;
namespace Relay.Settings;
public partial class MainWindow : Window
{
async Task VerifyCategoryInteractionPreviewsAsync(string directory)
{
int checks = 0;
// Numbers every call, so a failure message such as "... (check 7)" points to the seventh
// assertion, and the final log reports the total.
void Assert(bool condition, string message)
{
checks++;
if (!condition)
throw new InvalidOperationException(message + " (check " + checks + ")");
}
// Refuses to run unless the window is in preview mode with no engine, because the checks below
// overwrite account and config values in place.
if (!preview || engine != null)
throw new InvalidOperationException("Category preview must be isolated.");
checks = 0;
// Origin codes as exercised here: 0 and 2 accept a row marked synced and 1 rejects it. A row with
// no "synced" key still counts for 1.
Assert(HistoryMatchesOrigin(new JsonObject { ["synced"] = true }, 0), "all includes imported history");
Assert(!HistoryMatchesOrigin(new JsonObject { ["synced"] = true }, 1), "local excludes imported history");
Assert(HistoryMatchesOrigin(new JsonObject { ["synced"] = true }, 2), "other includes imported history");
Assert(HistoryMatchesOrigin(new JsonObject(), 1), "older Windows local rows remain local");
state["account"] = new JsonObject { ["logged_in"] = true, ["id"] = "sync-preview", ["internal"] = true };
Config["lab_data_sync"] = true;
Config["onboarded"] = true;
// Every category starts disabled and unpaused, with an empty status, under account generation 1.
// With an empty status, CategoryStatus falls through to its computed local-only text instead of a
// stored one.
JsonObject categoryState = new() { ["account_generation"] = 1 };
foreach (string category in SyncCategories)
categoryState[category] = new JsonObject
{
["local"] = new JsonObject { ["enabled"] = false, ["paused"] = false },
["status"] = ""
};
state["category_sync"] = categoryState;
string originalLanguage = L10n.Language;
try
{
// Three languages times eight flag combinations, each checked for every category, so the privacy
// copy is checked in every language for every state.
foreach (string language in new[] { "zh-Hans", "en", "ja" })
{
L10n.SetLanguage(language);
foreach (bool labEnabled in new[] { false, true })
foreach (bool accountInternal in new[] { false, true })
foreach (bool localEnabled in new[] { false, true })
{
Config["lab_data_sync"] = labEnabled;
((JsonObject)state["account"]!)["internal"] = accountInternal;
foreach (string category in SyncCategories)
{
((JsonObject)((JsonObject)categoryState[category]!)["local"]!)["enabled"] = localEnabled;
string privacy = CategoryPrivacyText(category);
Assert(!privacy.Contains("Mac", StringComparison.OrdinalIgnoreCase), $"{language} {category} never names the local device as a Mac");
Assert(!privacy.Contains(".privacy.") && !privacy.Contains(".caption"), "privacy copy resolves to text");
// Only the all-on combination may show the ".on" disclosure. Every other combination for history
// must give the device-neutral caption, which CategoryPrivacyText returns without Platformize.
if (labEnabled && accountInternal && localEnabled)
Assert(privacy == L10n.Platformize(L10n.T("settings.categorySync.privacy." + category + ".on")),
"active sync keeps its accurate privacy disclosure");
else if (category == "history")
Assert(privacy == L10n.T("win.settings.home.security.caption"),
"local history uses device-neutral copy even with stale sync consent");
}
}
}
}
finally
{
// Restores the language and sets Lab on, internal on and every category off, so the UI checks
// below start from that baseline.
L10n.SetLanguage(originalLanguage);
Config["lab_data_sync"] = true;
((JsonObject)state["account"]!)["internal"] = true;
foreach (string category in SyncCategories)
((JsonObject)((JsonObject)categoryState[category]!)["local"]!)["enabled"] = false;
}
Assert(!sidebarButtons.ContainsKey("sync"), "no standalone sync sidebar");
(string Section, string Category)[] categoryPages =
{
("home","history"), ("memory","memory"), ("scenes","scenes"), ("people","contacts")
};
foreach (var page in categoryPages)
{
// Each category page must render exactly one toggle, named for its own category. It starts off
// because every local "enabled" flag was reset to false.
selected=page.Section; Render(); await Task.Delay(120);
var toggles=Descendants<ToggleSwitch>(Page).Where(t=>t.Name.StartsWith("CategorySyncToggle_")).ToArray();
Assert(toggles.Length==1 && toggles[0].Name=="CategorySyncToggle_"+page.Category,page.Section+" has exactly its own category switch");
Assert(!toggles[0].IsOn,page.Category+" defaults off");
await SaveLaunchPreviewAsync(directory,"category-"+page.Category);
}
// Enabling the contacts category should not enable unrelated categories.
((JsonObject)categoryState["contacts"]!)["local"]!["enabled"]=true;
foreach (var page in categoryPages)
{
selected=page.Section; Render(); await Task.Delay(80);
var toggle=Descendants<ToggleSwitch>(Page).Single(t=>t.Name=="CategorySyncToggle_"+page.Category);
Assert(toggle.IsOn==(page.Category=="contacts"),"contacts state does not enable "+page.Category);
}
selected="general"; Render(); await Task.Delay(100);
// The general page's options expander holds one nested expander per category, named with the same
// CategorySyncToggle_ prefix, so four are expected once it opens.
var expander=Descendants<Expander>(Page).Single(e=>e.Header?.ToString()==L10n.T("settings.categorySync.options"));
expander.IsExpanded=true; await Task.Delay(120);
var categoryExpanders = Descendants<Expander>(expander).ToArray();
Assert(categoryExpanders.Length==4,"settings manages all four categories");
foreach(string category in SyncCategories)
Assert(categoryExpanders.Any(t=>t.Name=="CategorySyncToggle_"+category),"settings includes "+category);
await SaveLaunchPreviewAsync(directory,"category-management");
// With either Lab consent or internal access off, every category hides its sync controls.
foreach(string category in SyncCategories)
((JsonObject)((JsonObject)categoryState[category]!)["local"]!)["enabled"]=true;
// The first pass sets internal on with Lab consent off, and the second does the reverse. Each
// gating flag is tested alone while every category is enabled.
foreach (bool feature in new[] { true, false })
{
state["account"]!["internal"]=feature;
Config["lab_data_sync"]=!feature;
foreach(var page in categoryPages)
{
selected=page.Section; Render(); await Task.Delay(80);
Assert(!Descendants<ToggleSwitch>(Page).Any(t=>t.Name.StartsWith("CategorySyncToggle_")),page.Section+" hides sync outside Lab");
Assert(!Descendants<ComboBox>(Page).Any(c => c.Name == "HistoryOriginFilter"),page.Section+" hides device filter outside Lab");
}
selected="general"; Render(); await Task.Delay(80);
Assert(!Descendants<Expander>(Page).Any(e=>e.Header?.ToString()==L10n.T("settings.categorySync.options")),"general hides sync management outside Lab");
}
// Reached only when no assertion threw, so the file records the number of checks that passed.
File.WriteAllText(Path.Combine(directory,"category-interaction-checks.log"),"PASS "+checks+" isolated category UI checks\n");
}
}
