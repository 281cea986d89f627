using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace EvraVio;

/// <summary>Talks to the JALLELIN Retouch PowerPoint add-in, runs COM work on a single STA worker thread, and handles the
/// clipboard.</summary>
internal static class Ppt
{
    /// <summary>The version the add-in has to report; the app will not stage a picture for a different one.</summary>
    public const string AppVersion = "1.20.2";
    public const string GvmlFormat = "Art::GVML ClipFormat";

    /// <summary>
    /// Spellings are tried in this order: module-qualified, then add-in-qualified, then the bare
    /// macro name.
    /// </summary>
    private static readonly string[] Prefixes = { "JALLELIN_Retouch.ppam!KR_Retouch.", "JALLELIN_Retouch.ppam!", "" };

    private static string? _prefix;
    private static bool _addinOk;
    private static readonly BlockingCollection<Action> Queue = new();
    private static readonly Thread Worker = StartWorker();

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)] private static extern int CLSIDFromProgID(string progId, out Guid clsid);
    [DllImport("oleaut32.dll", PreserveSig = false)] private static extern void GetActiveObject(ref Guid clsid, nint reserved, [MarshalAs(UnmanagedType.IUnknown)] out object obj);

    private static Thread StartWorker()
    {
        var t = new Thread(() =>
        {
            // A job that throws is logged and the loop goes on. The thread is a background thread,
            // so it never keeps the process alive.
            foreach (var job in Queue.GetConsumingEnumerable())
                try { job(); } catch (Exception ex) { Log.W("worker: " + ex.Message); }
        })
        { IsBackground = true, Name = "JALLELIN Retouch - PowerPoint" };
        // The apartment has to be set before Start. Every COM call goes through this one STA
        // thread, so jobs run one at a time in the order they were queued.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return t;
    }

    /// <summary>Runs a function on the COM thread and hands back its answer.</summary>
    public static System.Threading.Tasks.Task<T> Do<T>(Func<T> f)
    {
        // Reading Worker makes sure the thread exists before a job is queued. Without a static
        // constructor, a static field's initialiser may run late.
        _ = Worker;
        // Continuations run asynchronously, so awaiting code never runs on the COM thread inside
        // SetResult.
        var tcs = new System.Threading.Tasks.TaskCompletionSource<T>(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
        Queue.Add(() =>
        {
            try { tcs.SetResult(f()); } catch (Exception e) { tcs.SetException(e); }
        });
        return tcs.Task;
    }

    private static object? App()
    {
        Guid clsid;
        // A non-zero answer means PowerPoint is not registered, so there is nothing to look up.
        // Without the COM libraries (Mono), the stand-in in stubs/PowerPoint takes PowerPoint's place.
        try { if (CLSIDFromProgID("PowerPoint.Application", out clsid) != 0) return null; }
        catch (DllNotFoundException) { return PowerPoint.Application.Running(); }
        // With PreserveSig off, a failed HRESULT arrives as a COMException, and that happens when
        // no PowerPoint is running.
        try { GetActiveObject(ref clsid, nint.Zero, out var o); return o; }
        catch (COMException) { return null; }
    }

    /// <summary>Calls a KR_ entry point by its macro name, whichever of the spellings PowerPoint will resolve.
    /// Answers start OK or ERR|.</summary>
    public static string Run(string fn, params string[] args)
    {
        var app = App();
        if (app == null) return "ERR|PowerPoint is not running.";
        // The spelling that last worked goes first, then the rest in Prefixes order, with no
        // spelling tried twice.
        var order = (_prefix == null ? Array.Empty<string>() : new[] { _prefix }).Concat(Prefixes.Where(p => p != _prefix));
        var last = "";
        foreach (var prefix in order)
        {
            try
            {
                var r = app.GetType().InvokeMember("Run", System.Reflection.BindingFlags.InvokeMethod, null, app,
                    new object[] { prefix + fn }.Concat(args.Cast<object>()).ToArray(),
                    System.Globalization.CultureInfo.InvariantCulture);
                var s = Convert.ToString(r, System.Globalization.CultureInfo.InvariantCulture) ?? "";
                if (s.StartsWith("OK", StringComparison.Ordinal) || s.StartsWith("ERR|", StringComparison.Ordinal))
                {
                    // A spelling is remembered only when it gives an answer in the agreed OK or
                    // ERR| form.
                    _prefix = prefix;
                    return s;
                }
                // An answer in neither form ends the search without trying further spellings, and
                // it is cut to 200 characters.
                return "ERR|PowerPoint gave an unexpected answer: " + s[..Math.Min(200, s.Length)];
            }
            catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException is COMException ce) { last = ce.Message; }
            catch (COMException ce) { last = ce.Message; }
        }
        Log.W(fn + " failed: " + last);
        return "ERR|The JALLELIN Retouch add-in is not loaded in PowerPoint. Run Install JALLELIN Retouch again, then restart PowerPoint.";
    }

    /// <summary>Answers null when the add-in PowerPoint is running is the one this app was built against, otherwise
    /// what is wrong, in words that can go in a message-box. A "dev" add-in is accepted too.</summary>
    public static string? AddinProblem()
    {
        // Only success is cached, so after a failed check the add-in is asked again next time.
        if (_addinOk) return null;
        var r = Run("KR_Version");
        if (r == "OK|" + AppVersion || r == "OK|dev") { _addinOk = true; return null; }
        if (r.StartsWith("OK|", StringComparison.Ordinal))
            return $"PowerPoint is still using JALLELIN Retouch {r[3..]}; this app is {AppVersion}. Save your work and restart PowerPoint.";
        return r.StartsWith("ERR|", StringComparison.Ordinal) ? r[4..] : r;
    }

    public static void Activate()
    {
        try
        {
            var app = App();
            app?.GetType().InvokeMember("Activate", System.Reflection.BindingFlags.InvokeMethod, null, app, null,
                System.Globalization.CultureInfo.InvariantCulture);
        }
        catch (Exception) { /* nothing is lost if PowerPoint cannot be brought forward */ }
    }

    /// <summary>Takes a named clipboard format's bytes, or null when the clipboard does not carry that format.</summary>
    public static byte[]? ClipBytes(string format)
    {
        try { return Clipboard.GetData(format) is MemoryStream ms ? ms.ToArray() : null; }
        catch (ExternalException) { return null; }
    }

    /// <summary>Reads a picture from the clipboard, in this order: an embedded PNG or JPEG; a picture file among the
    /// copied files; a bitmap, handed over as PNG.</summary>
    public static (byte[] data, string mime)? ClipPicture()
    {
        // PNG wins over JFIF, then copied files, then a bitmap. The first hit is returned.
        var png = ClipBytes("PNG"); if (png != null) return (png, "image/png");
        var jpg = ClipBytes("JFIF"); if (jpg != null) return (jpg, "image/jpeg");
        try
        {
            if (Clipboard.ContainsFileDropList())
                foreach (var f in Clipboard.GetFileDropList())
                    if (f != null && File.Exists(f) && Img.ForWeb(File.ReadAllBytes(f), Path.GetExtension(f)) is { } hit) return hit;
            if (Clipboard.GetImage() is { } img)
                using (img) using (var ms = new MemoryStream()) { img.Save(ms, System.Drawing.Imaging.ImageFormat.Png); return (ms.ToArray(), "image/png"); }
        }
        catch (ExternalException) { }
        return null;
    }

    /// <summary>Puts a picture on the clipboard as PNG or JPEG, with a bitmap of it alongside.</summary>
    public static void PutPicture(byte[] data, bool jpeg)
    {
        var obj = new DataObject();
        // The encoded bytes are offered only under their own format name. The Bitmap copy allows
        // conversion, so other applications can take it in other forms.
        obj.SetData(jpeg ? "JFIF" : "PNG", false, new MemoryStream(data));
        try { using var ms = new MemoryStream(data); using var img = Image.FromStream(ms); obj.SetData(DataFormats.Bitmap, true, new System.Drawing.Bitmap(img)); }
        catch (ArgumentException) { /* the bytes were already checked, so this does not normally happen */ }
        // The data stays on the clipboard after this process ends. A busy clipboard is retried 5
        // times, 100 ms apart.
        Clipboard.SetDataObject(obj, true, 5, 100);
    }

    /// <summary>Keeps what was on the clipboard so it can be put back as it was afterwards.</summary>
    public sealed class Snapshot
    {
        private readonly List<(string format, object data)> _items = new();

        public static Snapshot Take()
        {
            var s = new Snapshot();
            try
            {
                if (Clipboard.GetDataObject() is not { } d) return s;
                foreach (var format in d.GetFormats(false))
                    try
                    {
                        var data = d.GetData(format, false);
                        // Only streams, strings, images and string arrays are kept; formats
                        // holding any other type are not restored.
                        if (data is Stream or string or Image or string[]) s._items.Add((format, Copy(data)));
                    }
                    catch (Exception) { /* a format that cannot be read is dropped, not fatal */ }
            }
            catch (ExternalException) { /* another application holds the clipboard */ }
            return s;
        }

        /// <summary>Streams are copied from their start, so what is kept does not depend on the clipboard's own stream.</summary>
        private static object Copy(object? d) => d is Stream ms ? Snap(ms) : d!;

        private static object Snap(Stream ms)
        {
            var copy = new MemoryStream();
            // The position is reset so that a stream already read is still copied in full.
            ms.Position = 0;
            ms.CopyTo(copy);
            copy.Position = 0;
            return copy;
        }

        public void Restore()
        {
            try
            {
                // When nothing was kept, the clipboard is cleared rather than left holding the
                // grabbed picture.
                if (_items.Count == 0) { Clipboard.Clear(); return; }
                var d = new DataObject();
                foreach (var (format, data) in _items) d.SetData(format, false, data);
                Clipboard.SetDataObject(d, true, 5, 100);
            }
            catch (ExternalException) { /* another application holds the clipboard */ }
        }
    }
}
