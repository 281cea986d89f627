// Stand-in for the Windows Runtime's codecs (Windows.Graphics.Imaging): the members that Img
// calls, backed by System.Drawing, and by ImageSharp for what System.Drawing cannot read. Pixels
// go in and out as straight RGBA8.
using System.Drawing.Imaging;
using SixLabors.ImageSharp.Processing;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging;

internal enum BitmapPixelFormat { Rgba8 }
internal enum BitmapAlphaMode { Straight }
internal enum ExifOrientationMode { RespectExifOrientation }
internal enum ColorManagementMode { ColorManageToSRgb }

internal sealed class BitmapTransform { }

internal sealed class BitmapTypedValue
{
    public object Value { get; }

    /// <summary>Only ImageQuality is set, always as a Single, so the type is taken as read.</summary>
    public BitmapTypedValue(object value, PropertyType type) => Value = value;
}

internal sealed class BitmapPropertySet : Dictionary<string, BitmapTypedValue> { }

internal sealed class PixelDataProvider(byte[] px)
{
    public byte[] DetachPixelData() => px;
}

internal sealed class BitmapDecoder
{
    Bitmap _b = null!;

    public uint OrientedPixelWidth => (uint)_b.Width;
    public uint OrientedPixelHeight => (uint)_b.Height;

    /// <summary>Decodes from the stream's position; the picture is turned upright by its EXIF orientation.</summary>
    public static Task<BitmapDecoder> CreateAsync(IRandomAccessStream s)
    {
        var bytes = ((InMemoryRandomAccessStream)s).Rest();
        Bitmap b;
        // libgdiplus reads no WebP and no 32-bit BMP, though it fails only at the first look at the size; ImageSharp
        // reads them, turns the picture upright and hands it on as PNG. What neither reads throws, as the real one fails.
        try { b = new Bitmap(new MemoryStream(bytes)); _ = b.Width; }
        catch (ArgumentException)
        {
            using var img = SixLabors.ImageSharp.Image.Load(bytes);
            img.Mutate(x => x.AutoOrient());
            var ms = new MemoryStream();
            img.Save(ms, new SixLabors.ImageSharp.Formats.Png.PngEncoder());
            b = new Bitmap(ms);
        }
        if (Array.IndexOf(b.PropertyIdList, 0x0112) >= 0)
            b.RotateFlip(b.GetPropertyItem(0x0112).Value[0] switch
            {
                2 => RotateFlipType.RotateNoneFlipX, 3 => RotateFlipType.Rotate180FlipNone,
                4 => RotateFlipType.Rotate180FlipX, 5 => RotateFlipType.Rotate90FlipX,
                6 => RotateFlipType.Rotate90FlipNone, 7 => RotateFlipType.Rotate270FlipX,
                8 => RotateFlipType.Rotate270FlipNone, _ => RotateFlipType.RotateNoneFlipNone,
            });
        return Task.FromResult(new BitmapDecoder { _b = b });
    }

    public Task<PixelDataProvider> GetPixelDataAsync(BitmapPixelFormat f, BitmapAlphaMode a, BitmapTransform t,
        ExifOrientationMode o, ColorManagementMode c)
    {
        int w = _b.Width, h = _b.Height;
        var px = new byte[w * h * 4];
        var d = _b.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < h; y++) System.Runtime.InteropServices.Marshal.Copy(d.Scan0 + y * d.Stride, px, y * w * 4, w * 4);
        }
        finally { _b.UnlockBits(d); }
        // Memory holds B, G, R, A; the canvas wants R, G, B, A.
        for (var i = 0; i < px.Length; i += 4) (px[i], px[i + 2]) = (px[i + 2], px[i]);
        return Task.FromResult(new PixelDataProvider(px));
    }
}

internal sealed class BitmapEncoder
{
    public static readonly Guid PngEncoderId = ImageFormat.Png.Guid;
    public static readonly Guid JpegEncoderId = ImageFormat.Jpeg.Guid;

    Guid _id;
    IRandomAccessStream _s = null!;
    BitmapPropertySet? _props;
    Bitmap? _b;

    public static Task<BitmapEncoder> CreateAsync(Guid id, IRandomAccessStream s) => CreateAsync(id, s, null);

    public static Task<BitmapEncoder> CreateAsync(Guid id, IRandomAccessStream s, BitmapPropertySet? props) =>
        Task.FromResult(new BitmapEncoder { _id = id, _s = s, _props = props });

    public void SetPixelData(BitmapPixelFormat f, BitmapAlphaMode a, uint w, uint h, double dpiX, double dpiY, byte[] rgba)
    {
        var b = new Bitmap((int)w, (int)h, PixelFormat.Format32bppArgb);
        b.SetResolution((float)dpiX, (float)dpiY);
        var px = (byte[])rgba.Clone();
        for (var i = 0; i < px.Length; i += 4) (px[i], px[i + 2]) = (px[i + 2], px[i]);
        var d = b.LockBits(new Rectangle(0, 0, (int)w, (int)h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try
        {
            for (var y = 0; y < h; y++) System.Runtime.InteropServices.Marshal.Copy(px, y * (int)w * 4, d.Scan0 + y * d.Stride, (int)w * 4);
        }
        finally { b.UnlockBits(d); }
        _b = b;
    }

    public Task FlushAsync()
    {
        var ms = ((InMemoryRandomAccessStream)_s).M;
        var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == _id);
        using var p = new EncoderParameters(1);
        var q = _props != null && _props.TryGetValue("ImageQuality", out var v) ? (float)v.Value : 1f;
        p.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Round(q * 100));
        using (_b) _b!.Save(ms, codec, p);
        return Task.CompletedTask;
    }
}
