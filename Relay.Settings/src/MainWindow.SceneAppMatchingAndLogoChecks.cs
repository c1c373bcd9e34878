/*
 * Matches scene app definitions to installed apps and running processes, and resolves the file
 * each app's icon is drawn from. The resolution path runs SceneAppFor, then InstalledSceneApp,
 * then ComponentExecutable or RunningExecutable. It also holds preview checks that overwrite live
 * window state (theme, selected page, Page children, the scenes list) to render screens, save
 * screenshots and reports, and throw InvalidOperationException on any mismatch. CloseHomeShare
 * tears down the home share overlay and puts focus back.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using WinRT.Interop;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using System.Text.Encodings.Web;
using System.Text.Json;
using Windows.UI;
using System.Threading.Tasks;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    /// <summary>
    /// Matching runs in three tiers. First comes the package family, where a member whose
    /// executable is listed for the app is preferred over the first family member. Next is an exact
    /// AUMID, compared case-insensitively. Last is a listed executable that no other scene's
    /// package has claimed. It returns null if nothing matches.
    /// </summary>
    static InstalledApp? InstalledSceneApp(SceneApp app)
    {
        IReadOnlyList<InstalledApp> installed = InstalledApps.All;
        if (app.Package is {} family)
        {
            List<InstalledApp> sameFamily = [.. installed.Where(item => string.Equals(item.PackageFamily, family, StringComparison.OrdinalIgnoreCase))];
            if (sameFamily.Count > 0) return sameFamily.FirstOrDefault(item => app.Executables.Contains(item.Executable)) ?? sameFamily[0];
        }
        if (app.Aumid is {} id && installed.FirstOrDefault(item => string.Equals(item.Aumid,id,StringComparison.OrdinalIgnoreCase)) is {} exact) return exact;
        return installed.FirstOrDefault(item => app.Executables.Contains(item.Executable) && !ClaimedByAnother(item,app));
    }
    /// <summary>
    /// Unpackaged items, whose family is null, are never claimed. When app is null, any claimed
    /// family counts as claimed by another.
    /// </summary>
    static bool ClaimedByAnother(InstalledApp item,SceneApp? app) => item.PackageFamily is {} family && claimedPackages.Value.Contains(family) && !string.Equals(app?.Package,family,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Processes are found by file name without the extension. The first main-module path that
    /// exists on disk wins.
    /// </summary>
    static string? RunningExecutable(IEnumerable<string> executables)
    {
        foreach (string executable in executables)
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
            {
                // Each Process is disposed, including the one whose path is returned.
                using (process)
                {
                    // Reading MainModule can throw, for example on access denied or when the
                    // process has exited; that process is then skipped.
                    try { if (process.MainModule?.FileName is {Length:>0} path && File.Exists(path)) return path; } catch (Exception) { continue; }
                }
            }
        return null;
    }
    static string? ComponentExecutable(InstalledApp installed,string process)
    {
        // Packaged apps, and requests for the app's own executable, need no search.
        if (installed.PackageFamily is not null || installed.Executable==process) return installed.ExecutablePath;
        // The NUL separator keeps distinct path/process pairs from producing the same key.
        string key=installed.ExecutablePath+"\0"+process;
        // The cache lookup and the directory search both run under this lock, so concurrent
        // callers for one key search only once.
        lock (componentPaths)
        {
            if (!componentPaths.TryGetValue(key,out string? path))
            {
                // The search covers the install folder up to three levels deep and takes the most
                // recently written match. Any enumeration failure counts as not found.
                try{path=Directory.EnumerateFiles(Path.GetDirectoryName(installed.ExecutablePath)!,process,new EnumerationOptions{RecurseSubdirectories=true,MaxRecursionDepth=3,IgnoreInaccessible=true}).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();}catch(Exception){path=null;}
                // Misses are cached as null too, so a failed search is not repeated.
                componentPaths[key]=path;
            }
            // When no component is found, the app's main executable is used.
            return path??installed.ExecutablePath;
        }
    }
    static string? ResolveAppIconSource(string identifier)
    {
        // An existing absolute path is already an icon source.
        if (Path.IsPathFullyQualified(identifier) && File.Exists(identifier)) return identifier;
        if (SceneAppFor(identifier) is {} sceneChoice)
        {
            InstalledApp? sceneInstalled=InstalledSceneApp(sceneChoice);
            // A scene app that is not installed can still get an icon from a running copy.
            if (sceneInstalled is null) return RunningExecutable(sceneChoice.Executables);
            string configured=AppIdentity(identifier);
            // The configured executable is used only if it belongs to this scene app; otherwise
            // the installed app's own executable is used.
            return ComponentExecutable(sceneInstalled,sceneChoice.Executables.Contains(configured)?configured:sceneInstalled.Executable);
        }
        string executable=AppIdentity(identifier);
        // Non-scene identifiers take the first unclaimed installed match, then fall back to a
        // running process.
        return InstalledApps.All.FirstOrDefault(item=>item.Executable==executable && !ClaimedByAnother(item,null))?.ExecutablePath ?? RunningExecutable([executable]);
    }

    static string RunningAppName(string executable,string path,string fallback)
    {
        if (SceneAppFor(executable) is {} known) return known.DisplayName;
        // Taking two is enough to tell one match from many. The catalog name is used only when
        // exactly one entry shares the path and its name is non-empty; otherwise the fallback or
        // the executable name is used.
        List<InstalledApp>? matches=InstalledApps.All.Where(item=>string.Equals(item.ExecutablePath,path,StringComparison.OrdinalIgnoreCase)).Take(2).ToList();
        return matches is [{Name.Length:>0} name]?name.Name:fallback.Length>0?fallback:executable;
    }
    async Task VerifyBundledLogoPreviewAsync(string directory)
    {
        // The check runs only in preview mode with no engine attached, because it replaces the
        // page contents.
        if (!preview || engine!=null) throw new InvalidOperationException("Bundled logo preview must be isolated.");
        List<SceneApp> apps=sceneApps.Value.Where(app=>app.Logo!=null).ToList();
        // Every bundled logo file must exist before anything is rendered.
        foreach (SceneApp app in apps)
            if (!File.Exists(Path.Combine(AppContext.BaseDirectory,"Assets","AppIcons",app.Logo!)))
                throw new InvalidOperationException($"Bundled logo {app.Logo} for {app.Name} is not in the published assets.");
        // The flag is reset in finally, so a failed render cannot leave the bundled-only logo mode
        // switched on.
        appLogoBundledOnly=true;
        try
        {
            foreach (bool dark in new[]{true,false})
            {
                Root.RequestedTheme=dark?ElementTheme.Dark:ElementTheme.Light;
                // After each theme switch, the delay lets the new theme apply before the sheet is
                // built.
                Render(); await Task.Delay(300);
                var grid=new VariableSizedWrapGrid{Orientation=Orientation.Horizontal,MaximumRowsOrColumns=6,ItemWidth=150,ItemHeight=44};
                foreach (SceneApp app in apps)
                {
                    StackPanel chip=new(){Orientation=Orientation.Horizontal,Spacing=8,Margin=new Thickness(6)};
                    // The first process name serves as the logo identifier, so each app needs at
                    // least one process.
                    chip.Children.Add(AppLogo(app.Processes[0],24));
                    TextBlock label=Label(app.DisplayName,12,false);label.VerticalAlignment=VerticalAlignment.Center;chip.Children.Add(label);
                    grid.Children.Add(chip);
                }
                Border sheet=new(){Child=grid,Padding=new Thickness(12),Background=ThemeBrush("RelayCardBrush"),HorizontalAlignment=HorizontalAlignment.Left};
                Page.Children.Clear(); Page.Children.Add(sheet);
                // The 1200 delay lets the logos load before the sheet is measured and saved.
                await Task.Delay(1200); sheet.UpdateLayout();
                await SaveSheetPreviewAsync(sheet,directory,"bundled-logos-"+(dark?"dark":"light"));
            }
        }
        finally{appLogoBundledOnly=false;}
    }
    async Task VerifySceneLogoPreviewAsync(string directory)
    {
        if (!preview || engine!=null) throw new InvalidOperationException("Scene logo preview must be isolated.");
        string path=Path.Combine(AppContext.BaseDirectory,"Assets","scene_apps.json");
        JsonNode table=JsonNode.Parse(File.ReadAllText(path))!;
        // The catalog is enumerated on a worker thread; an empty result aborts the check.
        IReadOnlyList<InstalledApp> installed=await Task.Run(()=>InstalledApps.All);
        if (installed.Count==0) throw new InvalidOperationException("The installed-app catalog came back empty.");
        JsonObject report=new(){["catalogEntries"]=installed.Count};
        JsonArray problems=new(),rows=new();
        Dictionary<string,List<string>> byScene=[];
        foreach (JsonNode? entry in table["apps"] as JsonArray??new JsonArray())
        {
            // The table's process executables are grouped by scene id, for the synthetic scenes
            // built below.
            string[] processes=(entry?["processes"] as JsonArray??new JsonArray()).Select(process=>Text(process,"exe","")).ToArray();
            if(!byScene.TryGetValue(Text(entry,"scene",""),out List<string>? names))byScene[Text(entry,"scene","")]=names=[];
            names.AddRange(processes);
            // Every table entry must resolve through its first executable; the null-forgiving
            // operator assumes it does.
            SceneApp app=SceneAppFor(processes[0])!;
            InstalledApp? matched=await Task.Run(()=>InstalledSceneApp(app));
            string? running=matched is null?await Task.Run(()=>RunningExecutable(app.Executables)):null;
            string? source=await Task.Run(()=>ResolveAppIconSource(processes[0]));
            // matchedBy is "package" when the package families match and are non-null, then
            // "aumid" on the same terms, otherwise "executable". It is "running process" when only
            // a running copy was found, and null when nothing matched.
            rows.Add(new JsonObject{["scene"]=Text(entry,"scene",""),["app"]=app.Name,["installed"]=matched is not null||running is not null,
                ["matchedBy"]=matched is null?running is null?null:"running process":string.Equals(matched.PackageFamily,app.Package,StringComparison.OrdinalIgnoreCase)&&app.Package!=null?"package":string.Equals(matched.Aumid,app.Aumid,StringComparison.OrdinalIgnoreCase)&&app.Aumid!=null?"aumid":"executable",
                ["catalogName"]=matched?.Name,["catalogId"]=matched?.Aumid,["iconSource"]=source,
                ["packagedLogo"]=source is null?null:ResolvePackagedAppLogo(source,null)});
        }
        report["apps"]=rows;
        // Synthetic scenes are built with blank names and instructions and only app bindings. They
        // replace the real scenes list in state.
        JsonArray scenes=new(byScene.Select(scene=>(JsonNode)new JsonObject{["id"]=scene.Key,["name"]="",["instructions"]="",
            ["apps"]=new JsonArray(scene.Value.Select(process=>(JsonNode)process).ToArray()),["urls"]=new JsonArray()}).ToArray());
        state!["scenes"]!["list"]=scenes;
        selected="scenes";Root.RequestedTheme=ElementTheme.Dark;
        JsonObject rendered=new();
        foreach (JsonNode? scene in scenes)
        {
            sceneSelected=Text(scene,"id","");
            Render();
            ScrollViewer? bindings=null;
            // The loop polls for up to 100 × 100 ms. It stops once the binding strip is collapsed
            // or has at least one chip.
            for (int attempt=0;attempt<100;attempt++)
            {
                await Task.Delay(100);
                bindings=PreviewElement(Page,"SceneBindings") as ScrollViewer;
                if (bindings!=null&&(bindings.Visibility==Visibility.Collapsed||((StackPanel)bindings.Content).Children.Count>0))break;
            }
            // The extra wait gives the chip logos time to load before they are inspected.
            await Task.Delay(1500);
            List<string> chips=bindings==null?[]:[.. ((StackPanel)bindings.Content).Children.OfType<Border>().Select(chip=>PreviewDescendants<TextBlock>(chip).FirstOrDefault()?.Text??"")];
            // Each visible chip still showing the generic app glyph means its logo did not
            // resolve.
            int generic=bindings==null?0:PreviewDescendants<FontIcon>(bindings).Count(icon=>icon.Glyph==RelaySymbolGlyph("app.badge","\uE945")&&icon.Visibility==Visibility.Visible);
            rendered[sceneSelected]=new JsonObject{["chips"]=new JsonArray(chips.Select(label=>(JsonNode)label).ToArray()),["genericGlyphs"]=generic};
            if (generic>0)problems.Add($"{sceneSelected}: {generic} chip(s) rendered the generic glyph");
            foreach (IGrouping<string,string> duplicate in chips.GroupBy(label=>label).Where(group=>group.Count()>1))
                problems.Add($"{sceneSelected}: 「{duplicate.Key}」 has {duplicate.Count()} chips");
            // The expected labels are the directory names of the first executable for each
            // installed app in this scene, looked up by app name in the table.
            List<string> installedNames=rows.Where(row=>Text(row,"scene","")==sceneSelected&&Flag(row,"installed")).Select(row=>DirectoryAppName((table["apps"] as JsonArray)!.First(entry=>Text(entry,"name","")==Text(row,"app",""))!["processes"]![0]!["exe"]!.GetValue<string>())).ToList();
            // The comparison is order-insensitive and counts duplicates.
            if (!installedNames.OrderBy(name=>name).SequenceEqual(chips.OrderBy(name=>name)))
                problems.Add($"{sceneSelected}: chips [{string.Join(", ",chips)}] differ from installed apps [{string.Join(", ",installedNames)}]");
            await SaveLaunchPreviewAsync(directory,"scene-logos-"+sceneSelected);
        }
        report["rendered"]=rendered;
        report["problems"]=problems;
        // The report is written before any throw, so it survives a failed run. Relaxed escaping
        // keeps characters such as 「」 readable.
        File.WriteAllText(Path.Combine(directory,"scene-logos-report.json"),report.ToJsonString(new JsonSerializerOptions{WriteIndented=true,Encoder=JavaScriptEncoder.UnsafeRelaxedJsonEscaping}));
        if (problems.Count>0)throw new InvalidOperationException("Scene logo inventory: "+string.Join("; ",problems.Select(problem=>problem!.GetValue<string>())));
    }
    async Task VerifyScrollBarPreviewAsync(string directory)
    {
        int checks=0;
        selected="home";
        double scale=Root.XamlRoot.RasterizationScale;
        // The client is resized in physical pixels. At scale 1.5 that is 1080 × 1080, which is 720
        // × 720 in DIPs.
        this.AppWindow.ResizeClient(new SizeInt32((int)(720*scale),(int)(720*scale)));
        Render();await Task.Delay(600);
        Check(PageScroll.ScrollableHeight>0,"home scrolls at 720x720");
        Check(ScrollBarAutoHide.Bars(PageScroll).Count==2,"page scroll bars found");
        Check(!Visible(),"bar hidden before any scrolling");
        nint hwnd=WindowNative.GetWindowHandle(this);
        // The scroll viewer's center in DIPs is scaled to client pixels, then converted to screen
        // coordinates for cursor placement.
        Windows.Foundation.Point center=PageScroll.TransformToVisual(null).TransformPoint(new Windows.Foundation.Point(PageScroll.ActualWidth/2,PageScroll.ActualHeight/2));
        var screenPoint=new ScreenPoint{X=(int)(center.X*scale),Y=(int)(center.Y*scale)};
        ClientToScreen(hwnd,ref screenPoint);
        // Twelve small cursor moves (6 right and 3 down per step) simulate hovering without
        // scrolling.
        for (int step=0;step<12;step++){SetCursorPos(screenPoint.X+step*6,screenPoint.Y+step*3);await Task.Delay(40);}
        await Task.Delay(200);
        Check(!Visible(),"mouse movement alone keeps the bar hidden");
        PageScroll.ChangeView(null,200,null,/*disableAnimation*/true);
        await Task.Delay(200);
        Check(PageScroll.VerticalOffset>0 && !Visible(),"programmatic scroll keeps the bar hidden");
        PageScroll.ChangeView(null,0,null,true);
        await Task.Delay(200);
        // The flag is the Win32 wheel event, and -120 is one notch toward the reader, so the page
        // should scroll down.
        mouse_event(0x0800,0,0,-120,UIntPtr.Zero);
        await Task.Delay(300);
        Check(PageScroll.VerticalOffset>0,"wheel scrolls the page");
        Check(Visible(),"wheel scrolling shows the bar");
        await SaveLaunchPreviewAsync(directory,"scrollbar-scrolling");
        await Task.Delay(1500);
        // After 1.5 s idle, the bars must have faded below the visibility threshold.
        Check(!Visible(),"bar fades after scrolling stops");
        await SaveLaunchPreviewAsync(directory,"scrollbar-idle");
        // This pass file exists only if every Check succeeded, because the first failure throws.
        File.WriteAllText(Path.Combine(directory,"scrollbar-checks.txt"),$"PASS: {checks} scroll bar checks");
        // A bar counts as shown only if it is both more than barely opaque and hit-testable.
        bool Visible() => ScrollBarAutoHide.Bars(PageScroll).Any(bar=>bar.Opacity>0.05 && bar.IsHitTestVisible);
        void Check(bool condition,string label)
        {
            if(!condition)throw new InvalidOperationException("Scroll bar preview failed: "+label);
            checks++;
        }
    }

    /// <summary>
    /// The scale fits the share card into the window, less 80 horizontally and 184 vertically. It
    /// uses the tighter ratio, is capped at 0.76 and never goes below 0.
    /// </summary>
    static double HomeSharePreviewScale(double width,double height)
        => Math.Max(0,Math.Min(.76,Math.Min((width-80)/HomeShareWidth,(height-184)/HomeShareHeight)));

    void CloseHomeShare()
    {
        if (homeShareOverlay is null)return;
        Root.Children.Remove(homeShareOverlay);
        homeShareOverlay=null;homeShareXPost="";
        // Focus returns null when there is no previous element, so != true covers both null and a
        // refused focus. Focus then falls back to the Home sidebar button.
        if ((homeSharePreviousFocus?.Focus(FocusState.Programmatic)) != true && sidebarButtons.TryGetValue("home",out Button? home))
            home.Focus(FocusState.Programmatic);
        homeSharePreviousFocus=null;
    }
}
