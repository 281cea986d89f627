using System.Text.Json;

namespace EvraVio.Tests;

/// <summary>Pictures taken from PowerPoint slides through evravio:// links, and applied back.</summary>
public class PptTests
{
    const string Link = "evravio://edit?pres=Deck&slide=1&shape=2";

    /// <summary>A deck folder "Deck" whose slide 1 holds picture 2, and the setting that points PowerPoint at it.</summary>
    static string Deck(string file = "2.png", byte[]? data = null)
    {
        var deck = Path.Combine(Make.Dir(), "Deck");
        Make.File(deck, "1/" + file, data ?? Img.Png(Make.Rgba(4, 3, 0, 160, 0), 4, 3));
        Environment.SetEnvironmentVariable("POWERPOINT_DECK", deck);
        return deck;
    }

    /// <summary>What a start on <paramref name="link"/> does while the host runs; the editor of the slide's picture.</summary>
    static EditorForm Follow(string link)
    {
        Program.Request(link);
        Ui.Run(() => AppHost.Main!.TakeRequests());
        Ui.Until(() => EditorForm.All.Any(e => e.Job?.Key == "Deck|1|2"));
        return Ui.Run(() => EditorForm.All.Single(e => e.Job?.Key == "Deck|1|2"));
    }

    /// <summary>The layer list, each name after + when ticked and - when not, then the status line.</summary>
    static string View(EditorForm e) => Ui.Run(() =>
    {
        var list = Ui.Find<CheckedListBox>(e);
        return string.Concat(list.Items.Cast<string>().Select((n, i) => (list.GetItemChecked(i) ? "+" : "-") + n + "|")) + Ui.Find<Label>(e).Text;
    });

    [Fact]
    public void A_link_opens_the_slides_picture_and_again_brings_that_editor_forward()
    {
        Deck();
        Ui.Host();
        var e = Follow(Link);
        Assert.Equal("+Picture 2|Slide 1 of Deck", View(e));
        Assert.Equal(Color.FromArgb(255, 0, 160, 0), Ui.Run(() => ((Bitmap)Ui.Find<PictureBox>(e).Image!).GetPixel(3, 2)));

        Ui.Run(() => e.Hide());
        Assert.Same(e, Follow(Link + "&tool=crop"));
        Assert.Single(EditorForm.All);
        Assert.True(e.Visible);
        Assert.Equal("+Picture 2|Slide 1 of Deck\nTool: crop", View(e));
    }

    [Fact]
    public void Apply_puts_the_picture_back_and_the_next_grab_brings_its_layers_back()
    {
        var deck = Deck("2.jpg", Img.Jpeg(Make.Rgba(4, 3, 200, 0, 0), 4, 3, 0.9));
        Ui.Host();
        var e = Follow(Link);
        // Opaque, and a JPEG on the slide: it goes back as a JPEG.
        Ui.Run(() => e.Apply());
        var id = File.ReadAllText(Path.Combine(deck, "1/2.project"));
        var project = Path.Combine(Paths.Projects, id);
        Assert.True(File.Exists(Path.Combine(project, "original.png")));
        Assert.Equal(Job.Sha(File.ReadAllBytes(Path.Combine(deck, "1/2.jpg"))), Manifest(project).GetProperty("applied").GetString());

        Ui.Run(() => Ui.Find<CheckedListBox>(e).SetItemChecked(0, false));
        Ui.Until(() => e.Text.StartsWith("* "));
        Ui.Run(() => e.Apply());
        Assert.False(e.Text.StartsWith("* "));
        Assert.Equal(new[] { "2.png", "2.project" }, Directory.GetFiles(Path.Combine(deck, "1")).Select(Path.GetFileName).OrderBy(f => f));
        Assert.Equal(id, File.ReadAllText(Path.Combine(deck, "1/2.project")));
        Assert.Equal(Job.Sha(File.ReadAllBytes(Path.Combine(deck, "1/2.png"))), Manifest(project).GetProperty("applied").GetString());

        // A new grab of the applied picture brings its layers back, the hidden one hidden.
        Ui.Host();
        e = Follow(Link);
        Assert.Equal(id, e.Job!.ProjectID);
        Assert.Equal("-Picture 2|Slide 1 of Deck", View(e));

        // A picture changed in the deck since is taken as it is, with the note.
        Make.Png(deck, "1/2.png", 4, 3, 9, 9, 9);
        Ui.Host();
        e = Follow(Link);
        Assert.Null(e.Job!.Project);
        Assert.StartsWith("+Picture 2|Slide 1 of Deck\nThis picture was changed outside", View(e));
    }

    static JsonElement Manifest(string project) => JsonDocument.Parse(File.ReadAllText(Path.Combine(project, "manifest.json"))).RootElement;

    [Fact]
    public void The_add_ins_errors_are_told_and_open_nothing()
    {
        string Told(string link)
        {
            Program.Request(link);
            var t = Ui.Run(() => { var t = Ui.Answer(); AppHost.Main!.TakeRequests(); return t; });
            Ui.Until(() => t() != "");
            return t();
        }
        Deck();
        var e = Ui.Host();
        Assert.Equal("JALLELIN Retouch|The picture could not be taken from PowerPoint\n\nThere is no picture with id 9 on slide 1.", Told("evravio://edit?pres=Deck&slide=1&shape=9"));
        Assert.EndsWith("That presentation is not open in PowerPoint.", Told("evravio://edit?pres=Other&slide=1&shape=2"));
        Assert.True(e.IsEmpty);
        Assert.Null(Ppt.Do(Ppt.AddinProblem).Result);
        // No spelling of a macro the add-in lacks is found.
        Assert.StartsWith("ERR|The JALLELIN Retouch add-in is not loaded", Ppt.Do(() => Ppt.Run("KR_Nope")).Result);

        Environment.SetEnvironmentVariable("POWERPOINT_DECK", null);
        Assert.EndsWith("\n\nPowerPoint is not running.", Told(Link));
        Assert.Equal("ERR|PowerPoint is not running.", Ppt.Do(() => Ppt.Run("KR_Version")).Result);
        Assert.Equal(new[] { e }, EditorForm.All);
    }

    [Fact]
    public void A_grab_reads_the_add_ins_pairs_and_puts_the_clipboard_back()
    {
        var deck = Deck();
        // A project id that would reach outside the projects folder is refused.
        File.WriteAllText(Path.Combine(deck, "1/2.project"), "../elsewhere");
        Ui.Run(() => Clipboard.SetData("mine", new MemoryStream(new byte[] { 1, 2, 3 })));
        var j = new Job { Pres = "Deck", Slide = "1", Shape = "2" };
        // As the editor grabs: its UI thread waits, and reads no clipboard events meanwhile.
        Assert.Null(Ui.Run(() => Ppt.Do(j.Grab).Result));
        Assert.Equal(new byte[] { 1, 2, 3 }, Ui.Run(() => Ppt.ClipBytes("mine")));
        var web = j.Web("h");
        Assert.Equal((3.0, 2.25, 960.0, "Slide 1 of Deck"), ((double)web["ptW"], (double)web["ptH"], (double)web["slideW"], (string)web["where"]));
        Assert.Equal(("png", "picture", (string?)null), (j.OrigExt, j.Kind, j.ProjectID));
        Assert.Equal((4, 3), (j.PxW, j.PxH));
    }
}
