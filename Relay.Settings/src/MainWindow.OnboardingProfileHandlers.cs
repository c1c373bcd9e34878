/*
 * Small sealed classes each hold the references their event handlers and helpers need, most with
 * the owning MainWindow in owner. KeycapPressState turns pointer presses on the key cap into hold
 * requests through SetHoldAsync and feeds the replies back through ApplyOnboardingProbe. The
 * profile card and editor states copy values between storyContext and the draft fields and then
 * call Render. The vision toggle saves its setting and resyncs with Config, and the email state
 * builds header rows and selects the editor text. PlaybookInspectionState runs an inspection when
 * a dialog opens, and PlaybookChecks drives the playbook popup through its screens, throwing on
 * the first failed check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.IO.Compression;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Reflection;
using WinRT;
using WinRT.Interop;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.System;
using Microsoft.UI.Text;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Windowing;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    sealed class KeycapPressState {
        public FrameworkElement keycap;
        public MainWindow owner;
        public StackPanel dots;
        public Grid stage;
        internal void Paint(bool down) => MainWindow.PaintKeycaps(keycap,down);
        internal async void OnPointerPressed(object sender, PointerRoutedEventArgs  args)
        {
        // The press is ignored in demo or keyboard-only preview, while a pointer hold is already
        // active, or for any button but the left.
        if(owner.onboardingDemo || owner.keyboardOnlyPreview||owner.pointerHeld || !args.GetCurrentPoint(keycap).Properties.IsLeftButtonPressed)return;
        args.Handled=true;
        owner.pointerHeld=true;
        owner.pointerReleasePending=false;
        // Capturing the pointer routes its release to the cap even if the pointer leaves it.
        // UpdateOnboardingCapture runs before the engine answers, so the cap shows pressed and a
        // new attempt starts at once.
        keycap.CapturePointer(args.Pointer);
        owner.UpdateOnboardingCapture(true,0,false,null,0,"");
        var resolved=await owner.SetHoldAsync(true);
        if(resolved!=null)owner.ApplyOnboardingProbe(resolved);
        }
        internal async Task ReleaseAsync()
        {
        // Release, cancel and capture loss can all fire for one gesture, and
        // ReleasePointerCaptures below raises capture loss again. The pointerHeld check makes only
        // the first call do the work.
        if(!owner.pointerHeld)return;
        // pointerReleasePending stays true across the await, so replies arriving meanwhile do not
        // redraw the cap as pressed.
        owner.pointerHeld=false;owner.pointerReleasePending=true;owner.SetOnboardingPressedVisual(false);
        var resolved=await owner.SetHoldAsync(false);
        owner.pointerReleasePending=false;
        if(resolved!=null)owner.ApplyOnboardingProbe(resolved);
        if(!owner.closed)keycap.ReleasePointerCaptures();
        }
        internal async void OnPointerReleased(object sender, PointerRoutedEventArgs args)
        {
        args.Handled=true;
        await ReleaseAsync();
        }
        internal async void OnPointerCanceled(object sender, PointerRoutedEventArgs  args)=>await ReleaseAsync();
        internal async void OnPointerCaptureLost(object sender, PointerRoutedEventArgs  args)=>await ReleaseAsync();
        /// <summary>
        /// This centres the 46 px wave without a lower bound. A 300 px stage gives left 127; a
        /// stage narrower than 46 px gives a negative left.
        /// </summary>
        internal void OnStageSizeChanged(object sender, SizeChangedEventArgs  args)=>Canvas.SetLeft(dots,(stage.ActualWidth-46)/2);
    }
    sealed class ProfileCardState {
        public StackPanel content;
        public MainWindow owner;
        public Border surface;
        public StackPanel edit;
        public TextBlock editLabel;
        private double? restingEditOpacity;
        /// <summary>
        /// Adds a caption and a 148 by 13 px placeholder bar beneath it.
        /// </summary>
        internal void AddPlaceholderLine(string label){ content.Children.Add(owner.StoryText(label,11,97)); content.Children.Add(new Border{Width=148,Height=13,Background=White(18),CornerRadius=new(2),Margin=new(0,6,0,0),HorizontalAlignment=HorizontalAlignment.Left});}
        internal Task BeginEditAsync()
        {
        // The drafts are seeded from the stored context each time editing begins, so edits from a
        // cancelled session are dropped.
        owner.profileDraftName=owner.Ctx("name");
        owner.profileDraftOccupation=owner.Ctx("occupation");
        owner.profileEditing=true;
        owner.Render();
        return Task.CompletedTask;
        }
        /// <summary>
        /// ??= keeps the first resting opacity, so a second Entered before Exited does not record
        /// the hover value of 1. Exited restores the opacity and clears the stored value for the
        /// next hover.
        /// </summary>
        internal void OnPointerEntered(object sender, PointerRoutedEventArgs  args){ surface.BorderBrush=White(61); restingEditOpacity??=edit.Opacity; edit.Opacity=1; editLabel.Foreground=White(242);}
        internal void OnPointerExited(object sender, PointerRoutedEventArgs  args){ surface.BorderBrush=White(36); if(restingEditOpacity is double o){edit.Opacity=o;restingEditOpacity=null;} editLabel.Foreground=White(158);}
    }
    sealed class ProfileEditorState {
        public MainWindow owner;
        public StackPanel fields;
        internal void AddField(string key,string id,string value,int maxLength,Action<string>update){
        var row=new Grid{ColumnSpacing=8};
        row.ColumnDefinitions.Add(new(){Width=new(64)});
        row.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
        var label=owner.StoryText(L10n.T(key),11.5,97);
        label.FontWeight=FontWeights.Medium;label.TextWrapping=TextWrapping.NoWrap;label.VerticalAlignment=VerticalAlignment.Center;
        row.Children.Add(label);
        var input=new TextBox{Name=id,Text=value,MaxLength=maxLength,MinWidth=0};
        StoryInputSkin(input);input.FontSize=13;input.Foreground=White(242);input.Padding=new(8);
        input.Background=White(20);input.BorderThickness=new(0);input.CornerRadius=new(4);
        input.Resources["TextControlBackground"]=White(20);input.Resources["TextControlBackgroundPointerOver"]=White(26);input.Resources["TextControlBackgroundFocused"]=White(20);
        AutomationProperties.SetName(input,L10n.T(key));
        // Each change is pushed through update at once; MaxLength caps the text before it gets
        // there.
        input.TextChanged+=(_,_)=>update(input.Text);
        Grid.SetColumn(input,1);row.Children.Add(input);
        fields.Children.Add(row);
        }
        internal void SetName(string value) => owner.profileDraftName=value;
        internal void SetOccupation(string value) => owner.profileDraftOccupation=value;
        internal Task CancelAsync(){owner.profileEditing=false;owner.Render();return Task.CompletedTask;}
        internal async Task SaveAsync()
        {
        // The drafts are trimmed as they are stored. Edit mode ends before the persist is awaited,
        // and Render runs after it finishes.
        owner.storyContext["name"]=owner.profileDraftName.Trim();
        owner.storyContext["occupation"]=owner.profileDraftOccupation.Trim();
        owner.profileEditing=false;
        await owner.PersistStoryAsync();
        owner.Render();
        }
    }
    sealed class FieldChangeState {
        public Action<string> update;
        public TextBox input;
        internal void OnTextChanged(object sender, TextChangedEventArgs  args) => update(input.Text);
    }
    sealed class VisionToggleState {
        public MainWindow owner;
        public ToggleSwitch toggle;
        internal async Task OpenMicrophoneSettingsAsync()
        {
        if(!owner.preview)await Launcher.LaunchUriAsync(new("ms-settings:privacy-microphone"));
        }
        internal async void OnToggled(object sender, RoutedEventArgs  args)
        {
        // The handler acts only when the switch differs from Config. So the snap-back below, which
        // raises Toggled again with matching values, does not save twice.
        if(toggle.IsOn != Flag(owner.Config,"vision_enabled"))
            {
            if(owner.preview || owner.onboardingDemo)owner.Config["vision_enabled"]=toggle.IsOn;
            else {
            // Outside preview and demo the value goes through the save command. If Config still
            // disagrees afterward, the switch is set back to match it.
            await owner.CommandAsync("save","vision_enabled",JsonValue.Create(toggle.IsOn));
            if(toggle.IsOn != Flag(owner.Config,"vision_enabled"))toggle.IsOn = Flag(owner.Config,"vision_enabled");
            }
            }
        }
    }
    sealed class StoryEmailState {
        public StackPanel email;
        public TextBox editor;
        public MainWindow owner;
        internal void AddHeaderRow(string label,string value){
        // The label column is 48 px. The value stays on one line and ends in an ellipsis when too
        // long, and a 1 px divider follows the row.
        var row=new Grid{Padding=new(12,7,12,7)};row.ColumnDefinitions.Add(new(){Width=new(48)});
        row.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});row.Children.Add(owner.StoryText(label,11.5,132));
        var text=owner.StoryText(value,12,235);text.TextTrimming=TextTrimming.CharacterEllipsis;text.TextWrapping=TextWrapping.NoWrap;
        Grid.SetColumn(text,1);row.Children.Add(text);
        email.Children.Add(row);email.Children.Add(new Border{Height=1,Background=White(28),Margin=new(12,0,12,0)});}
        internal void OnEditorLoaded(object sender, RoutedEventArgs  args)
        {
        // Focus and select-all happen once, and only while the result has no rewritten text.
        // Clearing the flag stops later loads from selecting again.
        if(owner.storyEditAutoSelectPending && Text(owner.StoryResult,"rewritten").Length == 0){
            editor.Focus(FocusState.Programmatic);editor.SelectAll();owner.storyEditAutoSelectPending=false;}
        }
    }
    sealed class PlaybookInspectionState {
        public Func<PlaybookSession,Task> inspect;
        public PlaybookSession session;
        /// <summary>
        /// Any exception from the inspection, including a failed Check, is stored on the session
        /// and the dialog is closed, so the error does not escape the handler.
        /// </summary>
        internal async void OnOpened(ContentDialog b, ContentDialogOpenedEventArgs  c){try{await inspect(session);}catch(Exception e){session.InspectionError=e;session.Close();}}
    }
    sealed partial class PlaybookChecks {
        public int checks;
        public List<JsonNode>plays;
        public string directory;
        public MainWindow owner;
        /// <summary>
        /// Each passing check is counted. The first failing check throws with its description,
        /// which ends the inspection.
        /// </summary>
        internal void Check(bool condition,string description){if(!condition)throw new InvalidOperationException("Playbook UI check: "+description);checks++;}
        internal bool HasPlay(string id)=>plays.Any(play=>Text(play,"id")==id);
        internal async Task InspectLibraryAsync(PlaybookSession session)
        {
        // Fixed delays give the dialog time to lay out and respond before each check.
        await Task.Delay(120);
        Check(session.Dialog.IsLoaded && session.Surface.IsLoaded,"the real ContentDialog surface is loaded");
        // Width and height must each be within 2 px of 580 by 660.
        Check(Math.Abs(session.Surface.ActualWidth-580)<2 && Math.Abs(session.Surface.ActualHeight-660)<2,"normal popup is 580 by 660");
        Check(PreviewElement(session.Surface,"PlaybookPlay_customSkill")==null && PreviewElement(session.Surface,"PlaybookPlay_codingAgent")==null,"advanced entries have no rendered buttons");
        await SavePlaybookPopupAsync(session,directory,"library");
        // Each of the four basic plays is opened, played, replayed, saved and left with Back, all
        // in the same session.
        foreach(var id in new[]{"intentCorrection","voiceEdit","regionCapture","messageSplit"})
        {
            var row=PreviewElement(session.Surface,"PlaybookPlay_"+id) as Button;
            Check(row!=null,id+" has a basic catalog entry");
            SelectPreviewButton(row);
            await Task.Delay(100);
            Check(session.SelectedPlayId==id,"catalog row opens "+id+" inside the same popup");
            var demo=session.Demo!;
            await demo.CurrentPlayback;
            // The expected text is the result field of the last entry in the play's demo array.
            var expectedPlay=plays.First(p=>Text(p,"id")==id);var expected=Text((expectedPlay?["demo"] as JsonArray)?.LastOrDefault(),"result");
            Check(demo.ReducedMotion && !demo.IsAnimating && demo.DisplayedResult==expected && demo.PlaybackError==null,id+" deterministic reduced-motion result matches the real contract");
            var replayCount=demo.ReplayCount;
            SelectPreviewButton(demo.ReplayButton);
            await Task.Delay(50);
            await demo.CurrentPlayback;
            Check(demo.ReplayCount==replayCount+1 && demo.DisplayedResult==expected,id+" Replay uses the displayed play");
            // messageSplit is saved under the name messages; the others are saved under their id.
            await SavePlaybookPopupAsync(session,directory,id=="messageSplit"?"messages":id);
            SelectPreviewButton(session.BackButton);
            await Task.Delay(70);
            Check(session.SelectedPlayId.Length==0 && session.Demo==null,"Back returns to the existing library and stops playback");
        }
        // The loop presses Back once per play, so four are expected.
        Check(session.BackCount==4,"all four Back transitions were retained in one session");
        // A detail view is opened once more and the dialog is closed from there.
        session.OpenDetail("intentCorrection");
        await Task.Delay(60);
        SelectPreviewButton(session.CloseButton);
        }
        internal async Task InspectDestinationAsync(PlaybookSession session)
        {
        await Task.Delay(100);
        var destination=PreviewElement(session.Surface,"PlaybookNavigate") as Button;
        // Check throws when the button is missing, so the click runs only with a button.
        Check(destination!=null,"basic destination still exposes its settings button");
        SelectPreviewButton(destination);
        }
        internal async Task InspectDarkThemeAsync(PlaybookSession session)
        {
        await Task.Delay(100);
        Check(session.Dialog.RequestedTheme==ElementTheme.Dark,"the popup explicitly follows the dark app theme");
        await SavePlaybookPopupAsync(session,directory,"dark");
        session.Close();
        }
    }

}
