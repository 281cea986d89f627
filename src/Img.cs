using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using EvraVio.Core;

namespace EvraVio;

/// <summary>
/// Image I/O on WinRT codecs. The canvas is straight RGBA8.
/// </summary>
static class Img
{
    // WinRT's IAsyncOperation can't be blocked on from the thread that started it (deadlock), so
    // sync APIs run the whole WinRT hop on the pool and block there.
    static T Wait<T>(Func<Task<T>> f) => Task.Run(f).GetAwaiter().GetResult();

    /// <summary>An in-memory stream holding the given bytes, positioned at the start.</summary>
    static async Task<IRandomAccessStream?> Stream(byte[] bytes)
    {
        var s = new InMemoryRandomAccessStream();
        await s.WriteAsync(bytes.AsBuffer());
        // Writing leaves the position at the end, and the decoder reads from the current position.
        s.Seek(0);
        return s;
    }

    static async Task<byte[]> Bytes(IRandomAccessStream s)
    {
        var b = new byte[s.Size];
        // The encoder or renderer leaves the position at the end, and reading from there would
        // fill nothing.
        s.Seek(0);
        await s.ReadAsync(b.AsBuffer(), (uint)b.Length, InputStreamOptions.None);
        return b;
    }

    public static (int w, int h) Size(byte[] data) => Wait(async () =>
    {
        try
        {
            using var s = await Stream(data);
            var d = await BitmapDecoder.CreateAsync(s!);
            // Reports oriented size to match Decode; any decode failure gives (0, 0) rather than
            // throwing.
            return ((int)d.OrientedPixelWidth, (int)d.OrientedPixelHeight);
        }
        catch (Exception) { return (0, 0); }
    });

    /// <summary>Straight RGBA8 pixels + size, or null if this codec can't decode it.</summary>
    public static (byte[] rgba, int w, int h)? Decode(byte[] data) => Wait<(byte[] rgba, int w, int h)?>(async () =>
    {
        try
        {
            using var s = await Stream(data);
            var d = await BitmapDecoder.CreateAsync(s!);
            // Respecting EXIF orientation keeps these pixels in the same layout as
            // OrientedPixelWidth and OrientedPixelHeight, so the returned size matches the buffer.
            var px = await d.GetPixelDataAsync(BitmapPixelFormat.Rgba8, BitmapAlphaMode.Straight,
                new(), ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
            return (px.DetachPixelData(), (int)d.OrientedPixelWidth, (int)d.OrientedPixelHeight);
        }
        catch (Exception) { return null; }
    });

    /// <summary>
    /// Null when decoding fails or the decoded size differs from the expected w and h.
    /// </summary>
    public static byte[] Rgba(byte[] png, int w, int h) { var r = Decode(png); return r?.w == w && r?.h == h ? r.Value.rgba : null; }
    public static byte[] Png(byte[] rgba, int w, int h) => Encode(rgba, w, h, BitmapEncoder.PngEncoderId);

    public static byte[] Jpeg(byte[] rgba, int w, int h, double quality)
    {
        // Works on a copy so the caller's canvas keeps its alpha.
        var opaque = (byte[])rgba.Clone();
        for (int i = 3; i < opaque.Length; i += 4) opaque[i] = 255;   // JPEG has no alpha to store
        // Quality is clamped into 0.01 to 1, so 1.5 encodes as 1 and 0 as 0.01.
        var p = new BitmapPropertySet { ["ImageQuality"] = new BitmapTypedValue((float)Math.Clamp(quality, .01, 1), Windows.Foundation.PropertyType.Single) };
        return Encode(opaque, w, h, BitmapEncoder.JpegEncoderId, p);
    }

    /// <summary>
    /// Unlike Decode, encoder failures are not caught and reach the caller.
    /// </summary>
    static byte[] Encode(byte[] rgba, int w, int h, Guid encoder, BitmapPropertySet? props = null) => Wait(async () =>
    {
        using var s = new InMemoryRandomAccessStream();
        var e = props == null ? await BitmapEncoder.CreateAsync(encoder, s) : await BitmapEncoder.CreateAsync(encoder, s, props);
        e.SetPixelData(BitmapPixelFormat.Rgba8, BitmapAlphaMode.Straight, (uint)w, (uint)h, 96, 96, rgba);
        await e.FlushAsync();
        return await Bytes(s);
    });

    /// <summary>Page 1 of a PDF as PNG, its longer edge scaled to <paramref name="side"/>. Null if it won't render.</summary>
    public static byte[] RenderPdf(byte[] pdf, int side) => Wait(async () =>
    {
        try
        {
            using var s = await Stream(pdf);
            var doc = await PdfDocument.LoadFromStreamAsync(s!);
            if (doc.PageCount == 0) return null;
            using var page = doc.GetPage(0);
            // The longer edge becomes side and the other edge keeps the aspect ratio: a 612×792
            // page with side 3000 gives k ≈ 3.788, so 2318×3000.
            var k = side / Math.Max(page.Size.Width, page.Size.Height);
            using var o = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(o, new PdfPageRenderOptions
            {
                DestinationWidth = (uint)Math.Round(page.Size.Width * k),
                DestinationHeight = (uint)Math.Round(page.Size.Height * k),
                BitmapEncoderId = BitmapEncoder.PngEncoderId });
            return await Bytes(o);
        }
        catch (Exception) { return null; }
    });

    /// <summary>What a browser is guaranteed to show: itself if it can, otherwise a PNG rendering.</summary>
    public static (byte[] data, string mime)? ForWeb(byte[] d, string ext)
    {
        // Accepts the extension with or without its dot and in any case, so ".JPG" matches "jpg".
        switch (ext.TrimStart('.').ToLowerInvariant())
        {
            case "png": return (d, "image/png");
            case "jpg": case "jpeg": return (d, "image/jpeg");
            case "gif": return (d, "image/gif");
            case "webp": return (d, "image/webp");
            case "bmp": return (d, "image/bmp");
            case "svg": return (d, "image/svg+xml");
            case "pdf": case "ai":                // .ai is PDF with archaeology in it
            {
                var p = RenderPdf(d, 3000);
                return p == null ? null : (p, "image/png");
            }
            case "psd":
            {
                if (Psd.Read(d, 1_200_000_000L).Layers is { } dec) return (Png(Psd.Composite(dec.Layers, dec.W, dec.H), dec.W, dec.H), "image/png");
                var m = Psd.Merged(d);            // huge file, or a colour mode we can't read
                return m == null ? null : (Png(m.Value.rgba, m.Value.w, m.Value.h), "image/png");
            }
            default:
            {
                // Anything else goes through the WinRT codecs; null when none can decode it.
                var r = Decode(d);
                return r == null ? null : (Png(r.Value.rgba, r.Value.w, r.Value.h), "image/png");
            }
        }
    }

    public static bool Opaque(byte[] rgba)
    {
        // An empty buffer counts as opaque.
        for (int i = 3; i < rgba.Length; i += 4) if (rgba[i] != 255) return false;
        return true;
    }
}
