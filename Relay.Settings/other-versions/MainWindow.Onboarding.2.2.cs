// Code moved out of the build from src/MainWindow.Onboarding.2.2.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    // Spindle-shaped dot: flat caps joined by quadratic curves that bulge to the full 6 px width.
    static void ShapeSpindle(Microsoft.UI.Xaml.Shapes.Path dot, double height)
    {
        // The figure below is drawn in the same units as this height, so the height also sets
        // where the caps and bulges meet.
        dot.Height = height;
        const double c = 2.519325;
        // The figure runs clockwise from the top cap (x 1.479 to 4.521). It goes down the right
        // bulge, which meets x = 6 at half height, across the bottom cap and up the left bulge,
        // which meets x = 0, and then closes at the start. Each bulge is two quadratic segments
        // mirrored around x = 3, with control points at quarter and three-quarter height.
        var spindle = new PathFigure { StartPoint = new Point(1.479, 0), IsClosed = true };
        spindle.Segments.Add(new LineSegment { Point = new Point(4.521, 0) });
        spindle.Segments.Add(new QuadraticBezierSegment { Point1 = new Point(3 + c, height / 4), Point2 = new Point(6, height / 2) });
        spindle.Segments.Add(new QuadraticBezierSegment { Point1 = new Point(3 + c, height * 3 / 4), Point2 = new Point(4.521, height) });
        spindle.Segments.Add(new LineSegment { Point = new Point(1.479, height) });
        spindle.Segments.Add(new QuadraticBezierSegment { Point1 = new Point(3 - c, height * 3 / 4), Point2 = new Point(0, height / 2) });
        spindle.Segments.Add(new QuadraticBezierSegment { Point1 = new Point(3 - c, height / 4), Point2 = new Point(1.479, 0) });
        var geometry = new PathGeometry();
        geometry.Figures.Add(spindle);
        dot.Data = geometry;
    }

    // Profile card; read-only until Edit.
    FrameworkElement BuildOnboardingProfile()
    {
        // While editing, the editor replaces the whole card.
        if (profileEditing) return BuildOnboardingProfileEditor();
        var name = Ctx("name");
        var occupation = Ctx("occupation");
        // filled is true when either field has text, and it decides whether placeholders or the
        // edit action appear. For example, a name with an empty occupation gives the name label,
        // no divider, no placeholders and an editable card. The divider's alpha is 140 when filled
        // and 46 on the empty template.
        var filled = name.Length > 0 || occupation.Length > 0;
        var content = new StackPanel { Name = "OnboardingProfileStack", Spacing = 0 };
        if (name.Length > 0)
        {
            var nameLabel = StoryText(name, 19, 242);
            nameLabel.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
            content.Children.Add(nameLabel);
        }
        else if (!filled) content.Children.Add(FieldLabel(L10n.T("profile.field.name")));
        // The divider shows on the empty template and when both fields are filled.
        if (!filled || (name.Length > 0 && occupation.Length > 0))
            content.Children.Add(new Border { Width = 34, Height = 1,
                Background = White((byte)(filled ? 140 : 46)),
                Margin = new Thickness(0, 14, 0, 14), HorizontalAlignment = HorizontalAlignment.Left });
        // The about placeholder appears only on the empty template, so a card with just a name
        // shows no occupation line at all.
        if (occupation.Length > 0) content.Children.Add(StoryText(occupation, 15, 213));
        else if (!filled) content.Children.Add(FieldLabel(L10n.T("profile.field.about")));
        var surface = new Border {
            Name = "OnboardingProfileCard",
            MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(AccountCardSpacing, 22, AccountCardSpacing, 22),
            Background = StoryWindowBrush, BorderBrush = White(36),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12),
            Child = content
        };
        if (!filled) return surface;  // nothing filled yet: plain card without an edit action
        // Filled: an Edit hint below the text, and the whole card becomes the edit button.
        var edit = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Margin = new Thickness(0, 18, 0, 0) };
        edit.Children.Add(new FontIcon { Glyph = "\uE70F", FontSize = 10, Foreground = White(158) });
        // The label is stored in poofProfileEditLabel as well as added to the panel. The pointer
        // handlers below call PoofProfileEdit with true on enter and false on exit.
        poofProfileEditLabel = StoryText(L10n.T("common.edit"), 12, 158); poofProfileEditLabel.FontWeight = Microsoft.UI.Text.FontWeights.Medium;
        edit.Children.Add(poofProfileEditLabel);
        content.Children.Add(edit);
        // The button gets an empty title and then takes the card as its content, so the whole card
        // surface starts BeginProfileEditAsync. The automation name supplies the edit label that
        // the empty title lacks.
        var editable = Button("", BeginProfileEditAsync);
        editable.Name = "OnboardingEditProfile";
        AutomationProperties.SetName(editable, L10n.T("common.edit"));
        editable.Content = surface;
        editable.Padding = new Thickness(0);
        editable.BorderThickness = new Thickness(0);
        // A transparent background and transparent pointer-over and pressed resources keep the
        // button from painting over the card. The 460 MaxWidth and stretch alignment match the
        // card's own limits.
        editable.Background = White(0);
        editable.MaxWidth = 460;
        editable.HorizontalAlignment = HorizontalAlignment.Stretch;
        editable.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        editable.CornerRadius = new CornerRadius(12);
        editable.Resources["ButtonBackgroundPointerOver"] = White(0);
        editable.Resources["ButtonBackgroundPressed"] = White(0);
        editable.PointerEntered += (_, _) => PoofProfileEdit(true);
        editable.PointerExited += (_, _) => PoofProfileEdit(false);
        return editable;
    }

    // Localized voice copy; falls back to the onboarding contract's strings.
    static string Onb(string key, string fallback = "")
    {
        // L10n carries the chosen interface language; the contract strings are the fallback only.
        return L10n.TryGet("onboarding." + key) ?? Text(OnboardingContract["strings"], "onboarding." + key, fallback);
    }

    // Fresh edit selection over the seed, selected as a whole.
    void PrepareStoryEditSelection()
    {
        // The selection and the edit source both start as the seed, with the selection covering
        // all of it; for example, a 40-character seed gives start 0 and length 40. The auto-select
        // flag is then raised.
        storySelection = storyEditSource = StorySeed;
        storySelectionStart = 0;
        storySelectionLength = storySelection.Length;
        storyEditAutoSelectPending = true;
    }

    // Takes the editor's text and selection at navigation time; an empty selection means the whole text.
    void FreezeStorySelection()
    {
        // Acts only on the Edit step with an editor present; otherwise the earlier selection
        // values stay unchanged.
        if (onboardingStep != OnboardingStep.Edit || storyEditor == null) return;
        storyEditSource = storyEditor.Text;
        storySelectionStart = storyEditor.SelectionStart;
        storySelectionLength = storyEditor.SelectionLength;
        // A caret with nothing selected widens to the full text. For example, text "hello" with
        // the caret at 3 gives start 0, length 5 and selection "hello".
        if (storySelectionLength == 0)
        {
            storySelectionStart = 0;
            storySelectionLength = storyEditSource.Length;
        }
        storySelection = storyEditSource.Substring(storySelectionStart, storySelectionLength);
    }

    /// <summary>
    /// These four steps are the story voice steps; every other step maps to an empty scene.
    /// </summary>
    bool IsStoryVoice => onboardingStep is OnboardingStep.FirstWords or OnboardingStep.Reply
                          or OnboardingStep.Edit or OnboardingStep.Partner;
    string StoryScene => onboardingStep switch
    {
        OnboardingStep.FirstWords => "welcome", OnboardingStep.Reply => "reply",
        OnboardingStep.Edit => "edit", OnboardingStep.Partner => "partner", _ => ""
    };
    /// <summary>
    /// FirstWords uses the key "firstWords" although its scene is "welcome"; the other steps use
    /// their scene name as the key.
    /// </summary>
    string StoryKey => onboardingStep == OnboardingStep.FirstWords ? "firstWords" : StoryScene;
    /// <summary>
    /// Ready needs a voice step with no story request busy, and either FirstWords or Edit, or a
    /// step already in storyFocused. Reply is held back while a stored reply has nonempty casual
    /// text and Reply is not yet completed.
    /// </summary>
    bool StoryReady => IsStoryVoice && !storyBusy && (
        onboardingStep is OnboardingStep.FirstWords or OnboardingStep.Edit ||
        storyFocused.Contains(onboardingStep)) &&
        !(onboardingStep == OnboardingStep.Reply &&
          storyResults.TryGetValue(OnboardingStep.Reply, out var reply) &&
          Text(reply, "casual").Length > 0 && !storyCompleted.Contains(OnboardingStep.Reply));
    /// <summary>
    /// Nothing advances while a carry is pending. KeyTest advances only once the key test has
    /// passed, and demo mode does not bypass that check. Access always advances, and the other
    /// steps need to be completed or in demo mode.
    /// </summary>
    bool CanAdvanceOnboarding => !storyCarryPending && (
        onboardingStep == OnboardingStep.KeyTest ? keyTestPassed :
        onboardingStep == OnboardingStep.Access || storyCompleted.Contains(onboardingStep) || onboardingDemo);
}
