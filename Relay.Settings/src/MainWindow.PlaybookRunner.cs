/*
 * Shows one playbook dialog at a time and acts on its result. The activePlaybook field is set for
 * the dialog's lifetime and cleared in a finally block. A call made meanwhile, or one with an
 * unsupported initial play, returns a Close result without showing anything. An optional inspect
 * callback, allowed only in preview mode without an engine, runs after the dialog opens.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Devices.Radios;
using Windows.Foundation.Metadata;
using Windows.Graphics;
using Windows.Storage.Pickers;
using Windows.UI;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow : Window
{

    private async Task<PlaybookResult> RunPlaybookAsync(
        JsonNode? home,
        JsonNode? initial,
        bool animateDemo,
        Func<PlaybookSession, Task>? inspect = null)
    {
        if (activePlaybook != null)
        {
            return new PlaybookResult(PlaybookAction.Close);
        }
        if (initial != null && !IsSupportedPlaybookPlay(initial))
        {
            return new PlaybookResult(PlaybookAction.Close);
        }
        PlaybookSession session = new(this, home, initial, animateDemo);
        try
        {
            activePlaybook = session;
            if (inspect != null)
            {
                if (!preview || engine != null)
                {
                    throw new InvalidOperationException("Playbook inspection requires isolated preview mode.");
                }
                // Task.Yield lets the Opened handler return before inspection starts. An exception
                // is stored on the session rather than lost in the async handler, and it is
                // rethrown once ShowAsync completes.
                session.Dialog.Opened += async (_, _) =>
                {
                    try
                    {
                        await Task.Yield();
                        await inspect(session);
                    }
                    catch (Exception error)
                    {
                        session.InspectionError = error;
                    }
                };
            }
            await session.Dialog.ShowAsync();
            if (session.InspectionError != null)
            {
                throw session.InspectionError;
            }
            PlaybookResult result = session.Result;
            if (result.Action == PlaybookAction.Navigate)
            {
                // Only a Navigate result changes the page, and only after the dialog has closed.
                NavigateTo(result.Destination!);
            }
            return result;
        }
        finally
        {
            // Runs on every exit, including when the inspection guard throws, so a failed run does
            // not block later sessions.
            activePlaybook = null;
            session.Dispose();
        }
    }
}
