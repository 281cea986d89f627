// Stand-in for PowerPoint with the JALLELIN Retouch add-in loaded, for machines without COM: a deck
// is a folder (its name is the presentation id) where slide S's picture with shape id N is the
// file S/N.<ext>, and S/N.project holds the project id tagged on that shape. The add-in's macros
// answer as the real add-in does, and a grab hands the picture over on the clipboard as PowerPoint
// does.
using System.IO.Compression;
using System.Runtime.InteropServices;
using static System.FormattableString;

namespace PowerPoint;

internal sealed class Application(string deck)
{
    static readonly string[] Exts = { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

    /// <summary>The deck named by the setting POWERPOINT_DECK, or null, as when PowerPoint is not running.</summary>
    public static Application? Running() =>
        Environment.GetEnvironmentVariable("POWERPOINT_DECK") is { Length: > 0 } d && Directory.Exists(d) ? new(Path.GetFullPath(d)) : null;

    string Pres => Path.GetFileName(deck.TrimEnd('/', '\\'));

    /// <summary>Runs the macro named after the last '!' or '.' of <paramref name="macro"/>.</summary>
    public string Run(string macro, params string[] a) => macro[(macro.LastIndexOfAny(new[] { '!', '.' }) + 1)..] switch
    {
        "KR_Version" => "OK|1.20.2",
        "KR_Grab" => Grab(a[0], a[1], a[2]),
        "KR_Apply" => Apply(a[0], a[1], a[2], a[3], a[4]),
        _ => throw new COMException($"The macro cannot be found: {macro}"),
    };

    /// <summary>There is no window to bring forward.</summary>
    public void Activate() { }

    string? Picture(string slide, string shape) =>
        Base(slide, shape) is { } b ? Exts.Select(e => b + e).FirstOrDefault(File.Exists) : null;

    /// <summary>The shape's files without their extension, or null when the ids could reach outside the deck.</summary>
    string? Base(string slide, string shape) =>
        new[] { slide, shape }.All(s => s.Length > 0 && s.All(char.IsDigit)) ? Path.Combine(deck, slide, shape) : null;

    string Grab(string pres, string slide, string shape)
    {
        if (pres != Pres) return "ERR|That presentation is not open in PowerPoint.";
        if (Picture(slide, shape) is not { } f) return $"ERR|There is no picture with id {shape} on slide {slide}.";
        var data = File.ReadAllBytes(f);
        var ext = Path.GetExtension(f).TrimStart('.');
        int w, h;
        using (var img = Image.FromStream(new MemoryStream(data))) (w, h) = (img.Width, img.Height);

        var zip = new MemoryStream();
        using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            void Put(string name, byte[] b) { using var s = z.CreateEntry(name).Open(); s.Write(b, 0, b.Length); }
            Put("drawings/drawing1.xml", System.Text.Encoding.UTF8.GetBytes(
                "<a:graphic xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\">"
                + "<pic:blipFill xmlns:pic=\"http://schemas.openxmlformats.org/drawingml/2006/picture\"><a:blip r:embed=\"rId1\"/><a:stretch/></pic:blipFill></a:graphic>"));
            Put("drawings/_rels/drawing1.xml.rels", System.Text.Encoding.UTF8.GetBytes(
                "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + $"<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/image\" Target=\"../media/image1.{ext}\"/></Relationships>"));
            Put($"media/image1.{ext}", data);
        }
        var d = new DataObject();
        d.SetData("Art::GVML ClipFormat", false, new MemoryStream(zip.ToArray()));
        Clipboard.SetDataObject(d, true, 5, 100);

        var pairs = new List<string>
        {
            $"name=Picture {shape}", "kind=picture", "slideW=960", "slideH=540",
            Invariant($"sw={w * 0.75}"), Invariant($"sh={h * 0.75}"), Invariant($"pw={w * 0.75}"), Invariant($"ph={h * 0.75}"),
            $"slideIndex={slide}", $"pres={pres}",
        };
        var tag = Path.ChangeExtension(f, ".project");
        if (File.Exists(tag)) pairs.Add("project=" + File.ReadAllText(tag).Trim());
        return "OK|" + string.Join("\t", pairs);
    }

    string Apply(string pres, string slide, string shape, string file, string project)
    {
        if (pres != Pres) return "ERR|That presentation is not open in PowerPoint.";
        if (Picture(slide, shape) is not { } f) return $"ERR|There is no picture with id {shape} on slide {slide}.";
        if (!File.Exists(file)) return "ERR|The picture to apply was not found.";
        var b = Path.ChangeExtension(f, null);
        File.Delete(f);
        File.Copy(file, b + Path.GetExtension(file).ToLowerInvariant());
        File.WriteAllText(b + ".project", project);
        return "OK";
    }
}
