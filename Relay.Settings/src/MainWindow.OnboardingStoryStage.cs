/*
 * Builds the two-column stage for each onboarding story step from the window's shared story state.
 * A fixed 484-pixel left column holds the title, the step's opening line, the status label and an
 * optional demo notice. The right column scrolls a scene chosen by onboardingStep: a profile, a
 * reply conversation with a tone picker, a read-only email editor, or two partner windows. Voice
 * steps add a six-dot wave and start the probe. A composer is built when StoryComposerVisible
 * holds, and it is stored in storyComposer with handlers that feed focus, draft text and Enter
 * back into the story flow.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Windows.System;

namespace Relay.Settings;

public partial class MainWindow
{
    private Grid BuildStoryStage(){
        var stage=new Grid();
        stage.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(484)});
        stage.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        var copy=new StackPanel{Spacing=12,Width=420,Margin=new Thickness(64,0,0,0),VerticalAlignment=VerticalAlignment.Center};
        var key=StoryKey;
        copy.Children.Add(StoryText(Onb("title."+key,""),26,230));
        // A line saved in storyLines for this step wins over the localized opening line, and any
        // "%@" in it is replaced by the label of the configured trigger key.
        var line=storyLines.GetValueOrDefault(onboardingStep,Onb(key+".open","")).Replace("%@",KeyFace(Text(Config,"trigger_key","")).Item2);
        // Before FirstWords is completed its opening line is always the formatted localized
        // string, even when storyLines holds a line for that step.
        if(onboardingStep==OnboardingStep.FirstWords&&!storyCompleted.Contains(onboardingStep))line=L10n.F("onboarding.firstWords.open",KeyFace(Text(Config,"trigger_key","")).Item2);
        copy.Children.Add(StoryText(line,15,230));
        // Cleared first so that storyComposer points only at a composer built by this render, or
        // stays null when none is built.
        storyComposer=null;
        // The status starts in the quiet alpha-110 colour and is switched to StoryWarning only
        // when StoryStatusIsError holds.
        storyStatusLabel=StoryText(StoryStatusText(captureListening,storyBusy),12,110);
        if(StoryStatusIsError)storyStatusLabel.Foreground=StoryWarning;
        storyStatusLabel.Name="OnboardingStoryStatus";
        copy.Children.Add(storyStatusLabel);
        if(onboardingDemo)copy.Children.Add(StoryText(L10n.T("win.onboarding.demo.notice"),11,150));
        stage.Children.Add(copy);

        StackPanel conversation=null;
        // The Partner scene gets wider spacing (18) than the other steps (12).
        var scene=new StackPanel{Name="OnboardingStoryStage",MaxWidth=538,Spacing=onboardingStep==OnboardingStep.Partner?18:12,Margin=new Thickness(34,0,44,0),VerticalAlignment=VerticalAlignment.Center};
        if(IsStoryVoice){
            // The wave is visible only while capture is listening or the story is busy. Otherwise
            // it is built at zero opacity, so its layout is kept.
            waveDots=new StackPanel{Name="OnboardingStoryWave",Orientation=Orientation.Horizontal,Spacing=2,Height=40,HorizontalAlignment=HorizontalAlignment.Center,Opacity=captureListening||storyBusy?1:0};
            for(int i=0;i<6;i++)waveDots.Children.Add(new Microsoft.UI.Xaml.Shapes.Path{Width=6,Height=8,Fill=White(255),VerticalAlignment=VerticalAlignment.Center});
            scene.Children.Add(waveDots);
            // While busy the wave is drawn frozen for the elapsed thinking time. Otherwise it is
            // drawn live.
            if(storyBusy)DrawFrozenWave(StoryThinkingElapsed);else DrawWave();
        }

        if(onboardingStep==OnboardingStep.FirstWords){
            scene.Children.Add(BuildOnboardingProfile());
        }else if(onboardingStep==OnboardingStep.Reply){
            conversation=new StackPanel{Spacing=11,Margin=new Thickness(11)};
            conversation.Children.Add(StoryBubble(Ctx("reply_incoming",Onb("scene.incoming","")),false));
            scene.Children.Add(StoryWindow(StoryContact,conversation,true,false));
            // The source bubble is added only when reply_source has text, and it is named so it
            // can be found by name later.
            if(Ctx("reply_source","").Length>0){var source=StoryBubble(Ctx("reply_source",""),true);source.Name="OnboardingReplySource";conversation.Children.Add(source);}
            // The tone picker appears only once the result has casual text. Otherwise, after the
            // step is completed, the chat text is shown as a bubble.
            if(Text(StoryResult,"casual","").Length>0){
                string picked=Ctx("tone_kind","");
                conversation.Children.Add(new Border{Height=1,Background=White(31),Margin=new Thickness(0,2,0,2)});
                var tones=new StackPanel{Spacing=8,Padding=new Thickness(12)};
                var prompt=StoryText(Onb("tone.prompt",""),12,145);prompt.Margin=new Thickness(2,0,0,2);tones.Children.Add(prompt);
                foreach(var tone in new[]{"casual","neutral","formal"}){
                    // An empty tone_kind means no choice yet: all three options are enabled and
                    // full brightness. Once a tone is picked every option is disabled, and only
                    // the chosen one keeps alpha 200/235 and the accent border.
                    bool chosen=picked==tone;
                    var option=StoryQuietButton("",()=>PickStoryToneAsync(tone));
                    option.Name="OnboardingTone_"+tone;
                    var labels=new StackPanel{Spacing=3};
                    labels.Children.Add(StoryText(Onb("tone.label."+tone,""),11,chosen?(byte)200:(byte)130));
                    labels.Children.Add(StoryText(Text(StoryResult,tone,""),13,picked.Length==0||chosen?(byte)235:(byte)150));
                    option.Content=labels;option.HorizontalContentAlignment=HorizontalAlignment.Left;option.HorizontalAlignment=HorizontalAlignment.Stretch;
                    option.Padding=new Thickness(12,9,12,9);option.Background=White(12);option.BorderBrush=chosen?StoryAccent:White(40);option.BorderThickness=new Thickness(1);option.IsEnabled=picked.Length==0;
                    // The disabled-state resources are set to the normal brush values, so options
                    // disabled after a pick keep their look instead of the default disabled style.
                    option.Resources["ButtonBackgroundDisabled"]=option.Background;option.Resources["ButtonBorderBrushDisabled"]=option.BorderBrush;option.Resources["ButtonForegroundDisabled"]=option.Foreground;
                    // Automation reads the chosen option through ItemStatus "selected".
                    AutomationProperties.SetItemStatus(option,chosen?"selected":"");
                    tones.Children.Add(option);
                }
                conversation.Children.Add(new Border{Name="OnboardingToneGroup",Child=tones,Background=White(5),BorderBrush=White(70),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(8)});
            }else if(storyCompleted.Contains(onboardingStep)&&Ctx("chat","").Length>0){
                conversation.Children.Add(StoryBubble(Ctx("chat",""),true));
            }
        }else if(onboardingStep==OnboardingStep.Edit){
            var email=new StackPanel{Spacing=0};
            AddStoryRow(email,Onb("email.to",""),StoryContact);
            var subject=Ctx("email_subject",Onb("write.email.subject",""));
            // "Re: " is prefixed unless the subject already starts with "Re:" in any case. For
            // example "Draft" becomes "Re: Draft", while "re: Draft" is kept.
            AddStoryRow(email,Onb("email.subject",""),subject.StartsWith("Re:",StringComparison.OrdinalIgnoreCase)?subject:"Re: "+subject);
            string rewritten=Text(StoryResult,"rewritten","");
            // A blank rewritten result falls back to StorySeed.
            if(string.IsNullOrWhiteSpace(rewritten))rewritten=StorySeed;
            storyEditor=new TextBox{Name="OnboardingEmailSelection",IsReadOnly=true,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MinHeight=88,MaxHeight=260,FontSize=12.5,BorderThickness=new Thickness(0),Background=new SolidColorBrush(Microsoft.UI.Colors.Transparent),Padding=new Thickness(12,14,12,10),Text=rewritten};
            StoryInputSkin(storyEditor);
            storyEditor.Background=StoryWindowBrush;storyEditor.BorderThickness=new Thickness(0);
            storyEditor.Resources["TextControlBackground"]=StoryWindowBrush;storyEditor.Resources["TextControlBackgroundFocused"]=StoryWindowBrush;
            // The selection is seeded only when empty, so a selection made earlier survives
            // re-renders.
            if(storySelection.Length==0)storySelection=rewritten;
            // A local copy lets the Loaded handler act on this editor even if storyEditor is
            // replaced by a later render.
            var editor=storyEditor;
            // The editor is disabled while the story is busy or listening.
            editor.IsEnabled=!storyBusy&&!captureListening;
            editor.Loaded+=(_,_)=>SelectStoryEditorOnLoad(editor);
            email.Children.Add(editor);
            email.Children.Add(new Border{HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(12,0,12,10),CornerRadius=new CornerRadius(16),Padding=new Thickness(13,5,13,5),Background=White(20),Child=StoryText(Onb("email.send",""),11,230)});
            var surface=StoryWindow(L10n.T("win.onboarding.email.windowTitle"),email,true,false);surface.Name="OnboardingEmailSurface";
            scene.Children.Add(surface);
            if(storyCompleted.Contains(OnboardingStep.Edit))scene.Children.Add(StoryText(Onb("edit.selfSelectNote",""),11,170));
        }else if(onboardingStep==OnboardingStep.Partner){
            // The third StoryWindow argument is true for window a only when to_a has text and to_b
            // does not, and for window b whenever to_b has text.
            bool toA=Text(StoryResult,"to_a","").Length>0;bool toB=Text(StoryResult,"to_b","").Length>0;
            foreach(var who in new[]{"a","b"}){
                // Contact a falls back to "Alex", contact b to a localized name.
                string name=Ctx(who+"_name",who=="a"?"Alex":Onb("partner.b.fallbackName",""));
                string desc=Ctx(who+"_desc",Onb("partner."+who+".fallbackDesc",""));
                var column=new StackPanel{Spacing=7};column.Children.Add(StoryPersonaLabel(who,name,desc));
                var body=new StackPanel{MinHeight=32,Margin=new Thickness(11)};
                string message=Text(StoryResult,"to_"+who,"");if(message.Length>0)body.Children.Add(StoryBubble(message,true));
                var window=StoryWindow(name,body,who=="a"?toA&&!toB:toB,true);window.Name="OnboardingPartnerWindow_"+who;
                column.Children.Add(window);
                scene.Children.Add(column);
            }
        }

        if(StoryComposerVisible){
            var composer=new TextBox{Name="OnboardingStoryComposer",AcceptsReturn=true,Text=storyDraft,PlaceholderText=StoryComposerPlaceholder(),MaxLength=3000,TextWrapping=TextWrapping.Wrap,MinHeight=32};
            StoryInputSkin(composer);DimStoryComposer(composer,storyBusy);storyComposer=composer;
            // Focus marks the step as focused, clears the hint, refreshes the status and
            // placeholder, and calls SetProbeAsync without awaiting it.
            composer.GotFocus+=(_,_)=>{storyFocused.Add(onboardingStep);storyHint="";RefreshStoryStatus(false,false);composer.PlaceholderText=StoryComposerPlaceholder();SetProbeAsync(true,StoryReady);};
            composer.TextChanged+=(_,_)=>storyDraft=composer.Text;
            // Enter with a non-blank draft is marked handled and submits. With a blank draft the
            // key is left to the TextBox.
            composer.KeyDown+=async(_,e)=>{if(e.Key==VirtualKey.Enter&&!string.IsNullOrWhiteSpace(storyDraft)){e.Handled=true;await SubmitStoryTextAsync();}};
            // In Reply the composer goes under a divider inside the conversation. In Partner it
            // goes directly in the scene.
            if(conversation!=null){conversation.Children.Add(new Border{Height=1,Background=White(31),Margin=new Thickness(0,3,0,1)});conversation.Children.Add(composer);}
            else if(onboardingStep==OnboardingStep.Partner)scene.Children.Add(composer);
        }

        // The scene scrolls once it passes 540 pixels in height.
        var scroll=new ScrollViewer{Content=scene,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxHeight=540};
        Grid.SetColumn(scroll,1);stage.Children.Add(scroll);
        // Only voice steps start the probe.
        if(IsStoryVoice)StartProbe();
        return stage;
    }
}
