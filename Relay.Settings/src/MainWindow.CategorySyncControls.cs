/*
 * Builds parts of the settings window in code, reading the shared JSON `state` tree, whose
 * "category_sync" node holds a "local" object and a "conflicts" array for each category. Sync
 * controls send user actions to CategoryCommand or WireCategoryToggle, and disable, purge and
 * conflict choices pass through ConfirmAsync first. Every colour lookup goes through ThemeBrush,
 * which reads the shared `comfortTheme`, so UpdateComfortTheme must run before sidebar or title
 * bar colours are applied. BuildSidebar creates the buttons once and stores them in
 * `sidebarButtons`, and UpdateSidebar restyles them on each pass from `selected` and the feature
 * flags. An opt-in self-check drives the window through a local HTTP API and saves screenshots.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.Web.WebView2.Core;
using System.Text.Json.Nodes;
using System.Text.Json;

namespace Relay.Settings;

public partial class MainWindow : Microsoft.UI.Xaml.Window
{
    /// <summary>
    /// Returns the compact row for one category: an optional status button, a label and a
    /// scaled-down toggle. When data sync is off it returns a collapsed empty Grid, so callers
    /// always get an element to place.
    /// </summary>
    private FrameworkElement CategorySwitch(string category)
    {
        if (!DataSyncEnabled)
            return new Grid { Visibility = Visibility.Collapsed };
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        var local = state["category_sync"]?[category]?["local"];
        var enabled = Flag(local, "enabled");
        var status = CategoryStatus(category);
        // True only when "conflicts" is a JsonArray with at least one entry; a missing node or a
        // non-array counts as no conflicts.
        var conflicts = state["category_sync"]?[category]?["conflicts"] as JsonArray is { Count: > 0 };
        // The syncing case shows a spinner instead of a button. Otherwise a button appears when
        // there are conflicts or when the status is not one of the three listed values.
        if (status == L10n.T("settings.categorySync.syncing"))
            stack.Children.Add(new ProgressRing { IsActive = true, Width = 12, Height = 12 });
        else if (conflicts || !new[] { "localOnly", "disabled", "complete" }.Contains(status))
        {
            var statusButton = new Button
            {
                Content = new FontIcon { Glyph = conflicts ? "\uE7BA" : "\uE946", FontSize = 12 },
                Background = null,
                BorderThickness = new(0),
                Padding = new(2),
                MinWidth = 20,
                MinHeight = 24
            };
            // The flyout holds the status text, then the scope text for this category, then a
            // versions button that is added only when conflicts exist.
            var details = new StackPanel { Spacing = 10, MaxWidth = 280 };
            details.Children.Add(Label(status, 12, false));
            details.Children.Add(Label(L10n.T(category == "contacts" ? "settings.categorySync.contactsScope" : (category == "memory" ? "settings.categorySync.memoryScope" : "settings.categorySync.scope")), 12, true));
            var flyout = new Flyout { Content = details };
            statusButton.Flyout = flyout;
            // Hides the flyout before opening the conflict view, so the two don't stay open
            // together.
            if (conflicts) details.Children.Add(Button(L10n.T("settings.categorySync.viewVersions"), () => { flyout.Hide(); return ShowCategoryConflicts(category); }));
            AutomationProperties.SetName(statusButton, status);
            ToolTipService.SetToolTip(statusButton, status);
            stack.Children.Add(statusButton);
        }
        var label = Label(L10n.T("settings.categorySync.label"), 11, true);
        label.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(label);
        // IsOn is set in the initializer, before the Toggled handler is attached, so building the
        // switch never triggers an update.
        var toggle = new ToggleSwitch { Name = "CategorySyncToggle_" + category, IsOn = enabled, OnContent = "", OffContent = "" };
        // Toggles raised while hydrating are dropped; switching on enables sync, switching off asks first.
        WireCategoryToggle(category, toggle, enabled);
        AutomationProperties.SetName(toggle, CategoryTitle(category) + " · " + L10n.T("settings.categorySync.label"));
        AutomationProperties.SetHelpText(toggle, status);
        // The Viewbox shrinks the standard toggle into a 28×26 box so it fits beside the label.
        stack.Children.Add(new Viewbox { Child = toggle, Width = 28, Height = 26 });
        // The row tooltip joins status and scope with a newline. The scope key is chosen as in the
        // flyout: contacts, memory, or the general scope for any other category.
        ToolTipService.SetToolTip(stack, status + "\n" + L10n.T(category == "contacts" ? "settings.categorySync.contactsScope" : (category == "memory" ? "settings.categorySync.memoryScope" : "settings.categorySync.scope")));
        return stack;
    }

    /// <summary>
    /// Adds one "options" expander to Page, with a nested expander per entry in SyncCategories.
    /// Nothing is added while data sync is off.
    /// </summary>
    private void CategoryOptions()
    {
        if (!DataSyncEnabled) return;
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Label(L10n.T("settings.categorySync.optionsShort"), 12, true));
        foreach (var category in SyncCategories)
        {
            var local = state["category_sync"]?[category]?["local"];
            var stack = new StackPanel { Spacing = 8 };
            if (category == "contacts") stack.Children.Add(Label(L10n.T("settings.categorySync.contactsScope"), 12, true));
            stack.Children.Add(Label(CategoryStatus(category), 12, true));
            // Pause or resume is offered only for an enabled category. Both the button text and
            // the command sent come from the "paused" flag.
            if (Flag(local, "enabled"))
                stack.Children.Add(Button(L10n.T(Flag(local, "paused") ? "settings.categorySync.resume" : "settings.categorySync.pause"),
                    () => CategoryCommand(category, Flag(local, "paused") ? "resume" : "pause", false, null, "")));
            stack.Children.Add(Button(L10n.T("settings.categorySync.retry"), () => CategoryCommand(category, "retry", false, null, "")));
            // Disable and purge first show a ConfirmAsync dialog, and only its confirm action runs
            // CategoryCommand.
            stack.Children.Add(Button(L10n.T("settings.categorySync.disable"),
                () => ConfirmAsync(L10n.T("settings.categorySync.disableTitle"), L10n.T("settings.categorySync.keepOtherDevices"), L10n.T("settings.categorySync.close"),
                    () => CategoryCommand(category, "disable", true, null, ""))));
            stack.Children.Add(Button(L10n.T("settings.categorySync.purge"),
                () => ConfirmAsync(L10n.T("settings.categorySync.purgeTitle"), L10n.T("settings.categorySync.purgeBody"), L10n.T("settings.categorySync.purgeConfirm"),
                    () => CategoryCommand(category, "purge", true, null, ""))));
            panel.Children.Add(new Expander { Name = "CategorySyncToggle_" + category, Header = CategoryTitle(category), Content = stack });
        }
        Page.Children.Add(new Expander { Header = L10n.T("settings.categorySync.options"), Content = panel });
    }
}
