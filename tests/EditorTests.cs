/*
 * Drives the editor end to end, with one scenario per feature. Each test saves a fresh project
 * from GameRig's game folder, opens it with Editor.Open, and works the form through menus,
 * dialogs, keys, sliders and mouse drags via the Editor helpers. It then asserts on the form's
 * project, current animation, pose, title and the settings stored in Cfg. Every body runs inside
 * Sta.Run, and the form a test opens is kept in f so that Dispose can close it even after a failed
 * assertion. Editor.Modal gets the action that opens a dialog followed by the callbacks that
 * answer the dialogs in turn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Un test per ogni lavoro dell'editor, attraverso NiceAnimatorForm come lo costruisce il programma.
public class EditorTests : IDisposable
{
    /// <summary>
    /// Tests that open a form must store it here; otherwise Dispose cannot close it and the window
    /// outlives the test.
    /// </summary>
    NiceAnimatorForm f;
    /// <summary>
    /// xUnit builds a new instance for every test, so GameRig.Make runs before each one.
    /// </summary>
    public EditorTests() { GameRig.Make(); }
    /// <summary>
    /// Disposal goes through Sta.Run like the test bodies. It is skipped when the form is already
    /// gone, as after the close test answers No.
    /// </summary>
    public void Dispose() { Sta.Run(() => { if (f != null && !f.IsDisposed) f.Dispose(); }); }

    /// <summary>
    /// Imports the game folder into a Project and saves it under a new temp name ending in .nan, so
    /// each test edits its own copy.
    /// </summary>
    static string Nan()
    {
        string n = GameRig.Temp("ed") + ".nan";
        Project.ImportGame(GameRig.Dir).Save(n);
        return n;
    }
    /// <summary>
    /// Opens a fresh copy and picks entry 1 of animBox. Later asserts treat that entry as "walk"
    /// with 4 frames at 8 fps.
    /// </summary>
    NiceAnimatorForm Walk()
    {
        f = Editor.Open(Nan());
        Editor.Pick(Editor.Get<DropBtn>(f, "animBox"), 1);
        return f;
    }
    /// <summary>
    /// Turns a value into the string Js.Write gives, so frames and poses are compared by content
    /// rather than by reference.
    /// </summary>
    static string J(object o) { return Js.Write(o); }

    [Fact]
    public void StartChecksTheTrialShowsTheSplashAndOpensTheProjectGiven() => Sta.Run(() =>
    {
        // Points the license check at a temp folder and at a local port that nothing serves, and
        // mutes the expiry screen. The finally resets all four statics so the other tests see the
        // defaults.
        NiceLicense.DirOverride = GameRig.Temp("lic"); NiceLicense.UrlOverride = "http://127.0.0.1:9/"; NiceLicense.Silent = true;
        try
        {
            // prova nuova: passa; dopo la scadenza la schermata (qui muta) non fa partire l'editor
            Assert.True(NiceLicense.Check("animator", "Nice Animator"));
            Assert.True(File.Exists(Path.Combine(NiceLicense.DirOverride, "animator.lic")));
            // Moving today three months ahead makes the same stored trial fail, so the trial
            // written to animator.lic must run out within that span.
            NiceLicense.TodayOverride = DateTime.Today.AddMonths(3);
            Assert.False(NiceLicense.Check("animator", "Nice Animator"));
        }
        finally { NiceLicense.DirOverride = null; NiceLicense.UrlOverride = null; NiceLicense.Silent = false; NiceLicense.TodayOverride = null; }
        using (var sp = new SplashForm()) { sp.Show(); Application.DoEvents(); Assert.True(sp.Visible); }
        string nan = Nan();
        f = Editor.Open(nan);
        Assert.Equal("Nice Animator - rig (" + Path.GetFileName(nan) + ")", f.Text);
        Assert.Equal("idle", f.CurAnim.Name);
        Assert.NotNull(Editor.Get<Stage>(f, "stage").Cur);
    });

    [Fact]
    public void FileSavesCreatesACustomSkeletonAndAsksBeforeClosing() => Sta.Run(() =>
    {
        string nan = Nan();
        f = Editor.Open(nan);
        // A new animation marks the title with a trailing star. Saving writes it, so the four
        // imported animations become 5 in the file and the star goes.
        Editor.Menu(f, "Animazione", "Nuova animazione");
        Assert.EndsWith("*", f.Text);
        Editor.Menu(f, "File", "Salva");
        Assert.Equal(5, Project.Load(nan).Anims.Count);
        Assert.False(f.Text.EndsWith("*"));
        // Nuovo: un modello di scheletro personalizzato, confermato nel suo editor
        Editor.Modal(() => Editor.Menu(f, "File", "Nuovo"),
            d => { Editor.Pick(Editor.Find<DropBtn>(d, x => true), 3); Editor.Click(Editor.Btn(d, "Crea")); },
            d => Editor.Click(Editor.Btn(d, "OK")));
        // Entry 3 in the New dialog gives a custom project whose skeleton has 11 bones. The choice
        // is remembered in Cfg as newKind 3.
        Assert.True(f.P.Custom);
        Assert.Equal(11, f.P.Skel.Bones.Count);
        Assert.Equal(3, Cfg.GetInt("newKind", 0));
        // Esci con modifiche: Annulla resta, No chiude
        Editor.Modal(() => f.Close(), d => Editor.Answer(d, DialogResult.Cancel));
        // Cancel in the unsaved-changes prompt keeps the form open. The second Close answers No,
        // which closes without saving.
        Assert.False(f.IsDisposed);
        Editor.Modal(() => f.Close(), d => Editor.Answer(d, DialogResult.No));
        Assert.True(f.IsDisposed);
    });

    [Fact]
    public void ImportsFromTheGameFolderAndExportsForTheGame() => Sta.Run(() =>
    {
        // Starts with no project. OK in the import dialog takes its preset folder, which the
        // assert shows holds idle, walk, run and jump.
        f = Editor.Open(null);
        Editor.Modal(() => Editor.Menu(f, "File", "Importa personaggio dal gioco..."), d => Editor.Press(d, "OK"));
        Assert.Equal(new[] { "idle", "walk", "run", "jump" }, f.P.Anims.Select(a => a.Name));
        string dir = GameRig.Temp("gameout"); Directory.CreateDirectory(dir);
        Editor.Modal(() => Editor.Menu(f, "File", "Esporta per il gioco (cartella)..."),
            d => Editor.FolderAnswer(d, dir),
            d => Editor.Answer(d, DialogResult.OK));
        // Round trip: the exported folder is imported again, and its animations, built by
        // BuildAnimsObj and serialized, must equal the editor's own.
        Project back = Project.ImportGame(dir);
        Assert.Equal(J(f.P.BuildAnimsObj(f.P.Anims)), J(back.BuildAnimsObj(back.Anims)));
    });

    [Fact]
    public void ExportDialogSavesTheChosenFormatAndRemembersTheSettings() => Sta.Run(() =>
    {
        f = Walk();
        string dir = GameRig.Temp("expdlg"); Directory.CreateDirectory(dir);
        Cfg.Set("expDir", dir);
        Editor.Modal(() => Editor.Menu(f, "File", "Esporta..."),
            d =>
            {
                var drops = Editor.All(d).OfType<DropBtn>().ToList();   // formato, animazioni, dimensione, sfondo, versione Spine
                // Sets format 5, size 1 and background 2, and leaves the animations drop alone.
                // The unchecked box is what the assert later reads back as expInterp 0.
                Editor.Pick(drops[0], 5); Editor.Pick(drops[2], 1); Editor.Pick(drops[3], 2);
                Editor.Find<CheckBox>(d, c => true).Checked = false;
                Editor.Click(Editor.Btn(d, "Esporta..."));
            },
            d => Editor.FileAnswer(d, Path.Combine(dir, "sheet.png")),
            d => Editor.Answer(d, DialogResult.OK));
        using (var b = new Bitmap(Path.Combine(dir, "sheet.png")))
        {
            // Four walk frames side by side at the chosen size of 512 give 4 * 512 by 512.
            // Background choice 2 leaves a white corner pixel at (2, 2).
            Assert.Equal(new Size(4 * 512, 512), b.Size);
            Assert.Equal(Color.White.ToArgb(), b.GetPixel(2, 2).ToArgb());
        }
        Assert.True(File.Exists(Path.Combine(dir, "sheet.json")));
        Assert.Equal(new[] { 5, 1, 2, 0 }, new[] { Cfg.GetInt("expFormat", -1), Cfg.GetInt("expScale", -1), Cfg.GetInt("expBg", -1), Cfg.GetInt("expInterp", -1) });
    });

    [Fact]
    public void ExportsTheCurrentFrameAsPng() => Sta.Run(() =>
    {
        f = Walk();
        string png = GameRig.Temp("frame") + ".png";
        // The frame PNG comes out at 256 by 256, the same canvas size the fit-zoom check uses.
        // More than 100 pixels must be opaque.
        Editor.Modal(() => Editor.Menu(f, "File", "Esporta PNG del fotogramma..."), d => Editor.FileAnswer(d, png));
        using (var b = new Bitmap(png)) { Assert.Equal(new Size(256, 256), b.Size); Assert.True(GameRig.Opaque(b) > 100); }
    });

    [Fact]
    public void CharacterPivotsAndPieceImagesAreEdited() => Sta.Run(() =>
    {
        f = Walk();
        PointF hip0 = f.P.Rig.Parts["torso"].Piv["HIP"];
        Editor.Modal(() => Editor.Menu(f, "Personaggio", "Perni dei pezzi (umano del gioco)..."), d =>
        {
            Application.DoEvents();
            Panel pic = Editor.Find<Panel>(d, p => p.Width == 730);
            // Repeats the pivot dialog's zoom for a 70 by 180 figure: min(5, 700/70 = 10, 520/180
            // ≈ 2.889) ≈ 2.889. Centering in 730 by 550 puts the origin at ((730 − 202.2)/2, (550
            // − 520)/2) ≈ (263.9, 15), and the HIP pivot is then scaled onto it.
            double z = Math.Min(5, Math.Min(700.0 / 70, 520.0 / 180));
            float x = (float)((730 - 70 * z) / 2 + hip0.X * z), y = (float)((550 - 180 * z) / 2 + hip0.Y * z);
            // Dragging the HIP point by (+20, −10) screen pixels must move the stored pivot.
            Editor.Drag(pic, new PointF(x, y), new PointF(x + 20, y - 10));
            Editor.Click(Editor.Btn(d, "Chiudi"));
        });
        Assert.NotEqual(hip0, f.P.Rig.Parts["torso"].Piv["HIP"]);
        string svg = GameRig.Temp("head") + ".svg";
        // The 40 by 80 SVG has 80 as its long side. Scaling by 300/80 = 3.75 gives the 150 by 300
        // image asserted below.
        File.WriteAllText(svg, "<svg xmlns='http://www.w3.org/2000/svg' width='40' height='80'><rect width='40' height='80' fill='#c00'/></svg>");
        Editor.Modal(() => Editor.Menu(f, "Personaggio", "Sostituisci immagine di un pezzo (umano del gioco)..."),
            d => { Editor.Pick(Editor.Find<DropBtn>(d, x => true), 2); Editor.Click(Editor.Btn(d, "Scegli PNG...")); },
            d => Editor.FileAnswer(d, svg));
        // il vettoriale si rasterizza con il lato lungo a 300
        Assert.Equal(new Size(150, 300), f.P.Rig.Parts["head"].Img.Size);
        string pdf = GameRig.Temp("foot") + ".pdf";
        // A 90 by 30 PDF page whose content fills the whole page in blue ("0 0 1 rg" sets the RGB
        // fill, "re f" fills the rectangle). Scaling by 300/90 gives 300 by 100, and the center
        // pixel (150, 50) must be blue.
        File.WriteAllText(pdf, ModesTests.Pdf(new[] { "90 30" }, new[] { "0 0 1 rg 0 0 90 30 re f" }));
        Editor.Modal(() => Editor.Menu(f, "Personaggio", "Sostituisci immagine di un pezzo (umano del gioco)..."),
            d => { Editor.Pick(Editor.Find<DropBtn>(d, x => true), 5); Editor.Click(Editor.Btn(d, "Scegli PNG...")); },
            d => Editor.FileAnswer(d, pdf));
        // Drop entry 2 replaced "head" above and entry 5 replaces "foot" here, as the parts read
        // back show.
        Assert.Equal(new Size(300, 100), f.P.Rig.Parts["foot"].Img.Size);
        Assert.Equal(Color.Blue.ToArgb(), f.P.Rig.Parts["foot"].Img.GetPixel(150, 50).ToArgb());
        // Image and pivot changes mark the project as unsaved.
        Assert.EndsWith("*", f.Text);
    });

    [Fact]
    public void AnimationsAreCreatedDuplicatedRenamedDeletedReversedAndSet() => Sta.Run(() =>
    {
        f = Walk();
        var before = f.CurAnim.Frames.Select(J).ToList();
        Editor.Menu(f, "Animazione", "Inverti ordine fotogrammi");
        Assert.Equal(Enumerable.Reverse(before), f.CurAnim.Frames.Select(J));
        // The three spinners write straight into the current animation's Fps, Fw and HipX0.
        Editor.Get<NumericUpDown>(f, "nFps").Value = 12; Editor.Get<NumericUpDown>(f, "nW").Value = 300; Editor.Get<NumericUpDown>(f, "nHip").Value = 140;
        Assert.Equal(new double[] { 12, 300, 140 }, new[] { f.CurAnim.Fps, f.CurAnim.Fw, f.CurAnim.HipX0 });
        Editor.Click(Editor.Icon(f, "loop"));
        Assert.False(f.CurAnim.Loop);
        // The new animation comes out with Fw 300, the value just set on walk, not a fixed
        // default.
        Editor.Click(Editor.Btn(f, "Nuova"));
        Assert.Equal("nuova", f.CurAnim.Name);
        Assert.Equal(300, f.CurAnim.Fw);
        Editor.Click(Editor.Btn(f, "Duplica"));
        Assert.Equal("nuova_copia", f.CurAnim.Name);
        // The name is trimmed, so " corsa " is stored as "corsa".
        Editor.Modal(() => Editor.Click(Editor.Btn(f, "Rinomina")), d => { Editor.Find<TextBox>(d, t => true).Text = " corsa "; Editor.Click(Editor.Btn(d, "OK")); });
        Assert.Equal("corsa", f.CurAnim.Name);
        // Deleting corsa leaves the list without it and selects nuova, the entry before it.
        Editor.Modal(() => Editor.Click(Editor.Btn(f, "Elimina")), d => Editor.Answer(d, DialogResult.Yes));
        Assert.Equal(new[] { "idle", "walk", "run", "jump", "nuova" }, f.P.Anims.Select(a => a.Name));
        Assert.Equal("nuova", f.CurAnim.Name);
        // annullare dopo un'eliminazione non tocca le animazioni rimaste
        Editor.Pick(Editor.Get<DropBtn>(f, "animBox"), 2);
        // Entry 2 is run. Adding a frame to it and then deleting it must leave run deleted after
        // Ctrl+Z, as the list asserted below shows.
        Editor.Click(Editor.Icon(f, "add"));
        Editor.Modal(() => Editor.Click(Editor.Btn(f, "Elimina")), d => Editor.Answer(d, DialogResult.Yes));
        Editor.Key(f, Keys.Control | Keys.Z);
        Assert.Equal(new[] { "idle", "walk", "jump", "nuova" }, f.P.Anims.Select(a => a.Name));
    });

    [Fact]
    public void FramesAreEditedFromTheToolbarAndTheKeys() => Sta.Run(() =>
    {
        f = Walk();
        // fr is the live Frames list, and the asserts read it after each edit. After Ctrl+Z it is
        // fetched again, because undo leaves a different list in place.
        var fr = f.CurAnim.Frames;
        string f0 = J(fr[0]), f1 = J(fr[1]);
        // Add inserts a copy of the current frame 0 after it: 4 frames become 5, the cursor goes
        // to 1, and fr[1] equals the old frame 0.
        Editor.Click(Editor.Icon(f, "add"));
        Assert.Equal(5, fr.Count); Assert.Equal(1, f.FrameIdx); Assert.Equal(f0, J(fr[1]));
        Editor.Key(f, Keys.Delete);
        Assert.Equal(4, fr.Count);
        Editor.Click(Editor.Icon(f, "tween"));
        Assert.Equal(5, fr.Count);
        // The tweened frame's legB angle 1 is the mean of its neighbours, e.g. 10 and 30 give 20,
        // checked to 6 decimals.
        Assert.Equal(0.5 * (Pose.A(fr[1], "legB", 1) + Pose.A(fr[3], "legB", 1)), Pose.A(fr[2], "legB", 1), 6);
        Editor.Key(f, Keys.Control | Keys.Z);
        Assert.Equal(4, f.CurAnim.Frames.Count);
        fr = f.CurAnim.Frames;
        Control stage = Editor.Get<Control>(f, "stage"), strip = Editor.Get<Control>(f, "strip"), next = Editor.Icon(f, "next");
        // Left is sent separately to the stage and to the strip, so both controls must pass the
        // arrow to the form.
        Editor.Press(stage, Keys.Left); Editor.Press(strip, Keys.Left);
        Assert.Equal(0, f.FrameIdx);
        // The right icon moves the current frame one place on, so the first two frames swap to f1,
        // f0.
        Editor.Click(Editor.Icon(f, "right"));
        Assert.Equal(new[] { f1, f0 }, fr.Take(2).Select(J));
        // Copy, a Left sent to the next button, then paste must leave frames 0 and 1 equal.
        Editor.Key(f, Keys.Control | Keys.C); Editor.Press(next, Keys.Left); Editor.Key(f, Keys.Control | Keys.V);
        Assert.Equal(J(fr[1]), J(fr[0]));
        Editor.Click(Editor.Icon(f, "reset"));
        Assert.Equal(J(Pose.Default()), J(fr[0]));
        Editor.Press(next, Keys.Right);
        var lb = J(fr[1]["legB"]); var lf = J(fr[1]["legF"]);
        // swaplegs exchanges the whole legB and legF entries of the current frame.
        Editor.Click(Editor.Icon(f, "swaplegs"));
        Assert.Equal(new[] { lf, lb }, new[] { J(fr[1]["legB"]), J(fr[1]["legF"]) });
        Editor.Click(Editor.Icon(f, "dup"));
        Assert.Equal(J(fr[1]), J(fr[2]));
        // Space toggles playback, and a second press stops it.
        Editor.Key(f, Keys.Space);
        Assert.True(f.Playing);
        Editor.Key(f, Keys.Space);
        Assert.False(f.Playing);
    });

    [Fact]
    public void SidePanelSlidersSetTheHumanPose() => Sta.Run(() =>
    {
        f = Walk();
        Editor.Slider(f, "Gamba dietro: coscia").Value = 33;
        // The "Gamba dietro: coscia" slider writes legB angle 0.
        Assert.Equal(33, Pose.A(f.PoseNow, "legB", 0));
        Editor.Slider(f, "Larghezza figura").Value = 120;
        // The width slider works in percent: 120 is stored as xs 1.2.
        Assert.Equal(1.2, Pose.N(f.PoseNow, "xs"), 6);
        PSlider foot = Editor.Slider(f, "Piede dietro");
        // A press at Width − 110, y 8 on the foot slider switches it off Auto before its value is
        // set, and −20 is then stored under fpB.
        Editor.Mouse(foot, "Down", foot.Width - 110, 8);
        Assert.False(foot.Auto);
        foot.Value = -20;
        Assert.Equal(-20, Pose.NN(f.PoseNow, "fpB"));
        Editor.Find<CheckBox>(f, c => c.Text.StartsWith("Appoggia")).Checked = true;
        Assert.True(Pose.B(f.PoseNow, "groundAll"));
        // fotogramma successivo: i comandi mostrano la sua posa
        Editor.Key(f, Keys.Right);
        // After Right the sliders reload from the next frame, and the foot slider shows Auto
        // again, so Auto belongs to each frame.
        Assert.Equal(Pose.A(f.PoseNow, "legB", 0), Editor.Slider(f, "Gamba dietro: coscia").Value);
        Assert.True(Editor.Slider(f, "Piede dietro").Auto);
    });

    /// <summary>
    /// Builds a custom project in code with Template(3), giving every bone a 50 by 12 teal image
    /// pivoted at (5, 6). seg2 gets a second form "rossa", so form index 1 exists. The single idle
    /// animation has two default poses.
    /// </summary>
    static Project Custom()
    {
        Skel sk = Skel.Template(3);
        foreach (Bone b in sk.Bones) { b.Img = new Bitmap(50, 12); using (var g = Graphics.FromImage(b.Img)) g.Clear(Color.Teal); b.Pivot = new PointF(5, 6); }
        sk.Find("seg2").Vars.Add(new Variant { Name = "rossa", Img = new Bitmap(20, 20), Pivot = new PointF(10, 10) });
        var p = new Project { Skel = sk, SkelName = "Serpe" };
        p.Anims.Add(new Anim { Name = "idle", Frames = { p.DefaultPose(), p.DefaultPose() } });
        return p;
    }

    [Fact]
    public void SidePanelSetsBoneRotationsFormsAndPosition() => Sta.Run(() =>
    {
        string nan = GameRig.Temp("custom") + ".nan";
        Custom().Save(nan);
        f = Editor.Open(nan);
        Editor.Slider(f, "seg3").Value = 45;
        Assert.Equal(45, SkelRender.Ang(f.PoseNow, "seg3"));
        // The drop holding "rossa" lists seg2's forms, and index 1 selects it.
        Editor.Pick(Editor.Find<DropBtn>(f, d => d.Items.Contains("rossa")), 1);
        Assert.Equal(1, SkelRender.Var(f.PoseNow, "seg2"));
        Editor.Slider(f, "Spostamento verticale").Value = -30;
        Assert.Equal(-30, Pose.N(f.PoseNow, "dy"));
        Editor.Key(f, Keys.Control | Keys.Z);
        // One Ctrl+Z must bring seg2's form back to 0, even though the vertical shift was set
        // after it.
        Assert.Equal(0, SkelRender.Var(f.PoseNow, "seg2"));
    });

    [Fact]
    public void SkeletonEditorRenamesKeepEachBonesPose() => Sta.Run(() =>
    {
        string nan = GameRig.Temp("custom") + ".nan";
        Project c = Custom();
        var fr = c.Anims[0].Frames[1];
        // Frame 1 stores a bone's angle under "a_" plus its name and its form under "v_" plus its
        // name, as Ang, Var and the a_tmp check read them.
        fr["a_seg1"] = 30.0; fr["a_seg2"] = 60.0; fr["v_seg2"] = 1.0;
        c.Save(nan);
        f = Editor.Open(nan);
        var before = f.CurAnim.Frames.Select(J).ToList();
        Action<Form, string, string> rename = (d, from, to) =>
        {
            // The dialog's bone list and name box are found by their left edge at 12.
            var bones = Editor.Find<ListBox>(d, l => l.Left == 12);
            bones.SelectedIndex = Enumerable.Range(0, bones.Items.Count).First(i => bones.Items[i].ToString().Trim() == from);
            Editor.Find<TextBox>(d, t => t.Left == 12).Text = to;
            Editor.Click(Editor.Btn(d, "Rinomina"));
        };
        string menu = "Modifica scheletro personalizzato (ossa, immagini, forme)...";
        Editor.Modal(() => Editor.Menu(f, "Personaggio", menu), d => { rename(d, "seg1", "spalla"); Editor.Click(Editor.Btn(d, "Annulla")); });
        // Renaming and then pressing Annulla must leave every frame unchanged.
        Assert.Equal(before, f.CurAnim.Frames.Select(J));
        // seg1 e seg2 si scambiano il nome passando per un terzo: ogni posa resta al suo osso
        Editor.Modal(() => Editor.Menu(f, "Personaggio", menu), d => { rename(d, "seg2", "tmp"); rename(d, "seg1", "seg2"); rename(d, "tmp", "seg1"); Editor.Click(Editor.Btn(d, "OK")); });
        fr = f.CurAnim.Frames[1];
        // After the swap through tmp, seg1 holds seg2's old 60 and form 1, and seg2 holds 30 and
        // form 0.
        Assert.Equal(new[] { 60.0, 30.0 }, new[] { SkelRender.Ang(fr, "seg1"), SkelRender.Ang(fr, "seg2") });
        Assert.Equal(new[] { 1, 0 }, new[] { SkelRender.Var(fr, "seg1"), SkelRender.Var(fr, "seg2") });
        // No pose keys may remain under the passing name tmp.
        Assert.False(fr.ContainsKey("a_tmp"));
    });

    [Fact]
    public void StageDragsJointsAndBonesAndChangesTheView() => Sta.Run(() =>
    {
        f = Walk();
        Stage st = Editor.Get<Stage>(f, "stage");
        // Handles is read through Editor.Call; the game human exposes 10 of them.
        var h = (Dictionary<string, PointF>)Editor.Call(st, "Handles");
        Assert.Equal(10, h.Count);
        // il ginocchio davanti portato dove era la caviglia: la coscia punta dall'anca verso quel punto
        double a0 = Pose.A(f.PoseNow, "legF", 0);
        PointF ank = Renderer.Joints(f.P.Rig, f.PoseNow)["ankF"];
        double hipY = Renderer.HipY(f.P.Rig, f.PoseNow);
        Editor.Drag(st, h["hipF"], h["kneeF"]);
        // Expected thigh angle = atan2(ank.X, ank.Y − hipY) in degrees, with 0 pointing straight
        // down. For example, an ankle 10 right and 10 below the hip gives 45. Precision 0 compares
        // whole degrees.
        Assert.Equal(Math.Atan2(ank.X, ank.Y - hipY) * 180 / Math.PI, Pose.A(f.PoseNow, "legF", 0), 0);
        Assert.NotEqual(a0, Pose.A(f.PoseNow, "legF", 0));
        Editor.Key(f, Keys.Control | Keys.Z);
        Assert.Equal(a0, Pose.A(f.PoseNow, "legF", 0));
        // vista: cipolla, griglia, sfondo, adatta, rotellina
        Assert.Single(st.Onion);
        Editor.Click(Editor.Icon(f, "onion"));
        Assert.Empty(st.Onion);
        Editor.Click(Editor.Icon(f, "grid")); Editor.Click(Editor.Icon(f, "bg"));
        // The bg icon moves BgMode from its start to 1.
        Assert.True(st.Grid); Assert.Equal(1, st.BgMode);
        Editor.Click(Editor.Icon(f, "fit"));
        double z = st.Zoom;
        // Fit leaves a 20-pixel margin around the 256 canvas, e.g. a 600 by 400 stage gives
        // min(2.1875, 1.40625) = 1.40625.
        Assert.Equal(Math.Min((st.Width - 40.0) / 256, (st.Height - 40.0) / 256), z, 6);
        Editor.Mouse(st, "Wheel", 100, 100, MouseButtons.None, 120);
        // One wheel notch (delta 120) multiplies the zoom by 1.15.
        Assert.Equal(z * 1.15, st.Zoom, 6);
        // Refresh forces a paint with the grid and background on, so that drawing path runs.
        st.Refresh();
    });

    [Fact]
    public void StageTurnsACustomBoneTowardThePointer() => Sta.Run(() =>
    {
        string nan = GameRig.Temp("custom") + ".nan";
        Custom().Save(nan);
        f = Editor.Open(nan);
        Stage st = Editor.Get<Stage>(f, "stage");
        var h = (Dictionary<string, PointF>)Editor.Call(st, "Handles");
        var j = SkelRender.Joints(f.P.Skel, f.PoseNow, 256, 256);
        // la punta di seg1 (verso seg2, a destra) trascinata sotto l'articolazione: +90 gradi
        float z = (float)st.Zoom;
        // The test takes seg1's handle to lie 60 canvas units right of its joint, at the current
        // zoom. Dragging it 60 · z straight below the joint (screen y grows downward) turns the
        // bone to 90.
        PointF joint = new PointF(h["seg1"].X - 60 * z, h["seg1"].Y);
        Editor.Drag(st, h["seg1"], new PointF(joint.X, joint.Y + 60 * z));
        Assert.Equal(90, SkelRender.Ang(f.PoseNow, "seg1"), 0);
        // Turning a bone rotates it about its own joint, so that joint's position must stay where
        // it was.
        Assert.Equal(j["seg1"], SkelRender.Joints(f.P.Skel, f.PoseNow, 256, 256)["seg1"]);
    });

    [Fact]
    public void PlaybackPlaysStopsAndSteps() => Sta.Run(() =>
    {
        f = Walk();
        IconBtn play = Editor.Icon(f, "play");
        Editor.Click(play);
        // Play swaps its icon to stop. Tick is then called twice directly through Editor.Call.
        Assert.True(f.Playing); Assert.Equal("stop", play.Icon);
        Editor.Call(f, "Tick"); Editor.Call(f, "Tick");
        Editor.Click(play);
        Assert.False(f.Playing); Assert.Equal("play", play.Icon);
        Editor.Click(Editor.Icon(f, "next")); Editor.Click(Editor.Icon(f, "next"));
        Editor.Click(Editor.Icon(f, "prev"));
        // next, next, prev from frame 0 ends at index 1.
        Assert.Equal(1, f.FrameIdx);
        // 4 frames at 8 fps last 0.50 s. Commas become dots so the text also matches under
        // cultures with a decimal comma.
        Assert.Equal("Fotogramma 2 di 4\n0.50 s a 8 fps", Editor.Get<Label>(f, "info").Text.Replace(',', '.'));
        Editor.Click(Editor.Icon(f, "first"));
        Assert.Equal(0, f.FrameIdx);
    });

    [Fact]
    public void StripSelectsReordersAndAddsFrames() => Sta.Run(() =>
    {
        f = Walk();
        Strip s = Editor.Get<Strip>(f, "strip");
        var fr = f.CurAnim.Frames;
        string f0 = J(fr[0]);
        // Strip cells start at x 6 and are 98 pixels apart; the +40 and y 40 aim inside a cell.
        Func<int, Point> cell = i => new Point(6 + i * 98 + 40, 40);
        Editor.Mouse(s, "Down", cell(2).X, 40); Editor.Mouse(s, "Up", cell(2).X, 40);
        Assert.Equal(2, f.FrameIdx);
        // Dragging cell 0 onto cell 3 moves frame 0 to index 3, and the cursor follows it.
        Editor.Drag(s, cell(0), cell(3));
        Assert.Equal(f0, J(fr[3]));
        Assert.Equal(3, f.FrameIdx);
        // A press on cell 4, past the last of four frames, adds a frame and selects it.
        Editor.Mouse(s, "Down", cell(4).X, 40);
        Assert.Equal(5, fr.Count);
        Assert.Equal(4, f.FrameIdx);
        s.Refresh();
    });

    [Fact]
    public void ProfileFileIsWrittenWhenTheWindowCloses() => Sta.Run(() =>
    {
        string file = GameRig.Temp("prof") + ".txt";
        // NA_PROFILE names the output file. The finally resets it, Prof.On and the collected data
        // so no other test keeps profiling.
        Environment.SetEnvironmentVariable("NA_PROFILE", file);
        Prof.On = true;
        try
        {
            f = Walk();
            Editor.Get<Stage>(f, "stage").Refresh();
            // Closing the form writes the profile, which must start with the stage paint count and
            // average.
            f.Close();
            Assert.Matches(@"^stage paint n=\d+ avg=", File.ReadAllText(file));
        }
        finally { Prof.On = false; Prof.D.Clear(); Environment.SetEnvironmentVariable("NA_PROFILE", null); }
    });
}
