/*
 * Builds the help section and the overview header card, which shows recorder status and the
 * batteries. QResidentCard picks one status line in priority order: encryption problem,
 * incompatibility, standby, then QPowerSubtitle when the link is ready. Below it comes
 * QResidentBatteries, or a hint when the link is not ready, with the device artwork placed beside
 * it. QPowerSubtitle and QResidentBatteries read QFirmwareBatteryText for indices 1–3 and treat a
 * parsed value below 20 that is not charging as low. QHelpSection flips qReferenceExpanded and
 * calls Render to rebuild with the reference rows shown or hidden.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.ViewManagement;
using WinRT.Interop;

namespace Relay.Settings;

// Q product state
public partial class MainWindow
{
    /// <summary>Title and optional caption on the left, a single control on the trailing edge.</summary>
    private static Grid QInlineRow(string title, string caption, FrameworkElement control)
    {
        // The first column takes the remaining width for the text. The second is sized to the
        // control.
        var row = new Grid { ColumnSpacing = 10, Padding = new Thickness(0, 10, 0, 10) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Label(title, 14, false));
        if (caption.Length > 0) text.Children.Add(Label(caption, 12, true));
        row.Children.Add(text);
        Grid.SetColumn(control, 1);
        control.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(control);
        return row;
    }

    /// <summary>One card holding the rows, separated by dividers.</summary>
    private static Border QRows(IEnumerable<UIElement> rows)
    {
        var stack = new StackPanel();
        foreach (var row in rows)
        {
            // Divider(0) is inserted only between rows, never before the first one.
            if (stack.Children.Count > 0) stack.Children.Add(Divider(0));
            stack.Children.Add(row);
        }
        var card = Card(stack);
        card.Padding = new Thickness(16, 4, 16, 4);
        return card;
    }

    /// <summary>Full-width quiet button laid out as a row with a trailing chevron.</summary>
    private static Button QDisclosure(string title, Func<Task> action, bool expanded = false)
    {
        var button = Button(title, action);
        // The glyph depends on expanded, so the chevron reflects whether the reference is open.
        var chevron = new FontIcon { Glyph = expanded ? "\uE70D" : "\uE76C", FontSize = 11 };
        chevron.Foreground = ThemeBrush("RelaySecondaryTextBrush");
        // The Content set by Button is replaced with an inline row. The accessible name is then
        // set explicitly to the title, because the content is now a grid.
        button.Content = QInlineRow(title, "", chevron);
        QQuiet(button);
        button.Padding = new Thickness(0);
        button.HorizontalAlignment = button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        AutomationProperties.SetName(button, title);
        return button;
    }

    private void QHelpSection()
    {
        var rows = new List<UIElement>
        {
            QDisclosure(QT("settings.relayQ.guide.replay"), () =>
            {
                ShowQView(QView.Talk);
                return Task.CompletedTask;
            }),
            QDisclosure(QT("settings.relayQ.reference.title"), () =>
            {
                // Flips the flag and rebuilds the whole page through Render, so both the chevron
                // and the reference rows follow the new state.
                qReferenceExpanded = !qReferenceExpanded;
                Render();
                return Task.CompletedTask;
            }, qReferenceExpanded),
        };
        if (qReferenceExpanded)
        {
            // Each part's keys are built by concatenation. For "key" these are
            // "settings.relayQ.parts.key" and "settings.relayQ.parts.key.role".
            foreach (var part in new[] { "key", "lights" })
            {
                var entry = Stack(new UIElement[]
                {
                    Label(QT("settings.relayQ.parts." + part), 14, false),
                    Label(QT("settings.relayQ.parts." + part + ".role"), 12, true),
                });
                entry.Spacing = 3;
                rows.Add(entry);
            }
            // One row per light: a dot, the name and a right-aligned meaning. The "red" dot uses
            // the danger brush; all others are white with a divider-coloured outline.
            foreach (var light in new[] { "blink", "once", "slow", "breathe", "red" })
            {
                var line = new Grid { ColumnSpacing = 8, Padding = new Thickness(0, 8, 0, 8) };
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                line.ColumnDefinitions.Add(new ColumnDefinition());
                line.ColumnDefinitions.Add(new ColumnDefinition());
                line.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse
                {
                    Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center,
                    Fill = light == "red" ? ThemeBrush("RelayDangerBrush") : new SolidColorBrush(Microsoft.UI.Colors.White),
                    Stroke = ThemeBrush("RelayDividerBrush"), StrokeThickness = 1,
                });
                var name = Label(QT("settings.relayQ.light." + light), 13, false);
                Grid.SetColumn(name, 1);
                line.Children.Add(name);
                var meaning = Label(QT("settings.relayQ.light." + light + ".meaning"), 12, true);
                meaning.TextAlignment = TextAlignment.Right;
                Grid.SetColumn(meaning, 2);
                line.Children.Add(meaning);
                rows.Add(line);
            }
            rows.Add(Stack(new UIElement[]
            {
                Label(QT("settings.relayQ.reference.reset.title"), 14, false),
                Label(QT("settings.relayQ.reference.reset.caption"), 12, true),
            }));
        }
        // Starts collapsed and becomes visible only when the feedback sheet returns true. It stays
        // visible until the next rebuild recreates it.
        var sent = Label(QT("account.feedback.sent"), 12, false);
        sent.Foreground = ThemeBrush("RelaySuccessBrush");
        sent.VerticalAlignment = VerticalAlignment.Center;
        sent.Visibility = Visibility.Collapsed;
        var feedback = Button(QT("settings.relayQ.feedback.action"), async () =>
        {
            if (await FeedbackSheetAsync("Relay Q"))
                sent.Visibility = Visibility.Visible;
        });
        var action = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { sent, feedback } };
        rows.Add(QInlineRow(QT("settings.relayQ.feedback.title"), "", action));
        rows.Add(DiagnosticSupportCard(true));
        Section(QT("settings.relayQ.section.help"), rows.ToArray());
    }

    /// <summary>Unified Q state first, then the independently meaningful Core and Grip charging
    /// lines. The secondary line names an actionable low accessory instead of repeating the
    /// percentage the battery paths below already show.</summary>
    private (string text, string? brushKey) QPowerSubtitle(QPower power)
    {
        // Collects battery indices 1–3 that are not charging and whose text, with '%' trimmed,
        // parses below 20. "15%" counts; a dash fails the parse and is left out.
        var low = Enumerable.Range(1, 3).Where(t => !power.Charging(t)
            && int.TryParse(QFirmwareBatteryText(t).TrimEnd('%'), out var p) && p < 20).ToArray();
        // Ask only a connected Q Bluetooth link about detachment. A configured route to a sleeping
        // controller cannot prove that the magnetic Grip is physically absent. Fully detached Grip
        // charging wins because it is the condition that matches this connection's hardware report.
        if (Flag(QBle, "has_status") && QBle["physical_grip_attached"]?.GetValue<bool>() == false)
        {
            // Core charging takes precedence over Grip charging. With neither charging, any low
            // battery gives the red detached text.
            if (power.Core || power.Grip)
                return (QT("settings.relayQ.tile.status." + (power.Core ? "detached.charging" : "detached.gripCharging")), "RelaySuccessBrush");
            return low.Length > 0 ? (QT("settings.relayQ.tile.status.detached.low"), "RelayDangerBrush") : (QT("settings.relayQ.tile.grip.detached"), null);
        }
        // Arm order matters. GripToCore wins over everything. Dock counts only together with Core
        // or Grip, so Core+Grip+Dock gives "charging.dock". Any two of Stand, Core and Grip give
        // "charging". Dock alone falls through, so Dock+Stand gives "charging.stand".
        var key = power switch
        {
            { GripToCore: true } => "charging.gripToCore",
            { Dock: true } when power.Core || power.Grip => "charging.dock",
            { Core: true, Grip: true } or { Stand: true, Core: true } or { Stand: true, Grip: true } => "charging",
            { Core: true } => "charging.core",
            { Grip: true } => "charging.grip",
            { Stand: true } => "charging.stand",
            _ => (string?)null,
        };
        if (key != null) return (QT("settings.relayQ.tile.status." + key), "RelaySuccessBrush");
        // With no charging key, the low list decides. One entry names that device, for example
        // QFirmwareDeviceName(2) for [2]; two or more use the generic multiple text.
        return low.Length == 0 ? ("", null)
            : low.Length == 1 ? (L10n.F("settings.relayQ.tile.status.low.part", QFirmwareDeviceName(low[0])), "RelayDangerBrush")
            : (QT("settings.relayQ.tile.status.low.multiple"), "RelayDangerBrush");
    }

    /// <summary>Overview header card. The generated GUI pins the artwork 356x260 at the trailing
    /// edge and its heading, line and battery stack in the left 30px-padded column.</summary>
    private Border QResidentCard()
    {
        var title = Label("Relay Q", 24);
        title.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        var copy = new StackPanel();
        copy.Children.Add(title);
        // When not ready, both "connecting" and "connected" link states show the connecting text;
        // any other link state shows off.
        var line = QBleReady ? QBleStatusText()
            : QT("settings.relayQ.status." + ((QBleLink == "connecting" || QBleLink == "connected") ? "connecting" : "off"));
        var caption = "";
        string? captionKey = null;
        var power = QChargingState();
        var problem = false;
        // Only the first matching branch sets the line. The power subtitle is used only when no
        // problem applies and the link is ready.
        if (Flag(QBle, "encryption_problem"))
        {
            line = QT("settings.relayQ.tile.problem.systemPairing");
            caption = QT("win.q.platform.v4.encryption");
            problem = true;
        }
        else if (Text(QBle, "handshake_failure", "").Length > 0 || Text(QBle, "readiness", "") == "incompatible")
        {
            line = QT("settings.relayQ.tile.problem.incompatible");
            caption = QT("settings.relayQ.problem.incompatible.fix");
            problem = true;
        }
        else if (QBleReady && Flag(QBle, "standby"))
        {
            line = QT("settings.relayQ.tile.problem.standby");
            caption = QT("settings.relayQ.problem.standby.fix");
            problem = true;
        }
        else if (QBleReady)
        {
            (caption, captionKey) = QPowerSubtitle(power);
        }
        var state = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7, Margin = new Thickness(0, 8, 0, 0) };
        // Problem wins over ready, and ready over idle. The status text itself is tinted only for
        // a problem.
        var stateBrush = ThemeBrush(problem ? "RelayDangerBrush" : QBleReady ? "RelayAccentBrush" : "RelayTertiaryTextBrush");
        state.Children.Add(new Microsoft.UI.Xaml.Shapes.Ellipse { Width = 8, Height = 8, Fill = stateBrush, VerticalAlignment = VerticalAlignment.Center });
        var stateText = Label(line, 14);
        stateText.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        if (problem) stateText.Foreground = stateBrush;
        state.Children.Add(stateText);
        copy.Children.Add(state);
        if (caption.Length > 0)
        {
            var sub = Label(caption, 13, true);
            sub.Margin = new Thickness(15, 4, 0, 0);
            if (captionKey != null) sub.Foreground = ThemeBrush(captionKey);
            copy.Children.Add(sub);
        }
        var info = new Grid { Padding = new Thickness(30, 28, 0, 28), RowSpacing = 16 };
        info.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        info.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        info.Children.Add(copy);
        // Without a ready link the battery area is replaced by a hint label pinned to the bottom
        // row.
        FrameworkElement batteries = !QBleReady
            ? Label(QT("settings.relayQ.tile.link.hint"), 13, true)
            : QResidentBatteries(power);
        batteries.VerticalAlignment = VerticalAlignment.Bottom;
        Grid.SetRow(batteries, 1);
        info.Children.Add(batteries);
        var grid = new Grid { MinHeight = 320 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(356) });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // During a problem, default(QPower) is passed instead of power, so the artwork gets no
        // charging state.
        var device = QDeviceStage("standing", 260, comfortTheme == "Dark", false, false, "",
            problem ? default : power);
        // The artwork is dimmed to 0.45 while the link is not ready.
        device.Opacity = QBleReady ? 1 : 0.45;
        Grid.SetColumn(device, 1);
        grid.Children.Add(info);
        grid.Children.Add(device);
        // Artwork width is 38% of the card, at least 260 but always leaving 200 for the text. At
        // 1000 it is 380; at 400, max(260, 152) is 260 and the min with 400 - 200 gives 200.
        grid.SizeChanged += (_, _) =>
            device.Width = Math.Min(Math.Max(260, grid.ActualWidth * 0.38), grid.ActualWidth - 200);
        // A faint overlay runs from transparent at the top-left to slightly dark at the
        // bottom-right.
        grid.Background = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0), EndPoint = new Point(1, 1),
            GradientStops =
            {
                new GradientStop { Color = Color.FromArgb(0, 0, 0, 0) },
                new GradientStop { Color = Color.FromArgb(12, 0, 0, 0), Offset = 1 },
            },
        };
        return new Border
        {
            Name = "QResidentCard",
            CornerRadius = new CornerRadius(18), Background = ThemeBrush("RelayCardBrush"),
            Child = grid,
        };
    }

    /// <summary>Three independently meaningful batteries, always left to right and no container:
    /// low lines turn red, a real line animates while charging, and a reported accessory without
    /// a battery value changes only the existing directional state sentence.</summary>
    private Grid QResidentBatteries(QPower power)
    {
        var grid = new Grid { Name = "QResidentBatteries", ColumnSpacing = 26, HorizontalAlignment = HorizontalAlignment.Left };
        // Index 1 is always shown. Indices 2 and 3 appear only with a numeric value or while
        // charging.
        for (var t = 1; t <= 3; t++)
        {
            var text = QFirmwareBatteryText(t);
            var charging = power.Charging(t);
            var numeric = int.TryParse(text.TrimEnd('%'), out var value);
            if (t != 1 && !numeric && !charging) continue;
            // A charging battery is never low, even below 20.
            var low = numeric && value < 20 && !charging;
            var fill = ThemeBrush(charging ? "RelaySuccessBrush" : low ? "RelayDangerBrush" : "RelayTextBrush");
            var row = new StackPanel { Spacing = 4, VerticalAlignment = VerticalAlignment.Top };
            row.Children.Add(Label(QFirmwareDeviceName(t), 12, true));
            // The value text turns red only when low. The bar fill uses the success brush while
            // charging.
            var value2 = Label(charging ? text + " ⚡" : text, 17, false);
            value2.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
            value2.Foreground = ThemeBrush(low ? "RelayDangerBrush" : "RelayTextBrush");
            // The accessible name adds the charging or low wording, since the bolt and colour
            // alone carry that state.
            if (charging || low)
                AutomationProperties.SetName(value2, text + " " + QT(
                    charging ? "settings.relayQ.tile.battery.charging" : "settings.relayQ.tile.battery.low"));
            row.Children.Add(value2);
            var track = new Grid { Width = 74, Height = 4, HorizontalAlignment = HorizontalAlignment.Left };
            track.Children.Add(new Border
            {
                Background = ThemeBrush("RelayTextBrush"), Opacity = 0.12,
                CornerRadius = new CornerRadius(2),
            });
            if (numeric)
            {
                // Bar width scales the 74-pixel track. A value of 50 gives 37; text that does not
                // parse adds no bar, leaving only the empty track.
                var bar = new Border
                {
                    Background = fill, Width = track.Width * value / 100,
                    HorizontalAlignment = HorizontalAlignment.Left, CornerRadius = new CornerRadius(2),
                };
                // The shimmer is added only while charging, for a bar wider than 6, and when
                // system animations are enabled.
                if (charging && bar.Width > 6 && new UISettings().AnimationsEnabled)
                {
                    var highlight = new LinearGradientBrush
                    {
                        StartPoint = new Point(0, 0), EndPoint = new Point(1, 0),
                        RelativeTransform = new TranslateTransform(),
                        GradientStops =
                        {
                            new GradientStop { Color = Microsoft.UI.Colors.Transparent },
                            new GradientStop { Color = Color.FromArgb(105, 255, 255, 255), Offset = .5 },
                            new GradientStop { Color = Microsoft.UI.Colors.Transparent, Offset = 1 },
                        },
                    };
                    var clip = new Border { Background = highlight, CornerRadius = bar.CornerRadius };
                    bar.Child = clip;
                    // Animates the highlight's relative X from -1 to 1, sweeping it across the bar
                    // every 2.2 seconds forever.
                    var move = new DoubleAnimation { From = -1, To = 1, Duration = TimeSpan.FromSeconds(2.2), RepeatBehavior = RepeatBehavior.Forever, EnableDependentAnimation = true };
                    Storyboard.SetTarget(move, highlight.RelativeTransform);
                    Storyboard.SetTargetProperty(move, "X");
                    var shimmer = new Storyboard();
                    shimmer.Children.Add(move);
                    // Starts on load and stops on unload, so a rebuild that removes the bar also
                    // ends its animation.
                    clip.Loaded += (_, _) => shimmer.Begin();
                    clip.Unloaded += (_, _) => shimmer.Stop();
                }
                track.Children.Add(bar);
            }
            row.Children.Add(track);
            // The column index equals the current column count, so skipped batteries leave no
            // empty columns.
            Grid.SetColumn(row, grid.ColumnDefinitions.Count);
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(row);
        }
        return grid;
    }
}
