// Code moved out of the build from src/MainWindow.6.xaml.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{

    /// <summary>
    /// Each call adds one text box to fields. Its changed callback runs on every edit, so the draft
    /// values follow the box as the user types, not only when editing is confirmed.
    /// </summary>
    FrameworkElement BuildOnboardingProfileEditor()
    {
        var fields = new StackPanel { Spacing = 8 };
        void Field(string key, string automation, string value, int limit, Action<string> changed)
        {
            var box = new TextBox { Text = value, MaxLength = limit, AcceptsReturn = false };
            AutomationProperties.SetName(box, L10n.T(key));
            fields.Children.Add(FieldCard(box, automation, StoryWindowBrush));
            box.TextChanged += (_, _) => changed(box.Text);
            // Enter passes the text through changed once more, leaves edit mode, re-renders and
            // notifies the story. Escape does the same without passing the text, so the drafts
            // keep whatever TextChanged last wrote.
            box.KeyDown += async (_, e) =>
            {
                if (e.Key == Windows.System.VirtualKey.Enter) { changed(box.Text); profileEditing = false; Render(); await NotifyStoryChangeAsync(); }
                else if (e.Key == Windows.System.VirtualKey.Escape) { profileEditing = false; Render(); await NotifyStoryChangeAsync(); }
            };
        }
        // MaxLength caps the name at 80 characters and the about text at 1,500, so the drafts can
        // never be longer than these limits.
        Field("profile.field.name", "OnboardingProfileName", profileDraftName, 80, v => profileDraftName = v);
        Field("profile.field.about", "OnboardingProfileOccupation", profileDraftOccupation, 1500, v => profileDraftOccupation = v);
        var actions = new Grid();
        var cancel = StoryQuietButton(L10n.T("common.cancel"), async () => { profileEditing = false; Render(); await NotifyStoryChangeAsync(); });
        cancel.Name = "OnboardingCancelProfile";
        cancel.HorizontalAlignment = HorizontalAlignment.Left;
        cancel.Padding = new(0, 8, 0, 8); cancel.Foreground = White(158); cancel.FontSize = 13;
        // The drafts are sent to the profile window only when it is already open. In both cases
        // the step is marked R8Done with the same source, and editing ends.
        var save = Button(L10n.T("common.save"), async () =>
        {
            if (IsOpen("UserProfileWindow")) await IpcVoid("settings/navigate", JsonSerializer.Serialize(new
            {
                target = "UserProfileWindow", window_id = "window-user-profile", source = "profile_confirmed_save",
                value = new { profile_name = profileDraftName, occupation = profileDraftOccupation },
            }));
            SetActive("R8Done", "profile_confirmed_save");
            profileEditing = false; Render();
        });
        save.Name = "OnboardingSaveProfile";
        save.HorizontalAlignment = HorizontalAlignment.Right;
        StyleLightButton(save, 32);
        save.CornerRadius = new(4);
        actions.Children.Add(cancel); actions.Children.Add(save);
        fields.Children.Add(actions);
        return new Border
        {
            Name = "OnboardingProfileEditor", MaxWidth = 348, HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new(14), Background = new SolidColorBrush(Color.FromArgb(255, 23, 23, 29)),
            BorderBrush = White(36), BorderThickness = new(1), CornerRadius = new(8), Child = fields,
        };
    }
}
