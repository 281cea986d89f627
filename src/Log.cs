using System;
using System.Globalization;
using System.IO;

namespace EvraVio;

/// <summary>A diary of the last session, for when someone asks what went wrong. Kept small and kept local.</summary>
internal static class Log
{
    private static readonly object Gate = new();

    public static void W(string s)
    {
        try
        {
            // The lock keeps lines from different threads, such as the COM worker, whole within
            // this process.
            lock (Gate)
            {
                Directory.CreateDirectory(Paths.Data);
                var p = Path.Combine(Paths.Data, "log.txt");
                // Past about 2 MB the log is deleted and started again rather than trimmed, so
                // earlier lines are lost.
                if (File.Exists(p) && new FileInfo(p).Length > 2_000_000) File.Delete(p);
                File.AppendAllText(p, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ", CultureInfo.InvariantCulture) + s + Environment.NewLine);
            }
        }
        catch (IOException) { /* a missing diary must not take the editor with it */ }
        catch (UnauthorizedAccessException) { }
    }
}
