using System;
using System.IO;
using System.Linq;
using Valnovik.Common;

namespace EvraVio;

static class Program
{
    internal static readonly ProductInfo Product = new("JALLELIN Retouch", "EvraVio", "jallelin-retouch", "1.20.2");

    [STAThread]
    static int Main(string[] args)
    {
        // Links and existing file paths are written as requests before ValnovikApp.Run, so an
        // instance that is already running can take them.
        // A file's path is made full here, since the running instance may have another working folder.
        foreach (var a in args.Where(IsLink)) Request(File.Exists(a) ? Path.GetFullPath(a) : a);
        // Everything else, including "--" switches, goes on to ValnovikApp.Run.
        var rest = args.Where(a => !IsLink(a)).ToArray();
        return ValnovikApp.Run(Product, rest, () => new AppHost(), f => ((AppHost)f).TakeRequests());
    }

    /// <summary>Leaves a link or file in the requests folder for the running instance to take.</summary>
    internal static void Request(string url)
    {
        // UTC ticks padded to 20 digits make the names sort in arrival order, and the GUID keeps
        // two requests in the same tick apart.
        try { Directory.CreateDirectory(Paths.Requests); File.WriteAllText(Path.Combine(Paths.Requests, $"{DateTime.UtcNow.Ticks:D20}-{Guid.NewGuid():N}.txt"), url); }
        catch (IOException) { /* the request is dropped */ }
    }

    /// <summary>A evravio:// link, or the path of an existing file.</summary>
    internal static bool IsLink(string a) => a.StartsWith("evravio://", StringComparison.OrdinalIgnoreCase)
        || (a.Length > 3 && !a.StartsWith("--", StringComparison.Ordinal) && File.Exists(a));
}
