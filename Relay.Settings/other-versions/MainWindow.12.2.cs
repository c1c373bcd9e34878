// Code moved out of the build from src/MainWindow.12.2.cs, kept here unchanged; the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    /// <summary>
    /// Adds the page title directly, or, when an accessory is given, places the title in a star
    /// column and the accessory in an auto-sized right column. On the scenes page during the lab
    /// top-layout preview, the title is centered vertically.
    /// </summary>
    void Header(string title, string caption, FrameworkElement accessory = null)
    {
        var heading = PageTitle(title);
        if(labTopLayoutPreview&&selected=="scenes")
            heading.VerticalAlignment=VerticalAlignment.Center;
        if(accessory==null){
            Page.Children.Add(heading);
            return;
        }
        var grid=new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        grid.Children.Add(heading);
        Grid.SetColumn(accessory,1);grid.Children.Add(accessory);Page.Children.Add(grid);
    }
    /// <summary>
    /// Pulls fresh state from the engine and passes it to Apply. The call returns early when the
    /// window is closed, a refresh is already running, or in preview, so overlapping calls do not
    /// stack. If the engine process with enginePid has exited, or no longer exists (GetProcessById
    /// throws ArgumentException), the window closes itself.
    /// </summary>
    async Task RefreshAsync()
    {
        if(closed || refreshing || preview) return;
        if(enginePid>0){try{if(Process.GetProcessById(enginePid).HasExited){Close();return;}}catch(ArgumentException){Close();return;}}
        if(engine==null){Notice.Title=L10n.T("win.settings.notice.openFromRelay");Notice.IsOpen=true;return;}
        refreshing=true;
        try
        {
            // home_visible tells the engine whether the home page is currently shown.
            var result=await engine.RequestAsync(new JsonObject{["action"]="state",["home_visible"]=selected=="home"});
            Apply(result);
            await RefreshAccountStatusAsync(false);
        }
        catch(Exception)
        {
            // Any failure shows the unreachable notice, unless the window closed while the request
            // was in flight.
            if(!closed){Notice.Title=L10n.T("win.settings.notice.engineUnreachable.title");Notice.Message=L10n.T("win.settings.notice.engineUnreachable.message");Notice.IsOpen=true;}
        }
        finally{refreshing=false;}
    }
    /// <summary>
    /// Central handler for every engine response. A response without ok shows its error and
    /// re-hydrates, so controls snap back to the unchanged state. Otherwise it replaces state,
    /// follows navigate, surfaces new history errors once, sets the theme, rebuilds the page only
    /// when CurrentPageData changed, and always re-hydrates.
    /// </summary>
    void Apply(JsonObject next)
    {
        if(closed)return;
        if(!Flag(next,"ok")){Notice.Title=Text(next,"error",L10n.T("win.settings.notice.actionFailed"));Notice.IsOpen=true;Hydrate();return;}
        // This check must run before state is replaced, because it compares the old account id
        // with the new one. A changed id or a logout removes the share overlay.
        if(homeShareOverlay!=null&&((Text(state["account"],"id","")!=Text(next["account"],"id",""))||!Flag(next["account"],"logged_in"))){Root.Children.Remove(homeShareOverlay);homeShareOverlay=null;homeSharePreviousFocus=null;homeShareXPost="";}
        state=next;if(!InternalFeatures){CloseLabPreview();CloseLabDictionaryPreview();CloseLabInsightsPreview();}
        var navigate=Text(next,"navigate","");
        if(!string.IsNullOrEmpty(navigate))NavigateTo(navigate);
        // The error key joins error_id and error. A notice appears only when the key differs from
        // the last one seen, so a repeated refresh shows the same error once. An empty key resets
        // the memory, so a later identical error shows again.
        var asrError=Text(state["history_asr"],"error_id","")+"\n"+Text(state["history_asr"],"error","");
        if(asrError.Trim().Length>0&&asrError!=lastHistoryAsrError){lastHistoryAsrError=asrError;Notice.Title=L10n.T("win.settings.notice.transcribeFailed");Notice.Message=Text(state["history_asr"],"error","");Notice.IsOpen=true;historyAsrPopupId="";}
        else if(asrError.Trim().Length==0)lastHistoryAsrError="";
        var retryError=Text(state["history_retry"],"error_id","")+"\n"+Text(state["history_retry"],"error","");
        if(retryError.Trim().Length>0&&retryError!=lastHistoryRetryError){lastHistoryRetryError=retryError;Notice.Title=L10n.T("win.settings.notice.retryFailed");Notice.Message=Text(state["history_retry"],"error","");Notice.IsOpen=true;}
        else if(retryError.Trim().Length==0)lastHistoryRetryError="";
        // Only "light" and "dark" force a theme; any other value follows the system default.
        Root.RequestedTheme=
            Text(Config,"appearance","")=="light"?ElementTheme.Light:
            Text(Config,"appearance","")=="dark"?ElementTheme.Dark:ElementTheme.Default;
        var pageData=CurrentPageData();
        if(pageData!=lastPageData){lastPageData=pageData??"";Render();}
        Hydrate();
        RefreshQCorePairingRecoveryPrompt();
    }
    /// <summary>
    /// Builds the signature that Apply compares with lastPageData to decide whether to rebuild. The
    /// part before the newline covers account, feature, onboarding, selection and category sync
    /// state; the part after covers the JSON that the selected page draws from. Pages not listed
    /// contribute an empty string, so only global changes redraw them.
    /// </summary>
    string CurrentPageData()
    {
        return (Text(state["account"],"id","")+"|"+InternalFeatures+"|"+Text(state["account"],"email","")+"|"+onboardingReplayAccount+"|"+Flag(state["account"],"logged_in")+"|"+RestoringSession+"|"+Flag(Config,"onboarded")+"|"+selected+"|"+state["category_sync"]?.ToJsonString()+"|"+(onboardingActive&&onboardingStep==OnboardingStep.Ending?state["account"]?["subscription"]?.ToJsonString():"")+"|"+(Gated||RestoringSession?Text(state,"status","")+Flag(state,"busy")+Flag(state["account"],"authorizing")+Text(state["account"],"login_error",""):""))+"\n"+selected switch {
            "home"=>state["history"]?.ToJsonString()+state["history_asr"]?.ToJsonString()+state["history_retry"]?.ToJsonString()+state["config"]?.ToJsonString()+state["insights"]?.ToJsonString()+state["portrait"]?.ToJsonString()+state["home"]?["featured"]?.ToJsonString()+state["home"]?["banner"]?.ToJsonString()+state["account"]?["id"]?.ToJsonString(),
            "sync" or "memory" => state["memory"]?.ToJsonString()+state["config"]?.ToJsonString()+state["fact_sync"]?.ToJsonString(),
            "scenes"=>state["scenes"]?.ToJsonString()+sceneSelected,
            "people"=>state["people"]?.ToJsonString()+peopleSelected,
            "account"=>state["account"]?.ToJsonString()+state["status"]?.ToJsonString()+state["busy"]?.ToJsonString(),
            "lab"=>state["config"]?.ToJsonString()+state["busy"]?.ToJsonString(),
            "relayQ"=>state["relayQ"]?.ToJsonString()+state["config"]?.ToJsonString()+state["busy"]?.ToJsonString(),
            "recorder"=>state["ble"]?.ToJsonString()+state["config"]?.ToJsonString()+state["busy"]?.ToJsonString(),
            "general"=>state["config"]?.ToJsonString()+state["busy"]?.ToJsonString(),
            "about"=>AboutPageData()+state["busy"]?.ToJsonString(),
            _=>"",
        };
    }
    /// <summary>
    /// Copies Config values into the pickers and toggles registered by the last Render. hydrating
    /// is set so their change handlers do not send saves back. Controls are disabled while busy, or
    /// when there is no engine outside preview.
    /// </summary>
    void Hydrate()
    {
        RefreshAboutProgress();
        hydrating=true;
        foreach(var (key,picker) in pickers)
        {
            var value=Text(Config,key,key=="trigger_key"?DefaultTriggerKey:"");
            // When trigger_key's stored value matches no option, a Choice is synthesized, labelled
            // with KeyFace's second item, so a custom hotkey still displays. Other keys with no
            // match get no selection.
            picker.Selected=picker.Options.FirstOrDefault(x=>x.Id==value)??(key=="trigger_key"?new Choice(value,KeyFace(value).Item2):null);
            picker.IsEnabled=!Flag(state,"busy")&&(engine!=null||preview);
        }
        foreach(var (key,toggle) in toggles){toggle.IsOn=Flag(Config,key);toggle.IsEnabled=!Flag(state,"busy")&&(engine!=null||preview);}
        hydrating=false;
    }
    /// <summary>
    /// Sends a single command built from action and the optional id, key and value. Whenever key is
    /// given, value is written even if null, producing an explicit JSON null. In preview with a
    /// capture callback, the request goes to the callback and is never sent. On failure, a save
    /// notice is shown and controls are re-hydrated.
    /// </summary>
    async Task CommandAsync(string action,string key=null,JsonNode value=null,string id=null)
    {
        if(closed||(engine==null&&(!preview||previewCommandCapture==null)))return;
        try
        {
            Notice.IsOpen=false;
            var request=new JsonObject{["action"]=action};
            if(id!=null)request["id"]=id;
            if(key!=null)request["key"]=key;
            if(value!=null||key!=null)request["value"]=value;
            if(preview&&previewCommandCapture!=null){previewCommandCapture(request);return;}
            Apply(await engine.RequestAsync(request));
            // refresh_devices forces a rebuild even when the signature did not change.
            if(action=="refresh_devices")
                Render();
        }
        catch(Exception)
        {
            Notice.Title=L10n.T("win.settings.notice.saveFailed");Notice.IsOpen=true;Hydrate();
        }
    }
    /// <summary>
    /// Ignores unknown pages and pages hidden by feature flags. Clearing lastPageData makes the
    /// next Apply rebuild; the view also scrolls to the top. The account page's status refresh is
    /// started without being awaited.
    /// </summary>
    void NavigateTo(string page)
    {
        if(!sidebarButtons.ContainsKey(page)||(page=="lab"&&!InternalFeatures)||(page=="recorder"&&!RecorderAvailable)||(page=="relayQ"&&!QRecorderAvailable))return;
        selected=page;lastPageData="";
        if(Page!=null){Render();PageScroll.ChangeView(null,0,null);}
        if(page=="account")RefreshAccountStatusAsync(false);
    }
    /// <summary>
    /// Rebuilds the whole page. Unavailable pages fall back to general, and the surface is chosen
    /// in this priority: session restore, then the gate, then onboarding, then the product pages.
    /// The method ends by hydrating and storing the signature, so an Apply with the same data skips
    /// a redraw.
    /// </summary>
    void Render()
    {
        if(Page==null)return;
        if(!InternalFeatures)labTopLayoutPreview=false;
        if(selected=="lab"&&!InternalFeatures)selected="general";
        if(selected=="recorder"&&!RecorderAvailable)selected="general";
        if(selected=="relayQ"&&!QRecorderAvailable)selected="general";
        UpdateComfortTheme();
        Page.Margin=selected=="home"?new Thickness(22,labTopLayoutPreview&&InternalFeatures?8:12,22,24):new Thickness(36,labTopLayoutPreview&&InternalFeatures?8:24,36,16);
        Page.Spacing=selected=="home"?22:20;
        Page.IsHitTestVisible=!(labTopLayoutPreview&&InternalFeatures&&selected!="lab");
        LabLayoutPreviewHint.Visibility=labTopLayoutPreview&&InternalFeatures&&selected!="lab"&&!Gated?
            Visibility.Visible:Visibility.Collapsed;
        LabLayoutPreviewHintText.Text=L10n.Language=="en"?"Preview mode · Press Esc to return to Lab":"预览模式 · 按 Esc 返回实验室";
        UpdateSidebar();
        aboutUpdateProgress=null;
        // pickers and toggles are cleared here and refilled by the page builder, so Hydrate
        // touches only controls on the current page.
        Page.Children.Clear();pickers.Clear();toggles.Clear();
        PageFooter.Content=null;PageFooterHost.Visibility=Visibility.Collapsed;
        if(RestoringSession)
        {
            ResizeForSurface(WindowSurface.Product);
            RenderSessionRestore();
            return;
        }
        // Onboarding is ended before the gate check, once it is no longer needed.
        if(onboardingActive&&!NeedsOnboarding)
            EndOnboarding();
        if(Gated)
        {
            ResizeForSurface(WindowSurface.Login);
            RenderGate(false);
            return;
        }
        if(NeedsOnboarding)
        {
            ResizeForSurface(WindowSurface.Onboarding);
            RenderOnboarding();
            return;
        }
        ResizeForSurface(WindowSurface.Product);
        haloTimer.Stop();GateHost.Visibility=Visibility.Collapsed;GateHost.Child=null;
        // "sync" renders the General page, and any unlisted value renders Home.
        switch(selected){case "general":General();break;case "lab":Lab();break;case "recorder":Recorder();break;case "relayQ":QRecorder();break;case "memory":Memory();break;case "sync":General();break;case "scenes":Scenes();break;case "people":People();break;case "account":Account();break;case "about":About();break;default:Home();break;}
        Hydrate();
        lastPageData=CurrentPageData();
    }
    /// <summary>
    /// Acts only when the surface changes, so renders within the same surface do not resize the
    /// window again. The client area targets 1100 by 760 logical pixels times the DPI factor.
    /// Product view clamps each side to the work area minus chrome and stays resizable with a 600
    /// by 480 minimum; other surfaces scale uniformly to fit and are fixed. The window is then
    /// centered in the work area.
    /// </summary>
    void ResizeForSurface(WindowSurface surface)
    {
        if(windowSurface==surface)return;
        windowSurface=surface;
        double dpi=GetDpiForWindow(WindowNative.GetWindowHandle(this))/96d;
        var workArea=DisplayArea.GetFromWindowId(AppWindow.Id,DisplayAreaFallback.Primary).WorkArea;
        bool product=surface==WindowSurface.Product;
        int chromeWidth=Math.Max(0,AppWindow.Size.Width-AppWindow.ClientSize.Width),chromeHeight=Math.Max(0,AppWindow.Size.Height-AppWindow.ClientSize.Height);
        double logicalWidth=product?1100:1100, logicalHeight=product?760:760;
        // Example: DPI 144 gives 1.5, so the target is 1650 by 1140. On a 1920 by 1040 work area
        // with chrome of 16 by 39, scale is min(1904/1650, 1001/1140), about 0.878, so non-product
        // surfaces get roughly 1448 by 1001.
        double scale=Math.Min(1d,Math.Min((workArea.Width-chromeWidth)/(logicalWidth*dpi),(workArea.Height-chromeHeight)/(logicalHeight*dpi)));
        int width=product?Math.Min((int)(logicalWidth*dpi),workArea.Width-chromeWidth):(int)Math.Floor(logicalWidth*dpi*scale);
        int height=product?Math.Min((int)(logicalHeight*dpi),workArea.Height-chromeHeight):(int)Math.Floor(logicalHeight*dpi*scale);
        if(AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.PreferredMinimumWidth=Math.Min((int)((product?600d:logicalWidth*scale)*dpi)+chromeWidth,workArea.Width);
            presenter.PreferredMinimumHeight=Math.Min((int)((product?480d:logicalHeight*scale)*dpi)+chromeHeight,workArea.Height);
            presenter.IsResizable=product;presenter.IsMaximizable=product;
        }
        AppWindow.ResizeClient(new Windows.Graphics.SizeInt32(width,height));
        var outer=AppWindow.Size;AppWindow.Move(new Windows.Graphics.PointInt32(workArea.X+(workArea.Width-outer.Width)/2,workArea.Y+(workArea.Height-outer.Height)/2));
    }
    /// <summary>
    /// Registers the picker for Hydrate. A user selection saves key with the choice's id, and
    /// changes made while hydrating are ignored. trigger_key also gets a custom hotkey action.
    /// </summary>
    UIElement Picker(string key,string title,string caption,params Choice[] choices)
    {
        var control=new RelayPicker(ThemeBrush){MaxWidth=200};control.SetOptions(choices);
        if(key=="trigger_key")control.SetCustomAction(L10n.T("win.settings.hotkey.custom"),ShowCustomHotkeyAsync);
        AutomationProperties.SetName(control,title);
        control.SelectionChanged+=async(_,_)=>{if(!hydrating&&control.Selected is Choice choice)await CommandAsync("save",key,JsonValue.Create(choice.Id));};
        pickers[key]=control;return Row(title,caption,control);
    }
    UIElement Toggle(string key,string title,string caption,bool rerender=false)
    {
        var control=new ToggleSwitch{OnContent="",OffContent="",HorizontalAlignment=HorizontalAlignment.Right};AutomationProperties.SetName(control,title);
        // The save is skipped while hydrating or when the value already matches Config. rerender
        // rebuilds the page after the save has been applied.
        control.Toggled+=async(_,_)=>{if(hydrating||control.IsOn==Flag(Config,key))return;await CommandAsync("save",key,JsonValue.Create(control.IsOn));if(rerender)Render();};
        toggles[key]=control;return Row(title,caption,control);
    }
    /// <summary>
    /// Sends a raw request with no preview capture and rebuilds the page after Apply, except for
    /// the people_split shortcut below. Failures show the save notice and re-hydrate.
    /// </summary>
    async Task SendAsync(JsonObject request)
    {
        if(engine==null||closed)return;
        try
        {
            Notice.IsOpen=false;
            var result=await engine.RequestAsync(request);
            bool optimistic=false;
            // For people_split on the people page, the new people data is compared against the old
            // data with only this person's split flag changed. If nothing else differs, the old
            // node is patched and the signature recomputed, so Apply sees no change and the page
            // is not rebuilt.
            if(Flag(result,"ok")&&Text(request,"action","")=="people_split"&&selected=="people"&&state["people"]?["list"] is JsonArray oldList&&oldList.FirstOrDefault(p=>Text(p,"id","")==Text(request,"id",""))is JsonNode oldPerson&&result["people"]?["list"] is JsonArray newList&&newList.FirstOrDefault(p=>Text(p,"id","")==Text(request,"id",""))is JsonNode newPerson)
            {
                var expected=state["people"].DeepClone();
                expected["list"].AsArray().First(p=>Text(p,"id","")==Text(request,"id","")) ["split"]=Flag(newPerson,"split");
                optimistic=JsonNode.DeepEquals(expected,result["people"]);
                if(optimistic){oldPerson["split"]=Flag(newPerson,"split");lastPageData=CurrentPageData();}
            }
            Apply(result);if(!optimistic)Render();
        }
        catch(Exception)
        {
            Notice.Title=L10n.T("win.settings.notice.saveFailed");Notice.IsOpen=true;Hydrate();
        }
    }
    void People(){RenderPeopleDirectory();}
    void Scenes(){RenderSceneDirectory();}
}
