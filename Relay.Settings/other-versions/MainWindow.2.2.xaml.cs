// Code moved out of the build from src/MainWindow.2.2.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    /// <summary>
    /// Builds the sync control shown beside one category: an optional status indicator, a small
    /// label and a toggle, laid out right-aligned in one horizontal row.
    /// </summary>
    private FrameworkElement CategorySwitch(string category)
    {
        // When data sync is off, callers still get an element, a collapsed empty Grid, so they
        // need no null check.
        if (!DataSyncEnabled) return new Grid { Visibility = Visibility.Collapsed };
        var box = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        // Each missing level of category_sync, the category or local, makes v null rather than
        // throwing.
        var v = state["category_sync"]?[category]?["local"];
        var enabled = Flag(v, "enabled");
        var status = CategoryStatus(category);
        // True only when conflicts is a JsonArray holding at least one item; a missing, non-array
        // or empty value counts as no conflicts. It is read once, when the control is built.
        var conflictsBeforeToggle = state["category_sync"]?[category]?["conflicts"] as JsonArray is { Count: > 0 };
        // While the status equals the localized syncing text, only a spinner shows. Otherwise the
        // indicator appears when there are conflicts, or when the status is none of localOnly,
        // disabled or complete.
        if (status == L10n.T("settings.categorySync.syncing"))
            box.Children.Add(new ProgressRing { IsActive = true, Width = 12, Height = 12 });
        else if (conflictsBeforeToggle || !new[] { "localOnly", "disabled", "complete" }.Contains(status))
        {
            // The glyph depends on conflicts alone: one glyph when conflicts exist, another for
            // every other status that reaches here.
            var indicator = new Button
            {
                Content = new FontIcon { Glyph = conflictsBeforeToggle ? "\uE7BA" : "\uE946", FontSize = 12 },
                Background = null, BorderThickness = new Thickness(0), Padding = new Thickness(2), MinWidth = 20, MinHeight = AccountCardSpacing
            };
            var flyout = new Flyout { Content = new StackPanel { Spacing = 10, MaxWidth = 280 } };
            // The flyout content is cast back to its StackPanel so the rows below can be appended
            // to it.
            var content = (StackPanel)flyout.Content;
            content.Children.Add(Label(status, size: 12));
            // The scope text differs for contacts and memory; every other category gets the
            // generic scope string.
            content.Children.Add(Label(L10n.T(category == "contacts" ? "settings.categorySync.contactsScope" : category == "memory" ? "settings.categorySync.memoryScope" : "settings.categorySync.scope"), size: 12, muted: true));
            // The view-versions button is added only when conflicts were present at build time.
            if (conflictsBeforeToggle)
                content.Children.Add(Button(L10n.T("settings.categorySync.viewVersions"), () => ShowCategoryConflicts(category)));
            indicator.Flyout = flyout;
            AutomationProperties.SetName(indicator, status); ToolTipService.SetToolTip(indicator, status);
            box.Children.Add(indicator);
        }
        var label = Label(L10n.T("settings.categorySync.label"), size: 11, muted: true);
        label.VerticalAlignment = VerticalAlignment.Center;
        box.Children.Add(label);
        var toggle = new ToggleSwitch { Name = "CategorySyncToggle_" + category, IsOn = enabled, OnContent = "", OffContent = "" };
        // The handler compares against enabled as it was at build time. Enabling sends straight
        // away. Disabling first asks for confirmation, and if that is declined it sets IsOn back
        // to enabled. That raises Toggled again, but IsOn then equals enabled, so nothing more
        // happens. The third argument to CategoryCommand is true only for disable.
        toggle.Toggled += async (_, __) => { if (toggle.IsOn != enabled) { var desired = toggle.IsOn; if (!desired) { var status = CategoryStatus(category); var confirmed = await ConfirmChoiceAsync(L10n.T("settings.categorySync.confirm.disable", CategoryTitle(category), status), L10n.T("settings.categorySync.disable"), L10n.T("settings.categorySync.keepOtherDevices"), L10n.T("settings.categorySync.close"), primaryCancel: true); if (!confirmed) { toggle.IsOn = enabled; return; } } await CategoryCommand(category, desired ? "enable" : "disable", !desired); } };
        AutomationProperties.SetName(toggle, CategoryTitle(category) + " · " + L10n.T("settings.categorySync.label")); AutomationProperties.SetHelpText(toggle, status);
        // The Viewbox scales the toggle into a 28 by 26 box.
        box.Children.Add(new Viewbox { Child = toggle, Width = 28, Height = 26 });
        ToolTipService.SetToolTip(box, status + "\n" + L10n.T(category == "contacts" ? "settings.categorySync.contactsScope" : category == "memory" ? "settings.categorySync.memoryScope" : "settings.categorySync.scope"));
        return box;
    }
    /// <summary>
    /// Appends one Options expander to Page, with a nested expander per SyncCategories entry.
    /// Nothing is added when data sync is off.
    /// </summary>
    private void CategoryOptions()
    {
        if (!DataSyncEnabled) return;
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Label(L10n.T("settings.categorySync.optionsShort"), size: 12, muted: true));
        foreach (var category in SyncCategories)
        {
            var local = state["category_sync"]?[category]?["local"]; var box = new StackPanel { Spacing = 8 };
            // Only contacts gets its scope line in this panel.
            if (category == "contacts") box.Children.Add(Label(L10n.T("settings.categorySync.contactsScope"), size: 12, muted: true));
            box.Children.Add(Label(CategoryStatus(category), size: 12, muted: true));
            // Pause or resume is offered only when local reports enabled. The label uses paused at
            // build time, while the click lambda reads paused again from the same captured local
            // node.
            if (Flag(local, "enabled"))
            {
                box.Children.Add(Button(Flag(local, "paused") ? L10n.T("settings.categorySync.resume") : L10n.T("settings.categorySync.pause"),
                    () => CategoryCommand(category, Flag(local, "paused") ? "resume" : "pause")));
            }
            box.Children.Add(Button(L10n.T("settings.categorySync.retry"), () => CategoryCommand(category, "retry")));
            // Disable and purge both go through ConfirmAsync and pass true as the third argument,
            // as the toggle does when disabling.
            box.Children.Add(Button(L10n.T("settings.categorySync.disable"), () => ConfirmAsync(L10n.T("settings.categorySync.disableTitle"), L10n.T("settings.categorySync.keepOtherDevices"), L10n.T("settings.categorySync.close"), () => CategoryCommand(category, "disable", true))));
            box.Children.Add(Button(L10n.T("settings.categorySync.purge"), () => ConfirmAsync(
                L10n.T("settings.categorySync.purgeTitle"), L10n.T("settings.categorySync.purgeBody"),
                L10n.T("settings.categorySync.purgeConfirm"), () => CategoryCommand(category, "purge", true))));
            panel.Children.Add(new Expander { Header = CategoryTitle(category), Content = box });
        }
        Page.Children.Add(new Expander { Header = L10n.T("settings.categorySync.options"), Content = panel });
    }
}
