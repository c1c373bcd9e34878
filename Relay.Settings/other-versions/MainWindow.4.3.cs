// Code moved out of the build from src/MainWindow.4.3.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    /// <summary>
    /// True only when the account is logged in, has a non-empty id and carries the internal flag.
    /// </summary>
    private bool InternalFeatures => Flag(state["account"], "logged_in") && Text(state["account"], "id", "").Length > 0 && Flag(state["account"], "internal");
    /// <summary>
    /// Labels come from state "lab_labels" when present, and otherwise from the bundled set. A
    /// missing key returns the key itself, so "x.title" stays "x.title" before Platformize.
    /// </summary>
    private string LabText(string key) => L10n.Platformize(Text(state["lab_labels"] ?? bundledLabLabels, key, key));

    private TextBlock LabCaption(string key)
    {
        TextBlock caption = Label(LabText(key), 11.5, true);
        caption.Margin = new Thickness(0, 0, 90, 0);
        caption.LineHeight = 16;
        return caption;
    }

    /// <summary>
    /// Appends the card to Page directly, so panels appear in call order. The id becomes the card's
    /// Name.
    /// </summary>
    private void LabPanel(string id, string title, params UIElement[] rows)
    {
        TextBlock titleBlock = Label(LabText(title), 13.5, false);
        titleBlock.FontWeight = FontWeights.Medium;
        StackPanel rowStack = new StackPanel { Spacing = 4 };
        foreach (var row in rows) rowStack.Children.Add(row);
        Border panel = Card(new StackPanel { Spacing = 10, Children = { titleBlock, rowStack } });
        panel.Name = id;
        panel.Padding = new Thickness(20);
        Page.Children.Add(panel);
    }

    private UIElement LabToggle(string key, string title, string caption, bool redraw = false) => Toggle(key, LabText(title), LabText(caption), redraw);
    /// <summary>
    /// A disabled switch that is off stands in for the toggle, and the automation name gives it a
    /// label it has no visible text for. The reason is appended to the caption on its own line,
    /// without going through LabText.
    /// </summary>
    private UIElement LabUnavailable(string id, string title, string caption, string reason)
    {
        var toggle = new ToggleSwitch { Name = id, IsEnabled = false, IsOn = false, OnContent = "", OffContent = "", HorizontalAlignment = HorizontalAlignment.Right };
        AutomationProperties.SetName(toggle, LabText(title));
        return Row(LabText(title), $"{LabText(caption)}\n{reason}", toggle);
    }

    private Button LabAction(string id, string title, Action action)
    {
        // IsEnabled reflects busy only when the button is built, so the click checks busy and
        // InternalFeatures again before running action.
        var button = Button(LabText(title), () => { if (InternalFeatures && !Flag(state, "busy")) action(); return Task.CompletedTask; });
        button.Name = id;
        button.IsEnabled = !Flag(state, "busy");
        return button;
    }

    private static VariableSizedWrapGrid LabActions(params UIElement[] actions)
    {
        var wrap = new VariableSizedWrapGrid { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, ItemHeight = 40, ItemWidth = 180, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var action in actions) wrap.Children.Add(action);
        return wrap;
    }

    private void BeginLabOnboarding(bool demo)
    {
        if (!InternalFeatures) return;
        onboardingReplayAccount = Text(state["account"], "id", "");
        onboardingDemo = demo;
        Render();
    }

    /// <summary>
    /// Finds a packaged app's small logo for an .exe path. It walks up from the exe's folder,
    /// checking that folder and at most four parents. The first folder holding AppxManifest.xml
    /// decides the answer: the Application whose Executable resolves to this exe supplies
    /// Square44x44Logo. A missing entry returns null without searching any higher.
    /// </summary>
    private static string? ResolvePackagedAppLogo(string executable, string? theme = null)
    {
        if (!executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            var directory = System.IO.Directory.GetParent(executable);
            for (int depth = 0; depth < 5 && directory is not null; depth++)
            {
                var manifest = System.IO.Path.Combine(directory.FullName, "AppxManifest.xml");
                if (System.IO.File.Exists(manifest))
                {
                    // Element names are compared by LocalName, so manifest XML namespaces do not
                    // affect matching.
                    var visualElements = System.Xml.Linq.XDocument.Load(manifest).Descendants()
                        .FirstOrDefault(element => element.Name.LocalName == "Application" &&
                            element.Attribute("Executable")?.Value is { } relative &&
                            string.Equals(System.IO.Path.GetFullPath(System.IO.Path.Combine(directory.FullName, relative)), System.IO.Path.GetFullPath(executable), StringComparison.OrdinalIgnoreCase))
                        ?.Descendants().FirstOrDefault(element => element.Name.LocalName == "VisualElements");
                    if (visualElements?.Attribute("Square44x44Logo")?.Value is not { } asset || string.IsNullOrWhiteSpace(asset)) return null;
                    string absolute = System.IO.Path.GetFullPath(System.IO.Path.Combine(directory.FullName, asset));
                    // A logo path that resolves outside the manifest folder is rejected.
                    if (!absolute.StartsWith(directory.FullName + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) return null;
                    string stem = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(absolute)!, System.IO.Path.GetFileNameWithoutExtension(absolute));
                    string extension = System.IO.Path.GetExtension(absolute);
                    // An explicit theme overrides comfortTheme. "Dark" picks "unplated", and any
                    // other value picks "lightunplated".
                    string background = theme == null ? comfortTheme == "Dark" ? "unplated" : "lightunplated" : theme == "Dark" ? "unplated" : "lightunplated";
                    // Example: "Assets\Logo.png" under Dark tries
                    // "Assets\Logo.targetsize-32_altform-unplated.png", then
                    // "Assets\Logo.scale-200.png", then the plain file. If none exists, the result
                    // is null.
                    return new[] { stem + ".targetsize-32_altform-" + background + extension, stem + ".scale-200" + extension, absolute }.FirstOrDefault(System.IO.File.Exists);
                }
                directory = directory.Parent;
            }
        }
        catch (Exception) { }
        return null;
    }
}
