/*
 * Holds one picture being edited, filled in one of two ways. File reads it from disk, converts it
 * with Img.ForWeb and, for a .psd, builds a layer manifest and per-layer PNGs in PsdFiles. Grab
 * asks the PowerPoint add-in for the shape, fills Info from its answer and reads the picture from
 * the clipboard, restoring earlier layers when the picture is unchanged. Web then turns whatever
 * state was gathered into the dictionary the editor page receives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace EvraVio;

/// <summary>One picture being edited: taken from a slide or opened from a file, with what the editor page needs to
/// show it.</summary>
internal sealed class Job
{
    public string Mode = "ppt";
    public string Pres = "";
    public string Slide = "";
    public string Shape = "";
    public string Tool = "";
    public readonly Dictionary<string, string> Info = new();
    public byte[] Image = Array.Empty<byte>();
    public string Mime = "image/png";
    public string Basis = "picture";
    public readonly List<string> Notes = new();
    public string Name = "Picture";
    public string OrigExt = "";
    public readonly Dictionary<string, byte[]> PsdFiles = new();

    public int PxW;
    public int PxH;
    public double[]? Frame;
    public bool Svg;
    public string? ProjectID;
    public Dictionary<string, object>? Project;
    public bool HasOriginal;
    public Dictionary<string, object>? PsdManifest;
    public JsonElement? Then;

    /// <summary>
    /// Falls back to "picture" when the add-in reported no kind.
    /// </summary>
    public string Kind => Info.TryGetValue("kind", out var k) ? k : "picture";

    /// <summary>
    /// For example, Pres "a", Slide "2", Shape "7" give "a|2|7".
    /// </summary>
    public string Key => $"{Pres}|{Slide}|{Shape}";

    /// <summary>
    /// Reads an Info value with invariant culture, so "12.5" gives 12.5. A missing key or text that
    /// does not parse, such as "12,5", gives 0.
    /// </summary>
    private double D(string k) =>
        Info.TryGetValue(k, out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

    /// <summary>What the editor page is told about the picture.</summary>
    public Dictionary<string, object> Web(string host)
    {
        // The tick count changes the image URL on every call, so the page does not reuse an
        // earlier copy of the picture.
        var r = new Dictionary<string, object>
        {
            ["ok"] = true,
            ["mode"] = Mode,
            ["name"] = Name,
            ["image"] = $"https://{host}/job/image?{Environment.TickCount64}",
            ["tool"] = Tool,
        };
        if (Mode == "ppt")
        {
            r["slideW"] = D("slideW");
            r["slideH"] = D("slideH");
            // When Basis is "shape" the picture is a snapshot of the whole shape, so its size
            // comes from the shape's sw/sh rather than the picture's pw/ph.
            r["ptW"] = Basis == "shape" ? D("sw") : D("pw");
            r["ptBaseW"] = (double)PxW;
            r["ptH"] = Basis == "shape" ? D("sh") : D("ph");
            r["svg"] = Svg;
            // Both are set only when Grab found a saved project whose applied hash matched the
            // slide's picture.
            if (Project != null && ProjectID != null)
                r["project"] = new Dictionary<string, object>
                {
                    ["id"] = ProjectID,
                    ["manifest"] = Project,
                    ["base"] = "https://" + host + "/project/",
                    ["hasOriginal"] = HasOriginal,
                };
            // Empty items are dropped, so "a,,b" gives two entries and a missing theme gives an
            // empty array.
            r["theme"] = (Info.GetValueOrDefault("theme") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries);
            r["fontMajor"] = Info.GetValueOrDefault("fontMajor") ?? "";
            r["fontMinor"] = Info.GetValueOrDefault("fontMinor") ?? "";
            // Gives, for example, "Slide 3 of Deck.pptx", with "?" and "the deck" standing in for
            // missing values.
            r["where"] = "Slide " + (Info.GetValueOrDefault("slideIndex") ?? "?") + " of " + (Info.GetValueOrDefault("pres") ?? "the deck");
            if (Frame != null) r["frame"] = Frame;
        }
        if (PsdManifest != null)
            r["psd"] = new Dictionary<string, object> { ["manifest"] = PsdManifest, ["base"] = "https://" + host + "/psd/" };
        if (Then is { } then) r["then"] = then;
        // All notes gathered by File or Grab go out as one space-separated sentence.
        if (Notes.Count > 0) r["note"] = string.Join(" ", Notes);
        return r;
    }

    /// <summary>
    /// Gives 64 lowercase hex characters, the form compared against a project manifest's "applied"
    /// value.
    /// </summary>
    public static string Sha(byte[] d) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(d)).ToLowerInvariant();

    /// <summary>Opens a picture from disk; a Photoshop file brings its layers along when they can be read.</summary>
    public static (Job? job, string? error) File(string path)
    {
        byte[] bytes;
        // Only read and permission failures become a message; any other exception propagates.
        try { bytes = System.IO.File.ReadAllBytes(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return (null, Path.GetFileName(path) + " could not be read."); }
        var ext = Path.GetExtension(path);
        if (Img.ForWeb(bytes, ext) is not { } web) return (null, Path.GetFileName(path) + " is not a picture JALLELIN Retouch can open.");
        var (data, mime) = web;
        // An SVG has no pixel size here, so it keeps 0 by 0.
        var (w, h) = mime == "image/svg+xml" ? (0, 0) : Img.Size(data);
        var job = new Job { Mode = "file", Image = data, Mime = mime, PxW = w, PxH = h, Name = Path.GetFileName(path) };
        if (ext.Equals(".psd", StringComparison.OrdinalIgnoreCase))
        {
            // The layers are read from the original file bytes, not the web-converted picture.
            // When they cannot be read, FlatWhy explains why and the converted picture is used
            // alone.
            var read = Core.Psd.Read(bytes, 1_200_000_000L);
            if (read.Layers is { } doc)
            {
                var layers = new List<Dictionary<string, object>>();
                // The index names each layer's files, so layer i is stored as layer{i}.png and its
                // mask as mask{i}.png.
                for (var i = 0; i < doc.Layers.Count; i++)
                    layers.Add(Entry(doc.Layers[i], i, doc.W, doc.H, job.PsdFiles));
                job.PsdManifest = new Dictionary<string, object> { ["v"] = 1, ["w"] = doc.W, ["h"] = doc.H, ["layers"] = layers };
                Log.W($"open {job.Name}: {layers.Count} layer(s) from the PSD");
            }
            else
            {
                job.Notes.Add("This Photoshop file opens as one flat picture: " + read.FlatWhy + ".");
                Log.W("open " + job.Name + " flat: " + read.FlatWhy);
            }
        }
        return (job, null);
    }

    /// <summary>A layer's manifest entry; its pixels, and its mask's, go into <paramref name="files"/> under the names
    /// the entry gives.</summary>
    public static Dictionary<string, object> Entry(Core.Psd.Layer layer, int i, int w, int h, IDictionary<string, byte[]> files)
    {
        var entry = new Dictionary<string, object>
        {
            ["file"] = $"layer{i}.png",
            ["name"] = layer.Name,
            ["named"] = true,
            ["visible"] = layer.Visible,
            ["opacity"] = layer.Opacity,
            ["blend"] = layer.Blend,
            ["kind"] = "pixel",
        };
        // Every layer is encoded at the full document size w by h.
        files[$"layer{i}.png"] = Img.Png(layer.Rgba, w, h);
        if (layer.Mask != null)
        {
            // The grey mask is expanded to RGBA before PNG encoding.
            files[$"mask{i}.png"] = Img.Png(Core.Psd.GreyToRgba(layer.Mask, w, h), w, h);
            entry["mask"] = $"mask{i}.png";
            entry["maskOn"] = layer.MaskOn;
        }
        return entry;
    }

    /// <summary>Takes the picture from the slide through the add-in. Answers null when it worked, otherwise what is
    /// wrong. The clipboard is put back as it was afterwards.</summary>
    public string? Grab()
    {
        // The version check runs before the clipboard is touched.
        var problem = Ppt.AddinProblem();
        if (problem != null) return problem;
        // KR_Grab works through the clipboard, so its contents are kept first, and the finally
        // block puts them back on every return, errors included.
        var clip = Ppt.Snapshot.Take();
        try
        {
            var r = Ppt.Run("KR_Grab", Pres, Slide, Shape);
            // An "ERR|" answer loses its prefix; any other non-OK answer is passed on whole.
            if (!r.StartsWith("OK|", StringComparison.Ordinal))
                return r.StartsWith("ERR|", StringComparison.Ordinal) ? r[4..] : r;
            // The answer is tab-separated key=value pairs. Pairs without "=" or with an empty key
            // are skipped, a value may itself contain "=", and a repeated key keeps its last
            // value.
            foreach (var pair in r[3..].Split('\t'))
            {
                var eq = pair.IndexOf('=');
                if (eq > 0) Info[pair[..eq]] = pair[(eq + 1)..];
            }
            Name = Info.GetValueOrDefault("name") ?? "Picture";
            var got = false;
            var hash = "";
            // The GVML format carries the picture's original bytes and crop. An SVG inside it is
            // preferred over the bitmap.
            var gvml = Ppt.ClipBytes(Ppt.GvmlFormat);
            var pic = gvml != null ? Core.Gvml.Parse(gvml) : null;
            string[] bitmaps = { "png", "jpg", "jpeg", "gif", "bmp", "tif", "tiff", "heic", "webp" };
            var svg = pic?.Svg;
            if (svg != null)
            {
                Image = svg;
                Mime = "image/svg+xml";
                OrigExt = "svg";
                Svg = true;
                got = true;
                Basis = "picture";
                Frame = CropFrame(pic!.SrcRect);
                Notes.Add("This is a graphic: it is edited as a picture, and Apply puts the picture in its place.");
                Log.W($"grab: {Name} is a graphic (SVG {svg.Length / 1024} KB)");
            }
            else if (pic != null && bitmaps.Contains(pic.Ext) && Img.ForWeb(pic.Data, pic.Ext) is { } web)
            {
                (PxW, PxH) = Img.Size(web.data);
                // A width of 0 means Img.Size could not read the picture, so it falls through to
                // the shape snapshot below.
                if (PxW > 0)
                {
                    Image = web.data;
                    Mime = web.mime;
                    got = true;
                    OrigExt = pic.Ext;
                    // The hash is taken over the original bytes. Only this path sets it, so an SVG
                    // or a shape snapshot never restores project layers.
                    hash = Sha(pic.Data);
                    Basis = "picture";
                    Frame = CropFrame(pic.SrcRect);
                    Log.W($"grab: {Name} {PxW}x{PxH} {pic.Ext}");
                }
            }
            if (!got)
            {
                // Falls back to whatever picture of the shape the clipboard holds, so no crop
                // frame applies.
                if (Ppt.ClipPicture() is not { } shot) return "PowerPoint did not hand over this picture.";
                Image = shot.data;
                Mime = shot.mime;
                (PxW, PxH) = Img.Size(shot.data);
                Basis = "shape";
                Frame = null;
                Notes.Add("This picture is a drawing: it is edited as pixels, and Apply puts a picture in its place.");
                Log.W($"grab: {Name} is not a bitmap - using a {PxW}x{PxH} picture of the shape");
            }
            var project = Info.GetValueOrDefault("project");
            // The id comes from the slide and must pass Paths.Safe before it is used as a folder
            // name.
            if (!string.IsNullOrEmpty(project) && Paths.Safe(project) != null)
            {
                ProjectID = project;
                var dir = Path.Combine(Paths.Projects, project);
                // A missing, unreadable or malformed manifest leaves Project null without any
                // note.
                try
                {
                    var manifestPath = Path.Combine(dir, "manifest.json");
                    if (System.IO.File.Exists(manifestPath))
                    {
                        var manifest = JsonSerializer.Deserialize<Dictionary<string, object>>(System.IO.File.ReadAllText(manifestPath));
                        // Layers come back only when the manifest records this exact picture as
                        // its last applied result.
                        if (manifest != null && hash.Length > 0 && manifest.TryGetValue("applied", out var applied) && applied?.ToString() == hash)
                        {
                            Project = manifest;
                            HasOriginal = System.IO.File.Exists(Path.Combine(dir, "original.png"));
                            Log.W("grab: " + Name + " - its layers were restored");
                        }
                        else
                            Notes.Add("This picture was changed outside JALLELIN Retouch after its last edit, so its layers could not be brought back.");
                    }
                }
                catch (Exception e) when (e is IOException or JsonException) { }
            }
            if (Info.GetValueOrDefault("linked") == "1")
                Notes.Add("It is linked to a file on the PC; the edited picture will be stored in the deck.");
            if (Info.GetValueOrDefault("klink") == "1")
                Notes.Add("It is a JALLELIN Links picture: Apply embeds it, so a change to the file no longer replaces your edit.");
            return null;
        }
        finally
        {
            // Runs after every outcome of the try, so the user's clipboard survives a failed grab.
            clip.Restore();
        }
    }

    /// <summary>Turns a crop given in thousandths of a percent into the visible part's left, top, width and height as
    /// fractions; null when nothing is cropped.</summary>
    private static double[]? CropFrame(double[] s)
    {
        // Also returns null for a fully uncropped picture, whose four offsets are all 0.
        if (s.All(v => v == 0)) return null;
        var l = s[0] / 100000;
        var t = s[1] / 100000;
        var r = s[2] / 100000;
        var b = s[3] / 100000;
        // For example, {10000, 0, 20000, 0} gives left 0.1, top 0, width 1 − 0.1 − 0.2 = 0.7 and
        // height 1.
        return new[] { l, t, 1 - l - r, 1 - t - b };
    }
}
