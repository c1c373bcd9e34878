// Code moved out of the build from src/MainWindow.Lab.cs, kept here (with the fault mends the README lists); the README says why.
namespace Relay.Settings;

partial class MainWindow
{
    /// <summary>
    /// Appends the Lab section to Page in display order; every panel is rebuilt from Config and
    /// state on each call, so rows that depend on a setting appear or vanish only after the next
    /// render.
    /// </summary>
    private void Lab()
    {
        // Without internal features nothing is added, not even the header.
        if (!InternalFeatures) return;
        Header(L10n.T("Lab"));
        Page.Children.Add(LabCaption("settings.lab.intro.caption"));
        LabRecordingCues();
        LabPanel("LabRelayQPanel", "settings.lab.relayQ.title",
            LabToggle("lab_relay_q", "settings.lab.relayQ.title", "settings.lab.relayQ.caption", true),
            LabToggle("lab_relay_q_dev", "settings.lab.relayQDev.title", "settings.lab.relayQDev.caption", true));
        LabPanel("LabBleAccessoryPanel", "settings.lab.bleAccessory.title",
            LabToggle("lab_ble_accessory", "settings.lab.bleAccessory.title", "settings.lab.bleAccessory.caption", true));
        var asrExperiments = new System.Collections.Generic.List<UIElement>
        {
            LabCaption("settings.lab.liveTranscript.caption"),
            LabToggle("asr_reference", "settings.liveCaptions.asrReference.title", "settings.liveCaptions.asrReference.caption", false)
        };
        // The live-draft row is only ever shown as unavailable, and only when the
        // live_transcript_preview flag is set in Config.
        if (Flag(Config, "live_transcript_preview"))
        {
            asrExperiments.Add(LabUnavailable("LabLiveDraftUnavailable", "settings.liveCaptions.liveDraft.title",
                "settings.liveCaptions.liveDraft.caption", L10n.T("win.lab.liveDraft.unavailable")));
        }
        // Disabled picker used purely for display: it is never wired to a setting and always shows
        // its first option.
        var asrEngine = new RelayPicker(ThemeBrush) { IsEnabled = false };
        asrEngine.SetOptions(new[] { new Choice("soniox", LabText("settings.lab.liveTranscript.engine.soniox")), new Choice("apple", LabText("settings.lab.liveTranscript.engine.apple")) });
        asrEngine.Selected = asrEngine.Options.First();
        asrExperiments.Add(Row(LabText("settings.lab.liveTranscript.engine.title"), L10n.T("win.lab.liveTranscript.engine.windowsNote"), asrEngine));
        asrExperiments.Add(LabCaption("settings.lab.liveTranscript.engine.soniox.caption"));
        LabPanel("LabAsrPanel", "settings.lab.liveTranscript.title", asrExperiments.ToArray());
        var pipelineExperiments = new System.Collections.Generic.List<UIElement>();
        pipelineExperiments.Add(LabCaption("settings.lab.pipelineMode.caption"));
        pipelineExperiments.Add(Picker("pipeline_mode", LabText("settings.lab.pipelineMode.picker.title"), "",
            new Choice("fast", "Fast"), new Choice("auto", "Auto"), new Choice("thinking", "Thinking")));
        // A missing pipeline_mode counts as "auto", so the auto-only rows below appear by default.
        var mode = Text(Config, "pipeline_mode", "auto");
        if (mode == "auto")
        {
            pipelineExperiments.Add(Picker("scheduling", LabText("settings.lab.pipelineMode.autoScheduling.title"), "",
                new Choice("concurrent", LabText("settings.lab.pipelineMode.autoScheduling.concurrent")),
                new Choice("sequential", LabText("settings.lab.pipelineMode.autoScheduling.sequential"))));
            // The caption key follows the saved scheduling value: only the exact text "sequential"
            // picks the sequential caption; a missing, empty or other value gives
            // "settings.lab.pipelineMode.autoScheduling.concurrent.caption".
            pipelineExperiments.Add(LabCaption("settings.lab.pipelineMode.autoScheduling." +
                (Text(Config, "scheduling", "") == "sequential" ? "sequential" : "concurrent") + ".caption"));
        }
        // In thinking mode the whole fast-lane block (model box, effort picker, backend picker) is
        // left out.
        if (mode != "thinking")
        {
            pipelineExperiments.Add(LabCaption("settings.lab.pipelineMode.active.caption"));
            // Ordinal, case-sensitive prefix test, so "google/gemini-x" counts as Gemini but
            // "Google/Gemini-x" does not; an empty model counts as non-Gemini.
            var gemini = Text(Config, "fast_model", "").StartsWith("google/gemini-", StringComparison.Ordinal);
            // Three outcomes: auto with Gemini shows the disabled scope picker, auto without
            // Gemini shows only the capable caption, and fast mode shows neither.
            if (mode == "auto" && gemini)
            {
                var scope = new RelayPicker(ThemeBrush) { IsEnabled = false };
                scope.SetOptions(new[] { new Choice("tidy", "Tidy"), new Choice("wide", "Wide") });
                scope.Selected = scope.Options.First();
                pipelineExperiments.Add(Row(LabText("settings.lab.fastLanePlus.scope.title"), L10n.T("win.lab.fastLanePlus.scope.windowsNote"), scope));
            }
            else if (mode == "auto")
            {
                pipelineExperiments.Add(LabCaption("settings.lab.fastLanePlus.capable.caption"));
            }
            // The box starts from the saved fast_model and is disabled while state reports busy.
            var model = new TextBox { Name = "LabFastModel", Text = Text(Config, "fast_model", ""), PlaceholderText = "qwen/qwen3.8-27b", MinWidth = 0, MaxWidth = 280, FontSize = 13.5, IsEnabled = !Flag(state, "busy") };
            // The account id is read once at render time, so SaveModel receives the id from when
            // the page was built, not whatever account is current when the edit is saved.
            var modelAccount = Text(state["account"], "id", "");
            // Saving happens on focus loss and on Enter; pressing Enter and then leaving the box
            // calls SaveModel twice for the same text.
            model.LostFocus += (_, _) => SaveModel(model, modelAccount);
            model.KeyDown += (_, event_) => { if (event_.Key == VirtualKey.Enter) SaveModel(model, modelAccount); };
            pipelineExperiments.Add(Row(LabText("settings.lab.fastLaneModel.title"), "", model));
            pipelineExperiments.Add(LabCaption("settings.lab.fastLaneModel.caption"));
            // The effort picker is offered only for non-Gemini models, matching the gemini test
            // above.
            if (!gemini)
            {
                pipelineExperiments.Add(Picker("fast_effort", LabText("settings.lab.fastLaneEffort.title"), "",
                    new Choice("none", L10n.T("win.lab.effort.none")), new Choice("low", L10n.T("win.lab.effort.low")), new Choice("modelDefault", L10n.T("win.lab.effort.modelDefault"))));
                pipelineExperiments.Add(LabCaption("settings.lab.fastLaneEffort.caption"));
            }
            // Another display-only picker: disabled, unbound, fixed on its first option.
            var direct = new RelayPicker(ThemeBrush) { IsEnabled = false };
            direct.SetOptions(new[] { new Choice("cnn", "Char-CNN (6 MB)"), new Choice("encoder", "e5-small encoder (40 MB)") });
            direct.Selected = direct.Options.First();
            pipelineExperiments.Add(Row(LabText("settings.lab.directReplyBackend.title"), L10n.T("win.lab.directReplyBackend.windowsNote"), direct));
        }
        LabPanel("LabPipelinePanel", "settings.lab.pipelineMode.title", pipelineExperiments.ToArray());
        // Replay and demo both go through BeginLabOnboarding, differing only in the flag passed.
        LabPanel("LabOnboardingPanel", "settings.lab.onboarding.title",
            Label(L10n.T("win.lab.onboarding.caption"), 11.5, true),
            LabActions(LabAction("LabOnboardingReplay", "settings.lab.onboarding.replay.action", () => BeginLabOnboarding(false)),
                LabAction("LabOnboardingDemo", "settings.lab.onboarding.demo.action", () => BeginLabOnboarding(true)),
                LabAction("LabAuthPreview", "settings.lab.authPreview.action", ShowLabAuthPreview)));
        LabPanel("LabSharePanel", "settings.lab.share.title",
            LabCaption("settings.lab.share.caption"),
            LabActions(LabAction("LabSharePreview", "settings.lab.share.preview", () => ShowHomeShare()),
                LabAction("LabShareLayout", "home.share.layout.open", ShowLabShareLayout)));
        // These labels are written inline rather than looked up: English when L10n.Language is
        // "en", otherwise the Chinese text.
        LabPanel("LabTopLayoutPreviewPanel", L10n.Language == "en" ? "Interface preview" : "界面预览",
            LabActions(LabAction("LabTopLayoutPreview", labTopLayoutPreview ? L10n.Language == "en" ? "Exit preview" : "退出预览" : L10n.Language == "en" ? "Preview top layout" : "预览顶部布局", () =>
            {
                // Entering the preview moves the selected page to "home"; leaving returns it to
                // "lab". The full Render then rebuilds the page, and the scroll is reset to the
                // top.
                labTopLayoutPreview = !labTopLayoutPreview;
                selected = labTopLayoutPreview ? "home" : "lab";
                Render();
                PageScroll.ChangeView(null, 0, null);
            }),
            LabAction("LabLogoPlacementPreview", L10n.Language == "en" ? "Preview logo placement" : "预览 Logo 摆放", ShowLabLogoPlacementPreview),
            LabAction("LabDictionaryPreview", L10n.Language == "en" ? "Preview dictionary" : "预览加入词典", ShowLabDictionaryPreview),
            LabAction("LabInsightsPreview", L10n.Language == "en" ? "Preview Insights" : "预览 Insights 卡片", ShowLabInsightsPreview)));
        // The latency display row uses the generic Toggle with a caption from a win.lab key,
        // unlike the LabToggle rows around it.
        LabPanel("LabExperimentsPanel", "settings.lab.experiments.title",
            LabToggle("lab_data_sync", "settings.lab.dataSync.title", "settings.lab.dataSync.caption", true),
            Toggle("lab_latency_display", LabText("settings.lab.latencyDisplay.title"),
                L10n.T("win.lab.latencyDisplay.caption"), true),
            LabUnavailable("LabAvatarUnavailable", "settings.lab.accountAvatar.title", "settings.lab.accountAvatar.caption", L10n.T("win.lab.accountAvatar.unavailable")),
            LabUnavailable("LabConcurrentUnavailable", "settings.lab.concurrentInput.title",
                "settings.lab.concurrentInput.caption", L10n.T("win.lab.concurrentInput.unavailable")));
        // The reset action runs only after the confirm dialog is accepted, and then sends the
        // "reset_lab" command.
        var reset = Button(LabText("settings.lab.exit.action"), () => ConfirmAsync(
            LabText("settings.lab.exit.confirmTitle"), LabText("settings.lab.exit.confirmMessage"),
            LabText("settings.lab.exit.confirm"), () => CommandAsync("reset_lab")));
        reset.Name = "LabReset";
        // Disabled while busy, like the fast-model box, so a reset cannot be requested during
        // another command.
        reset.IsEnabled = !Flag(state, "busy");
        Page.Children.Add(Row(LabText("settings.lab.localOnly.note"), "", reset));
    }

    /// <summary>
    /// Can be called repeatedly: with no overlay open it does nothing, and clearing the field lets
    /// ShowLabDictionaryPreview tell that none is open.
    /// </summary>
    private void CloseLabDictionaryPreview()
    {
        if (labDictionaryPreviewOverlay == null) return;
        Root.Children.Remove(labDictionaryPreviewOverlay);
        labDictionaryPreviewOverlay = null;
    }

    /// <summary>
    /// Opens a full-window WebView2 preview of the dictionary page, filled with made-up account,
    /// sync, dictionary and usage data instead of real account data.
    /// </summary>
    private void ShowLabDictionaryPreview()
    {
        if (!InternalFeatures) return;
        // Any earlier dictionary overlay is removed first, so at most one exists at a time.
        CloseLabDictionaryPreview();
        var overlay = new Grid { Name = "LabDictionaryPreviewOverlay", Background = ThemeBrush("RelayCanvasBrush") };
        // Spanning two columns and sitting at ZIndex 1100 lets the overlay cover both columns of
        // Root and draw above siblings with a lower ZIndex.
        Grid.SetColumnSpan(overlay, 2);
        Canvas.SetZIndex(overlay, 1100);
        var browser = new Microsoft.UI.Xaml.Controls.WebView2 { Name = "LabDictionaryPreviewWebView" };
        overlay.Children.Add(browser);
        // Bottom-centred hint badge; IsHitTestVisible is false, so clicks go through it to the
        // page beneath.
        overlay.Children.Add(new Border
        {
            Child = Label(L10n.Language == "en" ? "Preview mode · Press Esc to return to Lab" : "预览模式 · 按 Esc 返回实验室",
                12, true),
            Background = ThemeBrush("RelayCardBrush"),
            BorderBrush = ThemeBrush("RelayDividerBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 0, 0, 16),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false
        });
        labDictionaryPreviewOverlay = overlay;
        Root.Children.Add(overlay);
        // Setup waits for the control's Loaded event and runs inside a try whose catch is empty,
        // so a failure at any await simply ends the setup at that point.
        browser.Loaded += async (_, _) =>
        {
            try
            {
                await browser.EnsureCoreWebView2Async();
                var navigated = new TaskCompletionSource();
                browser.CoreWebView2.NavigationCompleted += (_, _) => navigated.TrySetResult();
                browser.CoreWebView2.NavigateToString(WebSettings.HtmlDocument);
                await navigated.Task;
                // The current UTC year, padded to four digits with invariant culture, joined to a
                // fixed month and day; every made-up timestamp below lands on that day, so the
                // preview data always falls in the current year.
                var today = $"{DateTime.UtcNow.Year.ToString("D4", System.Globalization.CultureInfo.InvariantCulture)}-01-28";
                var snapshot = new JsonObject
                {
                    ["account"] = new JsonObject
                    {
                        ["payment_wall_input_chars"] = 20_000,
                        ["currency"] = "USD",
                        ["top_up_presets"] = new JsonArray { 5, 20, 50, 200 },
                        ["response_language"] = L10n.Language
                    },
                    ["sync"] = new JsonObject
                    {
                        ["enabled"] = true,
                        ["synced_at"] = DateTime.UtcNow.AddMinutes(-18).ToString("O"),
                        ["dictionary_confirmed_at"] = DateTime.UtcNow.AddMinutes(-18).ToString("O")
                    },
                    ["billing_history"] = new JsonArray(),
                    ["settings_schema_version"] = 3,
                    ["settings"] = new JsonObject { ["side_menu_preference"] = "apps" },
                    ["busy"] = false,
                    ["engine_reachable"] = true,
                    ["last_engine_recovery"] = null,
                    ["dictionary"] = new JsonArray
                    {
                        new JsonObject
                        {
                            // One sample dictionary entry plus two usage records (a polish entry
                            // saving 19,000 ms over 42 characters and a voice entry saving 40,000
                            // ms over 120 characters) give the page some content to show.
                            ["original"] = "rehabbing",
                            ["replacement"] = "rehabilitating",
                            ["traits"] = new JsonArray { L10n.T("insights.posture.polish.trait") },
                            ["timestamp"] = $"{today}T10:30:00Z"
                        }
                    },
                    ["usage"] = new JsonArray
                    {
                        new JsonObject { ["timestamp"] = $"{today}T11:28:00Z", ["polish"] = new JsonObject { ["time_saved_ms"] = 19_000, ["character_count"] = 42 } },
                        new JsonObject { ["timestamp"] = $"{today}T11:48:00Z", ["voice"] = new JsonObject { ["time_saved_ms"] = 40_000, ["character_count"] = 120, ["middle"] = new JsonObject { ["vad_trimmed_audio_ms"] = 10_000, ["asr"] = new JsonObject { ["time_ms"] = 300 }, ["llm"] = new JsonObject { ["duration_ms"] = 1_500 } } } },
                    }
                };
                // Defines a global wrapper around the page's rstat function so the next call can
                // hand it the snapshot.
                await browser.CoreWebView2.ExecuteScriptAsync("window.__relayResetStatus=(d)=>rstat(d)");
                // Interpolating the JsonObject inserts its JSON text, which the script reads as an
                // object literal passed to rstat.
                await browser.CoreWebView2.ExecuteScriptAsync($"window.__relayResetStatus({snapshot})");
                // The optional chaining makes this click do nothing when the page has no
                // menu-button element.
                await browser.CoreWebView2.ExecuteScriptAsync("document.getElementById('menu-button')?.click()");
                // Runs on the UI thread; the flag is set around the assignment so code that checks
                // isUpdatingPreviewLanguageChoice can tell this change apart from a user choice.
                DispatcherQueue.TryEnqueue(() =>
                {
                    isUpdatingPreviewLanguageChoice = true;
                    // First() requires an option whose Id equals the current language; if none
                    // matches it throws, and since this runs in the queued callback the
                    // surrounding try does not catch it.
                    previewLanguageChoice.Selected = previewLanguageChoice.Options.First(choice => choice.Id == L10n.Language);
                    isUpdatingPreviewLanguageChoice = false;
                });
                // Reshapes the page's first .field into an original/replacement pair: it relabels
                // and renames its input, clones a second input with id dict-new, wraps both fields
                // in a new exact-row div and relabels the last element next to add-dictionary. The
                // dict-new check makes a second run do nothing.
                await browser.CoreWebView2.ExecuteScriptAsync(@"(()=>{if(document.getElementById('dict-new'))return;const f=document.querySelector('.field');if(!f)return;f.querySelector('label').textContent='修正前';const i=f.querySelector('input');i.id='dict-original';i.value=i.placeholder='改进';const c=i.cloneNode();c.value=c.placeholder='改善';c.id='dict-new';c.closest('label').childNodes[0].textContent='修正为';const r=[i.closest('.field'),c.closest('.field')],b=document.createElement('div');b.className='exact-row';r[1].after(b);b.append(r[0],r[1]);document.getElementById('add-dictionary').parentNode.lastElementChild.textContent='放弃';})()");
                // Shows the dictionary page, sets dictionaryOpen from the go-dictionary button's
                // aria-pressed state, calls setPage(false) once, then calls setPage() again after
                // each of seven delays from 0 to 2200 ms.
                await browser.CoreWebView2.ExecuteScriptAsync("document.getElementById('dictionary-page')?.classList.add('show');dictionaryOpen=document.getElementById('go-dictionary')?.getAttribute('aria-pressed')==='true';setPage(false);for(const a of[0,60,180,420,800,1300,2200])setTimeout(()=>setPage(),a)");
            }
            catch (Exception) { }
        };
    }

    /// <summary>
    /// Same idempotent teardown as CloseLabDictionaryPreview, for the insights overlay field.
    /// </summary>
    private void CloseLabInsightsPreview()
    {
        if (labInsightsPreviewOverlay == null) return;
        Root.Children.Remove(labInsightsPreviewOverlay);
        labInsightsPreviewOverlay = null;
    }

    /// <summary>
    /// Opens a full-window WebView2 preview of the insights home view, built from the same page
    /// document and fed a made-up observation instead of account data.
    /// </summary>
    private void ShowLabInsightsPreview()
    {
        if (!InternalFeatures) return;
        // Replaces any open insights overlay; its layering and hint badge match the dictionary
        // preview.
        CloseLabInsightsPreview();
        var overlay = new Grid { Name = "LabInsightsPreviewOverlay", Background = ThemeBrush("RelayCanvasBrush") };
        Grid.SetColumnSpan(overlay, 2);
        Canvas.SetZIndex(overlay, 1100);
        var browser = new Microsoft.UI.Xaml.Controls.WebView2 { Name = "LabInsightsPreviewWebView" };
        overlay.Children.Add(browser);
        overlay.Children.Add(new Border
        {
            Child = Label(L10n.Language == "en" ? "Preview mode · Press Esc to return to Lab" : "预览模式 · 按 Esc 返回实验室",
                12, true),
            Background = ThemeBrush("RelayCardBrush"),
            BorderBrush = ThemeBrush("RelayDividerBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 8, 14, 8),
            Margin = new Thickness(0, 0, 0, 16),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false
        });
        labInsightsPreviewOverlay = overlay;
        Root.Children.Add(overlay);
        browser.Loaded += async (_, _) =>
        {
            try
            {
                await browser.EnsureCoreWebView2Async();
                var navigated = new TaskCompletionSource();
                browser.CoreWebView2.NavigationCompleted += (_, _) => navigated.TrySetResult();
                browser.CoreWebView2.NavigateToString(WebSettings.HtmlDocument);
                await navigated.Task;
                // Adds home-hero, correspondence and impact sections the document lacks, and hides
                // main, the error banner and the observation window. The home-hero check makes
                // repeat runs do nothing. Because it runs before the snapshot is pushed, the new
                // elements are already in the DOM when rstat is called.
                await browser.CoreWebView2.ExecuteScriptAsync(@"(()=>{if(document.getElementById('home-hero'))return;const h=document.createElement('main');h.id='home-hero';h.className='home-hero';h.innerHTML=`<img id=hero-logo alt='Relay'><div id=hero-period></div><section id=hero-metric class='hero-metric day'><span class=hero-caps id=hero-caps hidden></span><strong id=hero-value></strong><span id=hero-caption></span></section>`;document.body.append(h);document.getElementById('main').hidden=true;document.getElementById('error-banner').hidden=true;const s=document.createElement('section');s.id='home-correspondence';s.className='correspondence-top';s.innerHTML=`<p class=correspondence></p><strong class=observation-title></strong>`;document.querySelector('.topbar').after(s);const p=document.createElement('section');p.id='home-impact';p.className='home-panels';p.innerHTML=`<section class=account-card><div class=section-heading><h2></h2></div><div class='dictation-panels dictation-panels-bare'><div id=panel-pad class=panel-mode-pad><h3></h3><div id=panel-contrast class='panel-contrast'></div><p id=panel-caption></p></div></div></section>`;document.querySelector('.library-shell').append(p);document.querySelector('.observation-window').hidden=true;})()");
                await browser.CoreWebView2.ExecuteScriptAsync("window.__relayResetStatus=(d)=>rstat(d)");
                // Same current-year, fixed-day stamp as the dictionary preview, used for the
                // observation scope key and its timestamps.
                var today = $"{DateTime.UtcNow.Year.ToString("D4", System.Globalization.CultureInfo.InvariantCulture)}-01-28";
                var snapshot = new JsonObject
                {
                    ["account"] = new JsonObject
                    {
                        ["payment_wall_input_chars"] = 20_000,
                        ["currency"] = "USD",
                        ["top_up_presets"] = new JsonArray { 5, 20, 50, 200 },
                        ["response_language"] = L10n.Language
                    },
                    ["settings_schema_version"] = 3,
                    ["settings"] = new JsonObject { ["side_menu_preference"] = "apps" },
                    ["busy"] = false,
                    ["engine_reachable"] = true,
                    ["last_engine_recovery"] = null,
                    ["dictionary"] = new JsonArray
                    {
                        new JsonObject
                        {
                            // The dictionary entry matches the dictionary preview, but usage is
                            // empty here, so only the insights object below supplies figures.
                            ["original"] = "rehabbing",
                            ["replacement"] = "rehabilitating",
                            ["traits"] = new JsonArray { L10n.T("insights.posture.polish.trait") },
                            ["timestamp"] = $"{today}T10:30:00Z"
                        }
                    },
                    ["usage"] = new JsonArray(),
                    ["insights"] = new JsonObject
                    {
                        ["durations"] = new JsonArray
                        {
                            new JsonObject { ["mode"] = "polish", ["seconds"] = 10.0 }
                        },
                        ["timestamps"] = new JsonArray { $"{today}T10:30:00Z" },
                        ["detail_lines"] = new JsonArray { $"{today}T10:30:00Z" },
                        ["active_locales"] = new JsonArray { "local" },
                        ["active_languages"] = "",
                        ["include_mixed"] = false,
                        ["user_level"] = new JsonObject { ["tier"] = "advanced" },
                        ["learning"] = new JsonObject
                        {
                            ["corrected"] = true
                        },
                        ["observation"] = new JsonObject
                        {
                            ["scope_key"] = $"insights_7day:{today}T00:00:00Z",
                            ["created_at"] = $"{today}T10:31:00Z",
                            ["visible_until"] = "10000-01-01T00:00:00Z",
                            ["refreshed_at"] = $"{today}T10:35:00Z",
                            ["text"] = "你把一次模糊的改动整理得足够具体，措辞也落到了结果上。你很认真地追求准确表达，还会把改进的方式讲清楚。",
                            ["correspondence"] = "准确落在结果上",
                            ["pattern_title"] = "你很认真地追求准确表达",
                            ["pattern_body"] = "你把一次模糊的改动整理得足够具体，措辞也落到了结果上。你很认真地追求准确表达，还会把改进的方式讲清楚。",
                            ["signals"] = new JsonArray
                            {
                                $"{today} 09:18 · 按业务顺序梳理说明，可接受",
                                $"{today} 10:30 · 把一次模糊的改动整理得足够具体",
                                $"{today} 10:33 · 知道什么时候该精修，什么时候该直说重点"
                            }
                        }
                    }
                };
                // Pushes the snapshot through the hook defined two steps earlier, so those two
                // calls must stay in this order.
                await browser.CoreWebView2.ExecuteScriptAsync($"window.__relayResetStatus({snapshot})");
                // Hides the history and level-report elements, then runs the same setPage schedule
                // as the dictionary preview.
                await browser.CoreWebView2.ExecuteScriptAsync("document.getElementById('history').hidden=true;document.getElementById('level-report').hidden=true;setPage(false);for(const a of[0,60,180,420,800,1300,2200])setTimeout(()=>setPage(),a)");
            }
            catch (Exception) { }
        };
    }

    /// <summary>
    /// Removes the shared preview overlay used by the auth and share-layout previews; safe to call
    /// with none open.
    /// </summary>
    private void CloseLabPreview()
    {
        if (labPreviewOverlay == null) return;
        Root.Children.Remove(labPreviewOverlay);
        labPreviewOverlay = null;
    }

    /// <summary>
    /// Creates the native preview overlay with a titled header and a Done button, and returns the
    /// shell grid: row 0 holds the header and callers put their content in row 1. Only one such
    /// overlay exists, because any earlier one is closed first.
    /// </summary>
    private Grid OpenLabPreview(string title)
    {
        CloseLabPreview();
        var overlay = new Grid { Name = "LabPreviewOverlay", Background = ThemeBrush("RelayCanvasBrush") };
        Grid.SetColumnSpan(overlay, 2);
        Canvas.SetZIndex(overlay, 1100);
        var shell = new Grid { Margin = new Thickness(24) };
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        var header = new Grid { Margin = new Thickness(0, 0, 0, 20) };
        header.Children.Add(Label(title, 20, false));
        // Done simply closes the overlay; the returned completed task meets the Button helper's
        // async callback shape.
        var close = Button(L10n.T("common.done"), () => { CloseLabPreview(); return Task.CompletedTask; });
        close.Name = "LabPreviewClose";
        close.HorizontalAlignment = HorizontalAlignment.Right;
        header.Children.Add(close);
        shell.Children.Add(header);
        overlay.Children.Add(shell);
        // Escape is marked handled before closing so the key press does not bubble further to
        // Root.
        overlay.KeyDown += (_, args) => { if (args.Key == VirtualKey.Escape) { args.Handled = true; CloseLabPreview(); } };
        // Focusing Done once the overlay loads puts keyboard focus inside the overlay, so key
        // presses bubble up to the overlay's KeyDown and Esc works without a click first.
        overlay.Loaded += (_, _) => close.Focus(FocusState.Programmatic);
        labPreviewOverlay = overlay;
        Root.Children.Add(overlay);
        return shell;
    }

    /// <summary>
    /// Previews the sign-in, connecting and unreachable states of the input station by loading
    /// HomeInputStation.html into a surface and feeding the window a made-up AppState for the
    /// chosen state.
    /// </summary>
    private void ShowLabAuthPreview()
    {
        if (!InternalFeatures) return;
        var shell = OpenLabPreview(LabText("settings.lab.authPreview.action"));
        var stage = new Grid();
        stage.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        stage.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(stage, 1);
        shell.Children.Add(stage);

        var choices = new RelayPicker(ThemeBrush)
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 12)
        };
        choices.SetOptions(new[]
        {
            new Choice("login", L10n.T("settings.lab.authPreview.station.login")),
            new Choice("connecting", L10n.T("settings.lab.authPreview.station.gateUnknown")),
            new Choice("unreachable", L10n.T("settings.lab.authPreview.station.gateUnreachable"))
        });
        // The surface sits in row 1 of the stage, below the state picker in row 0, and gets a
        // fixed near-black background regardless of theme.
        var surface = new Border
        {
            Name = "LabAuthSurface",
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 4, 0, 16)),
            CornerRadius = new CornerRadius(12)
        };
        Grid.SetRow(surface, 1);
        stage.Children.Add(surface);
        stage.Children.Add(choices);
        // The handler is attached before the first option is selected, and refresh is also called
        // directly afterwards, so the first state loads even if setting Selected raises no event.
        choices.SelectionChanged += (_, _) => refresh();
        choices.Selected = choices.Options.First();
        refresh();
        // Debounced loader: it captures the chosen id, waits 130 ms and stops if the selection has
        // changed. For example, switching from login to connecting within 130 ms makes the login
        // call see "connecting" and return, so only the connecting view loads.
        async void refresh()
        {
            var choice = choices.Selected?.Id;
            // An empty or missing selection loads nothing.
            if (string.IsNullOrEmpty(choice)) return;
            await Task.Delay(130);
            if (choices.Selected?.Id != choice) return;
            await HomeInputStationView(surface, Document("HomeInputStation.html"));

            // Login shows the real onboarding state, settings, account and account_state; the two
            // gate states use a signed-out snapshot with preset settings and an empty account.
            var isLogin = choice == "login";
            // account_gate maps login to "login", connecting to "connecting", and every other
            // choice, here only unreachable, to "reconnecting_gate".
            var snapshot = new JsonObject
            {
                ["busy"] = false,
                ["engine_reachable"] = true,
                ["last_engine_recovery"] = null,
                ["account_onboarded"] = isLogin,
                ["account_gate"] = choice == "login" ? "login" : choice == "connecting" ? "connecting" : "reconnecting_gate",
                ["onboarded"] = w("win.labs.authPreview.setup.told", "…", w("win.labs.authPreview.setup.show", w("win.labs.authPreview.setup.menu", null))),
                ["engine"] = new JsonObject { ["running"] = true, ["url"] = "http://127.0.0.1:8788/" },
                ["local_config"] = Clone(Config),
                ["api_keys"] = new JsonObject(),
                ["settings_schema_version"] = AppState.SettingsSchemaVersion,
                ["settings"] = isLogin
                    ? Clone(state["settings"])
                    : new JsonObject
                    {
                        ["side_menu_preference"] = "apps",
                        ["input_station_preference"] = "vibe_coding"
                    },
                ["dictionary_cache"] = Clone(state["dictionary_cache"]),
                ["setup_complete"] = true,
                ["permissions_ready"] = true,
                ["recent_commands"] = new JsonArray(),
                ["account"] = isLogin
                    ? (state["account"] as JsonObject)?.DeepClone() ?? new JsonObject()
                    : new JsonObject(),
                ["account_state"] = isLogin ? Clone(state["account_state"]) : "signed_out",
                ["account_error"] = null
            };
            // The snapshot is applied in a queued UI-thread callback: AppState.FromJson turns it,
            // together with LastResult, into state for LoadInitialCachedStateForTesting, and
            // Render runs only after that load completes.
            shell.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Normal,
                async () =>
                {
                    await LoadInitialCachedStateForTesting(AppState.FromJson(snapshot, LastResult), initialSyncing: false);
                    Render();
                });
        }
    }
}
