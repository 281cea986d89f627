/*
 * Runs the invisible host window that turns request files into editor windows and decides which
 * window each opened job goes into. The first time the host is shown, it posts a single callback
 * that drains the Requests folder, makes sure at least one editor exists and starts pruning old
 * projects in the background. Each request is either a file path or an evravio URI, and each is
 * routed to an existing editor, an empty editor or a new one. The host also handles editor-wide
 * actions: cycling between editors, closing them all and closing itself once none are left.
 */
using System.IO;
using System.Web;
using Valnovik.Common;

namespace EvraVio;

/// <summary>One hidden window per process. Requests waiting in the Requests folder
/// are taken when it is first shown.</summary>
internal sealed class AppHost : Form
{
    /// <summary>
    /// Set by the constructor, so it refers to the most recently constructed host.
    /// </summary>
    public static AppHost? Main { get; private set; }

    /// <summary>
    /// Ensures the startup callback is posted only once, however often visibility is requested.
    /// </summary>
    bool _started;

    public AppHost()
    {
        Main = this;
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.None;
        Opacity = 0;
        Size = new(1, 1);
    }

    protected override void SetVisibleCore(bool value)
    {
        // A handle must exist before BeginInvoke below can post to this window.
        if (!IsHandleCreated)
            CreateHandle();

        // The base call always receives false, so the window never actually appears, even when
        // asked to.
        base.SetVisibleCore(false);

        if (value && !_started)
        {
            _started = true;
            BeginInvoke(() =>
            {
                TakeRequests();
                if (EditorForm.All.Count == 0)
                    new EditorForm(null).Show();
                PruneProjects();
            });
        }
    }

    public void TakeRequests()
    {
        string[] files;
        try
        {
            // Ordinal sorting gives the request files a fixed processing order.
            files = Directory.Exists(Paths.Requests)
                ? Directory.GetFiles(Paths.Requests, "*.txt").OrderBy(f => f, StringComparer.Ordinal).ToArray()
                : [];
        }
        catch (IOException)
        {
            files = [];
        }

        var any = false;
        foreach (var f in files)
        {
            string url;
            try
            {
                url = File.ReadAllText(f).Trim();
                // Deleting the file right after reading it means each request is handled once; if
                // the read or the delete fails, that file is skipped and left in place.
                File.Delete(f);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                continue;
            }
            any = true;
            Route(url);
        }

        // When no request was taken, the last editor, or a new one, is brought to the front
        // instead.
        if (!any)
            (EditorForm.All.LastOrDefault() ?? new EditorForm(null)).Front();
    }

    void Route(string url)
    {
        if (url.Length > 0 && File.Exists(url))
        {
            var (n, bad) = OpenFiles([url], null);
            if (bad.Count > 0)
                Tell(bad);
            return;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) || !u.Scheme.Equals("evravio", StringComparison.OrdinalIgnoreCase))
            return;

        var q = HttpUtility.ParseQueryString(u.Query);
        string Q(string k) => q[k] ?? "";

        if (u.Host.Equals("edit", StringComparison.OrdinalIgnoreCase))
        {
            // Pres, slide and shape identify the job, so a repeat request focuses the matching
            // editor rather than opening a duplicate.
            var key = $"{Q("pres")}|{Q("slide")}|{Q("shape")}";
            if (EditorForm.All.FirstOrDefault(e => e.Job?.Key == key) is { } have)
            {
                have.Front();
                have.StartWith(Q("tool"));
                return;
            }
            var j = new Job
            {
                Pres = Q("pres"), Slide = Q("slide"), Shape = Q("shape"),
                Tool = Q("tool") == "edit" ? "" : Q("tool")
            };
            Open(j, null);
        }
        else
        {
            (EditorForm.All.LastOrDefault() ?? new EditorForm(null)).Front();
        }
    }

    public void Open(Job? j, EditorForm? except)
    {
        // Reuses the first empty editor other than except, and creates a new window only when none
        // qualifies.
        var spare = EditorForm.All.FirstOrDefault(e => e.IsEmpty && e != except);
        if (spare != null)
            spare.LoadJob(j);
        else
            new EditorForm(j).Show();
    }

    /// <summary>Fills <paramref name="into"/> if it's empty, adds each opened file to
    /// the recent list and says how many opened.</summary>
    public (int n, List<string> bad) OpenFiles(IEnumerable<string> paths, EditorForm? into)
    {
        var n = 0;
        var bad = new List<string>();
        var seat = into;
        foreach (var p in paths)
        {
            var (j, err) = Job.File(p);
            if (j is null)
            {
                bad.Add(err ?? Path.GetFileName(p));
                continue;
            }
            Recent.Add(p);
            // Only the first successful file may fill an empty editor: into is preferred, then any
            // empty one, and every later file gets its own window.
            if (n == 0 && seat?.IsEmpty == true)
                seat.LoadJob(j);
            else if (n == 0 && EditorForm.All.FirstOrDefault(e => e.IsEmpty) is { } e0)
                e0.LoadJob(j);
            else
                new EditorForm(j).Show();
            n++;
        }
        return (n, bad);
    }

    internal void Tell(List<string> bad) => ValnovikDialogs.Note(EditorForm.All.LastOrDefault() as IWin32Window ?? this,
        Program.Product.DisplayName, "Some files could not be opened",
        string.Join("\n", bad), TaskDialogIcon.Warning);

    public void Cycle(EditorForm from, int d)
    {
        var all = EditorForm.All;
        if (all.Count < 2) return;
        var i = all.IndexOf(from);
        // The double modulo keeps the index non-negative; with 3 editors, i = 0 and d = -1 gives
        // (-1 + 3) % 3 = 2, the last editor.
        all[((i + d) % all.Count + all.Count) % all.Count].Front();
    }

    public async Task CloseAll(EditorForm keep)
    {
        // Every editor is asked first, so a single refusal returns before any window closes;
        // ToList copies the set because closing editors changes All.
        foreach (var e in EditorForm.All.ToList())
        {
            if (!await e.ConfirmClose("close")) return;
        }
        foreach (var e in EditorForm.All.ToList())
            if (e != keep) e.CloseNow();
        keep.LoadJobNone();
    }

    public void EditorClosed()
    {
        // Posting the Close defers it until the current message finishes.
        if (EditorForm.All.Count == 0)
            BeginInvoke(Close);
    }

    /// <summary>Deletes project folders whose manifest is more than six months old.</summary>
    static void PruneProjects() => Task.Run(() =>
    {
        try
        {
            if (!Directory.Exists(Paths.Projects)) return;
            // 183 days is the cutoff; any IO or access error ends the whole sweep silently.
            var cut = DateTime.Now.AddDays(-183);
            foreach (var d in Directory.GetDirectories(Paths.Projects))
            {
                var m = Path.Combine(d, "manifest.json");
                if (File.Exists(m) && File.GetLastWriteTime(m) < cut)
                    Directory.Delete(d, true);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    });
}
