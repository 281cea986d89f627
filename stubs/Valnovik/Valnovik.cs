// Stand-in for the maker's common library (Valnovik.Common): only the members the program calls,
// written from how it calls them.
using System.IO.Pipes;

namespace Valnovik.Common;

internal sealed record ProductInfo(string DisplayName, string Name, string Id, string Version);

internal static class ValnovikApp
{
    /// <summary>Runs <paramref name="create"/>'s form as the one instance of the product; a later start pokes the
    /// running one, which calls <paramref name="another"/> on its UI thread, and ends with 0.</summary>
    public static int Run(ProductInfo product, string[] args, Func<Form> create, Action<Form> another)
    {
        try
        {
            using var c = new NamedPipeClientStream(".", product.Id, PipeDirection.Out);
            c.Connect(300);
            using var w = new StreamWriter(c);
            w.WriteLine("another " + string.Join(" ", args));
            Console.WriteLine(product.DisplayName + " is already running; the request went to it.");
            return 0;
        }
        catch (Exception e) when (e is TimeoutException or IOException) { }

        Application.EnableVisualStyles();
        var form = create();
        new Thread(() => Listen(product.Id, form, another)) { IsBackground = true, Name = product.Name + " - pipe" }.Start();
        Application.Run(form);
        return 0;
    }

    static void Listen(string name, Form form, Action<Form> another)
    {
        while (true)
        {
            try
            {
                using var s = new NamedPipeServerStream(name, PipeDirection.In, 1);
                s.WaitForConnection();
                new StreamReader(s).ReadToEnd();
                // Before its handle exists the form has not started, and it takes the requests then.
                if (form.IsHandleCreated) form.BeginInvoke(() => another(form));
            }
            catch (IOException) { Thread.Sleep(200); }
            catch (ObjectDisposedException) { return; }
            catch (InvalidOperationException) { return; }
        }
    }
}

internal static class ValnovikDialogs
{
    public static void Note(IWin32Window? owner, string title, string heading, string text, TaskDialogIcon icon) =>
        MessageBox.Show(owner, heading + "\n\n" + text, title, MessageBoxButtons.OK, icon switch
        {
            TaskDialogIcon.Error => MessageBoxIcon.Error,
            TaskDialogIcon.Warning => MessageBoxIcon.Warning,
            TaskDialogIcon.Information => MessageBoxIcon.Information,
            _ => MessageBoxIcon.None,
        });
}
