using System.IO;
using System.Text.Json;
using EvraVio.Core;
using Valnovik.Common;

namespace EvraVio;

/// <summary>One editor window: a picture with its layers, or, with no job, the start view with the recent
/// files.</summary>
internal sealed class EditorForm : Form
{
    /// <summary>Open editors, oldest first.</summary>
    public static readonly List<EditorForm> All = new();

    /// <summary>The host name the addresses in Job.Web are made with; Serve answers them.</summary>
    const string Host = "evravio.app";
    const double Quality = 0.92;

    public Job? Job { get; private set; }
    public bool IsEmpty => Job == null;

    List<Psd.Layer> _layers = new();
    int _w, _h;
    bool _changed, _force, _filling;
    string _where = "", _note = "";

    readonly Panel _start = new() { Dock = DockStyle.Fill };
    readonly ListView _recent = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false };
    readonly Panel _edit = new() { Dock = DockStyle.Fill };
    readonly PictureBox _pic = new() { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
    readonly CheckedListBox _list = new() { Dock = DockStyle.Right, Width = 220, CheckOnClick = true };
    readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 40 };
    readonly ToolStripMenuItem _save, _copy, _apply;

    public EditorForm(Job? job)
    {
        Size = new(1000, 700);
        var menu = new MenuStrip();
        ToolStripMenuItem Item(string text, Keys keys, Action a) => new(text, null, (_, _) => a()) { ShortcutKeys = keys };
        var file = new ToolStripMenuItem("&File");
        file.DropDownItems.AddRange(new ToolStripItem[]
        {
            Item("&Open…", Keys.Control | Keys.O, OpenDialog),
            _save = Item("Save &as…", Keys.Control | Keys.Shift | Keys.S, SaveDialog),
            _apply = Item("&Apply to the slide", Keys.Control | Keys.Enter, () => _ = Apply()),
            new ToolStripSeparator(),
            Item("Close a&ll", Keys.None, () => _ = AppHost.Main!.CloseAll(this)),
            Item("&Close", Keys.Control | Keys.W, Close),
        });
        var edit = new ToolStripMenuItem("&Edit");
        edit.DropDownItems.Add(_copy = Item("&Copy", Keys.Control | Keys.C, Copy));
        var window = new ToolStripMenuItem("&Window");
        // Ctrl+Tab is taken in ProcessCmdKey: a menu shortcut does not see Tab.
        window.DropDownItems.Add(new ToolStripMenuItem("&Next window", null, (_, _) => AppHost.Main!.Cycle(this, 1)) { ShortcutKeyDisplayString = "Ctrl+Tab" });
        window.DropDownItems.Add(new ToolStripMenuItem("&Previous window", null, (_, _) => AppHost.Main!.Cycle(this, -1)) { ShortcutKeyDisplayString = "Ctrl+Shift+Tab" });
        menu.Items.AddRange(new ToolStripItem[] { file, edit, window });

        _recent.Columns.Add("Recent files", 300);
        _recent.Columns.Add("Folder", 300);
        _recent.ItemActivate += (_, _) => { if (_recent.SelectedItems.Count > 0) Open([(string)_recent.SelectedItems[0].Tag]); };
        var clear = new Button { Text = "Clear the list", Dock = DockStyle.Bottom, Height = 30 };
        clear.Click += (_, _) => { Recent.Clear(); LoadJobNone(); };
        _start.Controls.AddRange(new Control[] { _recent, clear });

        _list.ItemCheck += (_, e) =>
        {
            if (_filling) return;
            _layers[e.Index].Visible = e.NewValue == CheckState.Checked;
            // ItemCheck comes before the box changes; the picture is drawn once it has.
            BeginInvoke(() => { Draw(); Mark(true); });
        };
        _edit.Controls.AddRange(new Control[] { _pic, _list, _status });
        Controls.AddRange(new Control[] { _edit, _start, menu });
        MainMenuStrip = menu;

        // Files dropped anywhere on the window open as Open… opens them.
        foreach (var c in new Control[] { this, _pic, _list, _recent })
        {
            c.AllowDrop = true;
            c.DragEnter += (_, e) => e.Effect = e.Data!.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            c.DragDrop += (_, e) => { if (e.Data!.GetData(DataFormats.FileDrop) is string[] f) Open(f); };
        }

        All.Add(this);
        LoadJob(job);
    }

    public void Front()
    {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }

    public void StartWith(string tool)
    {
        if (Job == null) return;
        Job.Tool = tool == "edit" ? "" : tool;
        Status();
    }

    /// <summary>Shows the job; a PowerPoint job is taken from its slide first, and when that fails the editor
    /// keeps what it had.</summary>
    public void LoadJob(Job? j)
    {
        if (j == null) { LoadJobNone(); return; }
        if (j.Mode == "ppt" && j.Image.Length == 0)
        {
            // The grab hands the picture over on the clipboard. Under Mono the X11 clipboard is not safe
            // while this thread reads X events at the same time, so this thread waits for it unpumped.
            var why = Ppt.Do(j.Grab).GetAwaiter().GetResult();
            if (why != null)
            {
                ValnovikDialogs.Note(this, Program.Product.DisplayName, "The picture could not be taken from PowerPoint", why, TaskDialogIcon.Warning);
                if (Job == null) LoadJobNone();
                return;
            }
        }
        // The view is built from what the editor page would be told, as it would read it.
        var web = JsonSerializer.SerializeToElement(j.Web(Host));
        Job = j;
        _where = S(web, "where") ?? "";
        _note = S(web, "note") ?? "";
        List<Psd.Layer>? layers = null;
        // Layers saved with the slide's picture win over a Photoshop file's; with neither, the picture is one layer.
        foreach (var k in new[] { "project", "psd" })
            if (layers == null && web.TryGetProperty(k, out var p))
                layers = Layers(p.GetProperty("manifest"), S(p, "base") ?? "");
        if (layers == null)
        {
            var d = Serve(S(web, "image") ?? "") is { } b ? Img.Decode(b) : null;
            layers = d == null ? new() : new() { new Psd.Layer { Name = j.Name, Rgba = d.Value.rgba } };
            (_w, _h) = d == null ? (0, 0) : (d.Value.w, d.Value.h);
        }
        _layers = layers;
        _filling = true;
        _list.Items.Clear();
        foreach (var l in _layers) _list.Items.Add(l.Name, l.Visible);
        _filling = false;
        _apply.Visible = j.Mode == "ppt";
        _save.Enabled = _copy.Enabled = _apply.Enabled = _layers.Count > 0;
        _start.Visible = false;
        _edit.Visible = true;
        Draw();
        Status();
        Mark(false);
    }

    public void LoadJobNone()
    {
        Job = null;
        _layers = new();
        _recent.Items.Clear();
        foreach (var r in Recent.Web())
            _recent.Items.Add(new ListViewItem(new[] { (string)r["name"]!, (string)r["dir"]! }) { Tag = r["path"] });
        _save.Enabled = _copy.Enabled = _apply.Visible = false;
        _edit.Visible = false;
        _start.Visible = true;
        Mark(false);
    }

    /// <summary>The layers a manifest lists, read from where <paramref name="root"/> serves them; null when one
    /// of them cannot be read.</summary>
    List<Psd.Layer>? Layers(JsonElement m, string root)
    {
        int w = m.GetProperty("w").GetInt32(), h = m.GetProperty("h").GetInt32();
        var list = new List<Psd.Layer>();
        foreach (var e in m.GetProperty("layers").EnumerateArray())
        {
            bool On(string k) => !(e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.False);
            if (S(e, "file") is not { } f || Serve(root + f) is not { } b || Img.Rgba(b, w, h) is not { } px) return null;
            var l = new Psd.Layer
            {
                Name = S(e, "name") ?? "Layer", Visible = On("visible"), Blend = S(e, "blend") ?? "source-over", Rgba = px,
                Opacity = e.TryGetProperty("opacity", out var o) ? o.GetDouble() : 1,
            };
            if (S(e, "mask") is { } mk && Serve(root + mk) is { } mb && Img.Rgba(mb, w, h) is { } mp)
            {
                l.Mask = Psd.Grey(mp, w, h);
                l.MaskOn = On("maskOn");
            }
            list.Add(l);
        }
        (_w, _h) = (w, h);
        return list;
    }

    /// <summary>The string under <paramref name="k"/>, or null.</summary>
    static string? S(JsonElement e, string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>What the page's host would answer at an address that Job.Web gave, or null.</summary>
    byte[]? Serve(string url)
    {
        var p = Uri.UnescapeDataString(new Uri(url).AbsolutePath.TrimStart('/'));
        var i = p.IndexOf('/');
        var (kind, name) = i < 0 ? (p, "") : (p[..i], p[(i + 1)..]);
        if (kind == "job" && name == "image") return Job!.Image;
        if (kind == "psd") return Job!.PsdFiles.GetValueOrDefault(name);
        if (kind != "project" || Paths.Safe(name) is not { } n || Job!.ProjectID is not { } id) return null;
        var f = Path.Combine(Paths.Projects, id, n);
        return File.Exists(f) ? File.ReadAllBytes(f) : null;
    }

    byte[] Composite() => Psd.Composite(_layers, _w, _h);

    void Draw()
    {
        var old = _pic.Image;
        _pic.Image = _layers.Count == 0 ? null : new Bitmap(new MemoryStream(Img.Png(Composite(), _w, _h)));
        old?.Dispose();
    }

    void Status() => _status.Text = string.Join("\n", new[] { _where, _note, Job?.Tool is { Length: > 0 } t ? "Tool: " + t : "" }.Where(s => s.Length > 0));

    void Mark(bool changed)
    {
        _changed = changed;
        Text = (changed ? "* " : "") + (Job?.Name is { } n ? n + " - " : "") + Program.Product.DisplayName;
    }

    void Tell(string heading, string text) => ValnovikDialogs.Note(this, Program.Product.DisplayName, heading, text, TaskDialogIcon.Warning);

    // ------------------------------------------------------------------ commands

    void OpenDialog()
    {
        using var d = new OpenFileDialog { Multiselect = true, Filter = "Pictures|*.png;*.jpg;*.jpeg;*.gif;*.bmp;*.webp;*.tif;*.tiff;*.psd;*.pdf;*.ai;*.svg|All files|*.*" };
        if (d.ShowDialog(this) == DialogResult.OK) Open(d.FileNames);
    }

    internal void Open(IEnumerable<string> paths)
    {
        var (_, bad) = AppHost.Main!.OpenFiles(paths, this);
        if (bad.Count > 0) AppHost.Main.Tell(bad);
    }

    void SaveDialog()
    {
        using var d = new SaveFileDialog { Filter = "PNG picture|*.png|JPEG picture|*.jpg|Photoshop file|*.psd", FileName = Path.GetFileNameWithoutExtension(Job!.Name) };
        if (d.ShowDialog(this) == DialogResult.OK) Save(d.FileName, d.FilterIndex);
    }

    /// <summary>Saves as the type chosen in the save dialog: 1 PNG, 2 JPEG, 3 a Photoshop file with the layers.</summary>
    internal void Save(string path, int type)
    {
        var px = Composite();
        try { File.WriteAllBytes(path, type switch { 2 => Img.Jpeg(px, _w, _h, Quality), 3 => Psd.Write(_w, _h, _layers, px), _ => Img.Png(px, _w, _h) }); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Tell("The picture could not be saved", e.Message); return; }
        Mark(false);
    }

    /// <summary>The picture onto the clipboard: a JPEG where it came as one and nothing in it is see-through.</summary>
    internal void Copy()
    {
        var px = Composite();
        var jpeg = Img.Opaque(px) && Job!.Mime == "image/jpeg";
        Ppt.PutPicture(jpeg ? Img.Jpeg(px, _w, _h, Quality) : Img.Png(px, _w, _h), jpeg);
    }

    /// <summary>Puts the picture back on its slide, with its layers kept in the project folder so that the next
    /// grab of the same picture brings them back.</summary>
    internal async Task Apply()
    {
        if (Job is not { Mode: "ppt" } j || _layers.Count == 0) return;
        // No picture is staged for an add-in of another version.
        if (await Ppt.Do(Ppt.AddinProblem) is { } problem) { Tell("The picture could not be applied", problem); return; }
        var px = Composite();
        var jpeg = Img.Opaque(px) && j.OrigExt is "jpg" or "jpeg";
        var bytes = jpeg ? Img.Jpeg(px, _w, _h, Quality) : Img.Png(px, _w, _h);
        var id = j.ProjectID ?? Guid.NewGuid().ToString("N");
        string staged;
        try
        {
            Directory.CreateDirectory(Paths.Stage);
            staged = Path.Combine(Paths.Stage, $"{id}-{DateTime.UtcNow.Ticks}.{(jpeg ? "jpg" : "png")}");
            File.WriteAllBytes(staged, bytes);
            var dir = Path.Combine(Paths.Projects, id);
            Directory.CreateDirectory(dir);
            var files = new Dictionary<string, byte[]>();
            var entries = _layers.Select((l, i) => Job.Entry(l, i, _w, _h, files)).ToList();
            foreach (var f in files) File.WriteAllBytes(Path.Combine(dir, f.Key), f.Value);
            // The picture as it came from the slide is kept once, before any edit was applied over it.
            var original = Path.Combine(dir, "original.png");
            if (!File.Exists(original) && Img.Decode(j.Image) is { } o) File.WriteAllBytes(original, Img.Png(o.rgba, o.w, o.h));
            File.WriteAllText(Path.Combine(dir, "manifest.json"), JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["v"] = 1, ["w"] = _w, ["h"] = _h, ["layers"] = entries, ["applied"] = Job.Sha(bytes),
            }));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Tell("The picture could not be applied", e.Message); return; }
        var r = await Ppt.Do(() => Ppt.Run("KR_Apply", j.Pres, j.Slide, j.Shape, staged, id));
        if (!r.StartsWith("OK", StringComparison.Ordinal)) { Tell("The picture could not be applied", r.StartsWith("ERR|", StringComparison.Ordinal) ? r[4..] : r); return; }
        j.ProjectID = id;
        Mark(false);
        Ppt.Activate();
    }

    // ------------------------------------------------------------------ closing

    /// <summary>True when nothing changed, or when the changes may be dropped.</summary>
    public Task<bool> ConfirmClose(string why) => Task.FromResult(!_changed || MessageBox.Show(this,
        $"{Job?.Name} has changes. Drop them and {why}?", Program.Product.DisplayName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes);

    public void CloseNow()
    {
        _force = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // ConfirmClose asks with a modal question, so its answer is there at once.
        if (!_force && !ConfirmClose("close").Result) e.Cancel = true;
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        All.Remove(this);
        AppHost.Main?.EditorClosed();
        base.OnFormClosed(e);
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keys)
    {
        if ((keys & ~Keys.Shift) == (Keys.Control | Keys.Tab))
        {
            AppHost.Main!.Cycle(this, (keys & Keys.Shift) != 0 ? -1 : 1);
            return true;
        }
        return base.ProcessCmdKey(ref msg, keys);
    }
}
