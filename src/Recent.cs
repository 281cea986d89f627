/*
 * Keeps a list of file paths in a JSON file, with the newest first. Nothing is cached in memory,
 * so every call reads the file again and Add rewrites it. An unreadable file counts as an empty
 * list, and I/O errors while writing or deleting are ignored.
 */
using System.Text.Json;

namespace EvraVio;

/// <summary>Recently opened files, newest first (recent.json).</summary>
internal static class Recent
{
    private static List<string> Load()
    {
        try
        {
            return File.Exists(Paths.Recent)
                ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(Paths.Recent)) ?? new() : new();
        }
        catch (Exception e) when (e is IOException or JsonException) { return new(); }
    }

    public static void Add(string path)
    {
        var list = Load();
        // Paths that differ only in letter case count as the same path, so the entry moves to the
        // front instead of being listed twice.
        list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, path);
        try
        {
            Directory.CreateDirectory(Paths.Data);
            // The file keeps at most 30 entries, while Web shows only the first 15.
            File.WriteAllText(Paths.Recent, JsonSerializer.Serialize(list.Take(30).ToList()));
        }
        catch (IOException) { }
    }

    public static void Clear() { try { File.Delete(Paths.Recent); } catch (IOException) { } }

    /// <summary>Web-list shape: { path, name, dir }.</summary>
    public static List<Dictionary<string, object?>> Web() =>
        Load().Take(15).Select(p => (Dictionary<string, object?>)new()
        {
            // dir holds only the name of the parent folder, so C:\Docs\a.txt gives "Docs".
            ["path"] = p, ["name"] = Path.GetFileName(p),
            ["dir"]  = Path.GetFileName(Path.GetDirectoryName(p) ?? ""),
        }).ToList();
}
