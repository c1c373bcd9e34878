/*
 * Builds one history entry as a grid holding a hover surface, a two-column body (time, then text
 * with an optional label), an optional divider and a hidden action tray on top, along with the
 * helpers for tray buttons, source and contact marks and the transcript flyout. Each row reads its
 * JSON item and shared state: the active ids in `state["history_retry"]` and
 * `state["history_asr"]`, the historyExpanded set, and the historyAsrPopupId, historyAsrFlyoutId
 * and historyTranscriptFlyout fields. Actions either post requests through PostAction or change
 * those fields and call Render, which rebuilds the rows, so expansion and an open transcript carry
 * over a rebuild. Pointer, focus and selection handlers share per-row flags that decide when the
 * tray is visible.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Color = Windows.UI.Color;
using Windows.ApplicationModel.DataTransfer;

namespace Relay.Settings;

public partial class MainWindow
{
    // Flat timeline row. Time first, source+contact typed once in a different
    // ink tone, full text. Actions fade in on row hover.
    private UIElement HistoryRow(JsonNode item, StackPanel list, Func<string,string,string> L, Border divider)
    {
        var id = Text(item,"id","");
        var bleText = Text(item,"ble_text","");
        // An entry with ble_text that is not flagged ble_transcribed counts as bleOnly: its
        // ble_text replaces text, is drawn in the secondary tone, and gets no copy button.
        var bleOnly = bleText.Length>0 && !Flag(item,"ble_transcribed");
        var textValue = bleText.Length>0 ? bleText : Text(item,"text","");
        var error = Text(item,"error","");
        var retrying = id.Length>0 && Text(state["history_retry"],"active_id","")==id;
        // An entry counts as failed when its status says so, or when it has no text but has an
        // error; the error then replaces the body text.
        var failed = Text(item,"status","")=="failed" || (textValue.Length==0 && error.Length>0);
        // Only entries with an id can expand, and the tap handler below is attached only for them.
        var expanded = id.Length>0 && historyExpanded.Contains(id);
        var at = Count(item,"at");
        // at is read as Unix seconds and shown as local hours and minutes; a missing or zero value
        // leaves the time column empty.
        var time = at>0 ? DateTimeOffset.FromUnixTimeSeconds(at).ToLocalTime().ToString("HH:mm") : "";
        var row = Label(time,11.5,true);
        row.Width = 52; row.VerticalAlignment = VerticalAlignment.Center;
        var text = new StackPanel{Spacing=4,VerticalAlignment=VerticalAlignment.Center};
        var selectableText = new List<TextBlock>();
        var content = Label(failed ? error : textValue,13.5,false);
        if(id=="demo14") content.Name = "HistoryBody_demo14";
        content.IsTextSelectionEnabled = true; selectableText.Add(content);
        if(failed) content.Foreground = (Brush)Application.Current.Resources["SystemFillColorCriticalBrush"];
        if(!expanded) { content.MaxLines=3; content.TextTrimming=TextTrimming.CharacterEllipsis; }
        // This runs after the failure colour is set, so a bleOnly entry shows the secondary tone
        // even if it failed.
        if(bleOnly) content.Foreground = ThemeBrush("RelaySecondaryTextBrush");
        text.Children.Add(content);
        if(bleText.Length>0){
            var label = Text(item,"ble_label","");
            if(label?.Length>0) text.Children.Add(new Border{Child=Label(label,11,true),Padding=new(6,1,6,1),CornerRadius=new(8),Background=ThemeBrush("RelayControlBrush"),HorizontalAlignment=HorizontalAlignment.Left});
        }
        var actionStack = new StackPanel{Orientation=Orientation.Horizontal,Spacing=2,HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center};
        var app = Text(item,"app","");
        var partner = Text(item,"partner","");
        var metadata = new StackPanel{Orientation=Orientation.Horizontal,Spacing=3};
        if(app.Length>0){
            var mark = HistorySourceMark(app, Text(item,"app_process",""), L);
            if(id=="demo14") mark.Name = "HistorySource_demo14";
            metadata.Children.Add(mark);
        }
        if(partner.Length>0){
            var mark = HistoryContactMark(partner, L);
            if(id=="demo14") mark.Name = "HistoryContact_demo14";
            metadata.Children.Add(mark);
        }
        // The source and contact marks live in the action stack, so they appear and fade together
        // with the buttons; the thin divider is added only when at least one mark exists.
        if(metadata.Children.Count>0){
            metadata.Children.Add(new Border{Width=1,Height=14,Background=ThemeBrush("RelayDividerBrush"),VerticalAlignment=VerticalAlignment.Center});
            actionStack.Children.Add(metadata);
        }
        // While this id is being retried, a disabled spinner button takes the retry slot.
        // Otherwise retry is offered only for failed entries that have audio and an id.
        if(retrying){
            var spinner=new ProgressRing{Width=13,Height=13,IsActive=true};
            var retryingButton=HistoryActionButton(spinner,L10n.T("home.history.icon.retrying"),()=>Task.CompletedTask);
            retryingButton.IsEnabled=false;
            actionStack.Children.Add(retryingButton);
        } else if(failed && Flag(item,"has_audio") && id.Length>0){
            var retry = HistoryActionButton(HistoryGlyph("retry"), L10n.T("home.history.icon.retry"), async()=>{
                // The click checks the shared retry state again, so a row built before a retry
                // started does not post a second request for the same id.
                if(Text(state["history_retry"],"active_id","")!=id) await PostAction("history_retry",new JsonObject{["habit_id"]=id});
            });
            if(id=="demo4") retry.Name = "HistoryRetry_demo4";
            actionStack.Children.Add(retry);
        }
        var cachedTranscript = Text(item,"asr_text","");
        var asrActive = Text(state["history_asr"],"active_id","")==id;
        Button asr=null;
        if(Flag(item,"has_audio") && id.Length>0){
            // The button shows a spinner while this id is transcribing, "view" when a cached
            // transcript exists, and "transcribe" otherwise. The click does nothing while another
            // id is transcribing. With a cached transcript and no popup recorded for this id, it
            // records the id and re-renders; the rebuilt row's Loaded handler then opens the
            // flyout on the new button.
            asr=HistoryActionButton(asrActive?(UIElement)new ProgressRing{Width=13,Height=13,IsActive=true}:HistoryWaveformIcon(), asrActive ? L10n.T("win.settings.history.transcribing") : cachedTranscript.Length>0 ? L("history.icon.viewTranscript","") : L("history.icon.transcribe",""), async()=>{
                var current=Text(state["history_asr"],"active_id","");
                if(current.Length>0 && current!=id) return;
                if(cachedTranscript.Length>0){
                    if(current==id){ var request=new JsonObject{["habit_id"]=id,["cancel"]=true}; await PostAction("history_transcribe",request); return; }
                    // asr is captured by reference and is assigned before any click can happen, so
                    // here it normally refers to this button.
                    if(historyAsrPopupId!=id || asr==null){ historyAsrPopupId=asr==null ? null : id; Render(); return; }
                    ShowHistoryTranscript(asr,id,cachedTranscript,L); return;
                }
                if(current==id) return; var payload=new JsonObject{["habit_id"]=id}; await PostAction("history_transcribe",payload);
            });
            asr.IsEnabled=!asrActive;
            if(id=="demo14") asr.Name = "HistoryAsr_demo14";
            actionStack.Children.Add(asr);
        }
        // Copy falls back to the error text when the entry has no text.
        var copy = textValue.Length>0 ? textValue : error;
        Button copyButton=null;
        // copyButton is declared first so the click delegate can pass the button itself to
        // CopyFeedback.
        copyButton=HistoryActionButton(HistoryGlyph("copy"), L("history.icon.copy",""), async()=>{var package=new DataPackage();package.SetText(copy);Clipboard.SetContent(package);Clipboard.Flush();await CopyFeedback(copyButton,copy);});
        if(id=="demo14") copyButton.Name = "HistoryCopy_demo14";
        if(!bleOnly) actionStack.Children.Add(copyButton);
        if(id.Length>0){
            // If a retry of this id is active, the delete request also carries cancel so the
            // running retry is stopped together with the delete.
            var delete=HistoryActionButton(HistoryGlyph("trash",true), L("history.icon.delete",""), async()=>{var active=Text(state["history_retry"],"active_id","");var request=new JsonObject{["habit_id"]=id};if(active==id) request["cancel"]=true;await PostAction("history_delete",request);},true);
            if(id=="demo14") delete.Name = "HistoryDelete_demo14";
            actionStack.Children.Add(delete);
        }
        // Every tray button is forced to 28 by 28, and the tray width calculation below relies on
        // that size.
        foreach(var child in actionStack.Children.OfType<Button>()){
            child.MinWidth=0; child.MinHeight=0; child.Width=28; child.Height=28; child.Padding=new(5);
            child.CornerRadius=new(4);
            if(child.Content is FontIcon fi) fi.FontSize=12;
        }
        var chip = new Border{Child=actionStack,Height=30,Padding=new(5,1,5,1),CornerRadius=new(15),BorderBrush=HistoryChromeBrush("RelayDividerBrush",0.90),BorderThickness=new(0)};
        var actionButtonCount = actionStack.Children.OfType<Button>().Count();
        // Worked example: with both marks and three buttons, metadataWidth is 24+27+4=55, the tray
        // is 10+3*28+55=149, and the actions grid is 185 wide.
        var metadataWidth = metadata.Children.Count>0 ? 24 + ((app.Length>0 && partner.Length>0) ? 27 : 0) + 4 : 0;
        var actionTrayWidth = 10 /*action stack inset*/ + actionButtonCount*28 + metadataWidth;
        // The tray starts invisible and ignores hits; every handler below changes Opacity and
        // IsHitTestVisible together so a hidden tray never takes clicks.
        var actions = new Grid{Width=actionTrayWidth+36,Height=36,Margin=new(0,0,8,0),HorizontalAlignment=HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center,Opacity=0,IsHitTestVisible=false};
        if(id=="demo14") actions.Name="HistoryActions_demo14";
        if(id=="demo14") chip.Name="HistoryChip_demo14";
        var actionFade = new Border{Background=HistoryFadeBrush(ThemeBrush("RelayCardBrush")),Margin=HistoryFadeMargin,IsHitTestVisible=false};
        if(id=="demo14") actionFade.Name="HistoryFade_demo14";
        actions.Children.Add(actionFade);
        actions.Children.Add(HistoryChipChrome(chip));
        // A transparent brush rather than no brush lets the empty parts of the row receive pointer
        // events.
        var rowGrid = new Grid{MinHeight=46,Background=new SolidColorBrush(Colors.Transparent)};
        if(id=="demo14" || id=="short") rowGrid.Name="HistoryRow_"+id;
        var box = new Grid{ColumnSpacing=12,Padding=new(0,10,0,10)}; box.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});box.ColumnDefinitions.Add(new ColumnDefinition{Width=new(1,GridUnitType.Star)});
        // The hover cue belongs to the visible text block, not the button's physical envelope.
        var hoverSurface = new Border{CornerRadius=new(4),Margin=new(-8,-1,-8,-1),Background=new SolidColorBrush(Colors.Transparent)};
        if(id=="demo14") hoverSurface.Name="HistoryHover_demo14";
        rowGrid.Children.Add(hoverSurface);
        box.Children.Add(row);Grid.SetColumn(text,1);box.Children.Add(text);rowGrid.Children.Add(box);
        if(divider!=null)rowGrid.Children.Add(divider);
        // Put actions above body hit-testing so keyboard/automation focus,
        // tooltips and pointer alternation never reach the selectable text.
        rowGrid.Children.Add(actions);
        var suppressHoverUntil = 0L;
        var pointerInside = false;
        var keyboardActions = false;
        // Selection is an explicit reading action. It suppresses the row's
        // whole-gesture affordances until the user leaves the row, so a stable
        // expansion + visible tray no longer looks like an accidental fold.
        var selecting = false;
        // Entering shows the tray unless a text selection is in progress. Leaving hides it unless
        // keyboard focus is in the tray, and always ends selection mode.
        rowGrid.PointerEntered += (_,_)=>{pointerInside=true; if(!selecting) {actions.Opacity=1;actions.IsHitTestVisible=true;}};
        rowGrid.PointerExited += (_,_)=>{pointerInside=false; if(!keyboardActions) {actions.Opacity=0;actions.IsHitTestVisible=false;}selecting=false;};
        // If none of the event's intermediate points lies inside the row's bounds, the row is
        // treated as left, as if PointerExited had fired.
        PointerEventHandler pointerIsInside = (_,e)=>{
            foreach(var point in e.GetIntermediatePoints(rowGrid))
                if(point.Position.X>=0 && point.Position.Y>=0 && point.Position.X<=rowGrid.ActualWidth && point.Position.Y<=rowGrid.ActualHeight) return;
            pointerInside=false; if(!selecting) {actions.Opacity=0;actions.IsHitTestVisible=false;} selecting=false;
        };
        rowGrid.PointerMoved += pointerIsInside;
        // A press sequence ending outside the row means the user changed
        // intent. This catches scroll/window edge cases with no matching exit.
        rowGrid.PointerPressed += pointerIsInside;
        // A release that ends a text selection hides the action tray.
        rowGrid.PointerReleased += (_,_)=>{
            var hasSelection=content.SelectedText.Length>0;
            if(!hasSelection && Environment.TickCount64<suppressHoverUntil) return;
            // A release that leaves selected text puts the row in selection mode and hides the
            // tray until the pointer leaves.
            if(hasSelection)
            {
                selecting=true; pointerInside=false; actions.Opacity=0; actions.IsHitTestVisible=false;
            }
        };
        // Focus reaching any tray control shows the tray, so keyboard users can reach the actions
        // without hovering.
        actionStack.GotFocus += (_,_)=>{keyboardActions=true;actions.Opacity=1;actions.IsHitTestVisible=true;};
        actionStack.LostFocus += (_,_)=>{
            // A move from one action to its sibling briefly changes the row's
            // focused target. Preserve the visible tray during that handoff;
            // the PointerExited/Escape reset still owns deliberate dismissal.
            if(pointerInside) return;
            keyboardActions=false;actions.Opacity=0;actions.IsHitTestVisible=false;
        };
        // Selecting text hides the tray at once and keeps it hidden; pointer entry does not bring
        // it back until the row is left.
        foreach(var view in selectableText)
            view.SelectionChanged += (sender,_)=>{ if(sender is TextBlock block && block.SelectedText.Length>0) { selecting=true; actions.Opacity=0; actions.IsHitTestVisible=false; } };
        // BoundsReveal is attached only while the row is in the tree and removed on unload, so
        // rows dropped by a re-render stop handling size changes.
        rowGrid.Loaded += (_,_)=>{
            rowGrid.SizeChanged+=BoundsReveal;
        };
        rowGrid.Unloaded += (_,_)=>rowGrid.SizeChanged-=BoundsReveal;
        // This reopens the transcript flyout on the rebuilt button when the previous render
        // recorded this id as the popup to show.
        if(asr!=null && cachedTranscript.Length>0 && historyAsrPopupId==id) rowGrid.Loaded += (_,_)=>{
            ShowHistoryTranscript(asr,id,cachedTranscript,L);
        };
        // Registering with handledEventsToo still delivers taps that a child, such as the
        // selectable body text, has already marked as handled.
        if(id.Length>0) rowGrid.AddHandler(UIElement.TappedEvent, new TappedEventHandler(async(_,args)=>{
            // A completed selection means the user is reading, not asking the
            // history row to change shape under the pointer.
            if(content.SelectedText.Length>0) return;
            // Walking up the visual tree ignores taps that land anywhere inside the action tray.
            for(var node=args.OriginalSource as DependencyObject; node!=null; node=VisualTreeHelper.GetParent(node))
                if(node==actions) return;
            // When the row is expanded and the tray has been laid out, a tap within 24 pixels
            // above the text's bottom edge, or anywhere below it, does not collapse the row.
            // Example: with the bottom at 120, a tap at y=100 gives 20 and is ignored, while a tap
            // at y=90 gives 30 and collapses.
            if(expanded && actions.ActualWidth>0)
            {
                var cursor=args.GetPosition(rowGrid);
                var contentBottom=content.TransformToVisual(rowGrid).TransformPoint(new(0,(float)content.ActualHeight)).Y;
                if(contentBottom-cursor.Y<=24) return;
            }
            pointerInside=true;
            // Toggling the shared set and re-rendering rebuilds the row with the new MaxLines
            // state.
            if(expanded) historyExpanded.Remove(id); else historyExpanded.Add(id);
            Render();
        }),true);
        return rowGrid;
    }

    /// <summary>
    /// Wraps the app logo in a fixed-size slot with a tooltip and accessible name. The logo is
    /// loaded from the process path when that file exists and from the app name otherwise.
    /// </summary>
    private static Border HistorySourceMark(string app, string processPath, Func<string,string,string> L)
    {
        var slot=new Border{Width=24,Height=28};
        slot.Child=AppLogo(File.Exists(processPath) ? processPath : app, 20);
        slot.HorizontalAlignment=HorizontalAlignment.Center;
        slot.VerticalAlignment=VerticalAlignment.Center;
        var label=FormatText(L("history.icon.source",""),app);
        ToolTipService.SetToolTip(slot,label);
        AutomationProperties.SetName(slot,label);
        return slot;
    }

    private static string HistoryInitials(string name)
    {
        // Examples: "Ana Lopez" gives "AL", "bob" gives "BO", a single non-ASCII word gives its
        // first character unchanged, and "" gives "?".
        var parts=name.Split([' ','\t','-','_'],StringSplitOptions.RemoveEmptyEntries);
        if(parts.Length>=2) return char.ToUpperInvariant(parts[0][0])+""+char.ToUpperInvariant(parts[1][0]);
        if(name.All(character=>character<128) && name.Length>=2) return name[..2].ToUpperInvariant();
        return name.Length>0 ? name[..1] : "?";
    }

    private static Border HistoryContactMark(string partner, Func<string,string,string> L)
    {
        // The badge uses the accent colour, or a fixed fallback when the accent is not a solid
        // brush, drawn faintly (alpha 30) behind initials in the full tone.
        Color tone=(ThemeBrush("RelayAccentBrush") as SolidColorBrush)?.Color ?? Color.FromArgb(255,8,45,177);
        var mark=new Border
        {
            Width=16,Height=16,CornerRadius=new(8),Background=new SolidColorBrush(Color.FromArgb(30,tone.R,tone.G,tone.B)),
            Child=new TextBlock{Text=HistoryInitials(partner),FontSize=7.5,FontWeight=FontWeights.SemiBold,Foreground=new SolidColorBrush(tone),HorizontalAlignment=HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center},
        };
        var wrap=new Border{Width=24,Height=28,Child=mark};
        var label=FormatText(L("history.icon.contact",""),partner);
        ToolTipService.SetToolTip(wrap,label);
        AutomationProperties.SetName(wrap,label);
        return wrap;
    }

    private static UIElement HistoryWaveformIcon() => HistoryGlyph("waveform");

    /// <summary>
    /// Builds a flat tray button from the shared style. It stores idle and active glyph brushes in
    /// its own resources and refreshes the active brush on load and whenever the content changes;
    /// its glyph takes the active brush while the template's HoverFill shows, the idle one otherwise.
    /// An exception thrown by the click delegate is caught here and goes no further.
    /// </summary>
    private static Button HistoryActionButton(UIElement content,string tooltip,Func<Task> click,bool destructive=false)
    {
        var button=new Button();
        button.Style=(Style)Microsoft.UI.Xaml.Application.Current.Resources["HistoryActionButtonStyle"];
        var restingForeground=HistoryActionHighlightBrush(destructive);
        button.Foreground=restingForeground;
        button.Content=content;
        button.Background=null;button.BorderThickness=new(0);button.Padding=new(5);button.MinWidth=0;button.MinHeight=0;
        // Glyphs rest in the text tone and take the highlight brush from the
        // named hover cue.
        button.Resources["HistoryGlyphIdleBrush"]=destructive ? HistoryDestructiveBrush() : ThemeBrush("RelayTextBrush");
        button.Resources["HistoryGlyphActiveBrush"]=HistoryActionHighlightBrush(destructive);
        button.Loaded += (_,_)=>button.Resources["HistoryGlyphActiveBrush"]=HistoryActionHighlightBrush(destructive);
        button.RegisterPropertyChangedCallback(ContentControl.ContentProperty, (_,_)=>button.Resources["HistoryGlyphActiveBrush"]=HistoryActionHighlightBrush(destructive));
        button.Loaded += (_,_)=>{ if(PreviewElement(button,"HoverFill") is Border cue) cue.RegisterPropertyChangedCallback(UIElement.OpacityProperty,(_,_)=>{ if(button.Content is Canvas icon && icon.Children.FirstOrDefault() is Microsoft.UI.Xaml.Shapes.Path glyph) glyph.Stroke=(Brush)button.Resources[cue.Opacity>0 ? "HistoryGlyphActiveBrush" : "HistoryGlyphIdleBrush"]; }); };
        ToolTipService.SetToolTip(button,tooltip);
        AutomationProperties.SetName(button,tooltip);
        button.Click += async(_,_)=>{try{await click();}catch(Exception){}};
        return button;
    }

    private void ShowHistoryTranscript(Button anchor,string id,string transcript,Func<string,string,string> L)
    {
        // A second request for the flyout that is already open does nothing; a request for another
        // entry closes the current flyout first.
        if(historyTranscriptFlyout!=null && historyAsrFlyoutId==id) return;
        historyTranscriptFlyout?.Hide();
        // Recording both ids keeps the flyout open across re-renders, because the rebuilt row
        // checks historyAsrPopupId.
        historyAsrPopupId=historyAsrFlyoutId=id;
        var title=Label(L("asrText.title",L10n.T("settings.history.asrText.title")),13,false);
        title.Name = "HistoryAsrTitle";
        title.FontWeight=FontWeights.Medium;
        var heading=new Grid{ColumnSpacing=12};
        heading.ColumnDefinitions.Add(new ColumnDefinition{Width=new(1,GridUnitType.Star)});
        heading.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        heading.Children.Add(title);
        var copy=IconButton("\ue8c8",L("copyTranscript.help",L10n.T("settings.history.copyTranscript.help")),async()=>{
            // A clipboard failure shows a notice instead of propagating.
            try{var data=new DataPackage();data.SetText(transcript);Clipboard.SetContent(data);Clipboard.Flush();await Task.CompletedTask;}
            catch(Exception){Notice.Title=L10n.T("win.settings.notice.copyTranscriptFailed");Notice.IsOpen=true;}
        });
        copy.Width=copy.Height=28;copy.Padding=new(5);Grid.SetColumn(copy,1);heading.Children.Add(copy);
        var body=Label(transcript,13,true);body.IsTextSelectionEnabled=true;
        // Width grows with transcript length: 30 characters give 260, 100 give 320, and 200 give
        // 390. Height is capped at 220 and scrolls.
        var textWidth=transcript.Length<48?260:transcript.Length<140?320:390;
        var scroll=new ScrollViewer{Content=body,Width=textWidth,MaxHeight=220,HorizontalScrollMode=ScrollMode.Disabled,VerticalScrollMode=ScrollMode.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        var card=new StackPanel{Spacing=10,Padding=new(14)};
        card.Children.Add(heading);card.Children.Add(scroll);
        var flyout=new Flyout{Content=card,Placement=FlyoutPlacementMode.Top};
        historyTranscriptFlyout=flyout;
        // State is cleared only if this flyout still owns the id, so closing an older flyout after
        // a newer one opened leaves the newer state alone.
        flyout.Closed+=(_,_)=>{if(historyAsrFlyoutId!=id) return;historyAsrFlyoutId="";historyAsrPopupId="";historyTranscriptFlyout=null;};
        flyout.ShowAt(anchor);
    }
}
