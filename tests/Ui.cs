using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvraVio.Tests;

/// <summary>The one Windows Forms thread the tests' forms live on, as the program's own UI thread; and a
/// data folder of the tests' own, so that no test touches the user's.</summary>
internal static class Ui
{
    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Make.Dir());

    static readonly SynchronizationContext Ctx = Start();

    static SynchronizationContext Start()
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var t = new Thread(() =>
        {
            var c = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(c);
            ready.SetResult(c);
            Application.Run();
        }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return ready.Task.Result;
    }

    /// <summary>Runs <paramref name="f"/> on the UI thread and waits for it, its awaits included.</summary>
    public static T Run<T>(Func<Task<T>> f)
    {
        var tcs = new TaskCompletionSource<T>();
        Ctx.Post(async _ =>
        {
            try { tcs.SetResult(await f()); } catch (Exception e) { tcs.SetException(e); }
        }, null);
        if (!tcs.Task.Wait(60_000)) throw new TimeoutException();
        return tcs.Task.GetAwaiter().GetResult();
    }

    public static void Run(Func<Task> f) => Run(async () => { await f(); return 0; });
    public static T Run<T>(Func<T> f) => Run(() => Task.FromResult(f()));
    public static void Run(Action a) => Run(() => { a(); return 0; });

    /// <summary>Waits until <paramref name="done"/> holds on the UI thread.</summary>
    public static void Until(Func<bool> done)
    {
        for (var t = 0; !Run(done); t += 50)
        {
            if (t > 30_000) throw new TimeoutException();
            Thread.Sleep(50);
        }
    }

    /// <summary>A new host started as the program starts it, with no editor left from an earlier test; answers
    /// the editor it opened.</summary>
    public static EditorForm Host()
    {
        Run(() =>
        {
            foreach (var e in EditorForm.All.ToList()) e.CloseNow();
            new AppHost().Show();
        });
        Until(() => EditorForm.All.Count == 1);
        return Run(() => EditorForm.All[0]);
    }

    /// <summary>Answers the next message box with <paramref name="answer"/>; the function says its title and
    /// text once it was asked.</summary>
    public static Func<string> Answer(DialogResult answer = DialogResult.OK)
    {
        var text = "";
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").Take(1).ToList())
            {
                timer.Stop();
                text = f.Text + "|" + f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(f);
                f.DialogResult = answer;
            }
        };
        timer.Start();
        return () => text;
    }

    public static T Find<T>(Control c) where T : Control =>
        c as T ?? c.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(x => x != null)!;
}

/// <summary>Files and pixels for the tests.</summary>
internal static class Make
{
    public static string Dir()
    {
        var d = Path.Combine(Path.GetTempPath(), "evravio-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>A w x h canvas of one colour, with its top-left pixel set apart when <paramref name="corner"/> is given.</summary>
    public static byte[] Rgba(int w, int h, byte r, byte g, byte b, byte a = 255, byte[]? corner = null)
    {
        var px = new byte[w * h * 4];
        for (var i = 0; i < px.Length; i += 4) (px[i], px[i + 1], px[i + 2], px[i + 3]) = (r, g, b, a);
        corner?.CopyTo(px, 0);
        return px;
    }

    public static string File(string dir, string name, byte[] data)
    {
        var p = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(p)!);
        System.IO.File.WriteAllBytes(p, data);
        return p;
    }

    public static string Png(string dir, string name, int w, int h, byte r, byte g, byte b, byte a = 255) =>
        File(dir, name, Img.Png(Rgba(w, h, r, g, b, a), w, h));

    /// <summary>A two-layer Photoshop file: an opaque red background, and a hidden half-see-through blue layer
    /// with a mask that lets only its left column through.</summary>
    public static byte[] Psd(int w = 4, int h = 3)
    {
        var mask = new byte[w * h];
        for (var i = 0; i < mask.Length; i++) mask[i] = (byte)(i % w == 0 ? 255 : 0);
        var layers = new[]
        {
            new Core.Psd.Layer { Name = "Back", Rgba = Rgba(w, h, 255, 0, 0) },
            new Core.Psd.Layer { Name = "Blue ÿ", Rgba = Rgba(w, h, 0, 0, 255), Visible = false, Opacity = 0.5, Blend = "multiply", Mask = mask },
        };
        return Core.Psd.Write(w, h, layers, Core.Psd.Composite(layers, w, h));
    }

    /// <summary>A PDF of two pages, the first 200 x 100 points with its left half red.</summary>
    public static byte[] Pdf() => System.Text.Encoding.ASCII.GetBytes(
        "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R 5 0 R]/Count 2>>endobj\n"
        + "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 200 100]/Contents 4 0 R>>endobj\n"
        + "4 0 obj<</Length 24>>stream\n1 0 0 rg 0 0 100 100 re f\nendstream endobj\n"
        + "5 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 50 50]>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n");
}
