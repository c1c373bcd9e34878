/*
 * Runs a self-check of the account page in isolation. It injects a sample signed-in account and
 * cycles through seven subscription scenarios, rendering each at a set window size and theme. For
 * each scenario it asserts which localized text is present and that cards and sections are spaced
 * by AccountCardSpacing. Each rendering is passed to SaveLaunchPreviewAsync under a per-mode name
 * in the given directory, and a final log records how many checks ran. It requires preview mode
 * with no engine, switches the language to zh-Hans, and relies on Render, PageShowsText and
 * CheckPage.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    private async Task PreviewAccountAsync(string directory)
    {
        // Refuses to run unless preview is on and no engine exists, so the sample data written
        // into state["account"] below stays confined to an engine-less preview.
        if (!preview || engine != null)
        {
            throw new InvalidOperationException("Account preview must be isolated.");
        }
        var checks = 0;
        // Base case: an unlimited welcome grant cancelling at period end, with the access expiry
        // equal to the period end, so accessThrough is false and a single ends-on row is expected.
        var subscription = JsonNode.Parse("{\"plan\":\"unlimited\",\"plan_status\":\"active\",\"tier_label\":\"Unlimited\",\"entitlement_source\":\"welcome\",\n \"cancel_at_period_end\":true,\"access_expires_at\":1794096000,\"current_period_end\":1794096000}");
        selected = "account";
        L10n.SetLanguage("zh-Hans");
        state["account"] = new JsonObject
        {
            ["logged_in"] = true,
            ["id"] = "preview",
            ["email"] = "demo@example.invalid",
            ["name"] = "",
            ["member_no"] = 470
        };
        var modes = new[]
        {
            "welcome",
            "welcome-dark",
            "welcome-narrow",
            "preorder",
            "free",
            "unknown",
            "deferred"
        };
        foreach (var mode in modes)
        {
            // Each mode starts from a deep copy, so edits for one mode cannot leak into the base
            // object or into later modes.
            JsonNode? row = subscription!.DeepClone();
            if (mode == "preorder")
            {
                row["is_preorder_customer"] = true;
                row["has_hardware"] = true;
                row["hardware_status"] = "pending";
            }

            // Free replaces the copy entirely with a quota plan of 17 used out of 100, which
            // renders 83 remaining and the upgrade hint.
            if (mode == "free")
            {
                row = JsonNode.Parse(
                    "{\"plan\":\"free\",\"plan_status\":\"free\",\"requests_used\":17,\"requests_limit\":100}");
            }
            if (mode == "deferred")
            {
                // Deferred moves to a pass-backed renewal whose billing_period_end is below
                // access_expires_at, so accessThrough holds and, with cancel_at_period_end false,
                // both access-through and renews-on rows render.
                row!["entitlement_source"] = "stripe";
                row["has_annual_pass"] = true;
                row["billing_period_end"] = 1791504000;
                row["cancel_at_period_end"] = false;
            }
            // The unknown mode stores a JSON null subscription to exercise the no-plan path.
            state["account"]!["subscription"] = mode == "unknown" ? null : row;
            // Modes ending in dark switch the theme, and modes ending in narrow use a 720-wide
            // client area; view sizes are multiplied by the rasterization scale because
            // ResizeClient takes physical pixels.
            Root.RequestedTheme = mode.EndsWith("dark")
                ? ElementTheme.Dark
                : ElementTheme.Light;
            double scale = Root.XamlRoot.RasterizationScale;
            AppWindow.ResizeClient(new SizeInt32(
                (int)((mode.EndsWith("narrow") ? 720 : 1120) * scale),
                (int)(1000 * scale)));
            Render();
            // The pauses let layout and the grid's SizeChanged handler settle before the page is
            // scrolled to the top and measured.
            await Task.Delay(450);
            PageScroll.ChangeView(null, 0, null, true);
            await Task.Delay(100);
            // Preorder sets hardware flags and unknown has no plan, so neither shows the promotion
            // card; the welcome badge is expected wherever the source stayed welcome, which
            // includes preorder.
            CheckPage(PageShowsText("home.promotion.cardTitle") == (mode != "preorder" && mode != "unknown"),
                $"{mode}: promotion follows subscription", ref checks);
            CheckPage(PageShowsText("account.plan.status.welcome") == (mode.StartsWith("welcome") || mode == "preorder"),
                $"{mode}: gift badge", ref checks);
            CheckPage(PageShowsText("account.plan.freeHint") == (mode == "free"),
                $"{mode}: upgrade hint only for free", ref checks);
            CheckPage(PageShowsText("account.support.section") && PageShowsText("auth.signOut.title"),
                $"{mode}: support and sign out", ref checks);
            if (mode == "deferred")
            {
                CheckPage(PageShowsText("account.pass.monthlyAutoRenews") &&
                   PageShowsText("account.plan.accessThrough") && PageShowsText("account.plan.renewsOn"),
                    "deferred access retains renewal and pass details", ref checks);
            }

            // Every two-column Grid directly inside Page is treated as a card row; the gap is
            // measured vertically if the right card wrapped to row 1 and horizontally otherwise,
            // and must be within one pixel of AccountCardSpacing.
            var rows = Page.Children.OfType<Grid>().ToArray();
            foreach (var subscriptionRow in rows.Where(r =>
                r.ColumnDefinitions.Count == 2))
            {
                var left = (FrameworkElement)subscriptionRow.Children[0];
                var right = (FrameworkElement)subscriptionRow.Children[1];
                var leftPoint = left.TransformToVisual(subscriptionRow)
                    .TransformPoint(default);
                var rightPoint = right.TransformToVisual(subscriptionRow)
                    .TransformPoint(default);
                double gap = Grid.GetRow(right) == 1
                    ? rightPoint.Y - leftPoint.Y - left.ActualHeight
                    : rightPoint.X - leftPoint.X - left.ActualWidth;
                CheckPage(Math.Abs(gap - AccountCardSpacing) <= 1,
                    $"{mode}: card gap is 24", ref checks);
            }
            // Sections from the child named AccountCards onward are checked pairwise for the same
            // vertical gap; if no child has that name the array is empty and no check runs.
            var sections = Page.Children.OfType<FrameworkElement>()
                .SkipWhile(c => c.Name != "AccountCards")
                .ToArray();
            for (int i = 1; i < sections.Length; i++)
            {
                var previous = sections[i - 1];
                var current = sections[i].TransformToVisual(Page).TransformPoint(default);
                var prior = previous.TransformToVisual(Page).TransformPoint(default);
                double gap = current.Y - (prior.Y + previous.ActualHeight);
                CheckPage(Math.Abs(gap - AccountCardSpacing) <= 1,
                    $"{mode}: section gap is 24", ref checks);
            }
            await SaveLaunchPreviewAsync(directory, $"account-{mode}");
            // Narrow modes also capture the page scrolled to the bottom, because the stacked cards
            // make the page taller.
            if (mode.EndsWith("narrow"))
            {
                PageScroll.ChangeView(null, PageScroll.ScrollableHeight, null, true);
                await Task.Delay(100);
                await SaveLaunchPreviewAsync(directory, $"account-{mode}-bottom");
            }
        }
        // The total written here is the count that each CheckPage call accumulated through its ref
        // argument.
        File.WriteAllText(Path.Combine(directory, "account-checks.log"),
            $"PASS {checks} account checks\n");
    }
}
