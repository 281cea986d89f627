/*
 * Checks the core rules without any window: taking the picture out of a PowerPoint clipboard
 * drawing package, reading and writing Photoshop files, blending layers into one canvas, and JPEG
 * encoding. Each test builds its input in memory, through Zip here or the Make helpers, and
 * asserts on what the Core methods return.
 */
using System.IO.Compression;
using EvraVio.Core;

namespace EvraVio.Tests;

/// <summary>The rules under the jobs: PowerPoint's clipboard drawings, Photoshop files, encoding.</summary>
public class CoreTests
{
    /// <summary>
    /// Packs each (name, text) pair into a zip entry held in memory.
    /// </summary>
    static byte[] Zip(params (string name, string text)[] entries)
    {
        var ms = new MemoryStream();
        // The archive is left open on the stream and disposed before ToArray, because disposing it
        // is what writes the zip's central directory; bytes taken inside the using would lack it.
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var (name, text) in entries)
                using (var w = new StreamWriter(z.CreateEntry(name).Open())) w.Write(text);
        return ms.ToArray();
    }

    /// <summary>
    /// Three targets in three forms: relative to the drawings folder, with an upper-case extension,
    /// and rooted at the package with a leading slash. image9.gif is the largest media, so the
    /// fallback test can tell it apart.
    /// </summary>
    const string Rels = "<Relationships><Relationship Id=\"rId1\" Target=\"../media/image9.gif\"/>"
        + "<Relationship Id=\"rId2\" Target=\"../media/image1.PNG\"/><Relationship Id=\"rId3\" Target=\"/media/image2.svg\"/></Relationships>";

    [Fact]
    public void Gvml_takes_the_embedded_blip_its_crop_and_svg()
    {
        // The blip names rId2, so image1.PNG wins over the larger gif. Its extension comes back
        // lower-cased, the svgBlip inside it adds the svg, and srcRect gives only l and r.
        var zip = Zip(("drawings/drawing1.xml", "<a:blip r:embed=\"rId2\"><asvg:svgBlip r:embed=\"rId3\"/></a:blip><a:srcRect l=\"10000\" r=\"-2000\"/>"),
            ("drawings/_rels/drawing1.xml.rels", Rels), ("media/image1.PNG", "png"), ("media/image9.gif", "a larger gif"), ("media/image2.svg", "<svg/>"));
        var p = Gvml.Parse(zip)!;
        Assert.Equal(("png", "png", "<svg/>"), (System.Text.Encoding.ASCII.GetString(p.Data), p.Ext, System.Text.Encoding.ASCII.GetString(p.Svg!)));
        // The order is left, top, right, bottom; the absent t and b read as 0, and the negative
        // right edge is kept as it is.
        Assert.Equal(new double[] { 10000, 0, -2000, 0 }, p.SrcRect);
    }

    [Fact]
    public void Gvml_without_a_blip_takes_the_largest_media()
    {
        // With no blip, size decides: the 12-byte gif beats the 3-byte png.
        var p = Gvml.Parse(Zip(("drawings/drawing1.xml", "<a:sp/>"), ("drawings/_rels/drawing1.xml.rels", Rels),
            ("media/image1.png", "png"), ("media/image9.gif", "a larger gif")))!;
        Assert.Equal(("gif", null), (p.Ext, p.Svg));
        Assert.Equal(new double[4], p.SrcRect);
        // Parse gives null when the package has no rels for the drawing, when it has no drawing,
        // or when it is not a zip at all.
        Assert.Null(Gvml.Parse(Zip(("drawings/drawing1.xml", "<a:sp/>"))));
        Assert.Null(Gvml.Parse(Zip(("media/image1.png", "png"))));
        Assert.Null(Gvml.Parse("not a zip"u8.ToArray()));
    }

    [Fact]
    public void Gvml_resolves_targets_against_the_drawings_folder()
    {
        // Normalize resolves against the base folder: ../ climbs out of drawings, a leading slash
        // starts from the package root whatever the base, . and .. segments collapse, and .. above
        // the root is dropped instead of failing.
        Assert.Equal("media/a.png", Gvml.Normalize("drawings", "../media/a.png"));
        Assert.Equal("media/b.png", Gvml.Normalize("drawings/x", "/media/b.png"));
        Assert.Equal("a/d.png", Gvml.Normalize("a", "./c/../d.png"));
        Assert.Equal("e.png", Gvml.Normalize("", "../../e.png"));
    }

    [Fact]
    public void Psd_round_trip_keeps_layers_masks_and_blends()
    {
        // Six mask bytes, one for each pixel of the 3 x 2 canvas.
        var mask = new byte[] { 255, 0, 0, 0, 9, 0 };
        var layers = new[]
        {
            new Psd.Layer { Name = "Back", Rgba = Make.Rgba(3, 2, 255, 0, 0) },
            new Psd.Layer { Name = "Über", Rgba = Make.Rgba(3, 2, 0, 0, 0, 0, new byte[] { 0, 0, 255, 255 }), Opacity = 0.5, Blend = "screen", Mask = mask, MaskOn = false },
        };
        // The layers are written with their composite, then read back and compared layer by layer.
        var back = Psd.Read(Psd.Write(3, 2, layers, Psd.Composite(layers, 3, 2))).Layers!;
        Assert.Equal((3, 2), (back.W, back.H));
        var l = back.Layers[1];
        // Opacity is stored in one byte: 0.5 x 255 = 127.5 is written as 128, so it reads back as
        // 128/255. The non-ASCII name, the blend and the turned-off mask all survive.
        Assert.Equal(("Über", true, 128 / 255.0, "screen", false), (l.Name, l.Visible, l.Opacity, l.Blend, l.MaskOn));
        Assert.Equal(mask, l.Mask);
        Assert.Equal(layers[1].Rgba, l.Rgba);
        Assert.Equal(layers[0].Rgba, back.Layers[0].Rgba);
        // A layer written without a mask reads back with a null mask.
        Assert.Null(back.Layers[0].Mask);
    }

    [Fact]
    public void Psd_read_tells_why_it_falls_back_to_flat()
    {
        // FlatWhy names the reason no layers were read: a foreign signature, a file cut short, or
        // the CMYK colour mode.
        Assert.Equal("it is not a Photoshop file", Psd.Read("GIF89a........................"u8.ToArray()).FlatWhy);
        var psd = Make.Psd();
        Assert.Equal("the file ends too soon", Psd.Read(psd.Take(100).ToArray()).FlatWhy);
        psd[25] = 4;   // colour mode CMYK
        Assert.Equal("it is CMYK", Psd.Read(psd).FlatWhy);
        // Merged gives no picture for the CMYK file, while the default 4 x 3 file merges to a
        // width of 4.
        Assert.Null(Psd.Merged(psd));
        Assert.Equal(4, Psd.Merged(Make.Psd())!.Value.w);
        // A whole file of 24000 x 24000 black pixels with no layers: its four bytes a pixel do not fit an array.
        var row = Enumerable.Repeat(new byte[] { 0x81, 0 }, 187).Append(new byte[] { 0xC1, 0 }).SelectMany(b => b).ToArray();
        var huge = "8BPS"u8.ToArray().Concat(new byte[] { 0, 1, 0, 0, 0, 0, 0, 0, 0, 3, 0, 0, 0x5D, 0xC0, 0, 0, 0x5D, 0xC0, 0, 8, 0, 3 })
            .Concat(new byte[12]).Concat(new byte[] { 0, 1 }).Concat(Enumerable.Repeat(new byte[] { 1, 0x78 }, 72000).SelectMany(b => b))
            .Concat(Enumerable.Repeat(row, 72000).SelectMany(b => b)).ToArray();
        // Merged answers null for this file instead of throwing.
        Assert.Null(Psd.Merged(huge));
    }

    [Fact]
    public void Blend_names_and_keys_map_both_ways()
    {
        // Unknown names fall back to the normal key, and a key with no blend name maps back to
        // null.
        Assert.Equal(("scrn", "lum ", "norm"), (Psd.Key("screen"), Psd.Key("luminosity"), Psd.Key("nonsense")));
        Assert.Equal(("color-dodge", null), (Psd.BlendOf("div "), Psd.BlendOf("fsub")));
    }

    [Fact]
    public void Composite_blends_visible_layers_bottom_first()
    {
        // Top lays an opaque blue pixel over an opaque red one, with the blend, opacity,
        // visibility and mask given.
        byte[] Top(string blend, double opacity = 1, bool visible = true, byte[]? mask = null) => Psd.Composite(new[]
        {
            new Psd.Layer { Rgba = Make.Rgba(1, 1, 255, 0, 0) },
            new Psd.Layer { Rgba = Make.Rgba(1, 1, 0, 0, 255), Blend = blend, Opacity = opacity, Visible = visible, Mask = mask },
        }, 1, 1);
        // Multiply: 255 x 0 and 0 x 255 both give 0, so black. Screen: 1 - (1 - a)(1 - b) is full
        // wherever either channel is full, so magenta.
        Assert.Equal(new byte[] { 0, 0, 0, 255 }, Top("multiply"));
        Assert.Equal(new byte[] { 255, 0, 255, 255 }, Top("screen"));
        // At half opacity, 255 x 0.5 + 0 = 127.5 rounds to 128, in red and blue alike.
        Assert.Equal(new byte[] { 128, 0, 128, 255 }, Top("source-over", 0.5));
        // Hidden, or masked to 0, the top layer leaves the red untouched.
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Top("source-over", visible: false));
        Assert.Equal(new byte[] { 255, 0, 0, 255 }, Top("source-over", mask: new byte[] { 0 }));
        // Over nothing, the source shows unmixed whatever its blend.
        Assert.Equal(new byte[] { 0, 0, 255, 128 }, Psd.Composite(new[] { new Psd.Layer { Rgba = Make.Rgba(1, 1, 0, 0, 255), Blend = "multiply", Opacity = 0.5 } }, 1, 1));
    }

    [Fact]
    public void Jpeg_clamps_its_quality_and_leaves_the_canvas_alone()
    {
        var px = Make.Rgba(8, 8, 10, 200, 30, 100);
        // Quality above 1 encodes the same as 1, and 0 the same as 0.01, while the two ends give
        // different bytes.
        Assert.Equal(Img.Jpeg(px, 8, 8, 1), Img.Jpeg(px, 8, 8, 1.5));
        Assert.Equal(Img.Jpeg(px, 8, 8, 0.01), Img.Jpeg(px, 8, 8, 0));
        Assert.NotEqual(Img.Jpeg(px, 8, 8, 1), Img.Jpeg(px, 8, 8, 0.01));
        // Encoding leaves the caller's alpha of 100 in place.
        Assert.Equal(100, px[3]);
        // A decoded JPEG is opaque, and an empty canvas counts as opaque too.
        Assert.True(Img.Opaque(Img.Decode(Img.Jpeg(px, 8, 8, 1))!.Value.rgba));
        Assert.False(Img.Opaque(px));
        Assert.True(Img.Opaque(Array.Empty<byte>()));
        // Rgba yields null when the asked height does not match the 8 x 8 PNG.
        Assert.Null(Img.Rgba(Img.Png(px, 8, 8), 8, 9));
    }
}
