/*
 * Lists the installed font family names, leaving out names that start with '@', with duplicates
 * removed and sorted case-insensitively, then keeps the ones whose Unicode coverage includes three
 * Arabic letters. List creates one memory device context, reuses it for every Covers call, and
 * deletes it at the end. Covers builds a GDI font for one family, selects it into that context,
 * and reads the ranges GDI reports. It always restores the previous selection and deletes its
 * font.
 */
using System.Runtime.InteropServices;

namespace EvraVio;

/// <summary>Installed font list + which faces can render Arabic (cover U+0627, U+0644 and U+0628).</summary>
internal static class Fonts
{
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateFontW(int h, int w, int esc, int orient, int weight, uint italic, uint underline, uint strike, uint charset,
        uint outPrec, uint clipPrec, uint quality, uint pitch, string face);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint hdc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint hdc);
    [DllImport("gdi32.dll")] private static extern uint GetFontUnicodeRanges(nint hdc, nint glyphset);

    /// <summary>All installed families + the subset that can render Arabic.</summary>
    public static (List<string> all, List<string> arabic) List()
    {
        var all = new List<string>();
        using (var col = new System.Drawing.Text.InstalledFontCollection())
            all.AddRange(col.Families.Select(f => f.Name).Where(n => !n.StartsWith('@')).Distinct().OrderBy(n => n, StringComparer.OrdinalIgnoreCase));

        var arabic = new List<string>();
        nint hdc = CreateCompatibleDC(nint.Zero);
        try
        {
            // A family is kept only if all three letters are covered, and the checks stop at the
            // first letter that is missing.
            foreach (var face in all)
                if (Covers(hdc, face, 0x0627) && Covers(hdc, face, 0x0644) && Covers(hdc, face, 0x0628)) arabic.Add(face);
        }
        finally { DeleteDC(hdc); }
        return (all, arabic);
    }

    private static bool Covers(nint dc, string family, int ch)
    {
        // A height of -24 asks for a 24-pixel character height, weight 400 is normal, and charset
        // 1 is DEFAULT_CHARSET.
        nint font = CreateFontW(-24, 0, 0, 0, 400, 0, 0, 0, 1, 0, 0, 0, 0, family);
        if (font == nint.Zero) return false;
        // The previous object is kept so it can be selected back before the font is deleted.
        nint old = SelectObject(dc, font);
        try
        {
            // With a null buffer, the call returns only the byte size that the glyph-set structure
            // needs.
            uint size = GetFontUnicodeRanges(dc, nint.Zero);
            if (size == 0) return false;
            nint buf = Marshal.AllocHGlobal((int)size);
            try
            {
                GetFontUnicodeRanges(dc, buf);
                // The range count sits at byte offset 12 of the structure, and the ranges start at
                // offset 16 with 4 bytes each: a start code point and a count.
                int count = Marshal.ReadInt32(buf, 12);
                for (int i = 0; i < count; i++)
                {
                    int lo = (ushort)Marshal.ReadInt16(buf, 16 + i * 4);
                    int span = (ushort)Marshal.ReadInt16(buf, 16 + i * 4 + 2);
                    // For example, a range with lo 0x0600 and span 256 covers 0x0600 through
                    // 0x06FF, so 0x0627 falls inside it.
                    if (ch >= lo && ch < lo + span) return true;
                }
                return false;
            }
            finally { Marshal.FreeHGlobal(buf); }
        }
        finally { SelectObject(dc, old); DeleteObject(font); }
    }
}
