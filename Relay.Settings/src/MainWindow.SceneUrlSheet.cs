/*
 * Shows a sheet for adding a URL pattern to a scene and, when the sheet is confirmed, sends the
 * trimmed pattern to the engine. The sheet holds two cards in a scroll area: a text field with
 * help text, and a grid of preset site buttons that each fill the field with their pattern. The
 * Add button starts disabled and is enabled only while the field holds non-whitespace text.
 * SendAsync runs only when ComfortSheetAsync reports that the sheet was confirmed.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using global::Windows.System;
using global::Windows.UI.Popups;
using global::WinRT.Interop;
using Collections = System.Collections.Generic;
using ThreadingTimer = System.Threading.Timer;
using WindowsPoint = global::Windows.Foundation.Point;
using TextAlignment = Microsoft.UI.Xaml.TextAlignment;

namespace Relay.Settings;

public sealed partial class MainWindow : Window, IComponentConnector
{
    /// <summary>
    /// Every label in the sheet is built by calling L with a scene-sheet key and, as its second
    /// argument, the L10n.T string for the matching settings key.
    /// </summary>
    private async Task AddSceneUrlAsync(string sceneId, Func<string, string, string> L)
    {
        var input = Field(new TextBox { PlaceholderText = L("urlPattern.placeholder", L10n.T("settings.scenes.urlPattern.placeholder")) });
        var description = Label(L("urlPattern.help", L10n.T("settings.scenes.urlPattern.help")), 11.5, true);
        description.TextWrapping = TextWrapping.Wrap;
        var custom = new Border
        {
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(8),
            Background = ThemeBrush("RelayCardBrush"),
            Child = Stack(input, description),
        };
        var presetsTitle = Label(L("presetSites.title", L10n.T("settings.scenes.presetSites.title")), 13.5);
        presetsTitle.FontWeight = FontWeights.Medium;
        // Horizontal orientation with at most three items per line gives three columns of 128 by
        // 34 cells, so the 16 presets fill five full rows plus a sixth row holding one button.
        var presets = new VariableSizedWrapGrid
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = 128,
            ItemHeight = 34,
            MaximumRowsOrColumns = 3,
        };
        foreach (var preset in UrlPresets)
        {
            // Each preset name goes through L10n.T, so a preset can carry a literal name or a
            // localization key. The lambda captures this iteration's preset, so each button writes
            // its own pattern. Setting Text raises TextChanged, which enables Add.
            var button = Button(L10n.T(preset.Name), () =>
            {
                input.Text = preset.Pattern;
                return Task.CompletedTask;
            });
            button.FontSize = 12;
            button.Margin = new Thickness(0, 0, 8, 8);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            // The button shows only the name, so the tooltip exposes the raw wildcard pattern the
            // button will insert.
            ToolTipService.SetToolTip(button, preset.Pattern);
            presets.Children.Add(button);
        }
        var presetsCard = new Border
        {
            Padding = new Thickness(20),
            CornerRadius = new CornerRadius(8),
            Background = ThemeBrush("RelayCardBrush"),
            Child = Stack(presetsTitle, presets),
        };
        // MaxHeight bounds the sheet's body at 380px. Horizontal scrolling is off so the cards
        // wrap to the sheet width, and only vertical scrolling appears when needed.
        var content = new ScrollViewer
        {
            MaxHeight = 380,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new StackPanel
            {
                Spacing = 16,
                Children = { custom, presetsCard },
            },
        };
        // The button's own action does nothing; whether the pattern is sent depends only on the
        // result of ComfortSheetAsync.
        var primary = DirectoryPrimaryButton(L10n.T("common.add"), () => Task.CompletedTask);
        primary.IsEnabled = false;
        // Whitespace-only input such as "   " keeps Add disabled, matching the Trim applied before
        // sending.
        input.TextChanged += (_, _) => primary.IsEnabled = !string.IsNullOrWhiteSpace(input.Text);
        // Focus is requested once the field has entered the live tree, so typing can start as soon
        // as the sheet opens.
        input.Loaded += (_, _) => input.Focus(FocusState.Programmatic);
        // A false result, such as a cancel, returns before anything is sent.
        if (!await ComfortSheetAsync(L("addUrl.action", L10n.T("settings.scenes.addUrl.action")), "", content, L10n.T("common.add"), primary, null, null, 520))
        {
            return;
        }
        // Surrounding spaces are dropped, so "  *example.com*  " is sent as "*example.com*"
        // together with the scene id.
        await SendAsync(new JsonObject { ["action"] = "scene_add_url", ["id"] = sceneId, ["value"] = input.Text.Trim() });
    }
}
