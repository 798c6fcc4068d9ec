/*
 * Loads JPEG photos as frozen Bgra32 bitmaps that are turned upright according to their EXIF
 * orientation, keeps a PNG cache of 1600-pixel previews, applies a tone and colour adjustment
 * pipeline, and draws a photo placed in millimetres onto a page. Loaders decode the file, detach
 * the pixels into an in-memory bitmap and then reorient them. Process runs two row-parallel
 * passes: the first applies the adjustments in linear light into a float buffer, and the second
 * sharpens or softens that buffer and encodes it back to sRGB bytes. PagePreview and
 * PhotoPaginator both render through DrawPage; the preview shows guide outlines and the print page
 * does not.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PhotoAtelier;

public static class PhotoEngine
{
    /// <summary>
    /// WPF units are 1/96 inch and an inch is 25.4 mm, so 1 mm is about 3.78 DIP and a 100 mm width
    /// becomes about 377.95 DIP.
    /// </summary>
    public const double DipPerMm = 96.0 / 25.4;

    public static Geometry FrameGeometry(Placement placement) =>
        placement.IsRound ? new EllipseGeometry(FrameRect(placement)) : new RectangleGeometry(FrameRect(placement));

    /// <summary>
    /// Copies the pixels into a new frozen 96 DPI Bgra32 bitmap, so the result no longer depends on
    /// the decoder, converter or transform chain that produced it and can be used from other
    /// threads. The checked arithmetic throws OverflowException for huge sizes instead of
    /// allocating a buffer with a wrapped length.
    /// </summary>
    private static BitmapSource DetachBitmap(BitmapSource source)
    {
        BitmapSource bitmap = source;
        if (bitmap.Format != PixelFormats.Bgra32)
            bitmap = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
        int width = bitmap.PixelWidth, height = bitmap.PixelHeight, stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        bitmap.CopyPixels(pixels, stride, 0);
        BitmapSource detached = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        detached.Freeze();
        return detached;
    }

    public static BitmapSource LoadJpeg(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // OnLoad reads the whole image before the using statement disposes the stream.
        BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // The check uses the decoder type, not the file extension, so any non-JPEG content is
        // rejected with InvalidOperationException.
        if (decoder is not JpegBitmapDecoder) throw new InvalidOperationException("Поддерживаются только фотографии JPG.");
        BitmapFrame frame = decoder.Frames[0];
        int orientation = ReadOrientation(frame);
        BitmapSource converted = frame;
        // When the JPEG embeds a colour profile, the pixels are converted from the first profile
        // to the default colour context for Bgra32.
        if (frame.ColorContexts is { Count: > 0 })
            converted = new ColorConvertedBitmap(frame, frame.ColorContexts[0], new ColorContext(PixelFormats.Bgra32), PixelFormats.Bgra32);
        // Rotation is applied last, on the already detached pixels, using the orientation read
        // from the original frame.
        return ApplyExifOrientation(DetachBitmap(converted), orientation);
    }

    /// <summary>
    /// The cache key combines the upper-cased full path, the file length and the last write time,
    /// hashed with SHA-256 into a file name. Editing the photo therefore produces a new key. Any
    /// failure while building the key or reading the cache is swallowed, and the preview is then
    /// generated from the original. If FileInfo itself failed, target stays null and nothing is
    /// written.
    /// </summary>
    public static BitmapSource LoadThumbnail(string path)
    {
        string? target = null;
        long length = 0, ticks = 0;
        BitmapSource generated;
        try
        {
            var info = new FileInfo(path);
            length = info.Length; ticks = info.LastWriteTimeUtc.Ticks;
            string key = $"preview-1600-v1|{Path.GetFullPath(path).ToUpperInvariant()}|{length}|{ticks}";
            string hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)));
            target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PhotoAtelier", "PreviewCache", hash + ".png");
            if (File.Exists(target))
            {
                using FileStream cached = File.OpenRead(target);
                var bitmap = new BitmapImage();
                bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.StreamSource = cached; bitmap.EndInit();
                bitmap.Freeze(); return bitmap;
            }
        }
        catch { }
        // This call is outside every try block, so decoding errors from the original photo reach
        // the caller.
        generated = LoadThumbnailFromOriginal(path);
        if (target is not null)
        {
            // A unique temporary name stops concurrent writers from colliding. File.Move with
            // overwrite then replaces any existing entry in one step.
            string temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                var info = new FileInfo(path);
                // If the file changed while the preview was being generated, the image may not
                // match the key, so it is returned without being cached.
                if (info.Length != length || info.LastWriteTimeUtc.Ticks != ticks) return generated;
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(generated));
                using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write)) encoder.Save(output);
                File.Move(temp, target, true);
            }
            catch { }
            finally { try { File.Delete(temp); } catch { } }
        }
        return generated;
    }

    /// <summary>
    /// Decodes at a stored width of 1600 pixels with the height scaled in proportion. It then
    /// rewinds the stream and decodes a second time only to read the orientation; that second
    /// decoder throws for non-JPEG data. The width limit applies before rotation, so for
    /// orientations 5 to 8 the upright preview ends up 1600 pixels tall.
    /// </summary>
    private static BitmapSource LoadThumbnailFromOriginal(string path)
    {
        using FileStream stream = File.OpenRead(path);
        var bitmap = new BitmapImage();
        bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.DecodePixelWidth = 1600; bitmap.StreamSource = stream; bitmap.EndInit(); bitmap.Freeze();
        stream.Position = 0;
        int orientation = ReadOrientation(new JpegBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0]);
        if (orientation is >= 2 and <= 8)
        {
            // TransformedBitmap accepts only rotations in multiples of 90 degrees. The mirrored
            // cases combine such a rotation with a flip on one axis.
            TransformGroup transform = orientation switch
            {
                2 => new TransformGroup { Children = { new ScaleTransform(-1, 1) } },
                3 => new TransformGroup { Children = { new RotateTransform(180) } },
                4 => new TransformGroup { Children = { new ScaleTransform(1, -1) } },
                5 => new TransformGroup { Children = { new RotateTransform(90), new ScaleTransform(-1, 1) } },
                6 => new TransformGroup { Children = { new RotateTransform(90) } },
                7 => new TransformGroup { Children = { new RotateTransform(270), new ScaleTransform(-1, 1) } },
                8 => new TransformGroup { Children = { new RotateTransform(270) } },
                _ => new TransformGroup()
            };
            var transformed = new TransformedBitmap(bitmap, transform);
            transformed.Freeze();
            return transformed;
        }
        return bitmap;
    }

    /// <summary>
    /// Prefers the small thumbnail embedded in the JPEG. Without one, it decodes the image at a
    /// width of 520 pixels. Either way the result is detached and then turned upright.
    /// </summary>
    public static BitmapSource LoadCatalogThumbnail(string path)
    {
        using FileStream stream = File.OpenRead(path);
        BitmapDecoder decoder = BitmapDecoder.Create(stream,
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        if (decoder is not JpegBitmapDecoder) throw new InvalidOperationException("Поддерживаются только фотографии JPG.");
        BitmapFrame frame = decoder.Frames[0];
        int orientation = ReadOrientation(frame);
        BitmapSource? embedded = frame.Thumbnail;
        if (embedded is not null && embedded.PixelWidth > 0 && embedded.PixelHeight > 0)
            return ApplyExifOrientation(DetachBitmap(embedded), orientation);

        // The stream is rewound because the first decoder has already read it to the end.
        stream.Position = 0;
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 520;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return ApplyExifOrientation(DetachBitmap(image), orientation);
    }

    /// <summary>
    /// Tag 274 is the EXIF Orientation tag. The APP1 path is tried first, then the bare IFD path.
    /// The method returns 1, meaning no change, when there is no metadata or neither query yields a
    /// value.
    /// </summary>
    private static int ReadOrientation(BitmapFrame frame)
    {
        if (frame.Metadata is not BitmapMetadata metadata) return 1;
        foreach (string query in new[] { "/app1/ifd/{ushort=274}", "/ifd/{ushort=274}" })
        {
            try
            {
                if (metadata.GetQuery(query) is { } value) return Convert.ToInt32(value);
            }
            catch (Exception exception) when (exception is NotSupportedException or ArgumentException) { }
        }
        return 1;
    }

    private static BitmapSource ApplyExifOrientation(BitmapSource source, int orientation)
    {
        // Orientation 1 and any value outside 2 to 8 return the source unchanged.
        if (orientation is < 2 or > 8) return source;
        int sourceWidth = source.PixelWidth, sourceHeight = source.PixelHeight;
        int sourceStride = checked(sourceWidth * 4);
        var sourcePixels = new byte[checked(sourceStride * sourceHeight)];
        source.CopyPixels(sourcePixels, sourceStride, 0);

        // Orientations 5 to 8 swap the width and height. For example, a 4000×3000 image with
        // orientation 6 becomes 3000×4000, and source pixel (0,0) lands at (2999,0): the image is
        // rotated a quarter turn clockwise.
        bool swaps = orientation is >= 5;
        int width = swaps ? sourceHeight : sourceWidth;
        int height = swaps ? sourceWidth : sourceHeight;
        int stride = checked(width * 4);
        var pixels = new byte[checked(stride * height)];
        for (int y = 0; y < sourceHeight; y++)
        {
            for (int x = 0; x < sourceWidth; x++)
            {
                var (targetX, targetY) = orientation switch
                {
                    2 => (sourceWidth - 1 - x, y),
                    3 => (sourceWidth - 1 - x, sourceHeight - 1 - y),
                    4 => (x, sourceHeight - 1 - y),
                    5 => (y, x),
                    6 => (sourceHeight - 1 - y, x),
                    7 => (sourceHeight - 1 - y, sourceWidth - 1 - x),
                    8 => (y, sourceWidth - 1 - x),
                    _ => (x, y)
                };
                // Each 4-byte BGRA pixel is moved as a whole. This relies on a 4-byte-per-pixel
                // source, which DetachBitmap always supplies to this method.
                Buffer.BlockCopy(sourcePixels, y * sourceStride + x * 4, pixels, targetY * stride + targetX * 4, 4);
            }
        }
        return CreateBitmap(width, height, pixels);
    }

    public static BitmapSource MakePreview(BitmapSource source)
    {
        // Only downscales, so the longer side becomes at most 1600 pixels. A 4000×3000 image gives
        // a scale of 0.4 and comes out at 1600×1200; smaller images are only detached.
        double scale = Math.Min(1, 1600.0 / Math.Max(source.PixelWidth, source.PixelHeight));
        return scale >= 1 ? DetachBitmap(source) : DetachBitmap(new TransformedBitmap(source, new ScaleTransform(scale, scale)));
    }

    /// <summary>
    /// Maps each sRGB byte to linear light with the standard sRGB curve. For example, byte 128 maps
    /// to about 0.216.
    /// </summary>
    private static readonly double[] LinearLut = Enumerable.Range(0, 256).Select(i =>
    {
        double value = i / 255.0;
        return value <= 0.04045 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
    }).ToArray();

    public static BitmapSource Process(BitmapSource source, Adjustments settings)
    {
        if (!settings.IsValid) throw new ArgumentOutOfRangeException(nameof(settings));
        // Settings equal to a default-constructed Adjustments return the source bitmap itself,
        // untouched.
        if (settings == new Adjustments()) return source;
        if (source.Format != PixelFormats.Bgra32) source = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        int w = source.PixelWidth, h = source.PixelHeight, stride = checked(w * 4);
        var input = new byte[checked(stride * h)];
        source.CopyPixels(input, stride, 0);
        var rgb = new float[checked(w * h * 3)];
        // Exposure and Highlights/Shadows work in stops per 50 units, and Contrast per 100 units.
        // For example, Exposure 50 doubles every linear value, and Contrast 100 gives a curve
        // power of 2. At Temperature 100, tempR is 1.5.
        double exposure = Math.Pow(2, settings.Exposure / 50), contrastPower = Math.Pow(2, settings.Contrast / 100);
        double highlightRecovery = Math.Pow(2, -settings.Highlights / 50), shadowLift = Math.Pow(2, settings.Shadows / 50);
        double whites = settings.Whites / 100, blacks = settings.Blacks / 200;
        double tempR = 1 + Math.Max(0, settings.Temperature / 100) * .5, tempB = 1 + Math.Max(0, -settings.Temperature / 100) * .5;
        double tintG = 1 + settings.Tint / 100 * .3, tintM = 1 - settings.Tint / 100 * .15;
        double vibrance = settings.Vibrance / 100, saturation = 1 + settings.Saturation / 100;

        // Each row writes only its own slots of rgb, so the rows need no locking. Both the byte
        // buffer and the float buffer store channels in B, G, R order.
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                int s = y * stride + x * 4, d = (y * w + x) * 3;
                double b = LinearLut[input[s]], g = LinearLut[input[s + 1]], r = LinearLut[input[s + 2]];
                r *= exposure; g *= exposure; b *= exposure;
                if (settings.Contrast != 0) { r = ApplyContrast(r, contrastPower); g = ApplyContrast(g, contrastPower); b = ApplyContrast(b, contrastPower); }
                double luma = 0.2126 * r + 0.7152 * g + 0.0722 * b;
                // The masks come from the luma after exposure and contrast. The highlight mask is
                // luma cubed and the shadow mask is (1 − luma) squared.
                double highlightMask = Math.Pow(Math.Clamp(luma, 0, 1), 3);
                double shadowMask = Math.Pow(Math.Clamp(1 - luma, 0, 1), 2);
                // Only negative Highlights has an effect, and it darkens bright pixels. At
                // Highlights −50, restored is 0.5, so a pixel with luma 1 is halved.
                if (settings.Highlights < 0)
                {
                    double restored = 1 / highlightRecovery;
                    r = r * (1 - highlightMask) + r * restored * highlightMask;
                    g = g * (1 - highlightMask) + g * restored * highlightMask;
                    b = b * (1 - highlightMask) + b * restored * highlightMask;
                }
                // Only positive Shadows has an effect. At Shadows 50 the lift is 2: a pixel with
                // luma 0 doubles, while a pixel with luma 0.5 (mask 0.25) is scaled by 1.25.
                if (settings.Shadows > 0) { r = r * (1 - shadowMask) + r * shadowLift * shadowMask; g = g * (1 - shadowMask) + g * shadowLift * shadowMask; b = b * (1 - shadowMask) + b * shadowLift * shadowMask; }
                double displayLuma = (0.2126 * r + 0.7152 * g + 0.0722 * b);
                // The white mask ramps from display luma 0.65 up to 1 along a smoothstep curve. At
                // Whites 100 a pixel under the full mask gains a factor of 4. Blacks adds a
                // uniform offset before every channel is clamped to the range 0 to 1.
                double whiteMask = Math.Clamp((ToSrgb(displayLuma) - 0.65) / 0.35, 0, 1);
                whiteMask = whiteMask * whiteMask * (3 - 2 * whiteMask);
                double whiteGain = Math.Pow(2, whites * whiteMask * 2);
                r = Math.Clamp(r * whiteGain + blacks * .3, 0, 1);
                g = Math.Clamp(g * whiteGain + blacks * .3, 0, 1);
                b = Math.Clamp(b * whiteGain + blacks * .3, 0, 1);
                // A positive Temperature raises red and scales blue by tintM; a negative
                // Temperature raises blue and scales red by tintM. When Tint is 0, tintM is 1.
                if (settings.Temperature != 0) { r *= tempR * (settings.Temperature > 0 ? 1 : tintM); b *= tempB * (settings.Temperature < 0 ? 1 : tintM); }
                if (settings.Tint != 0) { g *= tintG; if (settings.Tint < 0) { r *= 1 - settings.Tint / 200; b *= 1 - settings.Tint / 200; } }
                luma = 0.2126 * r + 0.7152 * g + 0.0722 * b;
                // Vibrance pushes low-saturation pixels harder. A grey pixel (existing saturation
                // 0) gets the full amount and a fully saturated pixel gets none. Near-black pixels
                // count as grey, which avoids dividing by a zero maximum.
                if (vibrance != 0)
                {
                    double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
                    double existing = max <= .001 ? 0 : (max - min) / max;
                    double amount = vibrance * (1 - Math.Pow(existing, .5));
                    r = luma + (r - luma) * (1 + amount); g = luma + (g - luma) * (1 + amount); b = luma + (b - luma) * (1 + amount);
                }
                // Saturation scales each channel's distance from the luma that was computed before
                // vibrance was applied.
                if (saturation != 1) { r = luma + (r - luma) * saturation; g = luma + (g - luma) * saturation; b = luma + (b - luma) * saturation; }
                rgb[d] = (float)Math.Clamp(b, 0, 1); rgb[d + 1] = (float)Math.Clamp(g, 0, 1); rgb[d + 2] = (float)Math.Clamp(r, 0, 1);
            }
        });

        // The output has the same layout as the input. Alpha is forced to 255, so any transparency
        // in the source is discarded.
        var output = new byte[input.Length];
        double sharpness = settings.Sharpness / 100;
        // The outer product of {1,2,1} with itself forms a 3×3 blur whose weights sum to 16.
        // Coordinates past the image border are clamped, which repeats the edge pixels.
        int[] kernel = { 1, 2, 1 };
        // This pass reads neighbouring rows, so it must start after the first pass. Parallel.For
        // returns only after every row of the first pass has finished.
        Parallel.For(0, h, y =>
        {
            for (int x = 0; x < w; x++)
            {
                int d = (y * w + x) * 3, s = y * stride + x * 4;
                for (int c = 0; c < 3; c++)
                {
                    double value = rgb[d + c];
                    if (sharpness != 0)
                    {
                        double sum = 0;
                        for (int ky = -1; ky <= 1; ky++)
                        {
                            int yy = Math.Clamp(y + ky, 0, h - 1);
                            for (int kx = -1; kx <= 1; kx++)
                            {
                                int xx = Math.Clamp(x + kx, 0, w - 1);
                                sum += rgb[(yy * w + xx) * 3 + c] * kernel[ky + 1] * kernel[kx + 1];
                            }
                        }
                        sum /= 16;
                        // A positive amount is an unsharp mask. A negative amount moves the value
                        // toward the blur: at Sharpness −100 each value goes halfway to it.
                        value = sharpness > 0 ? value + sharpness * (value - sum) : value + -sharpness / 2 * (sum - value);
                    }
                    output[s + c] = EncodeSrgb(value);
                }
                output[s + 3] = 255;
            }
        });
        return CreateBitmap(w, h, output);
    }

    private static double ToSrgb(double value)
    {
        value = Math.Clamp(value, 0, 1);
        return value <= .0031308 ? 12.92 * value : 1.055 * Math.Pow(value, 1 / 2.4) - .055;
    }

    /// <summary>
    /// Converts to sRGB, applies an S-curve that is symmetric about 0.5 and leaves 0, 0.5 and 1 in
    /// place, then converts back to linear. A power above 1 darkens values below 0.5 and brightens
    /// values above it.
    /// </summary>
    private static double ApplyContrast(double linear, double power)
    {
        double srgb = ToSrgb(linear);
        double adjusted = srgb <= .5 ? .5 * Math.Pow(2 * srgb, power) : 1 - .5 * Math.Pow(2 * (1 - srgb), power);
        return adjusted <= .04045 ? adjusted / 12.92 : Math.Pow((adjusted + .055) / 1.055, 2.4);
    }

    private static byte EncodeSrgb(double value)
    {
        value = Math.Clamp(value, 0, 1);
        double encoded = value <= .0031308 ? 12.92 * value : 1.055 * Math.Pow(value, 1 / 2.4) - .055;
        // For example, linear 0.216 encodes to about 0.502, which rounds to byte 128.
        return (byte)Math.Clamp((int)Math.Round(encoded * 255), 0, 255);
    }

    /// <summary>
    /// The pixels must hold w×h×4 bytes in Bgra32 order.
    /// </summary>
    private static BitmapSource CreateBitmap(int w, int h, byte[] pixels)
    {
        var output = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, w * 4);
        output.Freeze();
        return output;
    }

    public static Rect FrameRect(Placement p) => new(p.X * DipPerMm, p.Y * DipPerMm, p.Width * DipPerMm, p.Height * DipPerMm);

    public static double EffectivePpi(BitmapSource original, Placement p)
    {
        // a and b are the millimetres of frame per source pixel, across and down. Fill uses the
        // larger one, because the image must cover the frame; fitting uses the smaller one.
        // Zooming in increases the millimetres per pixel, which lowers the PPI.
        double a = p.Width / original.PixelWidth, b = p.Height / original.PixelHeight;
        return 25.4 / ((p.Fill ? Math.Max(a, b) : Math.Min(a, b)) * p.Zoom);
    }

    public static void DrawPage(DrawingContext dc, Size pageSize, BitmapSource? image, Placement p, bool guides)
    {
        // The page is painted white first. The guide outline is drawn last, so the photo cannot
        // cover it.
        dc.DrawRectangle(Brushes.White, null, new Rect(pageSize));
        if (image is not null) SheetDrawing.DrawPhoto(dc, image, p);
        if (guides)
            dc.DrawGeometry(null, new Pen(new SolidColorBrush(Color.FromRgb(61, 155, 210)), .8), FrameGeometry(p));
    }
}

/// <summary>
/// The properties are plain CLR properties, so changing them does not redraw the element. Callers
/// run Refresh, which sizes the element to the paper and invalidates its rendering.
/// </summary>
public sealed class PagePreview : FrameworkElement
{
    public PagePreview() { RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality); }
    public BitmapSource? Image { get; set; }
    public Placement Placement { get; set; } = new(20, 20, 100, 150);
    public Size PaperSize { get; set; }
    protected override void OnRender(DrawingContext dc) => PhotoEngine.DrawPage(dc, PaperSize, Image, Placement, true);
    public void Refresh() { Width = PaperSize.Width; Height = PaperSize.Height; InvalidateVisual(); }
}

/// <summary>
/// Produces exactly one print page, drawn without guides. Setting PageSize replaces the captured
/// size that GetPage uses.
/// </summary>
public sealed class PhotoPaginator(Size size, BitmapSource image, Placement placement) : DocumentPaginator
{
    public override bool IsPageCountValid => true;
    public override int PageCount => 1;
    public override IDocumentPaginatorSource? Source => null;
    public override Size PageSize { get => size; set => size = value; }
    public override DocumentPage GetPage(int pageNumber)
    {
        // Every page number other than 0 returns DocumentPage.Missing.
        if (pageNumber != 0) return DocumentPage.Missing;
        var visual = new DrawingVisual();
        RenderOptions.SetBitmapScalingMode(visual, BitmapScalingMode.HighQuality);
        using (DrawingContext dc = visual.RenderOpen()) PhotoEngine.DrawPage(dc, size, image, placement, false);
        // The bleed box and the content box are both the whole page.
        var bounds = new Rect(size);
        return new DocumentPage(visual, size, bounds, bounds);
    }
}
