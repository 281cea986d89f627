// Stand-in for the Windows Runtime's PDF reader (Windows.Data.Pdf): the members that Img calls,
// backed by poppler-utils' pdfinfo and pdftoppm.
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using Size = Windows.Foundation.Size;
using Windows.Storage.Streams;

namespace Windows.Data.Pdf;

internal sealed class PdfPageRenderOptions
{
    public uint DestinationWidth { get; set; }
    public uint DestinationHeight { get; set; }
    public Guid BitmapEncoderId { get; set; }
}

internal sealed class PdfDocument
{
    byte[] _pdf = [];

    public uint PageCount { get; private set; }

    public static Task<PdfDocument> LoadFromStreamAsync(IRandomAccessStream s)
    {
        var d = new PdfDocument { _pdf = ((InMemoryRandomAccessStream)s).Rest() };
        d.PageCount = uint.Parse(Regex.Match(Poppler(d._pdf, "pdfinfo", ""), @"(?m)^Pages:\s+(\d+)").Groups[1].Value, CultureInfo.InvariantCulture);
        return Task.FromResult(d);
    }

    public PdfPage GetPage(uint i)
    {
        var n = i + 1;
        var m = Regex.Match(Poppler(_pdf, "pdfinfo", $"-f {n} -l {n}"), @"size:\s+([\d.]+) x ([\d.]+) pts");
        if (!m.Success) throw new ArgumentException("no such page");
        double P(int g) => double.Parse(m.Groups[g].Value, CultureInfo.InvariantCulture);
        return new PdfPage(this, n, new Size(P(1), P(2)));
    }

    internal Task Render(uint n, IRandomAccessStream o, PdfPageRenderOptions r)
    {
        var png = Path.GetTempFileName();
        try
        {
            // The page is always rendered as PNG, whatever BitmapEncoderId names, unlike Windows,
            // which encodes the page with the encoder that id chooses.
            Poppler(_pdf, "pdftoppm", $"-f {n} -l {n} -png -singlefile -scale-to-x {r.DestinationWidth} -scale-to-y {r.DestinationHeight}", png);
            var b = File.ReadAllBytes(png + ".png");
            ((InMemoryRandomAccessStream)o).M.Write(b, 0, b.Length);
            return Task.CompletedTask;
        }
        finally { File.Delete(png); File.Delete(png + ".png"); }
    }

    /// <summary>Runs a poppler tool on the document, kept in a temporary file meanwhile; what it prints, or an
    /// exception when it fails.</summary>
    static string Poppler(byte[] pdf, string tool, string args, string output = "")
    {
        var f = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(f, pdf);
            var si = new ProcessStartInfo(tool, $"{args} \"{f}\" {(output.Length > 0 ? $"\"{output}\"" : "")}")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using var p = Process.Start(si)!;
            var err = p.StandardError.ReadToEndAsync();
            var text = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidDataException(tool + ": " + err.Result.Trim());
            return text;
        }
        finally { File.Delete(f); }
    }
}

internal sealed class PdfPage(PdfDocument doc, uint n, Size size) : IDisposable
{
    public Size Size { get; } = size;

    public Task RenderToStreamAsync(IRandomAccessStream o, PdfPageRenderOptions r) => doc.Render(n, o, r);

    /// <summary>
    /// Disposing does nothing in this stub, unlike Windows, where closing the page releases what it
    /// holds.
    /// </summary>
    public void Dispose() { }
}
