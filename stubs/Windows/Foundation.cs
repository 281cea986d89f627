// Stand-in for the Windows Runtime's Windows.Foundation: only the members that Img and the stubs
// beside this file use.
namespace Windows.Foundation;

internal enum PropertyType { Single }

/// <summary>A size in device-independent units (points for a PDF page).</summary>
internal struct Size
{
    public double Width;
    public double Height;
    public Size(double w, double h) { Width = w; Height = h; }
}
