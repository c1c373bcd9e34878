/*
 * Drives a modal share-card preview and a few dialog and check helpers. The nested class
 * HomeShareSheetScope adds a composition drop shadow when its host loads and removes it on unload.
 * Copy, save, X and Instagram each encode the card to PNG, and they share one busy flag that
 * disables every registered button while an action runs. A version counter lets a delayed reset of
 * the copy button skip when a newer copy has happened. HomeShareSheetScope also scales the preview
 * to the available size, closes on Escape, and keeps Tab focus cycling among the enabled buttons.
 * SheetPreviewOpeners holds functions that open input dialogs with fixed arguments, and
 * SheetPreviewChecks counts passed UI checks.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.System;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Relay.Settings;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    private sealed partial class HomeShareSheetScope
    {
        internal void OnBackdropTapped(object sender, TappedRoutedEventArgs args) { owner.CloseHomeShare(); }
        internal void OnShadowHostLoaded(object sender, RoutedEventArgs args)
        {
            // Returns early if the visual already exists, so a repeated Loaded event does not
            // build a second shadow that replaces the first without disposing it.
            if (shadowVisual is not null) { return; }
            var compositor = Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.GetElementVisual(shadowHost!).Compositor;
            shadow = compositor.CreateDropShadow();
            shadow.Color = Colors.Black;
            shadow.Opacity = 0.12f;
            shadow.BlurRadius = 12f;
            shadow.Offset = new System.Numerics.Vector3(0, 4, 0);
            // The mask comes from the alpha of the rounded shadowMask shape, so the shadow follows
            // the rounded corners rather than the rectangular bounds.
            shadow.Mask = shadowMask!.GetAlphaMask();
            shadowVisual = compositor.CreateSpriteVisual();
            // A relative size of One makes the sprite follow the host's size with no explicit
            // resizing.
            shadowVisual.RelativeSizeAdjustment = System.Numerics.Vector2.One;
            shadowVisual.Shadow = shadow;
            shadowHost!.Tag = shadow;
            Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.SetElementChildVisual(shadowHost, shadowVisual);
        }
        internal void OnShadowHostUnloaded(object sender, RoutedEventArgs args)
        {
            // The child visual is detached before disposal, and the fields are set to null so the
            // guard in OnShadowHostLoaded lets the next load rebuild the shadow.
            Microsoft.UI.Xaml.Hosting.ElementCompositionPreview.SetElementChildVisual(shadowHost!, null);
            shadowHost!.Tag = null;
            shadowVisual?.Dispose(); shadow?.Dispose();
            shadowVisual = null; shadow = null;
        }
        internal async Task CopyOrSavePngAsync(bool toClipboard)
        {
            // busy is shared with CopyAndOpenSiteAsync, so only one encode, copy, save or launch runs at a time,
            // and a click during one has no effect.
            if (busy) { return; }
            busy = true;
            foreach (var button in buttons) { button.IsEnabled = false; }
            status.Text = "";
            try
            {
                var png = await EncodeHomeSharePngAsync(card!);
                if (toClipboard)
                {
                    await owner.CopySharePngAsync(png);
                    status.Text = L10n.T("home.share.copySuccess");
                    if (copy!.Content is FontIcon icon) { icon.Glyph = "\uE73E"; }
                    copy.Background = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 31, 124, 75));
                    // Each successful copy increments feedbackVersion, and ResetCopyFeedbackAsync keeps the number it
                    // was given. Example: a copy at 0s gets version 1 and a copy at 2s gets
                    // version 2, so the reset started at 0s sees 1≠2 at 3s and returns, while the
                    // later reset restores the button at 5s.
                    int version = ++feedbackVersion;
                    // The reset is not awaited, so the finally block enables the buttons at once
                    // instead of 3 seconds later.
                    _ = ResetCopyFeedbackAsync(version);
                }
                else
                {
                    var picker = new Windows.Storage.Pickers.FileSavePicker
                    {
                        SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.PicturesLibrary,
                        SuggestedFileName = "relay-time-back"
                    };
                    picker.FileTypeChoices.Add(L10n.T("win.settings.share.pngFileType"), new List<string> { ".png" });
                    WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(owner));
                    var file = await picker.PickSaveFileAsync();
                    // A null file means the picker was dismissed, so no message is set and the
                    // status stays empty.
                    if (file is not null)
                    {
                        await Windows.Storage.FileIO.WriteBytesAsync(file, png);
                        status.Text = L10n.T("home.share.downloadSuccess");
                    }
                }
            }
            catch (Exception) { status.Text = L10n.T(toClipboard ? "win.settings.share.copyFailed" : "win.settings.share.saveFailed"); }
            finally { busy = false; foreach (var button in buttons) { button.IsEnabled = true; } }
        }
        internal async Task ResetCopyFeedbackAsync(int version)
        {
            await Task.Delay(3000);
            // Skips the reset if owner now holds a different overlay than this instance or a later
            // copy has increased the counter.
            if (owner.homeShareOverlay != overlay || version != feedbackVersion) { return; }
            if (copy!.Content is FontIcon icon) { icon.Glyph = "\uE8C8"; }
            copy.Background = MainWindow.ThemeBrush("RelayBlueBrush");
            // Clears only the copy-success text, so a different message shown during the delay
            // stays visible.
            if (status.Text == L10n.T("home.share.copySuccess")) { status.Text = ""; }
        }
        internal Button AddActionButton(string name, string glyph, string caption, bool primary, Func<Task> action, bool textIcon = false, bool instagram = false)
        {
            // An empty glyph falls back to a default icon glyph.
            var button = IconButton(glyph.Length > 0 ? glyph : "\uE8B9", caption, action);
            if (textIcon) { button.Content = new TextBlock { Text = glyph, FontSize = 17, FontWeight = Microsoft.UI.Text.FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }; }
            else if (instagram) { button.Content = MainWindow.InstagramGlyph(); }
            button.Name = name; button.Width = button.Height = 46; button.Padding = new Thickness(0); button.CornerRadius = new CornerRadius(8);
            button.Background = primary ? MainWindow.ThemeBrush("RelayBlueBrush") : MainWindow.ThemeBrush("RelayCardBrush");
            button.Foreground = primary ? new SolidColorBrush(Colors.White) : MainWindow.ThemeBrush("RelayAccentBrush");
            button.BorderBrush = MainWindow.ThemeBrush("RelayDividerBrush"); button.BorderThickness = new Thickness(primary ? 0 : 1);
            AutomationProperties.SetName(button, caption);
            // The order of registration here sets the Tab cycling order and the set of buttons
            // that busy disables.
            buttons.Add(button); controls!.Children.Add(button);
            return button;
        }
        internal Task CopyAsync() => CopyOrSavePngAsync(true);
        internal Task SaveAsync() => CopyOrSavePngAsync(false);
        internal async Task CopyAndOpenSiteAsync(string url, string ok, string fail)
        {
            if (busy) { return; }
            busy = true;
            foreach (var button in buttons) { button.IsEnabled = false; }
            try
            {
                var png = (await EncodeHomeSharePngAsync(card!));
                // The image goes to the clipboard before the launch, so it is already there when
                // the site opens.
                await owner.CopySharePngAsync(png);
                // A false result from the launch gives the same fail message as an exception.
                bool opened = await Windows.System.Launcher.LaunchUriAsync(new Uri(url));
                status.Text = opened ? ok : fail;
            }
            catch (Exception)
            {
                status.Text = fail;
            }
            finally
            {
                busy = false;
                foreach (var button in buttons) { button.IsEnabled = true; }
            }
        }
        /// <summary>
        /// The post text is escaped with EscapeDataString, so characters such as spaces, &amp; or #
        /// cannot break the query string.
        /// </summary>
        internal Task ShareToXAsync() => CopyAndOpenSiteAsync("https://x.com/intent/post?text=" + Uri.EscapeDataString(owner.homeShareXPost),
            L10n.T("home.share.openedX"),
            L10n.F("win.settings.share.openFailed", "X"));
        internal Task ShareToInstagramAsync() => CopyAndOpenSiteAsync("https://www.instagram.com/", L10n.T("home.share.openedInstagram"),
            L10n.F("win.settings.share.openFailed", "Instagram"));
        internal void ScalePreview(double width, double height)
        {
            // The card's fixed size is multiplied by one scale, and the chrome and shadow mask
            // copy the result. The corner radius scales too: a scale of 0.5 gives a 13.5 radius.
            var scale = MainWindow.HomeSharePreviewScale(width, height);
            previewBox.Width = HomeShareWidth * scale; previewBox.Height = HomeShareHeight * scale;
            previewChrome.Width = shadowMask!.Width = previewBox.Width;
            previewChrome.Height = shadowMask.Height = previewBox.Height; shadowMask.RadiusX = shadowMask.RadiusY = 27 * scale;
        }
        internal void OnOverlaySizeChanged(object sender, SizeChangedEventArgs args) { ScalePreview(args.NewSize.Width, args.NewSize.Height); }
        internal void OnOverlayKeyDown(object sender, KeyRoutedEventArgs args)
        {
            if (args.Key == VirtualKey.Escape)
            {
                args.Handled = true;
                owner.CloseHomeShare();
                return;
            }
            if (args.Key != VirtualKey.Tab) { return; }
            // Only enabled buttons can take focus, so while busy is set none qualify and Tab is
            // not handled here.
            var focusable = buttons.Where(button => button.IsEnabled).ToList();
            if (focusable.Count == 0) { return; }
            var focused = FocusManager.GetFocusedElement(owner.Root.XamlRoot) as Button;
            int index = focused is null ? -1 : focusable.IndexOf(focused);
            bool reverse = (Microsoft.UI.Input.InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift)
                & Windows.UI.Core.CoreVirtualKeyStates.Down) == Windows.UI.Core.CoreVirtualKeyStates.Down;
            if (index < 0 && reverse) { index = 0; }
            // Adding Count before the modulo keeps the index non-negative and wraps at both ends.
            // With 4 buttons, forward from index 3 gives (3+1+4)%4=0, and Shift from 0 gives
            // (0−1+4)%4=3.
            index = (index + (reverse ? -1 : 1) + focusable.Count) % focusable.Count;
            focusable[index].Focus(FocusState.Keyboard);
            // Marking the key handled stops default Tab navigation, so focus stays inside the
            // sheet.
            args.Handled = true;
        }
        internal void OnOverlayLoaded(object sender, RoutedEventArgs args)
        {
            // The copy button takes initial focus, so keyboard users start on it.
            copy.Focus(FocusState.Programmatic);
        }
    }
    /// <summary>
    /// Each function opens one of the owner window's dialogs with fixed arguments. owner starts as
    /// null! and must be assigned before any of them is called.
    /// </summary>
    private sealed class SheetPreviewOpeners
    {
        internal MainWindow owner = null!;
        internal string directory = null!;
        internal Func<Task> bil = null!;
        internal Func<Task> bim = null!;
        internal Func<Task> bin = null!;
        internal Func<Task> bio = null!;
        internal async Task OpenFeedbackAsync()
        {
            await owner.FeedbackSheetAsync("");
        }
        /// <summary>
        /// The two writing-preference variants differ only in their description and prefilled
        /// value. The save callback returns a completed task without reading the text.
        /// </summary>
        internal Task OpenWritingStyleAsync() => owner.DirectoryInputAsync("写法", "记录你稳定的写法偏好，比如短消息不加句号、正式文档保留完整标点。", "输入写法偏好", "保存", _ => Task.CompletedTask, "句末一般不加句号");
        internal Task OpenEmptyWritingStyleAsync() => owner.DirectoryInputAsync("写法", "记录你稳定的写法偏好。", "输入写法偏好", "保存", _ => Task.CompletedTask, "");
        internal Task OpenPhoneFactAsync() => owner.EditMemoryFactAsync(new[] { new Choice("phone", "电话") }, null);
        internal async Task OpenFeedbackShortWindowAsync()
        {
            await owner.FeedbackSheetAsync("");
        }
        /// <summary>
        /// These calls pass the same label lookup, PlaybookLabel, which returns each fallback.
        /// </summary>
        internal Task OpenNewSceneAsync() => owner.NewSceneAsync(MainWindow.PlaybookLabel);
        internal Task OpenAddPersonAsync() => owner.AddPersonAsync(MainWindow.PlaybookLabel);
        internal Task OpenAccountRenameAsync() => owner.EditAccountNameAsync();
        internal Task OpenOtherFactAsync() => owner.EditMemoryFactAsync(new[] { new Choice("other", "其他") }, null);
        internal Task OpenSceneUrlAsync() => owner.AddSceneUrlAsync("wechat", MainWindow.PlaybookLabel);
        internal Task OpenSceneAppAsync() => owner.AddSceneAppAsync("wechat", MainWindow.PlaybookLabel);
        internal Task OpenRenameAsync() => owner.DirectoryInputAsync("重命名", "编辑名称", "名称", "保存", _ => Task.CompletedTask, "");
    }
    private sealed partial class SheetPreviewChecks
    {
        /// <summary>
        /// Counts the conditions Check has accepted.
        /// </summary>
        internal int checks;
        internal SheetPreviewOpeners openers = null!;
        internal Func<Grid, Task> bjc = null!;
        internal Func<Grid, Task> bjd = null!;
        /// <summary>
        /// Throws on the first false condition with a "Sheet UI: " prefix, and counts only when the
        /// condition passes, so checks equals the number of checks that passed before any failure.
        /// </summary>
        internal void Check(bool condition, string message)
        {
            if (!condition) { throw new InvalidOperationException("Sheet UI: " + message); }
            checks++;
        }
    }
}
