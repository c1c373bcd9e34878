/*
 * Turns an on-screen XAML element into PNG bytes at exactly HomeShareBackgroundWidth by
 * HomeShareBackgroundHeight pixels. RenderTargetBitmap's pixel size depends on the display's
 * rasterization scale, so the requested size is enlarged until the raster covers the target. The
 * raster is then PNG-encoded and scaled down to the target in one pass, and the encoded stream is
 * copied into a byte array.
 */
using System;
using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.ApplicationModel;
using Windows.Graphics;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using WinRT.Interop;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    private async Task<byte[]> RenderSharePngAsync(FrameworkElement card)
    {
        // RenderTargetBitmap can only render an element that is in the live visual tree, so a
        // detached card fails early with a clear message.
        if (card.XamlRoot == null)
        {
            throw new InvalidOperationException("Share card must be attached before rendering.");
        }

        var bitmap = new RenderTargetBitmap();
        int width = HomeShareBackgroundWidth;
        int height = HomeShareBackgroundHeight;
        // At most three renders are tried; one suffices when the raster already covers the target.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            await bitmap.RenderAsync(card, width, height);
            if (bitmap.PixelWidth == 0 || bitmap.PixelHeight == 0)
            {
                throw new InvalidOperationException("Share render produced an empty image.");
            }
            if (bitmap.PixelWidth >= HomeShareBackgroundWidth &&
                bitmap.PixelHeight >= HomeShareBackgroundHeight)
            {
                break;
            }

            // The request grows by the shortfall ratio plus two pixels of margin, e.g. target
            // 1200, requested 1200, got 600: ceil(1200*1200/600)+2 = 2402.
            width = (int)Math.Ceiling(
                width * (double)HomeShareBackgroundWidth / bitmap.PixelWidth) + 2;
            height = (int)Math.Ceiling(
                height * (double)HomeShareBackgroundHeight / bitmap.PixelHeight) + 2;
            // Above 8192 the loop stops, and the size check below then throws.
            if (width > 8192 || height > 8192)
            {
                break;
            }
        }
        if (
            bitmap.PixelWidth < HomeShareBackgroundWidth ||
            bitmap.PixelHeight < HomeShareBackgroundHeight)
        {
            throw new InvalidOperationException(
                "Share raster too small: " +
                $"{bitmap.PixelWidth}x{bitmap.PixelHeight}; requested {width}x{height}; " +
                $"DPI {card.XamlRoot.RasterizationScale}.");
        }

        var bytes = await bitmap.GetPixelsAsync();
        using var destination = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, destination);
        // The pixel data keeps RenderTargetBitmap's own size and its BGRA8 premultiplied layout.
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            (uint)bitmap.PixelWidth,
            (uint)bitmap.PixelHeight,
            192, 192,
            bytes.ToArray());
        // Scaling here makes the PNG match the target exactly, even when the raster came back
        // larger.
        encoder.BitmapTransform.ScaledWidth =
            (uint)HomeShareBackgroundWidth;
        encoder.BitmapTransform.ScaledHeight =
            (uint)HomeShareBackgroundHeight;
        encoder.BitmapTransform.InterpolationMode =
            BitmapInterpolationMode.Fant;
        await encoder.FlushAsync();
        // The encoded bytes are then read from the start of the stream.
        destination.Seek(0);

        using var reader = new DataReader(destination.GetInputStreamAt(0));
        await reader.LoadAsync((uint)destination.Size);
        var output = new byte[(int)destination.Size];
        reader.ReadBytes(output);
        return output;
    }
}
