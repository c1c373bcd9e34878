/*
 * Builds the playbook library list and the detail panel for one play from JSON nodes, and runs a
 * self-check of the playbook popup in preview mode. LibraryBody groups the plays returned by
 * AvailablePlaybookPlays under home's categories, and each row hands its play to open. DetailBody
 * adapts a play and passes it to BuildPlaybookDetail, whose navigate button closes first and then
 * calls NavigateTo. VerifyPlaybookPreviewAsync needs preview with no engine. It drives
 * PreviewPlaybookAsync through both themes and two window sizes, counts passing checks, writes a
 * log, and restores the window in finally. PortraitText joins a version's title and paragraphs.
 */
using System.CodeDom.Compiler;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using System.Text.Json.Nodes;
using System.Linq;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Pickers;
using Microsoft.UI.Input;
using Windows.System;
using Microsoft.UI.Windowing;

namespace Relay.Settings;

public partial class MainWindow
{
    /// <summary>
    /// Sections follow the order of home's categories, and a category with no matching plays adds
    /// no heading. A play whose category matches no listed id is never shown. A null home adds only
    /// the intro. A divider goes before every row except the first in each section.
    /// </summary>
    private StackPanel LibraryBody(JsonNode home, Func<string, string, string> L, Action<JsonNode> open) { var plays = AvailablePlaybookPlays(home); var panel = new StackPanel { Spacing = 0, Margin = new Thickness(14, 16, 14, 18) }; var intro = Label(L10n.T("win.settings.playbook.library.subtitle"), 12.5, true); intro.Margin = new Thickness(6, 0, 6, 8); panel.Children.Add(intro); foreach (var category in home?["categories"] as JsonArray ?? []) { var rows = plays.Where(play => Text(play, "category", "") == Text(category, "id", "")).ToArray(); if (rows.Length == 0) continue; var heading = Label(PlaybookPlatformText(Text(category, "title", "")), 10.5, false); heading.Foreground = ThemeBrush("RelayTertiaryTextBrush"); heading.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold; heading.CharacterSpacing = 105; heading.Margin = new Thickness(6, 14, 6, 6); panel.Children.Add(heading); var list = new StackPanel(); foreach (var play in rows) { if (list.Children.Count > 0) list.Children.Add(new Border { Height = 1, Margin = new Thickness(14, 0, 14, 0), Background = ThemeBrush("RelayDividerBrush") }); var row = PlayRow(play, () => open?.Invoke(play), true); row.Name = "PlaybookPlay_" + Text(play, "id", ""); AutomationProperties.SetName(row, L10n.F("win.settings.playbook.row.accessibilityLabel", Text(play, "title", ""), Text(play, "value", ""))); list.Children.Add(row); } panel.Children.Add(HomeSurface(list, new Thickness(0))); } return panel; }
    /// <summary>
    /// Animation is turned off in preview. The navigate callback closes the popup before changing
    /// page, and the demo handed back through out is dropped.
    /// </summary>
    private StackPanel DetailBody(JsonNode play, Func<string, string, string> L, Action? close = null) => BuildPlaybookDetail(AdaptPlaybookValue(play), L, destination => { close?.Invoke(); NavigateTo(destination); }, !preview, out _);
    /// <summary>
    /// A null play still builds a panel, with empty title, value and intro. The demo is passed back
    /// through out so the caller can keep control of its playback.
    /// </summary>
    private StackPanel BuildPlaybookDetail(JsonNode? play, Func<string, string, string> L, Action<string> navigate, bool animateDemo, out PlaybookDemo demo)
    {
        var panel=new StackPanel{Spacing=0,
            Margin=new Thickness(AccountCardSpacing,16,AccountCardSpacing,28)};
        var title=Label(Text(play,"title",""),21);
        title.FontWeight=Microsoft.UI.Text.FontWeights.SemiBold;
        panel.Children.Add(title);
        var value=Label(Text(play,"value",""),13,true);
        value.Margin=new Thickness(0,5,0,0); panel.Children.Add(value);
        demo=new PlaybookDemo(play,L,animateDemo);
        demo.Surface.Margin=new Thickness(0,18,0,0); panel.Children.Add(demo.Surface);
        var intro=Label(Text(play,"intro",""),12.5,true);
        intro.LineHeight=19; intro.Margin=new Thickness(0,14,0,0); panel.Children.Add(intro);
        // Each example fills %@ in the quoted template, so with a template of “%@” the example
        // hello becomes “hello”. A null entry becomes an empty quote.
        if(play?["examples"] is JsonArray examples && examples.Count!=0)
        {
            panel.Children.Add(PlaybookSectionLabel(Text(play,"examplesTitle",L10n.T("home.say.section.examples"))));
            var rows=new StackPanel{Spacing=7};
            foreach(var example in examples) rows.Children.Add(HomeSurface(Label(L("say.quoted",L10n.T("home.say.quoted")).Replace("%@", example?.GetValue<string>() ?? ""),13),new Thickness(12,9,12,9)));
            panel.Children.Add(rows);
        }
        var where=Text(play,"where","");
        if(!string.IsNullOrEmpty(where))
        {
            panel.Children.Add(PlaybookSectionLabel(L("say.section.where",L10n.T("home.say.section.where"))));
            var location=Label(where,12.5,true); location.LineHeight=18; panel.Children.Add(location);
        }
        var destination=Text(play,"destination","");
        // A play gets a button only when its destination is one of these four pages and its action
        // text is not empty. For example, intentCorrection gets no button.
        if(destination is "general" or "memory" or "people" or "scenes")
        {
            var navigationText=Text(play,"action","");
            if(!string.IsNullOrEmpty(navigationText))
            { var content=new StackPanel{Orientation=Microsoft.UI.Xaml.Controls.Orientation.Horizontal,Spacing=7};
                var label=Label(navigationText,12.5); label.Foreground=PlaybookBrush(255,255,255);
                content.Children.Add(label);
                content.Children.Add(new FontIcon { Glyph="\uE72A",FontSize=10, Foreground=PlaybookBrush(255,255,255),VerticalAlignment=VerticalAlignment.Center});
                var button=new Button{Name="PlaybookNavigate",Content=content,Height=34,MinHeight=0,
                    Background=ThemeBrush("RelayBlueBrush"),
                    Foreground=PlaybookBrush(255,255,255),BorderThickness=new Thickness(0),
                    CornerRadius=new CornerRadius(4),Padding=new Thickness(14,0,14,0),
                    Margin=new Thickness(0,12,0,0),HorizontalAlignment=HorizontalAlignment.Left};
                // The pointer-over and pressed resources use the same blue and white, so the
                // button looks the same on hover and on press.
                button.Resources["ButtonBackgroundPointerOver"]=ThemeBrush("RelayBlueBrush");
                button.Resources["ButtonBackgroundPressed"]=ThemeBrush("RelayBlueBrush");
                button.Resources["ButtonForegroundPointerOver"]=PlaybookBrush(255,255,255);
                button.Resources["ButtonForegroundPressed"]=PlaybookBrush(255,255,255);
                AutomationProperties.SetName(button,navigationText);
                button.Click+=(_,_)=>navigate(destination); panel.Children.Add(button);
            }
        }
        return panel;
    }
    private static TextBlock PlaybookSectionLabel(string text) {
        var label=Label(text,10.5);
        label.FontWeight=Microsoft.UI.Text.FontWeights.SemiBold;
        label.Foreground=ThemeBrush("RelayTertiaryTextBrush");
        label.CharacterSpacing=115; label.Margin=new Thickness(0,18,0,8); return label;
    }
    /// <summary>
    /// Alpha defaults to 255, so PlaybookBrush(255,255,255) is opaque white. Arguments come in r,
    /// g, b order, but FromArgb takes alpha first.
    /// </summary>
    private static SolidColorBrush PlaybookBrush(byte r,byte g,byte b,byte alpha=255)
        => new(global::Windows.UI.Color.FromArgb(alpha,r,g,b));
    private async Task VerifyPlaybookPreviewAsync(string directory)
    {
        // Throws before any check unless running in preview with no engine attached.
        if (!preview || engine != null) throw new InvalidOperationException("Playbook tests require isolated preview data.");
        int checks=0; var plays=AvailablePlaybookPlays(state["home"]);
        // Check throws on the first failure, so checks counts only conditions that passed, and the
        // log reports that count.
        void Check(bool condition,string message){ if(!condition) throw new InvalidOperationException(message); checks++; }
        // The home contract is saved as JSON text here and compared again at the end, to confirm
        // that rendering left the shared data unchanged.
        var originalContract=state["home"]?.ToJsonString();
        Check(plays.All(IsSupportedPlaybookPlay),"advanced actions are excluded");
        Check(plays.All(play=>Text(play,"id","") is not ("customSkill" or "codingAgent")),"Skills and Coding Agent are hidden");
        var contractDestinations=new[]{"intentCorrection","voiceEdit","regionCapture","messageSplit","peopleTone"};
        Check(contractDestinations.All(value=>plays.Any(play=>Text(play,"destination","")==value)),"full preview contract is available (pass --preview-contract windows/generated/mac_contract.json)");
        Check(plays.All(play=>!(play?.ToJsonString()??"").Contains("需要屏幕录制权限",StringComparison.Ordinal)),"Mac-only screen permission copy is removed");
        // Theme, logical size, page and minimum sizes are saved before any change so finally can
        // restore them.
        var oldTheme=Root.RequestedTheme; var oldSize=Root.XamlRoot.Size;
        var oldPage=selected; var scale=Root.XamlRoot.RasterizationScale;
        var presenter=AppWindow.Presenter as OverlappedPresenter;
        var oldMinimumWidth=presenter?.PreferredMinimumWidth;
        var oldMinimumHeight=presenter?.PreferredMinimumHeight;
        try
        {
            Root.RequestedTheme=ElementTheme.Light;
            // ResizeClient works in physical pixels, so logical sizes are multiplied by the scale.
            // At a scale of 1.5, 1000×720 becomes 1500×1080.
            AppWindow.ResizeClient(new Windows.Graphics.SizeInt32((int)(1000*scale),(int)(720*scale)));
            await Task.Delay(100);
            var close=await PreviewPlaybookAsync(null,session=>ValidatePlaybookSurfaceAsync(session,directory,"close"),false);
            Check(close.Action==PlaybookAction.Close && activePlaybook==null,"Close ends the popup without reopening the library");
            var navigation=await PreviewPlaybookAsync("peopleTone",session=>ValidatePlaybookSurfaceAsync(session,directory,"navigate"),false);
            await Task.Delay(100);
            Check(navigation.Action==PlaybookAction.Navigate && navigation.Destination=="people" && selected=="people" && activePlaybook==null,"Navigate changes page after closing and never opens another library");
            NavigateTo("home");
            PlaybookDemo? closingDemo=null; Task? closingPlayback=null;
            // The callbacks store the demo and its playback task, so the checks below can look at
            // them after the popup has closed.
            await PreviewPlaybookAsync("voiceEdit",session=>ValidatePlaybookCloseAsync(session,directoryValue=>closingDemo=directoryValue,task=>closingPlayback=task),true);
            Check(activePlaybook==null,"closing active playback cancels its popup session");
            // Passes only if the playback task finishes before a two-second delay does.
            Check(closingPlayback!=null && await Task.WhenAny(closingPlayback,Task.Delay(2_000))==closingPlayback,"closing the popup promptly completes the cancelled playback task");
            // Awaited again so that any exception from the cancelled playback shows up here.
            await closingPlayback!;
            Check(closingDemo!=null && !closingDemo.IsAnimating && closingDemo.PlaybackError==null,"closed demo has no active animation or playback error");
            Root.RequestedTheme=ElementTheme.Dark;
            await Task.Delay(100);
            await PreviewPlaybookAsync("intentCorrection",session=>ValidatePlaybookSurfaceAsync(session,directory,"dark-default"),false);
            Root.RequestedTheme=ElementTheme.Light;
            // Minimum sizes are lowered first, so the window can shrink to the 520×560 layout.
            if (presenter != null) { presenter.PreferredMinimumWidth=(int)(420*scale); presenter.PreferredMinimumHeight=(int)(420*scale); }
            AppWindow.ResizeClient(new Windows.Graphics.SizeInt32((int)(520*scale),(int)(560*scale)));
            await Task.Delay(150);
            await PreviewPlaybookAsync("regionCapture",session=>ValidatePlaybookSurfaceAsync(session,directory,"light-minimum",true),false);
            Check(state["home"]?.ToJsonString()==originalContract,"rendering adapters never mutate the shared Mac contract");
            // Written only after every check has passed. A failed check throws before this line.
            File.WriteAllText(Path.Combine(directory,"playbook-interaction-checks.log"),$"PASS {checks} Playbook popup checks\nNo engine, clipboard, microphone, text injection, or external app operations.\n");
        }
        finally
        {
            activePlaybook?.Close();
            if (presenter != null) { presenter.PreferredMinimumWidth=oldMinimumWidth; presenter.PreferredMinimumHeight=oldMinimumHeight; }
            Root.RequestedTheme=oldTheme;
            // The saved XamlRoot size is logical, so it is scaled back to physical pixels with the
            // same scale as before.
            AppWindow.ResizeClient(new Windows.Graphics.SizeInt32((int)(oldSize.Width*scale),(int)(oldSize.Height*scale)));
            NavigateTo(oldPage!);
        }
    }

    /// <summary>
    /// Puts the title, a blank line, then the paragraphs separated by blank lines. A title A with
    /// paragraphs b and c gives "A\n\nb\n\nc". With no paragraphs the result is the title followed
    /// by two newlines.
    /// </summary>
    private static string PortraitText(JsonNode version)
        { var paragraphs=version["paragraphs"] as JsonArray ?? new JsonArray(); return Text(version,"title","")+"\n\n"+string.Join("\n\n",paragraphs.Select(p=>p?.GetValue<string>() ?? "")); }
}
