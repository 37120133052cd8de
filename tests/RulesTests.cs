/*
 * Checks the rules the program's modes rely on, calling the types directly rather than through the
 * command line. The areas covered are project save and load for the human rig and for a custom
 * skeleton, game import and export, timing of poses, the exporters and Spine atlas, custom joint
 * maths, blending and rendering, the SVG reader, and the skeleton editor dialog. Most tests
 * compare objects by serialising them with J, so whole structures compare as single strings.
 * Custom builds the custom project that several tests share.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Le regole su cui poggiano i lavori: progetto, gioco, esportazioni, scheletro personalizzato, SVG.
public class RulesTests
{
    public RulesTests() { GameRig.Make(); }
    /// <summary>
    /// Serialising with Js.Write makes nested dictionaries and lists comparable with a single
    /// Assert.Equal.
    /// </summary>
    static string J(object o) { return Js.Write(o); }

    static Project Custom()
    {
        Skel sk = Skel.Template(3);
        // Every bone gets a 60x10 teal image with its pivot at the left middle (0,5), so each
        // segment is drawn 60 pixels long from its joint.
        foreach (Bone b in sk.Bones) { b.Img = new Bitmap(60, 10); using (var g = Graphics.FromImage(b.Img)) g.Clear(Color.Teal); b.Pivot = new PointF(0, 5); }
        // seg3 keeps no image, to test that such bones are saved as null and skipped when drawing.
        sk.Find("seg3").Img = null;
        // The new form lands at index 1, after the bone's existing first form; it is a 20x20 red
        // square pivoted at its centre.
        sk.Find("seg2").Vars.Add(new Variant { Name = "rossa", Img = new Bitmap(20, 20), Pivot = new PointF(10, 10) });
        using (var g = Graphics.FromImage(sk.Find("seg2").Vars[1].Img)) g.Clear(Color.Red);
        var p = new Project { Skel = sk, SkelName = "Serpe" };
        p.Anims.Add(new Anim { Name = "onda", Fps = 4, Frames = { p.DefaultPose(), p.DefaultPose() } });
        // Only the second frame bends seg1, by 40 degrees, so a reload can be checked on that
        // single value.
        p.Anims[0].Frames[1]["a_seg1"] = 40.0;
        return p;
    }

    [Fact]
    public void ProjectSavesAndLoadsHumanAndCustomCharacters()
    {
        Project p = Project.ImportGame(GameRig.Dir);
        // An unknown extra key on walk must survive the round trip, because the later comparison
        // serialises the whole animations object.
        p.Anims[1].Extra["suono"] = "passo";
        string f = GameRig.Temp("rt") + ".nan";
        p.Save(f);
        Project b = Project.Load(f);
        Assert.Equal(J(p.BuildAnimsObj(p.Anims)), J(b.BuildAnimsObj(b.Anims)));
        Assert.Equal(J(p.BuildPivotsObj()), J(b.BuildPivotsObj()));
        // LT is a double, compared to six decimal places.
        Assert.Equal(p.Rig.LT, b.Rig.LT, 6);
        Assert.False(b.Custom);
        Project c = Custom();
        c.Save(f);
        Project d = Project.Load(f);
        Assert.True(d.Custom);
        Assert.Equal("Serpe", d.Name);
        // Each bone is reduced to name, parent, position, Z and form count, so the two lists match
        // only if all of these survive in order.
        Assert.Equal(c.Skel.Bones.Select(x => x.Name + x.Parent + x.Pos + x.Z + x.Vars.Count), d.Skel.Bones.Select(x => x.Name + x.Parent + x.Pos + x.Z + x.Vars.Count));
        Assert.Null(d.Skel.Find("seg3").Img);
        Assert.Equal(Color.Red.ToArgb(), d.Skel.Find("seg2").Vars[1].Img.GetPixel(5, 5).ToArgb());
        Assert.Equal(40, SkelRender.Ang(d.Anims[0].Frames[1], "seg1"));
        // un file senza personaggio non si apre
        File.WriteAllText(f, "{\"anims\":[]}");
        // A file with no character data fails with a missing-key error instead of loading an empty
        // project.
        Assert.ThrowsAny<KeyNotFoundException>(() => Project.Load(f));
    }

    [Fact]
    public void GameImportLooksUpForItsFilesAndTheExportReadsBack()
    {
        string empty = GameRig.Temp("norig"); Directory.CreateDirectory(empty);
        // An empty folder must fail with a message naming rig_data.js, the first file the import
        // looks for.
        Assert.Contains("rig_data.js", Assert.Throws<Exception>(() => Project.ImportGame(empty)).Message);
        Project p = Project.ImportGame(GameRig.Dir);
        string dir = GameRig.Temp("gx");
        p.ExportGame(dir);
        Assert.StartsWith("window.RIG_DATA = {", File.ReadAllText(Path.Combine(dir, "rig_data.js")));
        Project b = Project.ImportGame(dir);
        Assert.Equal(J(p.BuildAnimsObj(p.Anims)), J(b.BuildAnimsObj(b.Anims)));
        // Exporting and re-importing must give the same animations and rig data, so the export
        // writes everything the import reads.
        Assert.Equal(J(p.BuildRigData()), J(b.BuildRigData()));
        File.Delete(Path.Combine(dir, "foot.png"));
        // A missing piece image is reported by its exact file name.
        Assert.Equal("Manca il pezzo foot.png", Assert.Throws<Exception>(() => Project.ImportGame(dir)).Message);
    }

    [Fact]
    public void PoseAtLoopsBackOrHoldsTheLastFrame()
    {
        Project p = Project.ImportGame(GameRig.Dir);
        Anim walk = p.Anims[1], jump = p.Anims[3];
        // walk: 4 fotogrammi a 8 fps, in ciclo; a 0,5 s si e' di nuovo al primo
        Assert.Equal(J(walk.Frames[0]), J(Exporter.PoseAt(walk, 0.5, p)));
        // 7/16 s at 8 fps is frame 3.5, halfway from the last frame back to the first, so legB
        // must be the midpoint of frames 3 and 0.
        Assert.Equal(Pose.Lerp(Pose.A(walk.Frames[3], "legB", 0), Pose.A(walk.Frames[0], "legB", 0), 0.5), Pose.A(Exporter.PoseAt(walk, 7 / 16.0, p), "legB", 0), 6);
        // jump does not loop, so any time past its end returns the last frame object itself;
        // Assert.Same checks that no copy is made. The same holds for the overload that takes the
        // rig.
        Assert.Same(jump.Frames[2], Exporter.PoseAt(jump, 10, p));
        Assert.Same(jump.Frames[2], Exporter.PoseAt(jump, 10, p.Rig));
    }

    // ogni regione che l'atlante Spine elenca ha i pixel del suo pezzo nell'immagine
    static void AtlasRegionsDrawn(Project p, string dir)
    {
        // Format 7 writes the Spine atlas; All exports every animation. The progress callback is
        // ignored.
        Exporter.Run(p, p.Anims[0], dir, new ExportOpts { Format = 7, All = true }, s => { });
        // The first atlas line is taken as the image file name, and each region lists x, y, width
        // and height after "bounds:".
        string[] l = File.ReadAllLines(Directory.GetFiles(dir, "*.atlas").Single());
        using (var b = new Bitmap(Path.Combine(dir, l[0])))
            for (int i = 1; i < l.Length; i++)
                if (l[i].StartsWith("bounds:"))
                {
                    int[] r = l[i].Substring(7).Split(',').Select(int.Parse).ToArray();
                    // The centre pixel of each region must be drawn. For example,
                    // bounds:10,20,30,40 checks (25,40), and a failure shows the line above, the
                    // region name.
                    Assert.True(b.GetPixel(r[0] + r[2] / 2, r[1] + r[3] / 2).A > 0, l[i - 1]);
                }
    }

    [Fact]
    public void ExportsWriteEveryAnimationAndRefuseTheGamePackForCustomSkeletons()
    {
        Project p = Project.ImportGame(GameRig.Dir);
        string dir = GameRig.Temp("ex");
        var o = new ExportOpts { Format = 0, All = true, Interp = true, Fps = 16 };
        Exporter.Run(p, p.Anims[0], dir, o, s => { });
        // con i fotogrammi intermedi: walk dura 0,5 s (ciclo) = 8 a 16 fps; jump 2/6 s senza ciclo = 5; idle ha un solo fotogramma
        Assert.Equal(new[] { 1, 8, 4, 5 }, p.Anims.Select(a => Directory.GetFiles(Path.Combine(dir, a.Name)).Length));
        o.Format = 1;
        // Format 1 with All writes one file per animation, hence four.
        Assert.Equal("4 file salvati.", Exporter.Run(p, p.Anims[0], dir, o, s => { }));
        Assert.True(File.Exists(Path.Combine(dir, "jump.gif")));
        // MP4 senza sfondo scelto: sfondo scuro pieno
        o.Format = 3; o.All = false;
        Exporter.Run(p, p.Anims[1], Path.Combine(dir, "w.mp4"), o, s => { });
        // The exporter writes the chosen background back into the options object, so it must be
        // reset to null before the next export.
        Assert.Equal(Color.FromArgb(24, 26, 31), o.Bg);
        o.Format = 5; o.Interp = false; o.All = true; o.Bg = null;
        Exporter.Run(p, p.Anims[0], Path.Combine(dir, "s.png"), o, s => { });
        var sheet = Js.Obj(Js.Parse(File.ReadAllText(Path.Combine(dir, "s.json"))));
        // Without interpolation the sheet has every key frame: 1+4+3+3 = 11.
        Assert.Equal(11, Js.Obj(sheet["frames"]).Count);
        // The 11 frames of 256 pixels fit in a 4 by 4 grid.
        using (var b = new Bitmap(Path.Combine(dir, "s.png"))) Assert.Equal(new Size(4 * 256, 4 * 256), b.Size);
        AtlasRegionsDrawn(p, Path.Combine(dir, "spine"));
        Project c = Custom();
        o.Format = 6;
        // The game pack is refused for a custom skeleton, with a message about the human skeleton.
        Assert.Contains("scheletro umano", Assert.Throws<Exception>(() => Exporter.Run(c, c.Anims[0], Path.Combine(dir, "c.js"), o, s => { })).Message);
        Assert.Equal(new[] { 0, 1, 0, 2, 2, 0 }, new[] { Exporter.Dest(0, false), Exporter.Dest(1, false), Exporter.Dest(1, true), Exporter.Dest(5, true), Exporter.Dest(6, false), Exporter.Dest(7, false) });
    }

    [Fact]
    public void CustomJointsTurnClockwiseWithTheirAncestors()
    {
        Skel sk = Skel.Template(3);
        var pose = SkelRender.DefaultPose(sk);
        pose["a_seg1"] = 90.0; pose["a_seg2"] = 90.0; pose["dx"] = 5.0; pose["dy"] = -5.0;
        var j = SkelRender.Joints(sk, pose, 200, 100);
        // The root joint is the centre of the 200x100 area, (100,50), moved by dx 5 and dy -5,
        // which gives (105,45).
        Assert.Equal(new PointF(105, 45), j["seg1"]);
        // seg2 (60 a destra) ruotato di 90 gradi in senso orario: 60 in basso; seg3 girato di 180: a sinistra
        Assert.Equal(105, j["seg2"].X, 3); Assert.Equal(105, j["seg2"].Y, 3);
        Assert.Equal(45, j["seg3"].X, 3); Assert.Equal(105, j["seg3"].Y, 3);
    }

    [Fact]
    public void CustomBlendInterpolatesAnglesAndSwitchesFormsAtTheMidpoint()
    {
        var a = new Dictionary<string, object> { { "a_x", 0.0 }, { "v_x", 0.0 }, { "dx", 0.0 }, { "altro", "a" } };
        var b = new Dictionary<string, object> { { "a_x", 90.0 }, { "v_x", 1.0 }, { "dy", 10.0 } };
        // At the ends, Blend returns the input dictionary itself rather than a copy.
        Assert.Same(a, SkelRender.Blend(a, b, 0));
        Assert.Same(b, SkelRender.Blend(a, b, 1));
        var m = SkelRender.Blend(a, b, 0.4);
        // At 0.4 the angle is 0+0.4*90 = 36, and the form is still 0. dy, missing from a, counts
        // as 0 and gives 4. The text key comes from a.
        Assert.Equal(new object[] { 36.0, 0, 4.0, "a" }, new object[] { SkelRender.Ang(m, "x"), SkelRender.Var(m, "x"), Pose.N(m, "dy"), m["altro"] });
        // At exactly 0.5 the form already switches to b's.
        Assert.Equal(1, SkelRender.Var(SkelRender.Blend(a, b, 0.5), "x"));
    }

    [Fact]
    public void CustomRenderDrawsTheChosenFormsAndSkipsBonesWithoutImage()
    {
        Project p = Custom();
        Anim a = p.Anims[0];
        var pose = p.DefaultPose();
        Func<Bitmap, int, int, Color> at = (bm, x, y) => bm.GetPixel(x, y);
        using (var b = p.Render(a, pose, 1, false))
        {
            // With scale 1 the canvas is 256 square and seg1 starts at its centre x 128.
            Assert.Equal(new Size(256, 256), b.Size);
            // seg1 da 128 a 188, seg2 da 188, seg3 (senza immagine) da 248: vuoto oltre 248
            Assert.Equal(Color.Teal.ToArgb(), at(b, 150, 128).ToArgb());
            Assert.Equal(Color.Teal.ToArgb(), at(b, 200, 128).ToArgb());
            Assert.Equal(0, at(b, 252, 128).A);
        }
        pose["v_seg2"] = 1.0;
        using (var b = p.Render(a, pose, 0.5, true))
        {
            Assert.Equal(new Size(128, 128), b.Size);
            // At scale 0.5, seg2's joint moves from 188 to 94, and the red form is centred there
            // because its pivot is its middle.
            Assert.Equal(Color.Red.ToArgb(), at(b, 94, 64).ToArgb());
        }
        AtlasRegionsDrawn(p, GameRig.Temp("spine"));
    }

    // ---- SVG ----
    static List<SvgShape> Svg(string body)
    {
        string f = GameRig.Temp("s") + ".svg";
        File.WriteAllText(f, "<svg xmlns='http://www.w3.org/2000/svg' xmlns:xlink='http://www.w3.org/1999/xlink' viewBox='0 0 100 100'>" + body + "</svg>");
        // The warning is cleared first so that any text left in it after Collect comes from this
        // SVG alone.
        Vec.LastWarning = "";
        return new SvgRenderer(f).Collect();
    }
    static RectangleF B(SvgShape s) { return s.Path.GetBounds(); }
    /// <summary>
    /// The four differences are summed, so the whole rectangle must match within 0.05 in total.
    /// </summary>
    static void Near(RectangleF e, RectangleF a) { Assert.True(Math.Abs(e.X - a.X) + Math.Abs(e.Y - a.Y) + Math.Abs(e.Width - a.Width) + Math.Abs(e.Height - a.Height) < 0.05, e + " / " + a); }

    [Fact]
    public void SvgPathCommandsArcsAndCurves()
    {
        var s = Svg("<path d='M10 10 h20 v20 H10 z m40 0 l10 0 0 10'/><path d='M0 50 A10 10 0 0 1 20 50'/><path d='M0 50 a10 10 0 0 0 20 0'/>"
            + "<path d='M0,0Q10,20,20,0T40,0'/><path d='M0 0C0 10 10 10 10 0S20-10 20 0'/><path d='M1e1.5l-5-.5'/>");
        // After z the pen is back at (10,10); m40 0 moves to (50,10), and then l reaches (60,10)
        // and, by the implicit repeat, (60,20). Bounds are 10 to 60 by 10 to 30.
        Near(new RectangleF(10, 10, 50, 20), B(s[0]));
        Near(new RectangleF(0, 40, 20, 10), B(s[1]));     // verso positivo (orario sullo schermo): sopra
        Near(new RectangleF(0, 50, 20, 10), B(s[2]));     // verso negativo: sotto
        Near(new RectangleF(0, -10, 40, 20), B(s[3]));    // T riflette il controllo della Q
        Near(new RectangleF(0, -7.5f, 20, 15), B(s[4]));  // S riflette il controllo della C
        // Parsed as M 10 0.5 and then l -5 -0.5, ending at (5,0).
        Near(new RectangleF(5, 0, 5, 0.5f), B(s[5]));     // numeri attaccati: 1e1, .5, -5, -.5
    }

    [Fact]
    public void SvgTransformsNestAndScaleTheStroke()
    {
        var s = Svg("<g transform='translate(10,20) scale(2)'><rect x='1' y='1' width='2' height='3' stroke='black' stroke-width='1.5'/>"
            + "<circle transform='rotate(90 5 5)' cx='10' cy='5' r='1'/></g><line x1='0' y1='0' x2='10' y2='0' transform='matrix(0 1 -1 0 50 50) skewX(0)'/>");
        // The rect (1,1,2,3) is scaled by 2 to (2,2,4,6) and then moved by (10,20); the stroke
        // width 1.5 is scaled to 3.
        Near(new RectangleF(12, 22, 4, 6), B(s[0]));
        Assert.Equal(3, s[0].StrokeWidth, 6);
        Near(new RectangleF(18, 38, 4, 4), B(s[1]));     // (10,5) ruotato su (5,5) va a (5,10), poi *2 + (10,20)
        // The matrix maps (x,y) to (50-y, x+50), so the line from (0,0) to (10,0) becomes (50,50)
        // to (50,60).
        Near(new RectangleF(50, 50, 0, 10), B(s[2]));
    }

    [Fact]
    public void SvgStyleInheritsAndAttributesGiveWayToStyle()
    {
        var s = Svg("<g fill='red' stroke='blue' stroke-width='4' opacity='0.5' style='stroke-linecap:round'><rect width='1' height='1'/>"
            + "<rect width='1' height='1' fill='green' style='fill:#00f;stroke:none' fill-opacity='0.25'/><g opacity='0.5'><rect width='1' height='1' fill-rule='evenodd'/></g></g>"
            + "<rect width='1' height='1' visibility='hidden'/><rect width='1' height='1' display='none'/>");
        // Of five rects, the hidden one and the display:none one are dropped.
        Assert.Equal(3, s.Count);
        Assert.Equal(Color.Red.ToArgb(), s[0].Fill.C.ToArgb());
        Assert.Equal(Color.Blue.ToArgb(), s[0].Stroke.C.ToArgb());
        Assert.Equal(4, s[0].StrokeWidth);
        Assert.Equal((int)LineCap.Round, s[0].Cap);
        Assert.Equal(0.5, s[0].Opacity);
        // The style property wins over the fill attribute, and stroke:none in style removes the
        // inherited stroke.
        Assert.Equal(Color.Blue.ToArgb(), s[1].Fill.C.ToArgb());
        Assert.Equal(0.25, s[1].Fill.Alpha);
        Assert.Null(s[1].Stroke);
        // Nested opacities multiply: 0.5 times 0.5.
        Assert.Equal(0.25, s[2].Opacity);
        Assert.True(s[2].EvenOdd);
    }

    [Fact]
    public void SvgColoursGradientsAndWhatIsSkipped()
    {
        var s = Svg("<defs><linearGradient id='g' x2='0' y2='1'><stop offset='20%' stop-color='yellow'/><stop offset='1' style='stop-color:rgb(0,0,255);stop-opacity:.5'/></linearGradient>"
            + "<radialGradient id='r' xlink:href='#g'/></defs>"
            + "<rect width='1' height='1' fill='#f80'/><rect width='1' height='1' fill='#102030'/><rect width='1' height='1' fill='rgb(100%,0%,50%)'/>"
            + "<rect width='1' height='1' fill='currentColor' color='lime'/><rect width='1' height='1' fill='none'/><rect width='1' height='1' fill='url(#g)'/>"
            + "<rect width='1' height='1' fill='url(#r)'/><rect width='1' height='1' fill='url(#x) teal' filter='url(#f)'/><foo/>");
        // #f80 expands each digit to ff8800, 50% gives 127, and currentColor takes the element's
        // color attribute.
        Assert.Equal(new[] { Color.FromArgb(255, 136, 0), Color.FromArgb(16, 32, 48), Color.FromArgb(255, 0, 127), Color.Lime }.Select(c => c.ToArgb()), s.Take(4).Select(x => x.Fill.C.ToArgb()));
        Assert.Null(s[4].Fill);
        Assert.Equal(2, s[5].Fill.Kind);
        // x2=0 and y2=1 make the gradient run straight down, which is read as 90 degrees; 20%
        // becomes 0.2.
        Assert.Equal(90, s[5].Fill.Angle);
        Assert.Equal(new[] { 0.2, 1 }, s[5].Fill.Stops.Select(x => x.Pos));
        Assert.Equal(0.5, s[5].Fill.Stops[1].Alpha);
        // The radial gradient has no stops of its own and takes both stops from the gradient it
        // links to.
        Assert.Equal(3, s[6].Fill.Kind);
        Assert.Equal(2, s[6].Fill.Stops.Count);
        // url(#x) points at nothing, so the fallback colour after it is used.
        Assert.Equal(Color.Teal.ToArgb(), s[7].Fill.C.ToArgb());
        // The filter and the unknown element are skipped, but both are named in the warning.
        Assert.Contains("filtri", Vec.LastWarning);
        Assert.Contains("<foo>", Vec.LastWarning);
    }

    [Fact]
    public void SvgUseTextAndImagesAreCollected()
    {
        string png;
        using (var b = new Bitmap(4, 2)) using (var m = new MemoryStream()) { b.Save(m, System.Drawing.Imaging.ImageFormat.Png); png = Convert.ToBase64String(m.ToArray()); }
        var s = Svg("<defs><rect id='q' width='5' height='5'/></defs><use xlink:href='#q' x='10' y='20'/>"
            + "<text x='50' y='60' font-size='10' font-family='DejaVu Sans' font-weight='bold' text-anchor='end'>Ciao</text>"
            + "<image x='1' y='2' width='8' height='4' xlink:href='data:image/png;base64," + png + "'/>");
        // use places the referenced rect, offset by its x and y.
        Near(new RectangleF(10, 20, 5, 5), B(s[0]));
        Assert.Equal("Ciao", s[1].Text);
        Assert.True(s[1].Bold);
        Assert.Equal(2, s[1].Anchor);
        RectangleF t = B(s[1]);
        // Anchor end puts the text's right edge at x 50 and its baseline near y 60, so the box
        // must end just left of 50 and just above 61.
        Assert.True(t.Right <= 50.5 && t.Right > 45 && t.Bottom <= 61 && t.Bottom > 55, t.ToString());
        Assert.Equal(new RectangleF(1, 2, 8, 4), s[2].ImgRect);
        Assert.Equal(new Size(4, 2), s[2].Image.Size);
    }

    [Fact]
    public void SkeletonEditorEditsACopyKeptOnlyOnOk() => Sta.Run(() =>
    {
        Skel sk = Skel.Template(4);
        string png = GameRig.Temp("bone") + ".png";
        GameRig.Png(png, 40, 20, Color.Orange);
        // Finds the i-th text button with the given caption anywhere in the dialog.
        Func<Form, string, int, TxtBtn> btn = (d, t, i) => Editor.All(d).OfType<TxtBtn>().Where(b => b.Text == t).ElementAt(i);
        // Annulla: tutto resta come prima
        Editor.Modal(() => Assert.False(SkelBuilder.Show(null, sk, "prova")), d => { Editor.Click(btn(d, "Aggiungi figlio", 0)); Editor.Click(btn(d, "Annulla", 0)); });
        // Five bones, as before: the child added before Annulla was dropped, because the editor
        // works on a copy.
        Assert.Equal(5, sk.Bones.Count);
        bool ok = false;
        Editor.Modal(() => ok = SkelBuilder.Show(null, sk, "prova"), d =>
        {
            // The list and the name box are found by their positions in the dialog.
            var bones = Editor.Find<ListBox>(d, l => l.Top == 32 && l.Left == 12);
            bones.SelectedIndex = 2;                                      // braccio2
            Editor.Click(btn(d, "Aggiungi figlio", 0));                    // osso, figlio di braccio2
            Editor.Find<TextBox>(d, t => t.Left == 12).Text = "polso";     // nome gia' usato: diventa polso2
            Editor.Click(btn(d, "Rinomina", 0));
            Editor.All(d).OfType<NumericUpDown>().First().Value = 25;      // X
            Editor.Click(btn(d, "Aggiungi", 0));                           // seconda forma
            Editor.Modal(() => Editor.Click(btn(d, "Carica immagine...", 0)), fd => Editor.FileAnswer(fd, png));
            Panel piv = Editor.Find<Panel>(d, x => x.Width == 240 && x.Height == 240);
            Editor.Mouse(piv, "Down", 120, 120);                           // centro dell'immagine
            bones.SelectedIndex = 1;                                       // braccio1: il genitore diventa base... poi nessuno
            Editor.Pick(Editor.Find<DropBtn>(d, x => true), 0);
            bones.SelectedIndex = 4;                                       // pinza: eliminata, nessun figlio
            Editor.Click(btn(d, "Elimina", 0));
            Editor.Click(btn(d, "OK", 0));
        });
        Assert.True(ok);
        Bone nb = sk.Find("polso2");
        Assert.Equal("braccio2", nb.Parent);
        // X comes from the numeric field set to 25.
        Assert.Equal(new PointF(25, 40), nb.Pos);
        Assert.Equal(2, nb.Vars.Count);
        Assert.Null(nb.Vars[0].Img);
        Assert.Equal(new Size(40, 20), nb.Vars[1].Img.Size);
        // A click at the centre of the 240-pixel panel puts the pivot at the middle of the 40x20
        // image, (20,10).
        Assert.Equal(20, nb.Vars[1].Pivot.X, 0); Assert.Equal(10, nb.Vars[1].Pivot.Y, 0);
        Assert.Null(sk.Find("braccio1").Parent);
        Assert.Null(sk.Find("pinza"));
        Assert.Equal(new[] { "base", "braccio1", "braccio2", "polso", "polso2" }, sk.Bones.Select(b => b.Name).OrderBy(n => n));
    });
}
