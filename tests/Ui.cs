using System.Runtime.CompilerServices;

namespace EvraVio.Tests;

/// <summary>The one Windows Forms thread the tests' forms live on, as the program's own UI thread; and a
/// data folder of the tests' own, so that no test touches the user's.</summary>
internal static class Ui
{
    [ModuleInitializer]
    internal static void Init()
    {
        var d = Path.Combine(Path.GetTempPath(), "evravio-tests-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", d);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", d);
    }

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

    /// <summary>Runs <paramref name="f"/> on the UI thread and waits for it, the UI thread's await included.</summary>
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

    /// <summary>Answers the next message box with <paramref name="answer"/>, and says what it asked.</summary>
    public static Func<string> Answer(DialogResult answer)
    {
        var text = "";
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            foreach (var f in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").Take(1).ToList())
                {
                    timer.Stop();
                    text = f.Text + "|" + string.Join("|", f.Controls.Cast<Control>().Select(c => c.Text));
                    f.DialogResult = answer;
                }
        };
        timer.Start();
        return () => text;
    }
}
