using System;
using System.IO;

namespace EvraVio;

internal static class Paths
{
    public static readonly string Data = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VALNOVIK", "JALLELIN Retouch");
    public static string Prefs => Path.Combine(Data, "prefs.json");
    public static string Recent => Path.Combine(Data, "recent.json");
    /// <summary>A picture's saved layers, one folder per project id.</summary>
    public static readonly string Projects = Path.Combine(Data, "projects");
    /// <summary>Links and files handed over for the running instance.</summary>
    public static readonly string Requests = Path.Combine(Data, "requests");
    /// <summary>
    /// Staging lives under the temp folder, apart from the data folder.
    /// </summary>
    public static readonly string Stage = Path.Combine(Path.GetTempPath(), "JALLELIN Retouch", "stage");

    /// <summary>A name used as a project id or a file name has to be one plain name, so anything that could make a path
    /// reach outside its folder is refused.</summary>
    public static string? Safe(string n) => n.Length is > 0 and < 200 && n.IndexOfAny(new[] { '/', '\\', ':' }) < 0 && n != "." && n != ".." && !n.StartsWith('.') ? n : null;
}
