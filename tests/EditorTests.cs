/*
 * Drives the editor windows on the UI thread as a user would: opening files, ticking layers,
 * saving, copying, closing and stepping between windows. The helpers start a host, open files into
 * it and flip a layer's tick. Each test then asserts on EditorForm.All, the window title, or what
 * reached the disk or the clipboard. A title that starts with "* " marks unsaved changes, and the
 * tests wait for it with Ui.Until before they go on.
 */
using EvraVio.Core;

namespace EvraVio.Tests;

/// <summary>The editor's commands: open, layers, save, copy, windows and closing.</summary>
public class EditorTests
{
    /// <summary>A host with editors open on <paramref name="files"/>, through Open…, in the order given.</summary>
    static List<EditorForm> Editors(params string[] files)
    {
        var e = Ui.Host();
        Ui.Run(() => e.Open(files));
        // The list is copied, so later closes do not change what the test holds.
        return Ui.Run(() => EditorForm.All.ToList());
    }

    /// <summary>
    /// Flips the tick of one layer row, which the editor takes as an edit.
    /// </summary>
    static void Toggle(EditorForm e, int layer) => Ui.Run(() =>
    {
        var list = Ui.Find<CheckedListBox>(e);
        list.SetItemChecked(layer, !list.GetItemChecked(layer));
    });

    [Fact]
    public void Open_fills_this_editor_then_opens_more_windows_and_tells_the_rest()
    {
        var d = Make.Dir();
        var e = Ui.Host();
        var told = Ui.Run(() =>
        {
            // Answer is set up before Open shows its message box; its timer then answers that box
            // from inside the modal loop.
            var t = Ui.Answer();
            e.Open(new[] { Make.Png(d, "a.png", 4, 3, 1, 2, 3), Make.File(d, "notes.txt", "x"u8.ToArray()), Make.Png(d, "b.png", 2, 2, 1, 2, 3) });
            return t();
        });
        // Only the failing file is named, and the two pictures still open.
        Assert.EndsWith("Some files could not be opened\n\nnotes.txt is not a picture JALLELIN Retouch can open.", told);
        Assert.Equal(new[] { "a.png", "b.png" }, Ui.Run(() => EditorForm.All.Select(x => x.Job!.Name).ToList()));
        // The first picture fills the calling editor, so it stays first in All.
        Assert.Same(e, EditorForm.All[0]);
    }

    [Fact]
    public void A_layer_hidden_in_the_list_stays_hidden_in_the_saved_psd()
    {
        var d = Make.Dir();
        var e = Editors(Make.File(d, "two.psd", Make.Psd()))[0];
        // In Make.Psd the background starts visible and the blue layer hidden; these two toggles
        // swap that.
        Toggle(e, 0);
        Toggle(e, 1);
        Ui.Until(() => e.Text.StartsWith("* "));
        // Pixel (1, 0) is blank: the background is hidden, and the blue layer's mask lets only
        // column 0 through.
        var shown = Ui.Run(() => ((Bitmap)Ui.Find<PictureBox>(e).Image!).GetPixel(1, 0).A);
        Assert.Equal(0, shown);
        var saved = Path.Combine(d, "saved.psd");
        Ui.Run(() => e.Save(saved, 3));
        // Saving clears the changed mark.
        Assert.False(e.Text.StartsWith("* "));
        var back = Psd.Read(File.ReadAllBytes(saved)).Layers!.Layers;
        // Visibility, the non-ASCII name, the blend and the mask's open left column all reach the
        // file.
        Assert.Equal(new[] { ("Back", false), ("Blue ÿ", true) }, back.Select(l => (l.Name, l.Visible)));
        Assert.Equal("multiply", back[1].Blend);
        Assert.Equal(255, back[1].Mask![0]);
    }

    [Fact]
    public void Save_as_jpeg_writes_a_jpeg_of_the_picture()
    {
        var d = Make.Dir();
        var e = Editors(Make.Png(d, "a.png", 5, 3, 200, 10, 10))[0];
        var jpg = Path.Combine(d, "a.jpg");
        Ui.Run(() => e.Save(jpg, 2));
        var b = File.ReadAllBytes(jpg);
        // FF D8 starts every JPEG, and the size shows the whole 5 x 3 picture was encoded.
        Assert.Equal(new byte[] { 0xFF, 0xD8 }, b.Take(2));
        Assert.Equal((5, 3), Img.Size(b));
    }

    [Fact]
    public void Copy_offers_a_jpeg_only_for_an_opaque_jpeg_picture()
    {
        var d = Make.Dir();
        var jpg = Make.File(d, "b.jpg", Img.Jpeg(Make.Rgba(6, 4, 0, 0, 200), 6, 4, 0.9));
        var es = Editors(jpg, Make.Png(d, "see.png", 6, 4, 0, 0, 200, 100));
        byte[]? Clip(EditorForm e, string format) => Ui.Run(() => { e.Copy(); return Ppt.ClipBytes(format); });
        // The opaque picture opened from a JPEG offers JFIF. The see-through PNG offers no JFIF,
        // but its PNG keeps the alpha of 100.
        Assert.Equal((6, 4), Img.Size(Clip(es[0], "JFIF")!));
        Assert.Null(Clip(es[1], "JFIF"));
        Assert.Equal(100, Img.Decode(Clip(es[1], "PNG")!)!.Value.rgba[3]);
    }

    [Fact]
    public void A_changed_editor_asks_before_closing_and_the_last_one_ends_the_host()
    {
        var d = Make.Dir();
        var e = Editors(Make.Png(d, "a.png", 4, 3, 1, 2, 3))[0];
        var host = AppHost.Main!;
        Toggle(e, 0);
        Ui.Until(() => e.Text.StartsWith("* "));
        // Answering No cancels the close, so the editor stays in All.
        var asked = Ui.Run(() => { var t = Ui.Answer(DialogResult.No); e.Close(); return t(); });
        Assert.Equal("JALLELIN Retouch|a.png has changes. Drop them and close?", asked);
        Assert.Contains(e, EditorForm.All);
        // Yes closes it. Being the last editor, its host is disposed afterwards, hence the wait.
        Ui.Run(() => { Ui.Answer(DialogResult.Yes); e.Close(); });
        Assert.Empty(EditorForm.All);
        Ui.Until(() => host.IsDisposed);
    }

    [Fact]
    public void Close_all_closes_nothing_on_one_refusal_and_keeps_this_window_emptied()
    {
        var d = Make.Dir();
        var es = Editors(Make.Png(d, "a.png", 2, 2, 1, 2, 3), Make.Png(d, "b.png", 2, 2, 1, 2, 3), Make.Png(d, "c.png", 2, 2, 1, 2, 3));
        Toggle(es[2], 0);
        Ui.Until(() => es[2].Text.StartsWith("* "));
        // Only c.png has changes, and refusing to drop them leaves all three open.
        Ui.Run(() => { Ui.Answer(DialogResult.No); return AppHost.Main!.CloseAll(es[1]); });
        Assert.Equal(es, EditorForm.All);
        // Accepting closes the other two, while the window CloseAll was called from stays open,
        // emptied.
        Ui.Run(() => { Ui.Answer(DialogResult.Yes); return AppHost.Main!.CloseAll(es[1]); });
        Assert.Equal(new[] { es[1] }, EditorForm.All);
        Assert.True(es[1].IsEmpty);
    }

    [Fact]
    public void Next_and_previous_window_wrap_around()
    {
        var d = Make.Dir();
        var es = Editors(Make.Png(d, "a.png", 2, 2, 1, 2, 3), Make.Png(d, "b.png", 2, 2, 1, 2, 3), Make.Png(d, "c.png", 2, 2, 1, 2, 3));
        // Only the window stepped to is brought back into sight.
        bool Step(int from, int to, int by) => Ui.Run(() =>
        {
            es.ForEach(e => e.Hide());
            AppHost.Main!.Cycle(es[from], by);
            return es.Select(e => e.Visible).SequenceEqual(es.Select(e => e == es[to]));
        });
        // From the first window, -1 wraps to the last; from the last, +1 wraps to the first.
        Assert.True(Step(0, 2, -1));
        Assert.True(Step(2, 0, 1));
        Assert.True(Step(0, 1, 1));
    }
}
