/*
 * Reads the picture out of a zipped drawing: it opens the bytes as a zip, takes the first XML
 * entry under a drawings folder, and loads that entry's relationship file from the sibling _rels
 * folder. Relationship Ids found by regex in the shape XML are mapped to Targets, resolved against
 * the shape's folder by Normalize, and read as zip entries. The image comes from the blip's embed,
 * or else from the largest media entry. A corrupt archive yields null.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace EvraVio.Core;

/// <summary>Reads a picture out of a zipped drawing part: the embedded image, a crop source
/// rect, and an optional SVG. Pure C#, no platform deps.</summary>
public static class Gvml
{
    /// <summary>
    /// SrcRect holds l, t, r, b in that order, with 0 for any that are missing; Ext is lowercase
    /// with no dot.
    /// </summary>
    public sealed record Picture(byte[] Data, string Ext, double[] SrcRect, byte[]? Svg);

    public static Picture? Parse(byte[] zip)
    {
        try
        {
            using var arch = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read);
            // The shape lives at /drawings/drawingN.xml.
            var shape = arch.Entries.FirstOrDefault(e => e.FullName.Contains("drawings/")
                && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && !e.FullName.Contains("_rels"));
            if (shape is null) return null;
            var xml = Text(shape);
            // For example, "xl/drawings/drawing1.xml" gives dir "xl/drawings", and the rels path
            // becomes "xl/drawings/_rels/drawing1.xml.rels".
            var dir = shape.FullName.Contains('/') ? shape.FullName[..shape.FullName.LastIndexOf('/')] : "";
            var relsEntry = arch.GetEntry((dir.Length > 0 ? dir + "/" : "") + "_rels/" + shape.Name + ".rels");
            var rels = relsEntry is not null ? Text(relsEntry) : "";

            // Returns the first relationship whose Id matches, or null when none matches or it has
            // no Target.
            string? Resolve(string id)
            {
                foreach (Match r in Regex.Matches(rels, @"<Relationship\b[^>]*>"))
                {
                    if (First("Id=\"([^\"]+)\"", r.Value) != id) continue;
                    var tgt = First("Target=\"([^\"]+)\"", r.Value); if (tgt is null) return null;
                    return Normalize(dir, tgt);
                }
                return null;
            }
            // Null when the id doesn't resolve or the resolved path has no entry.
            byte[]? Read(string id) { var p = Resolve(id); var e = p is null ? null : arch.GetEntry(p); return e is null ? null : Bytes(e); }

            // Image bytes: the blip's embedded part, else the largest media part.
            byte[]? data = null; var ext = "";
            var embed = First("<a:blip\\b[^>]*r:embed=\"([^\"]+)\"", xml);
            if (embed is not null)
                foreach (Match r in Regex.Matches(rels, @"<Relationship\b[^>]*>"))
                {
                    if (First("Id=\"([^\"]+)\"", r.Value) != embed) continue;
                    var t = First("Target=\"([^\"]+)\"", r.Value);
                    // The extension comes from the Target. If Read finds no entry, data stays null
                    // and the media fallback below supplies both the bytes and the extension.
                    if (t is not null) { ext = System.IO.Path.GetExtension(t).TrimStart('.').ToLowerInvariant(); data = Read(embed); }
                }
            if (data is null)
            {
                // Length is the uncompressed size.
                var big = arch.Entries.Where(e => e.FullName.Contains("media/")).OrderByDescending(e => e.Length).FirstOrDefault();
                if (big is null) return null;
                data = Bytes(big); ext = System.IO.Path.GetExtension(big.Name).TrimStart('.').ToLowerInvariant();
            }

            // Only integer text parses; anything else, or a missing attribute, gives 0.
            double Num(string? a) => double.TryParse(a, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
            var src = new double[4];
            var crop = First(@"(<a:srcRect\b[^>]*>)", xml);
            if (crop is not null) foreach (var (a, i) in new[] { "l", "t", "r", "b" }.Select((x, i) => (x, i)))
                src[i] = Num(First(@"\b" + a + @"=""(-?\d+)""", crop));

            var svgId = First("svgBlip\\b[^>]*r:embed=\"([^\"]+)\"", xml);
            var svg = svgId is not null ? Read(svgId) : null;
            return new Picture(data, ext, src, svg);
        }
        catch (InvalidDataException)
        {
            return null;
        }
    }

    /// <summary>Resolves a relationship Target against the shape's folder (absolute or relative).</summary>
    public static string Normalize(string dir, string target)
    {
        // With dir "xl/drawings", the target "../media/image1.png" gives "xl/media/image1.png".
        var parts = dir.Length > 0 ? dir.Split('/').ToList() : new List<string>();
        if (target.StartsWith('/')) { parts.Clear(); target = target.TrimStart('/'); }
        foreach (var p in target.Split('/'))
        {
            // A ".." at the root is dropped instead of failing.
            if (p == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (p != "." && p.Length > 0) parts.Add(p);
        }
        return string.Join("/", parts);
    }

    static string Text(ZipArchiveEntry e) { using var r = new StreamReader(e.Open()); return r.ReadToEnd(); }
    static byte[] Bytes(ZipArchiveEntry e) { using var s = e.Open(); using var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray(); }
    /// <summary>
    /// Returns capture group 1 when the pattern has one, else the whole match.
    /// </summary>
    static string? First(string pattern, string s) { var m = Regex.Match(s, pattern); return m.Success ? (m.Groups.Count > 1 ? m.Groups[1].Value : m.Value) : null; }
}
