/*
 * Builds and parses layered RGB PSD files as big-endian byte streams. Write assembles the sections
 * in file order: header, empty colour-mode data, image resources, layer records followed by their
 * channel data, then the merged image. Each section is built in a W buffer so its length can be
 * written in front of it. Read walks the same sections with the bounds-checked R cursor and turns
 * pixel-layer records into full-canvas Layer buffers. It returns a reason instead of a Doc
 * whenever the file holds something a Layer cannot carry, or when its own Composite of the layers
 * strays from the merged image saved in the file. The static SrgbProfile is shared state that
 * every later Write embeds.
 */
using System.IO.Compression;
using System.Text;

namespace EvraVio.Core;

/// <summary>
/// Writes and reads a project as an 8-bit RGB Photoshop file, one layer per retouch
/// layer. Each layer keeps its own pixel bounds. The merged picture and
/// per-layer visibility are included.
/// </summary>
public static class Psd
{
    /// <summary>
    /// Maps blend names to the four-character PSD keys; several keys end in a space so each is
    /// exactly four bytes, because Str writes them raw.
    /// </summary>
    static readonly (string blend, string key)[] Keys = {
        ("source-over", "norm"), ("multiply", "mul "), ("screen", "scrn"), ("overlay", "over"),
        ("soft-light", "sLit"), ("hard-light", "hLit"), ("darken", "dark"), ("lighten", "lite"),
        ("color-dodge", "div "), ("color-burn", "idiv"), ("difference", "diff"), ("exclusion", "smud"),
        ("hue", "hue "), ("saturation", "sat "), ("color", "colr"), ("luminosity", "lum ") };
    /// <summary>
    /// FirstOrDefault on a tuple array yields a default tuple whose key is null when nothing
    /// matches, so an unknown name such as "plus" falls back to "norm".
    /// </summary>
    public static string Key(string blend) => Keys.FirstOrDefault(k => k.blend == blend).key ?? "norm";
    /// <summary>
    /// Returns null for an unknown key; Read treats that as an unsupported blend mode.
    /// </summary>
    public static string BlendOf(string key) => Keys.FirstOrDefault(k => k.key == key).blend;

    /// <summary>
    /// RGBA → one luminance byte, weighted by RGBA alpha.
    /// </summary>
    public static byte[] Grey(byte[] rgba, int w, int h)
    {
        var g = new byte[w * h];
        for (var i = 0; i < w * h; i++)
        {
            // Integer luma with rounding, then scaled by alpha: pure red at alpha 255 gives
            // (76245+500)/1000 = 76, and at alpha 128 gives 76*128/255 = 38.
            var lum = (rgba[i * 4] * 299 + rgba[i * 4 + 1] * 587 + rgba[i * 4 + 2] * 114 + 500) / 1000;
            g[i] = (byte)(lum * rgba[i * 4 + 3] / 255);
        }
        return g;
    }

    public static byte[] GreyToRgba(byte[] grey, int w, int h)
    {
        var px = new byte[w * h * 4];
        // Copies grey into R, G and B with full alpha; alpha lost by Grey is not restored.
        for (var i = 0; i < w * h; i++) { px[i * 4] = px[i * 4 + 1] = px[i * 4 + 2] = grey[i]; px[i * 4 + 3] = 255; }
        return px;
    }

    // ------------------------------------------------------------------ writing

    public static byte[] Write(int w, int h, IReadOnlyList<Layer> layers, byte[] merged, double ppi = 72)
    {
        var alpha = false;
        // Any alpha byte below 255 makes the merged image carry a fourth channel and makes the
        // layer count negative.
        for (var i = 3; i < merged.Length; i += 4) if (merged[i] < 255) { alpha = true; break; }

        var f = new W();
        // Signature, version 1 (plain PSD rather than PSB) and six reserved zero bytes.
        f.Str("8BPS"); f.U16(1); f.Bytes(new byte[6]);
        f.U16(alpha ? 4 : 3);                 // RGB + transparency if any pixel is see-through
        // Height is written before width, and Read takes them in that order.
        f.U32(h); f.U32(w); f.U16(8); f.U16(3);   // 8 bits, RGB
        f.U32(0);                              // colour mode data

        // Image resources: the resolution, the sRGB profile when there is one,
        // and the version info.
        var res = new W();
        void Resource(int id, W body)
        {
            // Each block is signature, id, an empty name taking two zero bytes (length byte plus
            // pad to even), the body length, then the body padded to even length.
            res.Str("8BIM"); res.U16(id); res.U16(0); res.U32(body.D.Count);
            res.Bytes(body.D);
            if (body.D.Count % 2 == 1) res.U8(0);
        }

        var dpi = new W();
        // Resolution as 16.16 fixed point: 72 ppi becomes 72*65536 = 4718592.
        var fixedDpi = (long)Math.Round(ppi * 65536);
        dpi.U32(fixedDpi); dpi.U16(1); dpi.U16(1);   // pixels per inch, both axes
        dpi.U32(fixedDpi); dpi.U16(1); dpi.U16(1);
        Resource(1005, dpi);

        // The profile block is added only when SrgbProfile has been set to a non-empty array.
        if (SrgbProfile is { Length: > 0 })
        {
            var icc = new W();
            icc.Bytes(SrgbProfile);
            Resource(1039, icc);
        }

        var alt = new W();
        // The byte after the version number marks the merged image as real; Read takes this byte
        // as hasMerged.
        alt.U32(1); alt.U8(1);
        alt.UStr("JALLELIN Retouch"); alt.UStr("Adobe Photoshop"); alt.U32(1);   // file version
        Resource(1057, alt);

        // Resource section length, then the blocks.
        f.U32(res.D.Count);
        f.Bytes(res.D);

        // layer and mask information
        var lm = new W();
        // PSD puts every layer record before any channel data, so channel bytes collect in a
        // separate buffer and each record stores only their length.
        var data = new W();
        // The sign of the count tells readers that the merged image has a transparency channel;
        // Read and Merged both test it.
        lm.U16(alpha ? -layers.Count : layers.Count);
        foreach (var layer in layers)
        {
            // The layer rectangle is the tight box around non-zero alpha; a fully transparent
            // layer gets an empty rectangle and channels holding only a two-byte compression word.
            var box = Bounds(layer.Rgba, w, h);
            var (l, t, r, b) = box ?? (0, 0, 0, 0);
            // Rectangle order is top, left, bottom, right.
            lm.U32(t); lm.U32(l); lm.U32(b); lm.U32(r);
            // Four channels, or five when the layer has a mask.
            lm.U16(layer.Mask != null ? 5 : 4);

            // R, G, B, A — each channel cut to the layer's own bounds.
            foreach (var (chan, dataChan) in new (int, int)[] { (-1, 3), (0, 0), (1, 1), (2, 2) })
            {
                // Channel id -1 is transparency, read from RGBA offset 3; each entry's length is
                // how far the data buffer grew.
                var at = data.D.Count;
                if (box == null) data.U16(0); else Channel(layer.Rgba, w, 4, dataChan, box.Value, data);
                lm.U16(chan); lm.U32(data.D.Count - at);
            }

            // The mask as a channel of its own, cut to the part that differs from its fill.
            int fill = 255;
            (int l, int t, int r, int b) maskBox = (0, 0, w, h);
            if (layer.Mask != null)
            {
                // MaskBox picks the fill value and the rectangle that differs from it; when every
                // byte equals the fill, the whole canvas is written.
                var (m, mb) = MaskBox(layer.Mask, w, h);
                fill = m;
                maskBox = mb ?? (0, 0, w, h);
                var at = data.D.Count;
                Channel(layer.Mask, w, 1, 0, maskBox, data);
                lm.U16(-2);
                lm.U32(data.D.Count - at);
            }

            // The record continues with the signature and blend key after the channel list.
            lm.Str("8BIM"); lm.Str(Key(layer.Blend));
            // Opacity 0.5 becomes Math.Round(127.5), which is 128.
            lm.U8((int)Math.Round(Math.Clamp(layer.Opacity, 0, 1) * 255));   // opacity
            lm.U8(0);                                           // clipping: base
            // 8 is always set, and 2 marks hidden; Read tests the 2 bit for visibility.
            lm.U8(layer.Visible ? 8 : 10);                      // flags: photoshop 5 + hidden/visible
            lm.U8(0);

            // The extra-data block holds mask data, blending ranges, the short name and the
            // Unicode name, with its length written ahead of it.
            var e = new W();
            if (layer.Mask != null)
            {
                // 20 bytes: four rectangle ints, the fill byte, the flags byte and two padding
                // bytes.
                e.U32(20);                          // mask data
                // Order is top, left, bottom, right.
                e.U32(maskBox.t); e.U32(maskBox.l); e.U32(maskBox.b); e.U32(maskBox.r);
                e.U8(fill);                         // colour outside the mask
                // Read derives MaskOn from this same 2 bit.
                e.U8(layer.MaskOn ? 0 : 2);         // flags: mask disabled
                e.U16(0);
            }
            else e.U32(0);
            // Every group is (0,0,255,255), the default that Read's Blend If check accepts.
            e.U32(40);                              // blending ranges: 10 groups of 4 bytes, all wide open
            for (var i = 0; i < 10; i++) e.Bytes(new byte[] { 0, 0, 255, 255 });

            // The short name is ASCII only, capped at 255 bytes: "Café" becomes "Caf_".
            var nb = layer.Name.Select(c => c < 32 || c >= 127 ? (byte)'_' : (byte)c).Take(255).ToList();
            // An empty name is written as "Layer".
            if (nb.Count == 0) nb = Encoding.ASCII.GetBytes("Layer").ToList();
            // The length byte plus the name is padded to a multiple of 4: "Caf_" takes 1+4 = 5
            // bytes, plus 3 zeros.
            var start = e.D.Count;
            e.U8(nb.Count); e.Bytes(nb);
            while ((e.D.Count - start) % 4 != 0) e.U8(0);

            // The full name goes in a luni block: a 4-byte count plus two bytes per UTF-16 unit,
            // which Read prefers over the short name.
            e.Str("8BIM"); e.Str("luni");
            e.U32(4 + layer.Name.Length * 2); e.U32(layer.Name.Length);
            foreach (var c in layer.Name) e.U16(c);

            // Extra-data length, then the block.
            lm.U32(e.D.Count); lm.Bytes(e.D);
        }
        // All channel data follows all records, in the same order, and the section is padded to
        // even length.
        lm.Bytes(data.D);
        if (lm.D.Count % 2 == 1) lm.U8(0);

        var section = new W();
        // Layer info length, then a zero-length global mask block, all wrapped in the section
        // length.
        section.U32(lm.D.Count); section.Bytes(lm.D);
        section.U32(0);   // global layer mask info
        f.U32(section.D.Count);
        f.Bytes(section.D);

        // merged image
        var img = (byte[])merged.Clone();
        // RGB is blended over white, and MergedImage undoes this; a=128, v=0 gives
        // (0+255*127+127)/255 = 127.
        if (alpha)   // see-through pixels are stored as they look over white
            for (var i = 0; i < img.Length; i += 4)
            {
                var a = img[i + 3];
                if (a < 255) for (var k = 0; k < 3; k++) img[i + k] = (byte)((img[i + k] * a + 255 * (255 - a) + 127) / 255);
            }
        // Compression 1 (RLE). The row byte counts for every channel come before any packed data,
        // so both are collected first.
        f.U16(1);
        var rows = new List<int>();
        var rledata = new List<byte>(w * h * 2);
        // Three or four channels; the alpha plane itself is written unblended.
        for (var c = 0; c < (alpha ? 4 : 3); c++) Rle(img, w, 4, c, 0, 0, w, h, rows, rledata);
        foreach (var c in rows) f.U16(c);
        f.Bytes(rledata);

        return f.D.ToArray();
    }

    /// <summary>
    /// Static and shared, so every later Write call embeds it once set.
    /// </summary>
    public static byte[]? SrgbProfile;

    /// <summary>
    /// Right and bottom are exclusive: a single opaque pixel at (2,5) gives (2,5,3,6); no opaque
    /// pixel gives null.
    /// </summary>
    static (int l, int t, int r, int b)? Bounds(byte[] rgba, int w, int h)
    {
        var (l, t, r, b) = (w, h, -1, -1);
        for (var y = 0; y < h; y++)
        {
            var any = false;
            for (int x = 0, j = y * w * 4 + 3; x < w; x++, j += 4)
                if (rgba[j] != 0) { any = true; if (x < l) l = x; if (x > r) r = x; }
            if (any) { if (y < t) t = y; b = y; }
        }
        return r >= 0 ? (l, t, r + 1, b + 1) : null;
    }

    /// <summary>
    /// Copies one channel of a rectangle row by row (stride 4 for RGBA, 1 for a mask), packs each
    /// row, and appends that row's packed byte count.
    /// </summary>
    static void Rle(byte[] px, int w, int stride, int c, int x, int y, int bw, int bh, List<int> counts, List<byte> data)
    {
        var row = new byte[bw];
        for (var yy = y; yy < y + bh; yy++)
        {
            var j = (yy * w + x) * stride + c;
            for (var xx = 0; xx < bw; xx++, j += stride) row[xx] = px[j];
            var before = data.Count;
            PackBits(row, bw, data);
            counts.Add(data.Count - before);
        }
    }

    static void Channel(byte[] px, int w, int stride, int c, (int l, int t, int r, int b) box, W o)
    {
        var (l, t, r, b) = box;
        var counts = new List<int>();
        var data = new List<byte>((r - l) * (b - t) / 2);
        Rle(px, w, stride, c, l, t, r - l, b - t, counts, data);
        // Compression word 1, the row counts, then the packed rows; the caller measures the total
        // length.
        o.U16(1);
        foreach (var n in counts) o.U16(n);
        o.Bytes(data);
    }

    static (int, (int l, int t, int r, int b)?) MaskBox(byte[] m, int w, int h)
    {
        // The fill is whichever of 0 or 255 occurs more often, with ties going to 255: 60 zeros
        // against 40 full bytes gives fill 0, and the box then surrounds the differing bytes.
        int on = 0, off = 0;
        foreach (var v in m) if (v == 255) on++; else if (v == 0) off++;
        var fill = (byte)(off > on ? 0 : 255);
        var (l, t, r, b) = (w, h, -1, -1);
        for (var y = 0; y < h; y++)
        {
            var any = false;
            for (var x = 0; x < w; x++)
                if (m[y * w + x] != fill) { any = true; if (x < l) l = x; if (x > r) r = x; }
            if (any) { if (y < t) t = y; b = y; }
        }
        return (fill, r >= 0 ? (l, t, r + 1, b + 1) : null);
    }

    /// <summary>
    /// PackBits: a repeat of 2 to 128 equal bytes is written as header 1-run plus the byte;
    /// literals go as header count-1 plus up to 128 bytes, and a literal stops before three equal
    /// bytes. For example, [7,7,7,1,2] packs to 254,7,1,1,2.
    /// </summary>
    static void PackBits(byte[] s, int n, List<byte> o)
    {
        for (var i = 0; i < n;)
        {
            var run = 1;
            while (i + run < n && run < 128 && s[i + run] == s[i]) run++;
            if (run >= 2) { o.Add((byte)(1 - run)); o.Add(s[i]); i += run; continue; }
            var start = i; i++;
            while (i < n && i - start < 128)
            {
                if (i + 2 < n && s[i] == s[i + 1] && s[i] == s[i + 2]) break;
                i++;
            }
            o.Add((byte)(i - start - 1));
            for (var k = start; k < i; k++) o.Add(s[k]);
        }
    }

    /// <summary>
    /// Big-endian byte builder that keeps the low bits of each value, so U16(-2) writes 0xFF,0xFE
    /// in two's complement.
    /// </summary>
    sealed class W
    {
        public readonly List<byte> D = new();
        public void U8(int v) => D.Add((byte)v);
        public void U16(int v) { D.Add((byte)(v >> 8)); D.Add((byte)v); }
        public void U32(long v) { D.Add((byte)(v >> 24)); D.Add((byte)(v >> 16)); D.Add((byte)(v >> 8)); D.Add((byte)v); }
        public void Str(string s) => D.AddRange(Encoding.ASCII.GetBytes(s));
        public void Bytes(IEnumerable<byte> b) => D.AddRange(b);
        /// <summary>
        /// A string is its length in UTF-16 units, then each unit as two bytes.
        /// </summary>
        public void UStr(string s) { U32(s.Length); foreach (var c in s) U16(c); }
    }

    // ------------------------------------------------------------------ reading

    public sealed record ReadResult(Doc? Layers, string? FlatWhy);   // why, when Layers is null

    /// <summary>A damaged or unreadable file, with the reason.</summary>
    sealed class Bad : Exception { public Bad(string why) : base(why) { } }

    /// <summary>
    /// Read a PSD back. Anything this cannot represent as plain layers with a plain
    /// blend mode in it comes back with a reason, so the caller can fall back to
    /// the flattened picture.
    /// </summary>
    public static ReadResult Read(byte[] data, long limit = 1_200_000_000)
    {
        // Wraps a reason in a result with no layers.
        ReadResult Flat(string why) => new(null, why);
        try
        {
        // Every R read goes through Need, so running past the end throws Bad, which is turned into
        // a flat result below.
        var r = new R(data);
        if (r.Str(4) != "8BPS") return Flat("it is not a Photoshop file");
        // Version 2 is the large-document format.
        if (r.U16() != 1) return Flat("it is a large-document (PSB) file");
        r.Skip(6);
        // The header channel count is skipped here; MergedImage reads it again straight from bytes
        // 12 and 13.
        r.U16();
        var h = (int)r.U32(); var w = (int)r.U32();
        var bits = r.U16(); var mode = r.U16();
        if (bits != 8) return Flat($"it is {bits}-bit");
        if (mode != 3) return Flat(mode == 4 ? "it is CMYK" : mode == 1 ? "it is greyscale" : "it is not RGB");
        if (w <= 0 || h <= 0 || w > 30_000 || h > 30_000) return Flat("of its size");
        r.Skip(r.U32());                 // colour mode data

        // Image resources: only the version info is needed, for whether the
        // merged picture saved with the file is a real one.
        var resLen = r.U32();
        var resEnd = r.P + resLen;
        var hasMerged = true;
        // Each pass needs 12 bytes for signature, id, name and length; an unexpected signature
        // ends the walk.
        while (r.P + 12 <= resEnd)
        {
            if (r.Str(4) != "8BIM") break;
            var key = r.U16();
            var nlen = r.U8();
            // The name is padded so the length byte plus name is even: length 0 skips one pad byte
            // (matching Write's two zero bytes), length 3 skips 3.
            r.Skip(nlen + ((1 + nlen) % 2 == 1 ? 1 : 0));
            var rlen = r.U32();
            var rend = r.P + rlen;
            // The version-info body starts with a 4-byte version, then the byte telling whether
            // the merged image is real.
            if (key == 1057 && rlen >= 5)        // version info
            {
                r.U32();
                hasMerged = r.U8() != 0;
            }
            // Jumps by the declared length plus an even pad, whatever the body held.
            r.P = (int)(rend + (rlen % 2));
        }
        // The resource section end is taken from its declared length, not from where the walk
        // stopped.
        r.P = (int)resEnd;

        // The layer-and-mask section length; dataEnd later locates the merged image after it.
        var lil = r.U32();
        if (lil <= 0) return Flat("it has no layers");
        var dataEnd = r.P + lil;
        // A zero layer-info length means no layers in this block.
        if (r.U32() <= 0) return Flat("it has no layers (or 16-bit ones)");

        // The sign says whether the merged image has alpha; it is kept as raw for MergedImage.
        var raw = r.I16();
        var count = Math.Abs(raw);
        // A negative count means the first alpha channel holds the merged
        // transparency — an extra channel to decode and nothing to carry over.
        if (count == 0) return Flat("it has no layers");
        if (count > 200) return Flat($"it has {count} layers");

        // Records first: the channel data follows them and is addressed by them.
        var recs = new List<Rec>();
        for (var i = 0; i < count; i++)
        {
            // Signed values, so a layer can hang off the canvas on any side.
            var c = new Rec { Top = r.I32(), Left = r.I32(), Bottom = r.I32(), Right = r.I32() };
            var nch = r.U16();
            // Photoshop allows at most 56 channels.
            if (nch > 56) throw new Bad($"a layer has {nch} channels");
            // Each entry is a channel id and the byte length of its data.
            for (var k = 0; k < nch; k++) c.Chans.Add((r.I16(), r.U32()));
            if (r.Str(4) != "8BIM") throw new Bad("a layer record is damaged");
            c.Blend = r.Str(4);
            c.Opacity = r.U8();
            c.Clip = r.U8();
            c.Flags = r.U8();
            // Filler byte.
            r.U8();
            var extraLen = r.U32();
            // extraEnd lets any unread parts of the extra block be skipped.
            var extraEnd = r.P + extraLen;

            // Layer mask / adjustment layer data.
            var mlen = r.U32();
            var mend = r.P + mlen;
            // A body of 18 bytes or more holds rectangle, fill and flags; a zero length means no
            // mask.
            if (mlen >= 18)
            {
                c.Mask = (r.I32(), r.I32(), r.I32(), r.I32(), r.U8(), r.U8());
            }
            r.P = (int)mend;

            // Blending ranges: composite plus one (source, dest) range per channel.
            // Anything moved off its default (0,0,255,255) is Blend If, which
            // plain layers cannot carry.
            var brLen = r.U32();
            var brEnd = r.P + brLen;
            // Read in 4-byte groups across the declared length, matching the ten default groups
            // Write emits.
            for (var k = 0; k + 4 <= brLen; k += 4)
            {
                var srcLo = r.U8(); var srcHi = r.U8();
                var dstLo = r.U8(); var dstHi = r.U8();
                if (srcLo != 0 || srcHi != 0 || dstLo != 255 || dstHi != 255) return Flat("it uses Blend If");
            }
            r.P = (int)brEnd;

            // n marks the start of the short name for the 4-byte alignment.
            var n = r.P;
            var nameLen = r.U8();
            r.Need(nameLen);
            // The short name is decoded as UTF-8; a luni block, when present, replaces it.
            c.Name = Encoding.UTF8.GetString(r.B, r.P, nameLen);
            r.P += nameLen;
            while ((r.P - n) % 4 != 0) r.P++;

            // Additional layer information — only the blocks decode needs.
            while (r.P + 12 <= extraEnd)
            {
                var sig = r.Str(4);
                // Both block signatures are accepted; any other ends the scan.
                if (sig != "8BIM" && sig != "8B64") break;
                var key = r.Str(4);
                var len = r.U32();
                var end = r.P;
                if (Adjustments.Contains(key)) return Flat("it has adjustment or fill layers");
                if (Effects.Contains(key))
                    return Flat(key.StartsWith('v') ? "it has vector masks"
                              : key.StartsWith('L') || key.StartsWith('M') ? "it is 16- or 32-bit" : "it has layer effects");
                if (key == "luni" && len >= 4)
                {
                    var cnt = r.U32();
                    // The count must fit inside the block: cnt*2 <= len-4.
                    if (cnt > 0 && cnt * 2 <= len - 4)
                    {
                        var sb = new StringBuilder();
                        for (long k = 0; k < cnt; k++) sb.Append((char)r.U16());
                        c.Name = sb.ToString().TrimEnd('\0');
                    }
                }
                else if ((key == "lsct" || key == "lsdk") && len >= 4)     // group open/close folder
                {
                    // 1 and 2 are open and closed groups, 3 the divider that starts one.
                    c.Section = (int)r.U32();
                    if (len >= 12)
                    {
                        if (r.Str(4) != "8BIM") throw new Bad("a group is damaged");
                        var gb = r.Str(4);
                        // The blend key of an open or closed group is checked later for
                        // pass-through or normal.
                        if (c.Section == 1 || c.Section == 2) c.Blend = gb;
                    }
                }
                else if (key == "iOpa" && len >= 1) c.Fill = r.U8();     // layer fill percentage
                // Moves to the block end by its declared length, whatever was read.
                r.P = (int)(end + len);
            }
            r.P = (int)extraEnd;
            recs.Add(c);
        }

        // A valid file can still ask for far more memory than is sensible to
        // decode layer by layer.
        if (recs.Where(c => c.Section == 0).Sum(c => (long)w * h * (c.Mask.HasValue ? 5 : 4)
                + c.Chans.Where(k => k.Chan >= -2 && k.Chan <= 2).Sum(k => PlaneArea(c, k.Chan))) > limit)
            return Flat($"its layers are too big to open one by one ({recs.Count} layers of {w} x {h})");

        // Then the channel data, in the same order. Each channel covers its
        // layer's own bounds.
        var chans = new List<Dictionary<int, byte[]>>();
        // Channel data runs in record order, and each channel's length comes from its record.
        foreach (var c in recs)
        {
            var m = new Dictionary<int, byte[]>();
            var lw = c.Right - c.Left;
            var lh = c.Bottom - c.Top;
            foreach (var (chan, len) in c.Chans)
            {
                var at = r.P;
                // A mask channel covers the mask's own bounds, not the layer's.
                var cw = lw; var ch = lh;
                if (chan == -2 && c.Mask != null) { ch = c.Mask.Value.Bottom - c.Mask.Value.Top; cw = c.Mask.Value.Right - c.Mask.Value.Left; }
                // Only channels -2 to 2 of pixel records (Section 0) with a positive area are
                // decoded; all others are skipped by length.
                if (len >= 2 && chan >= -2 && chan <= 2 && cw > 0 && ch > 0 && c.Section == 0)
                    m[chan] = Plane(r, len, cw, ch);
                // The cursor is reset from the recorded length, whatever Plane consumed.
                r.P = (int)(at + len);
            }
            chans.Add(m);
        }

        // A layer inside a hidden group is hidden even when its own flag says visible.
        var hidden = new bool[recs.Count];
        // A stack of open groups, each a list of record indices. A divider record (3) opens a
        // group before its members, and the folder record (1 or 2) closes it.
        var groups = new List<List<int>>();
        for (var i = 0; i < recs.Count; i++)
        {
            var c = recs[i];
            if (c.Section == 3) groups.Add(new List<int>());          // bounds divider opens a group
            else if (c.Section == 1 || c.Section == 2)
            {
                // Pops the innermost group; a folder with no divider before it gets an empty list.
                var kids = groups.Count > 0 ? groups[^1] : new List<int>();
                if (groups.Count > 0) groups.RemoveAt(groups.Count - 1);
                // Only groups at full opacity with pass-through or normal blending can be
                // flattened into plain layers.
                if (c.Opacity < 255 || (c.Blend != "pass" && c.Blend != "norm"))
                    return Flat("it has groups that blend their layers");
                if (c.Mask != null) return Flat("it has group masks");
                // Bit 2 on the folder hides every member collected for it.
                if ((c.Flags & 2) != 0) foreach (var k in kids) hidden[k] = true;
                // Members move up to the enclosing group, so an outer hidden folder also reaches
                // nested layers.
                if (groups.Count > 0) groups[^1].AddRange(kids);      // a group can sit inside a group
            }
            else if (groups.Count > 0) groups[^1].Add(i);
        }

        var layers = new List<Layer>();
        for (var i = 0; i < recs.Count; i++)
        {
            var c = recs[i];
            if (c.Section != 0) continue;
            if (c.Clip != 0) return Flat("it has clipping masks");
            var blend = BlendOf(c.Blend);
            if (blend == null) return Flat($"a layer uses the {c.Blend.Trim()} blend mode");
            // Each layer becomes a full-canvas buffer; parts outside the canvas are dropped.
            var px = new byte[w * h * 4];
            var chs = chans[i];
            var cw = c.Right - c.Left;
            var ch = c.Bottom - c.Top;
            // The layer-local range that lands on the canvas: Top=-10, ch=50, h=30 gives y0=10 and
            // y1=40, rows that map to canvas rows 0 to 29.
            var y0 = Math.Max(0, -c.Top); var y1 = Math.Min(ch, h - c.Top);
            var x0 = Math.Max(0, -c.Left); var x1 = Math.Min(cw, w - c.Left);
            // Without all three colour planes, the layer stays fully transparent.
            if (cw > 0 && ch > 0 && y0 < y1 && x0 < x1 && chs.TryGetValue(0, out var rr) && chs.TryGetValue(1, out var gg) && chs.TryGetValue(2, out var bb))
            {
                // A missing transparency channel means fully opaque.
                chs.TryGetValue(-1, out var aa);
                for (var y = y0; y < y1; y++)
                {
                    var ty = c.Top + y;
                    for (var x = x0; x < x1; x++)
                    {
                        var s = y * cw + x;
                        var di = (ty * w + c.Left + x) * 4;
                        px[di] = rr[s]; px[di + 1] = gg[s]; px[di + 2] = bb[s];
                        px[di + 3] = aa != null ? aa[s] : (byte)255;
                    }
                }
            }
            var layer = new Layer
            {
                Name = c.Name.Length == 0 ? $"Layer {layers.Count + 1}" : c.Name,
                Visible = (c.Flags & 2) == 0 && !hidden[i],
                Opacity = c.Opacity / 255.0 * c.Fill / 255.0,
                Blend = blend,
                Rgba = px,
            };
            if (c.Mask is { } mk)
            {
                // Bit 16 flags extra mask parameters, which a plain byte mask cannot carry.
                if ((mk.Flags & 16) != 0) return Flat("it has masks with density or feather");
                layer.Mask = new byte[w * h];
                // Outside the mask rectangle, the mask takes the record's fill value.
                Array.Fill(layer.Mask, (byte)Math.Clamp(mk.Fill, 0, 255));
                var mw = mk.Right - mk.Left; var mh = mk.Bottom - mk.Top;
                var my0 = Math.Max(0, -mk.Top); var my1 = Math.Min(mh, h - mk.Top);
                var mx0 = Math.Max(0, -mk.Left); var mx1 = Math.Min(mw, w - mk.Left);
                if (chs.TryGetValue(-2, out var ma) && mw > 0 && mh > 0 && my0 < my1 && mx0 < mx1)
                    for (var y = my0; y < my1; y++)
                        for (var x = mx0; x < mx1; x++)
                            layer.Mask[(mk.Top + y) * w + mk.Left + x] = ma[y * mw + x];
                // Bit 2 set means the mask is disabled.
                layer.MaskOn = (mk.Flags & 2) == 0;
            }
            layers.Add(layer);
        }
        if (layers.Count == 0) return Flat("it has no pixel layers");

        // The merged image follows the layer data. If the two differ by more than
        // noise, the layers are not what the file shows — usually a layer using a
        // blend this app cannot reproduce — and flattening is the honest answer.
        r.P = (int)dataEnd;
        byte[]? merged = null;
        if (hasMerged)
        {
            // If the merged image fails to decode, the layers are accepted without the comparison.
            try { merged = MergedImage(r, w, h, raw < 0); } catch (Bad) { }
            if (merged != null)
            {
                var sim = Composite(layers, w, h);
                double err = 0, n = 0;
                // Samples every seventh pixel (28 bytes = 7 RGBA pixels) and skips pixels
                // transparent in both images.
                for (var i = 0; i < sim.Length; i += 28)
                {
                    // Colour differences count by how opaque the pixel is,
                    // alpha differences at half.
                    var a = Math.Max(sim[i + 3], merged[i + 3]);
                    if (a <= 0) continue;
                    var rgb = (Math.Abs(sim[i] - merged[i]) + Math.Abs(sim[i + 1] - merged[i + 1]) + Math.Abs(sim[i + 2] - merged[i + 2])) / 3.0;
                    // Colour error weighted by the larger alpha plus half the alpha error:
                    // (100,100,100,255) against (106,100,100,255) adds 2.
                    err += rgb * a / 255 + Math.Abs(sim[i + 3] - merged[i + 3]) / 2.0;
                    n++;
                }
                var mean = n > 0 ? err / n : 0;
                if (mean > 5)
                    return Flat($"its layers do not add up to the picture saved with them ({mean:0.0})");
            }
        }
        return new(new Doc(w, h, layers), null);
        }
        // A damaged file gives way to the flattened picture instead of failing.
        catch (Bad b) { return Flat(b.Message); }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or InvalidDataException or OverflowException)
        { return Flat(ex.Message); }
    }

    /// <summary>The merged picture saved with the file, with its width and height.</summary>
    public static (byte[] rgba, int w, int h)? Merged(byte[] data)
    {
        try
        {
            // Passes the same header checks as Read, then skips the colour-mode data and
            // resources.
            var r = new R(data);
            if (r.Str(4) != "8BPS" || r.U16() != 1) return null;
            r.Skip(6);
            r.U16();
            int h = (int)r.U32(), w = (int)r.U32();
            if (r.U16() != 8 || r.U16() != 3 || w <= 0 || h <= 0 || w > 30_000 || h > 30_000) return null;
            r.Skip(r.U32());
            r.Skip(r.U32());
            var lms = r.U32();
            var alpha = false;
            // Peeks at the layer count's sign when the section holds at least a length and a
            // count, then restores the cursor.
            if (lms >= 6)
            {
                var at = r.P;
                r.U32();
                alpha = r.I16() < 0;
                r.P = at;
            }
            r.Skip(lms);
            // Bytes 12 and 13 hold the header channel count; four or more channels also signal
            // alpha.
            return (MergedImage(r, w, h, alpha || (data[12] << 8 | data[13]) >= 4), w, h);
        }
        catch (Exception ex) when (ex is Bad or IndexOutOfRangeException or ArgumentException) { return null; }
    }

    /// <summary>The number of bytes a channel of a layer record decodes to.</summary>
    static long PlaneArea(Rec c, int chan)
    {
        // A mask channel uses the mask rectangle; other channels use the layer rectangle.
        var (cw, ch) = chan == -2 && c.Mask is { } m
            ? ((long)m.Right - m.Left, (long)m.Bottom - m.Top)
            : ((long)c.Right - c.Left, (long)c.Bottom - c.Top);
        // checked throws OverflowException on overflow, which Read turns into a flat result.
        return cw > 0 && ch > 0 ? checked(cw * ch) : 0;
    }

    /// <summary>
    /// Decodes one w*h plane from len bytes: compression 0 is raw, 1 RLE, 2 zlib, and 3 zlib with
    /// horizontal prediction.
    /// </summary>
    static byte[] Plane(R r, long len, int w, int h)
    {
        var end = r.P + len;
        // The whole declared channel must lie inside the buffer before any decoding.
        r.Need(len);
        if (w <= 0 || h <= 0 || (long)w * h > Array.MaxLength) throw new Bad("a layer is too big");
        var method = r.U16();
        var o = new byte[w * h];
        switch (method)
        {
            case 0:
                r.Need((long)w * h);
                Buffer.BlockCopy(r.B, r.P, o, 0, w * h);
                break;
            case 1:
                var counts = new int[h];
                // All row counts come before the packed rows, and no row may run past the
                // channel's end.
                for (var y = 0; y < h; y++) counts[y] = r.U16();
                var p = r.P;
                for (var y = 0; y < h; y++)
                {
                    var next = p + counts[y];
                    if (next > end) throw new Bad("a layer's pixels are damaged");
                    Unpack(r.B, p, next, o, y * w, w);
                    p = next;
                }
                break;
            case 2:
            case 3:
            {
                var start = r.P;
                var len2 = (int)(end - start);
                // The zlib data must be longer than two bytes.
                if (len2 <= 2) throw new Bad("a layer's pixels are damaged");
                using (var z = new ZLibStream(new MemoryStream(r.B, start, len2), CompressionMode.Decompress))
                {
                    var got = 0;
                    // Read can return fewer bytes than asked, so it loops until the plane is full
                    // or the stream ends.
                    while (got < o.Length)
                    {
                        var n = z.Read(o, got, o.Length - got);
                        if (n <= 0) break;
                        got += n;
                    }
                    if (got != o.Length) throw new Bad("a layer's pixels could not be unpacked");
                }
                // Each byte is stored as the difference from its left neighbour: a stored row
                // 10,5,250 becomes 10,15,9 (265 wraps to 9).
                if (method == 3)     // undo the horizontal difference
                    for (var y = 0; y < h; y++)
                        for (var x = 1; x < w; x++) o[y * w + x] = (byte)(o[y * w + x] + o[y * w + x - 1]);
                break;
            }
            default: throw new Bad("a layer uses an unknown compression");
        }
        // The cursor lands on the declared end for every method.
        r.P = (int)end;
        return o;
    }

    /// <summary>
    /// Decodes PackBits into n bytes at o[at]. Headers 0 to 127 copy f+1 literal bytes, -1 to -127
    /// repeat the next byte 1-f times, and -128 does nothing. Output is cut off at n, and a row
    /// that ends early leaves zeros.
    /// </summary>
    static void Unpack(byte[] b, int from, int to, byte[] o, int at, int n)
    {
        var i = from;
        var x = 0;
        while (i < to && x < n)
        {
            int f = (sbyte)b[i++];
            if (f >= 0)                       // a run of literal bytes
            {
                var span = Math.Min(f + 1, n - x);
                if (i + span > to) throw new Bad("a layer's pixels are damaged");
                Buffer.BlockCopy(b, i, o, at + x, span);
                i += f + 1; x += span;
            }
            else if (f != -128)               // a byte to repeat
            {
                if (i >= to) throw new Bad("a layer's pixels are damaged");
                var span = Math.Min(1 - f, n - x);
                for (var k = 0; k < span; k++) o[at + x + k] = b[i];
                i++; x += span;
            }
        }
    }

    /// <summary>The picture saved with the file as a whole, with see-through
    /// pixels taken back off the white they were stored over.</summary>
    static byte[] MergedImage(R r, int w, int h, bool alpha)
    {
        // The channel count is read from the file header, not the cursor.
        var comp = (r.B[12] << 8) | r.B[13];     // channel count from the file header
        // Photoshop allows at most 56 channels.
        if (comp < 1 || comp > 56) throw new Bad($"the saved picture has {comp} channels");
        if ((long)w * h * 4 > Array.MaxLength) throw new Bad("the saved picture is too big");
        var method = r.U16();
        var planes = new List<byte[]>();
        if (method == 1)
        {
            // The counts for every row of every channel (comp*h) come before the data, as Write
            // lays them out.
            var counts = new int[comp * h];
            for (var i = 0; i < counts.Length; i++) counts[i] = r.U16();
            var p = r.P;
            // Only the first four channels are decoded.
            for (var c = 0; c < Math.Min(comp, 4); c++)
            {
                var o = new byte[w * h];
                for (var y = 0; y < h; y++)
                {
                    var next = p + counts[c * h + y];
                    if (next > r.B.Length) throw new Bad("the saved picture is damaged");
                    Unpack(r.B, p, next, o, y * w, w);
                    p = next;
                }
                planes.Add(o);
            }
        }
        else if (method == 0)
            for (var c = 0; c < Math.Min(comp, 4); c++) { r.Need((long)w * h); planes.Add(r.B.AsSpan(r.P, w * h).ToArray()); r.P += w * h; }
        else throw new Bad("the saved picture is compressed in a way not read here");
        if (planes.Count < 3) throw new Bad("the saved picture has too few channels");
        var o2 = new byte[w * h * 4];
        for (var i = 0; i < w * h; i++)
        {
            // Alpha comes from the fourth plane only when the caller says so.
            var a = alpha && planes.Count >= 4 ? planes[3][i] : 255;
            o2[i * 4 + 3] = (byte)a;
            for (var c = 0; c < 3; c++)
            {
                int v = planes[c][i];
                // Inverts Write's blend over white: a=128 with stored value 127 gives
                // (32385-32385)/128 = 0.
                if (a < 255) v = a == 0 ? 0 : Math.Clamp((v * 255 - 255 * (255 - a)) / a, 0, 255);
                o2[i * 4 + c] = (byte)v;
            }
        }
        return o2;
    }

    /// <summary>How the visible layers — in list order, bottom first — stack up.</summary>
    public static byte[] Composite(IReadOnlyList<Layer> layers, int w, int h)
    {
        // Accumulates premultiplied colour and alpha in doubles, blending each visible layer over
        // the result in list order.
        var n = w * h;
        var r = new double[n];
        var g = new double[n];
        var b = new double[n];
        var a = new double[n];
        foreach (var l in layers)
        {
            if (!l.Visible) continue;
            for (var i = 0; i < n; i++)
            {
                // Source alpha is pixel alpha times the mask (only when MaskOn) times layer
                // opacity.
                var sa = l.Rgba[i * 4 + 3] / 255.0;
                if (l.Mask != null && l.MaskOn) sa *= l.Mask[i] / 255.0;
                sa *= l.Opacity;
                if (sa <= 0) continue;
                var sr = l.Rgba[i * 4] / 255.0;
                var sg = l.Rgba[i * 4 + 1] / 255.0;
                var sb = l.Rgba[i * 4 + 2] / 255.0;
                var ba = a[i];
                // Removes the premultiplication from the backdrop so Mix sees straight colour.
                var br0 = ba > 0 ? r[i] / ba : 0;
                var bg0 = ba > 0 ? g[i] / ba : 0;
                var bb0 = ba > 0 ? b[i] / ba : 0;
                var (mr, mg, mb) = Mix(l.Blend, br0, bg0, bb0, sr, sg, sb);
                // The blend counts only as far as the backdrop is opaque; over a transparent
                // backdrop the source colour is used as is.
                var cr = (1 - ba) * sr + ba * mr;
                var cg = (1 - ba) * sg + ba * mg;
                var cb = (1 - ba) * sb + ba * mb;
                // Source-over alpha.
                var outA = sa + ba * (1 - sa);
                r[i] = cr * sa + r[i] * (1 - sa);
                g[i] = cg * sa + g[i] * (1 - sa);
                b[i] = cb * sa + b[i] * (1 - sa);
                a[i] = outA;
            }
        }
        var o = new byte[n * 4];
        for (var i = 0; i < n; i++)
        {
            var aa = a[i];
            // Fully transparent pixels keep colour 0.
            o[i * 4 + 3] = (byte)Math.Round(aa * 255);
            if (aa <= 0) continue;
            // Divides the premultiplication back out and clamps to 0 to 1.
            o[i * 4] = (byte)Math.Round(Math.Clamp(r[i] / aa, 0, 1) * 255);
            o[i * 4 + 1] = (byte)Math.Round(Math.Clamp(g[i] / aa, 0, 1) * 255);
            o[i * 4 + 2] = (byte)Math.Round(Math.Clamp(b[i] / aa, 0, 1) * 255);
        }
        return o;
    }

    /// <summary>
    /// Hue, saturation, color and luminosity mix whole colours; every other mode goes channel by
    /// channel through Sep.
    /// </summary>
    static (double, double, double) Mix(string mode, double br, double bg, double bb, double sr, double sg, double sb)
    {
        switch (mode)
        {
            case "hue": return SetLum(SetSat((sr, sg, sb), Sat((br, bg, bb))), Lum((br, bg, bb)));
            case "saturation": return SetLum(SetSat((br, bg, bb), Sat((sr, sg, sb))), Lum((br, bg, bb)));
            case "color": return SetLum((sr, sg, sb), Lum((br, bg, bb)));
            case "luminosity": return SetLum((br, bg, bb), Lum((sr, sg, sb)));
            default: return (Sep(mode, br, sr), Sep(mode, bg, sg), Sep(mode, bb, sb));
        }
    }

    // Photoshop's separable blend math; b is the backdrop, s the source.
    static double Sep(string mode, double b, double s) => mode switch
    {
        "multiply" => b * s,
        "screen" => b + s - b * s,
        "overlay" => Sep("hard-light", s, b),
        "darken" => Math.Min(b, s),
        "lighten" => Math.Max(b, s),
        "color-dodge" => b == 0 ? 0 : s >= 1 ? 1 : Math.Min(1, b / (1 - s)),
        "color-burn" => b >= 1 ? 1 : s <= 0 ? 0 : 1 - Math.Min(1, (1 - b) / s),
        "hard-light" => s <= 0.5 ? b * 2 * s : Sep("screen", b, 2 * s - 1),
        "soft-light" => s <= 0.5
            ? b - (1 - 2 * s) * b * (1 - b)
            : b + (2 * s - 1) * ((b <= 0.25 ? ((16 * b - 12) * b + 4) * b : Math.Sqrt(b)) - b),
        "difference" => Math.Abs(b - s),
        "exclusion" => b + s - 2 * b * s,
        _ => s,    // normal (and anything unrecognised)
    };

    /// <summary>
    /// Luminosity with weights 0.3, 0.59 and 0.11.
    /// </summary>
    static double Lum((double, double, double) c) => 0.3 * c.Item1 + 0.59 * c.Item2 + 0.11 * c.Item3;
    /// <summary>
    /// Saturation as largest channel minus smallest.
    /// </summary>
    static double Sat((double, double, double) c) => Math.Max(c.Item1, Math.Max(c.Item2, c.Item3)) - Math.Min(c.Item1, Math.Min(c.Item2, c.Item3));

    /// <summary>
    /// Pulls channels back into 0 to 1 toward the luminosity, which stays unchanged.
    /// </summary>
    static (double, double, double) Clip((double, double, double) c)
    {
        var l = Lum(c);
        var n = Math.Min(c.Item1, Math.Min(c.Item2, c.Item3));
        var x = Math.Max(c.Item1, Math.Max(c.Item2, c.Item3));
        var (r, g, b) = c;
        if (n < 0) { r = l + (r - l) * l / (l - n); g = l + (g - l) * l / (l - n); b = l + (b - l) * l / (l - n); }
        if (x > 1) { r = l + (r - l) * (1 - l) / (x - l); g = l + (g - l) * (1 - l) / (x - l); b = l + (b - l) * (1 - l) / (x - l); }
        return (r, g, b);
    }

    /// <summary>
    /// Shifts all three channels by the same amount to reach luminosity l, then clips.
    /// </summary>
    static (double, double, double) SetLum((double, double, double) c, double l)
    {
        var d = l - Lum(c);
        return Clip((c.Item1 + d, c.Item2 + d, c.Item3 + d));
    }

    // Give c the saturation s, keeping the order of its channels.
    static (double, double, double) SetSat((double, double, double) c, double s)
    {
        // For example, (0.2,0.5,0.8) with s=0.3 gives mid (0.3)*0.3/0.6 = 0.15, so (0,0.15,0.3).
        double[] v = { c.Item1, c.Item2, c.Item3 };
        var min = 0; var max = 0;
        for (var i = 1; i < 3; i++)
        {
            if (v[i] > v[max]) max = i;
            if (v[i] < v[min]) min = i;
        }
        // A grey colour (all channels equal) gives black.
        if (min == max) return (0, 0, 0);
        // The indices 0, 1 and 2 sum to 3, so the remaining one is the middle.
        var mid = 3 - min - max;
        var o = new double[3];
        o[mid] = (v[mid] - v[min]) * s / (v[max] - v[min]);
        o[max] = s; o[min] = 0;
        return (o[0], o[1], o[2]);
    }

    /// <summary>
    /// Additional-block keys that make Read return a flat result.
    /// </summary>
    static readonly HashSet<string> Adjustments = new()
    {
        "levl", "curv", "brit", "blnc", "blwh", "hue ", "hue2", "selc", "mixr", "grdm",
        "phfl", "expA", "vibA", "thrs", "post", "nvrt", "CgEd", "clrL", "SoCo", "GdFl", "PtFl", "brst",
    };
    /// <summary>
    /// Additional-block keys for effects, vector masks and high-bit-depth layers, which Read
    /// reports by their first letter.
    /// </summary>
    static readonly HashSet<string> Effects = new() { "lfx2", "lrFX", "lmfx", "vmsk", "vsms", "vogk", "Lr16", "Lr32", "Mt16", "Mt32" };

    /// <summary>
    /// A raw layer record: Section 0 is a pixel layer and 1 to 3 are group markers; Mask holds the
    /// rectangle, fill and flags.
    /// </summary>
    sealed class Rec
    {
        public int Top, Left, Bottom, Right, Clip, Flags, Section;
        public readonly List<(int Chan, long Len)> Chans = new();
        public string Blend = "norm";
        public int Opacity = 255;
        public int Fill = 255;
        public string Name = "";
        public (int Top, int Left, int Bottom, int Right, int Fill, int Flags)? Mask;
    }

    /// <summary>
    /// Read cursor over the whole buffer; P is public, and callers move it directly to declared
    /// section ends.
    /// </summary>
    sealed class R
    {
        public readonly byte[] B;
        public int P;
        public R(byte[] b) => B = b;
        public void Need(long n) { if (n < 0 || P + n > B.Length) throw new Bad("the file ends too soon"); }
        public int U8() { Need(1); return B[P++]; }
        public int U16() { Need(2); var v = (B[P] << 8) | B[P + 1]; P += 2; return v; }
        /// <summary>
        /// Turns 16 bits into a signed value: 0xFFFE becomes -2.
        /// </summary>
        public int I16() { var v = U16(); return v < 0x8000 ? v : v - 0x10000; }
        public long U32() { Need(4); var v = ((ulong)B[P] << 24) | ((ulong)B[P + 1] << 16) | ((ulong)B[P + 2] << 8) | B[P + 3]; P += 4; return (long)v; }
        /// <summary>
        /// Turns 32 bits into a signed value, so off-canvas rectangle edges come out negative.
        /// </summary>
        public int I32() { var v = U32(); return v >= 0x80000000 ? (int)(v - 0x100000000) : (int)v; }
        public string Str(int n) { Need(n); var s = Encoding.UTF8.GetString(B, P, n); P += n; return s; }
        public void Skip(long n) { Need(n); P += (int)n; }
    }

    /// <summary>
    /// Rgba is a straight-alpha w*h*4 canvas buffer, Mask is w*h bytes, and Opacity runs from 0 to
    /// 1.
    /// </summary>
    public sealed class Layer
    {
        public string Name = "Layer";
        public bool Visible = true;
        public double Opacity = 1;
        public string Blend = "source-over";
        public byte[] Rgba = Array.Empty<byte>();
        public byte[]? Mask;
        public bool MaskOn = true;
    }

    /// <summary>
    /// A decoded document: canvas width, height and layers bottom first.
    /// </summary>
    public sealed record Doc(int W, int H, List<Layer> Layers);
}
