/*
 * Builds the account screen's identity card and its founding-member badge as code-only WinUI
 * element trees. AccountIdentityCard builds a card whose height, font sizes, margins and
 * grid-and-crop-mark artwork are recomputed from its width in a SizeChanged handler.
 * FoundingHoloBadge likewise rescales from its own size and asks HoloDiscBitmap for a fresh disc
 * image on each resize. The card places the badge by setting its width, height and margin, which
 * raises the badge's own resize, so the card's width drives everything down to the disc bitmap's
 * pixel count. The founding flag decides whether the serial, the founding note and the badge are
 * shown.
 */
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Foundation;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using WinUIMedia = Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;
using WinUIEllipse = Microsoft.UI.Xaml.Shapes.Ellipse;
using WinUIImage = Microsoft.UI.Xaml.Controls.Image;
using WinUILine = Microsoft.UI.Xaml.Shapes.Line;
using WinUIRectangle = Microsoft.UI.Xaml.Shapes.Rectangle;
using WinUiCanvas = Microsoft.UI.Xaml.Controls.Canvas;
using WinUIGrid = Microsoft.UI.Xaml.Controls.Grid;
using WinUIGridLength = Microsoft.UI.Xaml.GridLength;
using WinUIGridUnitType = Microsoft.UI.Xaml.GridUnitType;

namespace Relay.Settings;

public partial class MainWindow : Window
{
    // Identity card: wordmark, name, serial and note over a faint grid artwork on a
    // blue ground. Member numbers from 1 to 9999 count as founding members and get
    // the serial, the founding note and the holo badge.
    private static Border AccountIdentityCard(string name, long memberNo = 0)
    {
        // Zero (the default) and negatives fall outside the range, so a card without a member
        // number shows the standard note, an empty collapsed serial and no badge.
        var founding = memberNo > 0 && memberNo <= 9999;

        // Added first so it sits behind the text; it is filled only by the resize handler, never
        // here, and ignores pointer input.
        var artwork = new WinUiCanvas { IsHitTestVisible = false };

        var root = new WinUIGrid();
        root.Children.Add(artwork);

        // "Relay" wordmark in the app's mono font.
        var wordmark = Label("RELAY", 10);
        wordmark.FontFamily = (WinUIMedia.FontFamily)Application.Current.Resources["RelayMonoFont"];
        // CharacterSpacing is in thousandths of an em, so 175 spreads the letters by 0.175 em.
        wordmark.CharacterSpacing = 175;
        wordmark.Foreground = new WinUIMedia.SolidColorBrush(Microsoft.UI.Colors.White);
        wordmark.Opacity = 0.85;

        var displayName = Label(name, 21);
        displayName.FontFamily = (WinUIMedia.FontFamily)Application.Current.Resources["RelayMonoFont"];
        displayName.FontWeight = Microsoft.UI.Text.FontWeights.Bold;
        displayName.Foreground = new WinUIMedia.SolidColorBrush(Microsoft.UI.Colors.White);
        displayName.TextWrapping = TextWrapping.NoWrap;
        displayName.TextTrimming = TextTrimming.CharacterEllipsis;

        // The note text is looked up through L10n by key, with the key chosen by the founding
        // flag.
        var note = Label(L10n.T(founding ? "auth.profile.foundingNote" : "win.settings.account.card.note"), 10);
        note.Foreground = new WinUIMedia.SolidColorBrush(Microsoft.UI.Colors.White);
        note.Opacity = 0.6;

        // The engraving block: wordmark in the top row, the signature pinned to the
        // bottom row, with a star row taking the space between.
        var block = new WinUIGrid();
        block.RowDefinitions.Add(new RowDefinition { Height = WinUIGridLength.Auto });
        block.RowDefinitions.Add(new RowDefinition { Height = new WinUIGridLength(1, WinUIGridUnitType.Star) });
        block.RowDefinitions.Add(new RowDefinition { Height = WinUIGridLength.Auto });

        // With no SetRow call the wordmark stays in row 0, the top Auto row.
        block.Children.Add(wordmark);

        var serialHead = Label("NO.", 7);
        serialHead.FontFamily = (WinUIMedia.FontFamily)Application.Current.Resources["RelayMonoFont"];
        serialHead.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        serialHead.Foreground = new WinUIMedia.SolidColorBrush(Windows.UI.Color.FromArgb(140, 255, 255, 255));
        serialHead.CharacterSpacing = 140;

        // The format pads to four digits, so member 42 shows as #0042; non-founding cards get an
        // empty string.
        var serialNo = Label(founding ? $"#{memberNo:0000}" : "", 9);
        serialNo.FontFamily = (WinUIMedia.FontFamily)Application.Current.Resources["RelayMonoFont"];
        serialNo.FontWeight = Microsoft.UI.Text.FontWeights.SemiBold;
        serialNo.Foreground = new WinUIMedia.SolidColorBrush(Microsoft.UI.Colors.White);

        var serial = Stack(serialHead, serialNo);
        serial.Spacing = 2;
        serial.Visibility = founding ? Visibility.Visible : Visibility.Collapsed;

        var signature = Stack(displayName, serial, note);
        signature.Spacing = 11;
        // Row 2 is the bottom Auto row, so the star row between pushes the signature to the card's
        // lower edge.
        WinUIGrid.SetRow(signature, 2);
        block.Children.Add(signature);

        root.Children.Add(block);

        // The badge is anchored top-left and placed by its margin once the card has a size.
        var badge = FoundingHoloBadge();
        badge.Visibility = founding ? Visibility.Visible : Visibility.Collapsed;
        badge.HorizontalAlignment = HorizontalAlignment.Left;
        badge.VerticalAlignment = VerticalAlignment.Top;
        // Added last among root's children, so it draws over the artwork and the text block.
        root.Children.Add(badge);

        // VerticalAlignment Top lets the Height set in the handler take effect instead of the card
        // stretching to its parent.
        var card = new Border
        {
            Background = new WinUIMedia.SolidColorBrush(Windows.UI.Color.FromArgb(255, 36, 59, 209)),
            CornerRadius = new CornerRadius(8),
            Child = root,
            VerticalAlignment = VerticalAlignment.Top,
        };

        // Artwork and every inset re-derive from the card's own width.
        card.SizeChanged += (_, args) =>
        {
            var w = args.NewSize.Width;
            // Skips the pass made before layout has given the card a width.
            if (w <= 0) return;

            // Height is 62.5% of width and scale is relative to a 300-wide card; for w = 300, h =
            // 187.5 and scale = 1, so the literals below are the sizes at that width.
            var h = w * 0.625;
            var scale = w / 300.0;
            // Setting Height can raise SizeChanged again; since every value comes from the width
            // alone, a repeat pass produces the same layout.
            card.Height = h;

            block.Margin = new Thickness(17 * scale);
            wordmark.FontSize = 8 * scale;
            // At w = 300 the name is 18 and, after the 17 block margin on each side and the 66
            // right margin set below, has 300 − 34 − 66 = 200 before the ellipsis trims it.
            displayName.FontSize = 18 * scale;
            // Keeps the name clear of the badge area on the right.
            displayName.Margin = new Thickness(0, 0, w * 0.22, 0);

            note.FontSize = 7.5 * scale;
            serialHead.FontSize = 7 * scale;
            serialNo.FontSize = 9 * scale;
            serial.Spacing = 2 * scale;
            // Replaces the initial spacing of 11 once the card has a width; at scale 1 it becomes
            // 8.
            signature.Spacing = 8 * scale;

            // Badge sized from the card's width and centred at 80% across, 33% down.
            var ground = w * 0.235;
            badge.Width = badge.Height = ground;
            // For w = 300 the badge is 70.5 square with margins 204.75 left and 26.625 top,
            // putting its centre at (240, 61.875).
            badge.Margin = new Thickness(w * 0.80 - ground / 2, h * 0.33 - ground / 2, 0, 0);

            // The canvas is rebuilt on every pass; without this clear each resize would stack
            // another set of lines.
            artwork.Children.Clear();
            var grey = new WinUIMedia.SolidColorBrush(Windows.UI.Color.FromArgb(26, 255, 255, 255));
            // Sixteen square cells across the width; at w = 300 each is 18.75, giving 15 vertical
            // lines and 9 horizontal ones, since 187.5 is exactly ten cells and the strict
            // less-than drops the edge line.
            var cell = w / 16.0;

            for (var x = cell; x < w; x += cell)
                artwork.Children.Add(new WinUILine { X1 = x, X2 = x, Y1 = 0, Y2 = h, Stroke = grey, StrokeThickness = 0.7 });
            for (var y = cell; y < h; y += cell)
                artwork.Children.Add(new WinUILine { X1 = 0, X2 = w, Y1 = y, Y2 = y, Stroke = grey, StrokeThickness = 0.7 });

            // The dashed rectangle that gives the card its debossed corner-engraving
            // feel, inset by 9 in the 300pt base.
            var inset = 9 * scale;
            var dash = new WinUIMedia.SolidColorBrush(Windows.UI.Color.FromArgb(115, 255, 255, 255));
            // Max(0, ...) keeps the size non-negative if the two insets ever exceed the card.
            var rect = new WinUIRectangle
            {
                Width = Math.Max(0, w - inset * 2),
                Height = Math.Max(0, h - inset * 2),
                RadiusX = 2,
                RadiusY = 2,
                StrokeThickness = 1,
                Stroke = dash
            };
            // WinUI measures the dash array in stroke widths, not points.
            rect.StrokeDashArray = new WinUIMedia.DoubleCollection { 4, 4 };
            // Canvas children are placed by attached Left/Top, so the rectangle starts at the
            // inset and its width already excludes both insets.
            WinUiCanvas.SetLeft(rect, inset);
            WinUiCanvas.SetTop(rect, inset);
            artwork.Children.Add(rect);

            // White alpha-80 crop marks at the four corners.
            var mark = new WinUIMedia.SolidColorBrush(Windows.UI.Color.FromArgb(204, 255, 255, 255));
            // One point per corner of the dashed rectangle; each gets a cross 10 units across,
            // which does not scale with the card.
            foreach (var (x, y) in new[]
            {
                (inset, inset), (w - inset, inset), (inset, h - inset), (w - inset, h - inset)
            })
            {
                artwork.Children.Add(new WinUILine { X1 = x - 5, X2 = x + 5, Y1 = y, Y2 = y, Stroke = mark, StrokeThickness = 1 });
                artwork.Children.Add(new WinUILine { X1 = x, X2 = x, Y1 = y - 5, Y2 = y + 5, Stroke = mark, StrokeThickness = 1 });
            }
        };

        return card;
    }

    // Founding member sticker: a shadowed holo disc with a dashed ring, a star glyph
    // and the words FOUNDING / MEMBER, tilted by six degrees.
    private static FrameworkElement FoundingHoloBadge()
    {
        // The card's blue is used for the glyph, the lettering and the ring.
        var mint = new WinUIMedia.SolidColorBrush(Windows.UI.Color.FromArgb(255, 36, 59, 209));

        // Its Source is assigned only in the resize handler, so the disc shows nothing until the
        // badge has a size.
        var disc = new WinUIImage { Stretch = WinUIMedia.Stretch.Fill, IsHitTestVisible = false };

        // The margins shift the ellipse 2 right and 4 down relative to the disc, so it shows below
        // and to the right.
        var shadow = new WinUIEllipse
        {
            Fill = new WinUIMedia.SolidColorBrush(Windows.UI.Color.FromArgb(64, 0, 0, 0)),
            Margin = new Thickness(2, 4, -2, -2),
            IsHitTestVisible = false,
        };

        // Dashed ring, inset from the disc edge in proportion to the badge size.
        var ring = new WinUIEllipse
        {
            Stroke = new WinUIMedia.SolidColorBrush(Windows.UI.Color.FromArgb(178, 36, 59, 209)),
            StrokeThickness = 1,
            StrokeDashArray = new WinUIMedia.DoubleCollection { 3, 3 },
            IsHitTestVisible = false,
        };

        var star = new FontIcon
        {
            Glyph = "\uE735",
            FontSize = 8,
            Foreground = mint,
            HorizontalAlignment = HorizontalAlignment.Center,
        };

        // FOUNDING over MEMBER, bold mono lettering tracked at 80, spaced 2 apart.
        var founding = Label("FOUNDING", 7.5);
        founding.FontFamily = (WinUIMedia.FontFamily)Application.Current.Resources["RelayMonoFont"];
        founding.FontWeight = Microsoft.UI.Text.FontWeights.Bold;
        founding.Foreground = mint;
        founding.CharacterSpacing = 80;
        founding.HorizontalAlignment = HorizontalAlignment.Center;

        var member = Label("MEMBER", 7.5);
        member.FontFamily = (WinUIMedia.FontFamily)Application.Current.Resources["RelayMonoFont"];
        member.FontWeight = Microsoft.UI.Text.FontWeights.Bold;
        member.Foreground = mint;
        member.CharacterSpacing = 80;
        member.HorizontalAlignment = HorizontalAlignment.Center;

        var copy = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        copy.Children.Add(star);
        copy.Children.Add(founding);
        copy.Children.Add(member);

        // Rotation is about the centre; a render transform does not affect layout, so the card's
        // margin arithmetic places the untilted square.
        var root = new WinUIGrid { RenderTransformOrigin = new Point(0.5, 0.5), RenderTransform = new RotateTransform { Angle = -6 } };
        // Children draw back to front in this order: shadow, disc, ring, then lettering.
        root.Children.Add(shadow);
        root.Children.Add(disc);
        root.Children.Add(ring);
        root.Children.Add(copy);

        root.SizeChanged += (_, args) =>
        {
            // Taking the smaller side keeps the disc round if the badge is not square.
            var size = Math.Min(args.NewSize.Width, args.NewSize.Height);
            if (size <= 1) return;

            // The factors are fractions of the badge size; on a 70.5 badge they give ring inset
            // 3.75, star 6, lettering 5.625 and spacing 1.5.
            ring.Margin = new Thickness(size * 0.05319148936170213);
            star.FontSize = size * 0.0851063829787234;
            founding.FontSize = member.FontSize = size * 0.0797872340425532;
            copy.Spacing = size * 0.02127659574468085;

            // The disc is rendered at twice the device pixel size, never below 64 px.
            var pixels = Math.Max(64, (int)Math.Round(size * (root.XamlRoot?.RasterizationScale ?? 1) * 2));
            // At 70.5 with a rasterization scale of 1.5 the size is Round(211.5) = 212 pixels,
            // since Math.Round takes halves to even; with no XamlRoot the scale falls back to 1,
            // giving 141. Each resize allocates a new bitmap.
            disc.Source = HoloDiscBitmap(pixels);
        };

        return root;
    }

    // Renders a round conic gradient of pastel stops around the centre, with an
    // antialiased one-pixel edge, as premultiplied BGRA.
    private static WriteableBitmap HoloDiscBitmap(int size)
    {
        var stops = new (double at, int r, int g, int b)[]
        {
            (0.0, 255, 219, 232), (0.2, 217, 242, 255), (0.4, 224, 255, 224),
            (0.6, 255, 245, 209), (0.8, 235, 222, 255), (1.0, 255, 219, 232),
        };

        var bitmap = new WriteableBitmap(size, size);
        var pixels = new byte[size * size * 4];
        // For size 141 the centre is pixel 70 and the radius 70, so the disc reaches the bitmap
        // edge; pixels farther than radius + 1 are skipped and stay zero, which is fully
        // transparent.
        var center = (size - 1) / 2.0;
        var mid = (size - 1) / 2.0;
        var radius = size / 2.0 - 0.5;
        const double antialias = 1;

        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                var dx = x - center;
                var dy = y - mid;
                var distance = Math.Sqrt(dx * dx + dy * dy);
                var i = (y * size + x) * 4;
                if (distance > radius + antialias) continue;

                var angle = Math.Atan2(dy, dx);
                // Atan2 returns (-π, π], so at lies in (0, 1]; because y grows downward, at 0.5
                // points right and at increases clockwise on screen.
                var at = (angle + Math.PI) / (2 * Math.PI);

                // These start values equal the first and last stop and remain only if no segment
                // matches.
                var r = (byte)255;
                var g = (byte)219;
                var b = (byte)232;
                // Finds the first stop at or after at and blends from the previous one; the pixel
                // straight right of centre has at = 0.5 and k = 0.5 between the 0.4 and 0.6 stops,
                // giving r = Round(239.5) = 240, g = 250, b = Round(216.5) = 216.
                for (var s = 0; s < stops.Length - 1; s++)
                {
                    if (at <= stops[s + 1].at)
                    {
                        var span = stops[s + 1].at - stops[s].at;
                        var k = span <= 0 ? 0 : (at - stops[s].at) / span;
                        r = (byte)Math.Round(stops[s].r + (stops[s + 1].r - stops[s].r) * k);
                        g = (byte)Math.Round(stops[s].g + (stops[s + 1].g - stops[s].g) * k);
                        b = (byte)Math.Round(stops[s].b + (stops[s + 1].b - stops[s].b) * k);
                        break;
                    }
                }

                // Inside the radius coverage is 1; across the next pixel it falls linearly to 0,
                // so a pixel at radius + 0.25 gets 0.75.
                var coverage = distance < radius ? 1 : Math.Clamp(radius + antialias - distance, 0, 1);

                // Bytes are written blue, green, red, alpha, with each colour multiplied by
                // coverage, the premultiplied BGRA layout WriteableBitmap uses.
                pixels[i] = (byte)Math.Round(b * coverage);
                pixels[i + 1] = (byte)Math.Round(g * coverage);
                pixels[i + 2] = (byte)Math.Round(r * coverage);
                pixels[i + 3] = (byte)Math.Round(255 * coverage);
            }

        // AsStream comes from the WindowsRuntime interop extensions; the array length matches the
        // buffer at size × size × 4 bytes.
        using (var stream = bitmap.PixelBuffer.AsStream())
            stream.Write(pixels, 0, pixels.Length);
        // Invalidate makes the bitmap redraw with the written pixels.
        bitmap.Invalidate();
        return bitmap;
    }
}
