/*
 * Main window of a skeletal animation editor. It builds the menu, toolbar, transport panel, a side
 * panel of controls bound to the current pose, the stage and the frame strip, and it holds the
 * project, the current animation and frame indices, an undo stack and a pose clipboard. A control
 * change writes into the current pose dictionary and calls PoseChanged, which marks the project
 * dirty and sets a flag; a 15 ms timer renders the stage once per tick, and a 250 ms settle timer
 * later drops that frame's cached thumbnail. While code pushes values into controls, the updating
 * flag makes their handlers return without writing back into the pose. Structural edits call
 * PushUndo before they change anything and InvalidateAll after, which rebuilds the side panel if
 * the skeleton changed and then resyncs every view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

// ===================== Form principale =====================
internal class NiceAnimatorForm : Form
{
    /// <summary>
    /// Replaced whole by Reload. The rest of the form reads it through CurAnim and CurPose, and
    /// Stage and Strip get this form through their F field.
    /// </summary>
    public Project P = new Project();
    /// <summary>
    /// Index into P.Anims. -1 means no animation, which makes CurAnim and CurPose null, so most
    /// commands return early.
    /// </summary>
    public int AnimIdx = -1;
    /// <summary>
    /// CurPose clamps this to the last frame, so a value past the end still reads a pose: FrameIdx
    /// 5 with 3 frames reads frame 2.
    /// </summary>
    public int FrameIdx;

    Stage stage;
    Strip strip;
    SideScroll side;
    DropBtn animBox;
    ToolTip tips = new ToolTip { InitialDelay = 400 };
    /// <summary>
    /// Null until a project is opened or saved, which makes Save(false) ask for a path.
    /// </summary>
    string filePath;
    /// <summary>
    /// Set by Dirty and cleared by a successful Save or by Reload. It drives the " *" in the title
    /// and whether ConfirmDiscard asks anything.
    /// </summary>
    bool dirty;

    /// <summary>
    /// Playback clock. Each Tick adds Interval/1000 = 0.033 s to playT, about 30 steps per second.
    /// </summary>
    Timer timer = new Timer { Interval = 33 };
    Timer renderTimer = new Timer { Interval = 15 };   // accumula gli spostamenti del mouse e li rende una sola volta
    /// <summary>
    /// Restarted on every pose change, so it fires only 250 ms after the last one. It drops the
    /// current frame's thumbnail so the strip renders it again.
    /// </summary>
    Timer settle = new Timer { Interval = 250 };
    bool playing;
    /// <summary>
    /// renderPending asks renderTimer for one fast render. updating is raised while code writes
    /// into controls, so their change handlers return instead of writing back into the pose or
    /// pushing undo.
    /// </summary>
    bool renderPending, updating;
    /// <summary>
    /// Seconds since frame 0 of the playing animation; PlayPose multiplies it by Fps to get a
    /// fractional frame position.
    /// </summary>
    double playT;
    IconBtn playBtn, onionBtn, loopBtn;
    Label info;

    /// <summary>
    /// One closure per side control, each copying the current pose's value into its control. They
    /// are cleared and rebuilt with the side panel and run by RefreshPose.
    /// </summary>
    List<Action> refreshers = new List<Action>();
    /// <summary>
    /// Thumbnails keyed by the pose dictionary instance. Dictionary compares these keys by
    /// reference, so a frame replaced by a new object (paste, reset, undo) misses the cache and is
    /// rendered again, and a moved frame keeps its thumbnail.
    /// </summary>
    Dictionary<Dictionary<string, object>, Bitmap> thumbs = new Dictionary<Dictionary<string, object>, Bitmap>();
    /// <summary>
    /// Snapshots as "animIndex|frameIndex|json of the whole animation". PushUndo caps the list at
    /// 80 entries, dropping the oldest first.
    /// </summary>
    List<string> undo = new List<string>();
    /// <summary>
    /// Pose set by the copy button or Ctrl+C. PastePose passes it through Js.CloneObj again before
    /// storing it in a frame.
    /// </summary>
    Dictionary<string, object> clip;
    NumericUpDown nFps, nW, nH, nHip;
    /// <summary>
    /// sideKey is the skeleton signature the side panel was built for, checked by InvalidateAll.
    /// onionKey is the signature of the last onion-skin render, and setting it to null forces the
    /// ghosts to be rebuilt.
    /// </summary>
    string sideKey = "", onionKey;

    // ---- Accesso di sola lettura allo stato del form ----
    public Anim CurAnim { get { return AnimIdx >= 0 && AnimIdx < P.Anims.Count ? P.Anims[AnimIdx] : null; } }
    /// <summary>
    /// Null when there is no animation; otherwise the frame at FrameIdx, clamped to the last index.
    /// </summary>
    Dictionary<string, object> CurPose { get { Anim a = CurAnim; return a == null ? null : a.Frames[Math.Min(FrameIdx, a.Frames.Count - 1)]; } }
    public Dictionary<string, object> PoseNow { get { return CurPose; } }
    public bool Playing { get { return playing; } }

    public NiceAnimatorForm(string[] args)
    {
        // The form is built in this order: window properties, menus, docked panels, timers and
        // handlers, then the optional file from the command line.
        Text = "Nice Animator"; Width = 1360; Height = 860; MinimumSize = new Size(1000, 640);
        BackColor = Th.Bg1; ForeColor = Th.Text; Font = Th.F9;
        Icon = Res.AppIcon;
        KeyPreview = true; StartPosition = FormStartPosition.CenterScreen; DoubleBuffered = true;

        // menu
        var ms = new MenuStrip
        {
            Dock = DockStyle.None, Top = 0, Height = 48, Renderer = new DarkRenderer(),
            BackColor = Th.Bg2, ForeColor = Th.Text, Font = Th.F9, AutoSize = false,
            GripStyle = ToolStripGripStyle.Hidden, Padding = new Padding(0)
        };
        var fm = new ToolStripMenuItem("File");
        fm.DropDownItems.AddRange(new ToolStripItem[] {
            Mi("Nuovo", NewProject, Keys.Control | Keys.N),
            Mi("Apri...", Open, Keys.Control | Keys.O),
            Mi("Salva", () => Save(false), Keys.Control | Keys.S),
            Mi("Salva con nome...", () => Save(true), Keys.Control | Keys.Shift | Keys.S),
            new ToolStripSeparator(),
            Mi("Importa personaggio dal gioco...", ImportGame),
            Mi("Esporta per il gioco (cartella)...", ExportGame),
            Mi("Esporta...", ExportAny, Keys.Control | Keys.E),
            Mi("Esporta PNG del fotogramma...", ExportFrame),
            new ToolStripSeparator(),
            Mi("Esci", () => Close())
        });
        var cm = new ToolStripMenuItem("Personaggio");
        cm.DropDownItems.AddRange(new ToolStripItem[] {
            Mi("Nuovo personaggio umano da cartella di PNG...", NewFromPieces),
            new ToolStripSeparator(),
            Mi("Modifica scheletro personalizzato (ossa, immagini, forme)...", EditSkeleton),
            Mi("Perni dei pezzi (umano del gioco)...", EditPivots),
            Mi("Sostituisci immagine di un pezzo (umano del gioco)...", ReplacePart)
        });
        var am = new ToolStripMenuItem("Animazione");
        am.DropDownItems.AddRange(new ToolStripItem[] {
            Mi("Nuova animazione", NewAnim), Mi("Duplica animazione", DupAnim),
            Mi("Rinomina...", RenameAnim), Mi("Elimina animazione", DelAnim),
            new ToolStripSeparator(), Mi("Inverti ordine fotogrammi", ReverseFrames)
        });
        ms.Items.AddRange(new ToolStripItem[] { fm, cm, am });
        MainMenuStrip = ms;

        // Stage and Strip get this form through F, so both can read its public members.
        stage = new Stage { F = this, Dock = DockStyle.Fill };
        strip = new Strip { F = this, Dock = DockStyle.Fill };
        var bar = BuildToolbar();
        var sep = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = Th.Line };
        var pnlB = new Panel { Dock = DockStyle.Bottom, Height = 126, BackColor = Th.Bg0 };
        var transport = BuildTransport();
        pnlB.Controls.Add(strip); pnlB.Controls.Add(transport);
        side = new SideScroll { Dock = DockStyle.Right, Width = 344 };
        BuildSide();

        // Docking runs from the last control added to the first. The header docks first at the
        // very top, then the toolbar and the 1 px separator below it, the side panel on the right,
        // the bottom panel, and the stage last.
        Controls.Add(stage);          // fill per ultimo: prende lo spazio rimasto
        Controls.Add(pnlB);
        Controls.Add(side);
        Controls.Add(sep);
        Controls.Add(bar);
        Controls.Add(BuildHeader(ms));
        // Keeps the stage at index 0 of the collection, so it is still docked last and fills what
        // the other panels leave.
        stage.BringToFront();

        timer.Tick += delegate { Tick(); };
        // Mouse-driven edits only set renderPending. This tick does at most one fast render per 15
        // ms, however many moves arrived in between.
        renderTimer.Tick += delegate { if (renderPending) { renderPending = false; RenderStage(true); } };
        renderTimer.Start();
        // One-shot: it stops itself, then removes the current pose's thumbnail so Strip.Invalidate
        // makes it render again.
        settle.Tick += delegate { settle.Stop(); if (CurPose != null) thumbs.Remove(CurPose); strip.Invalidate(); };
        KeyDown += OnKey;
        // With Prof.On set, closing goes ahead without asking. Otherwise a Cancel in
        // ConfirmDiscard, or a failed or cancelled save, keeps the window open.
        FormClosing += delegate(object s, FormClosingEventArgs e) { if (!Prof.On && !ConfirmDiscard()) e.Cancel = true; };
        FormClosed += delegate { Prof.Dump(); };

        // Only the first argument is used, and only if it names an existing file. A load error is
        // shown and the empty project stays.
        string open = args.Length > 0 && System.IO.File.Exists(args[0]) ? args[0] : null;
        if (open != null) { try { P = Project.Load(open); filePath = open; } catch (Exception ex) { MessageBox.Show(ex.Message); } }
        // dirty is reset because loading from the command line is not an edit.
        AnimIdx = P.Anims.Count > 0 ? 0 : -1; FrameIdx = 0; dirty = false;
        // Fit is deferred to Shown, once docking has given the stage its final size.
        Shown += delegate { stage.Fit(); };
        InvalidateAll();
        UpdateTitle();
    }

    // ---------------- Interfaccia ----------------
    Panel BuildHeader(MenuStrip ms)
    {
        // The header panel holds the logo or a text title on the left, followed by the menu strip.
        var p = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Th.Bg2 };
        Bitmap logo = null;
        try
        {
            // A missing resource gives a null stream and the catch swallows load errors; either
            // way logo stays null and the text label is used. The image is copied into a new
            // Bitmap because an Image from Image.FromStream needs its stream kept open.
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("logo_scritta.png"))
            if (stream != null) using (var img = Image.FromStream(stream)) logo = new Bitmap(img);
        }
        catch { }
        int lx = 10;
        if (logo != null)
        {
            // Scales the logo to 38 px high and keeps its aspect: a 400x100 logo becomes 152x38.
            int h = 38, w = (int)((double)logo.Width * h / logo.Height);
            p.Controls.Add(new PictureBox { Image = logo, SizeMode = PictureBoxSizeMode.Zoom, Left = lx, Top = 5, Width = w, Height = h, BackColor = Color.Transparent });
            lx += w + 14;
        }
        else
        {
            p.Controls.Add(new Label { Text = "Nice Animator", Left = lx, Top = 8, Width = 200, Height = 30, Font = Th.F16B, ForeColor = Th.Accent });
            lx += 210;
        }
        int menuW = 0;
        foreach (ToolStripItem it in ms.Items)
        {
            it.Margin = new Padding(0, 0, 8, 0);
            it.Padding = new Padding(12, 7, 12, 7);
            it.AutoSize = true;
            // The strip is not auto-sized, so its width is the sum of each item's preferred width
            // plus its 8 px right margin.
            menuW += it.GetPreferredSize(Size.Empty).Width + 8;
        }
        ms.Left = lx; ms.Width = menuW + 4;
        p.Controls.Add(ms);
        return p;
    }
    /// <summary>
    /// Creates a menu item that runs an action when clicked, with an optional shortcut.
    /// </summary>
    ToolStripMenuItem Mi(string t, Action a, Keys k = Keys.None)
    {
        var m = new ToolStripMenuItem(t);
        m.Click += delegate { a(); };
        if (k != Keys.None) m.ShortcutKeys = k;
        return m;
    }

    Panel BuildToolbar()
    {
        var bar = new Panel { Dock = DockStyle.Top, Height = 46, BackColor = Th.Bg2 };
        int x = 8;
        // Both closures capture x. Each button moves it 38 px (34 px button plus a 4 px gap) and
        // each separator 12 px, so order of calls is order on screen.
        Action<string, string, Action> btn = delegate(string ic, string tip, Action act)
        {
            var b = new IconBtn(ic, tip, tips, act, 34) { Left = x, Top = 6 };
            bar.Controls.Add(b); x += 38;
        };
        Action sep = delegate { bar.Controls.Add(new Panel { Left = x + 3, Top = 9, Width = 1, Height = 28, BackColor = Th.Line }); x += 12; };

        btn("undo", "Annulla (Ctrl+Z)", DoUndo);
        sep();
        btn("add", "Nuovo fotogramma (copia del corrente)", () => AddFrame(false));
        btn("dup", "Duplica il fotogramma", () => AddFrame(true));
        btn("tween", "Inserisci un fotogramma intermedio tra questo e il successivo", Tween);
        btn("del", "Elimina il fotogramma (Canc)", DelFrame);
        sep();
        btn("left", "Sposta il fotogramma indietro", () => MoveFrame(-1));
        btn("right", "Sposta il fotogramma avanti", () => MoveFrame(1));
        sep();
        // Copy touches only the clipboard, so it pushes no undo.
        btn("copy", "Copia la posa (Ctrl+C)", () => { if (CurPose != null) clip = Js.CloneObj(CurPose); });
        btn("paste", "Incolla la posa (Ctrl+V)", PastePose);
        btn("reset", "Riporta il fotogramma alla posa base", ResetPose);
        sep();
        // Legs swap their foot keys too; arms have none, hence the nulls.
        btn("swaplegs", "Scambia gamba dietro e davanti", () => Swap("legB", "legF", "fpB", "fpF"));
        btn("swaparms", "Scambia braccio dietro e davanti", () => Swap("armB", "armF", null, null));
        btn("pivot", "Perni dei pezzi", EditPivots);
        sep();
        // Clearing onionKey makes RenderStage rebuild or drop the ghosts at once for the new
        // toggle state.
        onionBtn = new IconBtn("onion", "Pelle di cipolla (fotogramma prima e dopo)", tips, delegate { onionKey = null; RenderStage(false); }, 34) { Left = x, Top = 6, Toggle = true, Checked = true };
        bar.Controls.Add(onionBtn); x += 38;
        bar.Controls.Add(new IconBtn("grid", "Griglia", tips, delegate { stage.Grid = !stage.Grid; stage.Invalidate(); }, 34) { Left = x, Top = 6, Toggle = true }); x += 38;
        btn("bg", "Cambia colore di sfondo", delegate { stage.BgMode++; stage.Invalidate(); });
        btn("fit", "Adatta la vista", delegate { stage.Fit(); });
        return bar;
    }

    /// <summary>
    /// The transport panel holds the playback buttons, the loop toggle and a label showing frame
    /// position and duration.
    /// </summary>
    Panel BuildTransport()
    {
        var p = new Panel { Dock = DockStyle.Left, Width = 200, BackColor = Th.Bg2 };
        int y = 10, x = 10;
        p.Controls.Add(new IconBtn("first", "Primo fotogramma", tips, delegate { if (CurAnim != null) SelectFrame(0); }, 34) { Left = x, Top = y }); x += 38;
        p.Controls.Add(new IconBtn("prev", "Fotogramma precedente (freccia sinistra)", tips, delegate { if (FrameIdx > 0) SelectFrame(FrameIdx - 1); }, 34) { Left = x, Top = y }); x += 38;
        playBtn = new IconBtn("play", "Riproduci / ferma (Spazio)", tips, TogglePlay, 40) { Left = x, Top = y - 3, Primary = true };
        p.Controls.Add(playBtn); x += 44;
        // Enabled only while a following frame exists; the last frame does not wrap to the first.
        p.Controls.Add(new IconBtn("next", "Fotogramma successivo (freccia destra)", tips, delegate { if (CurAnim != null && FrameIdx + 1 < CurAnim.Frames.Count) SelectFrame(FrameIdx + 1); }, 34) { Left = x, Top = y });
        // Writes the toggle's Checked state straight into the animation's Loop.
        loopBtn = new IconBtn("loop", "Ripeti l'animazione", tips, delegate { if (CurAnim == null) return; CurAnim.Loop = loopBtn.Checked; Dirty(); }, 34) { Left = 10, Top = 56, Toggle = true };
        p.Controls.Add(loopBtn);
        info = new Label { Left = 52, Top = 52, Width = 144, Height = 44, ForeColor = Th.Dim, Font = Th.F8, TextAlign = ContentAlignment.MiddleLeft };
        p.Controls.Add(info);
        return p;
    }

    /// <summary>
    /// A custom skeleton's signature lists each bone with its variant names, e.g.
    /// "c:root:|arm:a,b". The human rig is always "h". The side panel is rebuilt only when bones,
    /// their order, names or variant names change.
    /// </summary>
    string SideKey()
    {
        if (P.Custom) return "c:" + string.Join("|", P.Skel.Bones.Select(b => b.Name + ":"
            + string.Join(",", b.Vars.Select(v => v.Name))));
        return "h";
    }
    void BuildCustomSide()
    {
        // AddSection returns a handle that is only passed back to side.Add.
        object s = side.AddSection("SCHELETRO", true);
        var p = new Panel { BackColor = Th.Bg1 };
        p.Controls.Add(new TxtBtn("Modifica ossa, immagini e forme...", EditSkeleton, 316, 30) { Left = 0, Top = 0, Primary = true });
        side.Add(s, p, 38);
        side.Add(s, new Label { Text = "Sul palco trascina il punto di un osso per ruotarlo (tieni Ctrl per spostare tutta la figura).", ForeColor = Th.Dim, Font = Th.F8, AutoSize = false }, 34);
        s = side.AddSection("OSSA (rotazione)", true);
        foreach (Bone b in P.Skel.Bones)
        {
            var k = SkelRender.Key(b.Name);
            // The label is indented two spaces per level of P.Skel.Depth(b), so the list shows the
            // bone tree.
            var sl = NewSlider(s, new string(' ', P.Skel.Depth(b) * 2) + b.Name, -180, 180, 0, 0.5, "°");
            // No PushUndo here: NewSlider already pushed one at drag start, so a whole drag undoes
            // as one step.
            sl.ValueChanged += delegate(object o, EventArgs e) { if (updating || CurPose == null) return; CurPose[k] = sl.Value; PoseChanged(); };
            refreshers.Add(delegate { sl.SetSilently(CurPose == null ? 0 : Pose.N(CurPose, k, 0)); });
        }
        // Only bones with two or more variants get a shape selector.
        var forked = P.Skel.Bones.Where(b => b.Vars.Count > 1).ToList();
        if (forked.Count > 0)
        {
            s = side.AddSection("FORME (varianti dei pezzi)", true);
            foreach (Bone b in forked)
            {
                var key = SkelRender.VKey(b.Name);
                var row = new Panel { BackColor = Th.Bg1 };
                row.Controls.Add(UI.Lbl(b.Name, 6, 6, 110, Th.Text, Th.F8));
                var dd = new DropBtn { Left = 120, Top = 2, Width = 200 };
                foreach (Variant vr in b.Vars) dd.Items.Add(vr.Name);
                row.Controls.Add(dd);
                side.Add(s, row, 34);
                // A dropdown has no drag start, so it pushes its own undo. The index is stored as
                // a double, and every cached thumbnail is dropped.
                dd.Changed += delegate(object o, EventArgs e) { if (updating || CurPose == null) return; PushUndo(); CurPose[key] = (double)dd.Index; PoseChanged(); thumbs.Clear(); strip.Invalidate(); };
                // The stored value is rounded and clamped into the variant range: 3.0 with two
                // variants shows index 1, and a missing key shows 0.
                refreshers.Add(delegate { dd.Index = Math.Max(0, Math.Min(b.Vars.Count - 1, CurPose == null ? 0 : (int)Math.Round(Pose.N(CurPose, key, 0)))); });
            }
        }
        s = side.AddSection("POSIZIONE", true);
        Single(s, "Spostamento orizzontale", "dx", -400, 400, 0, 1, "");
        Single(s, "Spostamento verticale", "dy", -400, 400, 0, 1, "");
    }
    void BuildSide()
    {
        // Clears refreshers with the controls, so no closure survives for a control that is gone.
        side.Clear(); refreshers.Clear();
        sideKey = SideKey();
        object sec = side.AddSection("ANIMAZIONE", true);
        // Switching animation stops playback and starts at frame 0.
        animBox = new DropBtn(); animBox.Changed += delegate { if (updating) return; Stop(); AnimIdx = animBox.Index; FrameIdx = 0; InvalidateAll(); };
        side.Add(sec, animBox, 34);
        var bb = new Panel { BackColor = Th.Bg1 };
        int x = 0;
        foreach (var def in new[] { new KeyValuePair<string, Action>("Nuova", NewAnim), new KeyValuePair<string, Action>("Duplica", DupAnim),
            new KeyValuePair<string, Action>("Rinomina", RenameAnim), new KeyValuePair<string, Action>("Elimina", DelAnim) })
        { bb.Controls.Add(new TxtBtn(def.Key, def.Value, 74, 28) { Left = x, Top = 0 }); x += 78; }
        side.Add(sec, bb, 34);
        var r1 = new Panel { BackColor = Th.Bg1 };
        r1.Controls.Add(UI.Lbl("Velocita' (fps)", 8, 6, 100, Th.Text, Th.F8));
        nFps = UI.Num(112, 3, 62, 1, 60, 8, 1);
        r1.Controls.Add(nFps);
        r1.Controls.Add(UI.Lbl("Bacino X", 184, 6, 60, Th.Text, Th.F8));
        nHip = UI.Num(244, 3, 70, 0, 1024, 124.67m, 2);
        r1.Controls.Add(nHip);
        side.Add(sec, r1, 34);
        var r2 = new Panel { BackColor = Th.Bg1 };
        r2.Controls.Add(UI.Lbl("Fotogramma (px)", 8, 6, 100, Th.Text, Th.F8));
        nW = UI.Num(112, 3, 62, 32, 1024, 256, 0);
        r2.Controls.Add(nW);
        r2.Controls.Add(UI.Lbl("x", 178, 6, 10, Th.Dim, Th.F8));
        nH = UI.Num(190, 3, 62, 32, 1024, 256, 0);
        r2.Controls.Add(nH);
        side.Add(sec, r2, 34);
        // Shared by all four fields. A change to any one writes all four back into the animation,
        // and drops and disposes every thumbnail because their size depends on these values.
        EventHandler animFieldsChanged = delegate
        {
            if (updating || CurAnim == null) return;
            Anim a = CurAnim; a.Fps = (double)nFps.Value; a.Fw = (int)nW.Value; a.Fh = (int)nH.Value; a.HipX0 = (double)nHip.Value;
            foreach (var t in thumbs.Values) if (t != null) t.Dispose();
            thumbs.Clear(); Dirty(); onionKey = null; RenderStage(false); strip.Invalidate();
        };
        nFps.ValueChanged += animFieldsChanged; nW.ValueChanged += animFieldsChanged; nH.ValueChanged += animFieldsChanged; nHip.ValueChanged += animFieldsChanged;
        // A custom skeleton gets its own sections, and the human limb, body and position sections
        // are skipped.
        if (P.Custom)
        {
            BuildCustomSide();
            side.Relayout();
            return;
        }

        sec = side.AddSection("GAMBE", true);
        // Pair edits one element of an array under the key: index 0 is the upper joint, index 1
        // the knee or elbow.
        Pair(sec, "Gamba dietro: coscia", "legB", 0, -120, 120, 0);
        Pair(sec, "Gamba dietro: ginocchio", "legB", 1, 0, 150, 0);
        Foot(sec, "Piede dietro", "fpB");
        Pair(sec, "Gamba davanti: coscia", "legF", 0, -120, 120, 0);
        Pair(sec, "Gamba davanti: ginocchio", "legF", 1, 0, 150, 0);
        Foot(sec, "Piede davanti", "fpF");
        sec = side.AddSection("BRACCIA", true);
        Pair(sec, "Braccio dietro: spalla", "armB", 0, -180, 180, 0);
        Pair(sec, "Braccio dietro: gomito", "armB", 1, 0, 160, 0);
        Pair(sec, "Braccio davanti: spalla", "armF", 0, -180, 180, 0);
        Pair(sec, "Braccio davanti: gomito", "armF", 1, 0, 160, 0);
        sec = side.AddSection("CORPO", true);
        Single(sec, "Inclinazione busto", "lean", -60, 60, 0, 1, "°");
        Single(sec, "Testa (rotazione)", "head", -60, 60, 0, 1, "°");
        // Percent sliders store a factor: 120% becomes 1.2 in the pose, and a missing key reads as
        // 100%.
        Single(sec, "Lunghezza coscia", "ts", 50, 150, 100, 100, "%");
        Single(sec, "Lunghezza stinco", "ss", 50, 150, 100, 100, "%");
        Single(sec, "Larghezza figura", "xs", 50, 150, 100, 100, "%");
        sec = side.AddSection("POSIZIONE", true);
        Single(sec, "Sollevamento da terra", "lift", 0, 150, 0, 1, "");
        Single(sec, "Spostamento orizzontale", "dx", -150, 150, 0, 1, "");
        var cb = new CheckBox { Text = "Appoggia tutto a terra (busto incluso)", ForeColor = Th.Text, Font = Th.F8, AutoSize = false };
        side.Add(sec, cb, 28);
        refreshers.Add(delegate { cb.Checked = CurPose != null && Pose.B(CurPose, "groundAll"); });
        // The checkbox pushes its own undo, since it has no drag start.
        cb.CheckedChanged += delegate { if (updating || CurPose == null) return; PushUndo(); CurPose["groundAll"] = cb.Checked; PoseChanged(); };
        side.Relayout();
    }

    /// <summary>Crea uno slider nella sezione: lo registra nell'annulla e lo aggiunge al pannello.</summary>
    PSlider NewSlider(object sec, string label, double min, double max, double def, double step, string unit)
    {
        var sl = new PSlider { Label = label, Min = min, Max = max, Default = def, Step = step, Unit = unit };
        side.Add(sec, sl, 42);
        // One undo push at drag start, so all value changes during the drag undo together.
        sl.DragStart += delegate { PushUndo(); };
        return sl;
    }
    /// <summary>
    /// Binds a slider to element idx of the array under key, through Pose.SetA and Pose.A.
    /// </summary>
    void Pair(object sec, string label, string key, int idx, double min, double max, double def)
    {
        var sl = NewSlider(sec, label, min, max, def, 0.5, "°");
        sl.ValueChanged += delegate { if (updating || CurPose == null) return; Pose.SetA(CurPose, key, idx, sl.Value); PoseChanged(); };
        refreshers.Add(delegate { sl.SetSilently(CurPose == null ? 0 : Pose.A(CurPose, key, idx, 0)); });
    }
    /// <summary>
    /// A mult of exactly 100 means percent. The slider shows value*100, stores value/100, steps by
    /// 1 and defaults to 1. Any other mult stores the raw value, steps by 0.5 and defaults to 0.
    /// </summary>
    void Single(object sec, string label, string key, double min, double max, double def, double mult, string unit)
    {
        var sl = NewSlider(sec, label, min, max, def, mult == 100 ? 1 : 0.5, unit);
        double dflt = mult == 100 ? 1 : 0;
        sl.ValueChanged += delegate { if (updating || CurPose == null) return; CurPose[key] = mult == 100 ? sl.Value / 100 : sl.Value; PoseChanged(); };
        refreshers.Add(delegate { double raw = CurPose == null ? dflt : Pose.N(CurPose, key, dflt); sl.SetSilently(mult == 100 ? raw * 100 : raw); });
    }
    /// <summary>
    /// A null value under the key means the foot angle is automatic. Turning Auto on stores null,
    /// turning it off stores the slider value, and value changes are ignored while Auto is on.
    /// </summary>
    void Foot(object sec, string label, string key)
    {
        var sl = NewSlider(sec, label, -100, 80, 0, 1, "°");
        sl.HasAuto = true; sl.Auto = true;
        sl.AutoChanged += delegate { if (updating || CurPose == null) return; PushUndo(); CurPose[key] = sl.Auto ? null : (object)sl.Value; PoseChanged(); };
        sl.ValueChanged += delegate { if (updating || CurPose == null || sl.Auto) return; CurPose[key] = sl.Value; PoseChanged(); };
        // A missing or null value turns Auto on and shows 0 on the slider.
        refreshers.Add(delegate { double? v = CurPose == null ? (double?)null : Pose.NN(CurPose, key); sl.Auto = !v.HasValue; sl.SetSilently(v ?? 0); });
    }

    // ---------------- Stato e modifiche ----------------
    public void BeginEdit() { PushUndo(); }
    /// <summary>
    /// Stops settle, and so cancels any pending thumbnail refresh; JointEnd does that step at the
    /// end of the edit.
    /// </summary>
    public void JointEdited() { RefreshPose(); Dirty(); renderPending = true; settle.Stop(); }   // la resa la fa il timer a 60 fps
    /// <summary>
    /// Clears renderPending so a queued fast render cannot overwrite the full-quality one done
    /// here.
    /// </summary>
    public void JointEnd() { renderPending = false; RenderStage(false); if (CurPose != null) thumbs.Remove(CurPose); strip.Invalidate(); }
    public void Dirty() { dirty = true; UpdateTitle(); }
    void UpdateTitle()
    {
        // The title stays bare while there are no animations; otherwise it shows project name,
        // file name and a " *" when dirty.
        Text = P.Anims.Count == 0 ? "Nice Animator" : "Nice Animator - " + P.Name + (filePath != null ? " (" + System.IO.Path.GetFileName(filePath) + ")" : "") + (dirty ? " *" : "");
    }
    void FillAnimBox()
    {
        // Guarded because setting Items and Index raises Changed, whose handler would otherwise
        // stop playback and reset FrameIdx.
        updating = true;
        animBox.Items.Clear();
        foreach (var a in P.Anims) animBox.Items.Add(a.Name + "  (" + a.Frames.Count + ")");
        animBox.Index = AnimIdx;
        updating = false;
    }
    void SyncAnimFields()
    {
        var a = CurAnim; if (a == null) return;
        updating = true;
        // Each value is clamped before assignment, since NumericUpDown.Value throws for a value
        // outside its Minimum..Maximum.
        nFps.Value = (decimal)Th.Clamp(a.Fps, 1, 60);
        loopBtn.Checked = a.Loop; loopBtn.Invalidate();
        nW.Value = (decimal)Th.Clamp(a.Fw, 32, 1024);
        nH.Value = (decimal)Th.Clamp(a.Fh, 32, 1024);
        nHip.Value = (decimal)Th.Clamp(a.HipX0, 0, 1024);
        updating = false;
    }
    public void InvalidateAll()
    {
        // Rebuilding comes first, so the refreshers and field syncs below use the new controls.
        if (sideKey != SideKey()) BuildSide();      // cambio di scheletro: ricostruisce i comandi
        foreach (var t in thumbs.Values) if (t != null) t.Dispose();
        thumbs.Clear(); onionKey = null;
        SyncAnimFields();
        RefreshPose();
        FillAnimBox();
        RenderStage(false);
        strip.Invalidate();
        UpdateInfo();
    }
    /// <summary>
    /// Pushes the current pose into every control. updating stays raised, so no handler writes back
    /// into the pose.
    /// </summary>
    void RefreshPose()
    {
        updating = true;
        foreach (var a in refreshers) a();
        updating = false;
    }
    void PoseChanged()
    {
        Dirty();
        // Marks the project dirty and queues one fast render for the next renderTimer tick.
        renderPending = true;                     // la resa la fa il timer a 60 fps
        settle.Stop(); settle.Start();            // rivede la miniatura a trascinamento fermo
    }
    void UpdateInfo()
    {
        var a = CurAnim;
        if (a == null) { info.Text = ""; return; }
        // Duration is frame count over fps, with fps floored at 1: 12 frames at 8 fps shows "1.50
        // s a 8 fps".
        info.Text = "Fotogramma " + (FrameIdx + 1) + " di " + a.Frames.Count + "\n" + (a.Frames.Count / Math.Max(1, a.Fps)).ToString("0.00") + " s a " + a.Fps.ToString("0.#") + " fps";
    }

    /// <summary>
    /// Returns a cached thumbnail or renders and caches one. Null results from a missing animation
    /// or character are not cached.
    /// </summary>
    public Bitmap Thumb(Dictionary<string, object> pose)
    {
        Bitmap b;
        if (thumbs.TryGetValue(pose, out b)) return b;
        var a = CurAnim;
        if (a == null || !P.HasChar) return null;
        // Scales so the longer frame side ends near 180 px and is never enlarged: 256x256 with SSF
        // 2 gives 180/512, about 0.35.
        double s = Math.Min(1, 180.0 / (Math.Max(a.Fw, a.Fh) * P.SSF));
        b = P.Render(a, pose, s, false);
        thumbs[pose] = b;
        return b;
    }

    public void RenderStage(bool fast = false)
    {
        var a = CurAnim;
        // With nothing to draw, the current image and all ghosts are disposed and cleared, so the
        // stage paints empty.
        if (a == null || !P.HasChar)
        {
            if (stage.Cur != null) { stage.Cur.Dispose(); stage.Cur = null; }
            foreach (var o in stage.Onion) if (o != null) o.Dispose();
            stage.Onion.Clear();
            stage.Invalidate(); return;
        }
        var pose = CurPose;
        // During playback the stage shows an in-between pose from PlayPose instead of the selected
        // frame.
        if (playing) pose = PlayPose();
        // Render scale follows zoom, limited to 0.15..1: Zoom 0.1 with SSF 1 renders at 0.15.
        double s = Math.Min(1, Math.Max(0.15, stage.Zoom / P.SSF));
        if (stage.Cur != null) stage.Cur.Dispose();
        stage.Cur = P.Render(a, pose, s, fast || playing);

        // Includes everything that changes the ghost images. The neighbours are rendered again
        // only when this changes, not on every joint drag.
        string key = AnimIdx + "/" + FrameIdx + "/" + a.Frames.Count + "/" + s + "/" + onionBtn.Checked + "/" + playing + "/" + a.Fw + a.Fh + a.HipX0;
        if (key != onionKey)
        {
            onionKey = key;
            foreach (var o in stage.Onion) if (o != null) o.Dispose();
            stage.Onion.Clear();
            // No ghosts during playback; Stop clears onionKey, so they return on the next render.
            if (onionBtn.Checked && !playing)
            {
                if (FrameIdx > 0) stage.Onion.Add(P.Render(a, a.Frames[FrameIdx - 1], s, true));
                if (FrameIdx + 1 < a.Frames.Count) stage.Onion.Add(P.Render(a, a.Frames[FrameIdx + 1], s, true));
            }
        }
        stage.Invalidate();
    }

    /// <summary>
    /// Stops playback first, so the chosen frame is shown instead of the running in-between pose.
    /// </summary>
    public void SelectFrame(int i) { Stop(); FrameIdx = i; RefreshPose(); RenderStage(false); strip.EnsureVisible(i); strip.Invalidate(); UpdateInfo(); }

    /// <summary>
    /// Turns playT into a pose. n=4 at 8 fps with playT 0.3125 gives cur 2.5, which blends frames 2
    /// and 3 at 0.5.
    /// </summary>
    Dictionary<string, object> PlayPose()
    {
        var a = CurAnim;
        double cur = playT * a.Fps;
        int n = a.Frames.Count;
        if (n == 1) return a.Frames[0];
        int i = (int)Math.Floor(cur); double f = cur - i;
        // Looping wraps both indices, so after the last frame it blends back toward frame 0: cur
        // 5.25 with n=4 gives i=1.
        if (a.Loop) { i = ((i % n) + n) % n; return P.Blend(a.Frames[i], a.Frames[(i + 1) % n], f); }
        // Without loop the pose holds on the last frame once cur passes n-1.
        if (i >= n - 1) return a.Frames[n - 1];
        return P.Blend(a.Frames[i], a.Frames[i + 1], f);
    }
    void Tick()
    {
        var a = CurAnim;
        playT += timer.Interval / 1000.0;
        // Without loop, playback stops on reaching the last frame: 4 frames at 8 fps stop once
        // playT reaches 0.375 s. Stop then renders the selected frame.
        if (!a.Loop && playT * a.Fps >= a.Frames.Count - 1) { Stop(); return; }
        RenderStage(true);
    }
    void TogglePlay()
    {
        if (CurAnim == null) return;
        if (playing) Stop();
        else
        {
            // Starts from the selected frame's time: frame 3 at 8 fps gives playT 0.375.
            playing = true; playT = FrameIdx / Math.Max(1, CurAnim.Fps);
            playBtn.Icon = "stop"; playBtn.Invalidate(); timer.Start();
        }
    }
    void Stop()
    {
        // Returns when not playing, so callers can call Stop freely.
        if (!playing) return;
        playing = false; timer.Stop();
        playBtn.Icon = "play"; playBtn.Invalidate();
        // Clearing onionKey brings the ghosts back in this render.
        onionKey = null; RenderStage(false);
    }

    // ---------------- Annulla / modifiche ai fotogrammi ----------------
    void PushUndo()
    {
        // Snapshots the whole current animation, frame list included, so any frame insert, delete
        // or reorder can be undone.
        var a = CurAnim; if (a == null) return;
        undo.Add(AnimIdx + "|" + FrameIdx + "|" + Js.Write(Project.AnimToObj(a, true)));
        if (undo.Count > 80) undo.RemoveAt(0);
    }
    void DoUndo()
    {
        if (undo.Count == 0) return;
        string s = undo[undo.Count - 1]; undo.RemoveAt(undo.Count - 1);
        // Only the first two separators are searched, because the JSON after them may itself
        // contain '|': "2|5|{...}" gives animation 2 and frame 5.
        int b1 = s.IndexOf('|'), b2 = s.IndexOf('|', b1 + 1);
        int idx = int.Parse(s.Substring(0, b1)), fr = int.Parse(s.Substring(b1 + 1, b2 - b1 - 1));
        var a = Project.AnimFromObj(null, Js.Obj(Js.Parse(s.Substring(b2 + 1))));
        // The entry is removed whether or not it can be applied, and there is no redo list.
        if (idx < P.Anims.Count) P.Anims[idx] = a;
        AnimIdx = idx; FrameIdx = Math.Min(fr, a.Frames.Count - 1);
        Dirty(); InvalidateAll();
    }

    void AddFrame(bool dup)
    {
        var a = CurAnim; if (a == null) return;
        PushUndo();
        // Inserts after the current frame and selects it.
        a.Frames.Insert(FrameIdx + 1, Js.CloneObj(CurPose));
        FrameIdx++;
        Dirty(); InvalidateAll(); strip.EnsureVisible(FrameIdx);
    }
    public void AddFrameAtEnd()
    {
        var a = CurAnim; if (a == null) return;
        PushUndo();
        // Appends a copy of the last frame and selects it, whatever frame was selected.
        a.Frames.Add(Js.CloneObj(a.Frames[a.Frames.Count - 1]));
        FrameIdx = a.Frames.Count - 1;
        Dirty(); InvalidateAll(); strip.EnsureVisible(FrameIdx);
    }
    void Tween()
    {
        // A tween needs a following frame, so on the last frame nothing happens.
        var a = CurAnim; if (a == null || FrameIdx + 1 >= a.Frames.Count) return;
        PushUndo();
        // Inserts the halfway blend of the current and next frame between them.
        a.Frames.Insert(FrameIdx + 1, Js.CloneObj(P.Blend(a.Frames[FrameIdx], a.Frames[FrameIdx + 1], 0.5)));
        FrameIdx++;
        Dirty(); InvalidateAll(); strip.EnsureVisible(FrameIdx);
    }
    void DelFrame()
    {
        // The last remaining frame cannot be deleted.
        var a = CurAnim; if (a == null || a.Frames.Count <= 1) return;
        PushUndo();
        a.Frames.RemoveAt(FrameIdx);
        // Deleting the last of 4 frames (index 3) selects index 2; otherwise the following frame
        // moves into the same index.
        FrameIdx = Math.Min(FrameIdx, a.Frames.Count - 1);
        Dirty(); InvalidateAll();
    }
    /// <summary>
    /// Swaps the current frame with its neighbour. With d of ±1, removing it and inserting it at i
    /// exchanges the two.
    /// </summary>
    void MoveFrame(int d)
    {
        int i = FrameIdx + d; var a = CurAnim;
        if (a == null || i < 0 || i >= a.Frames.Count) return;
        PushUndo();
        MoveFrameTo(FrameIdx, i);
        strip.EnsureVisible(i);
    }
    /// <summary>
    /// to is the index after removal: moving from 1 to 3 in five frames leaves the frame at index
    /// 3. No undo is pushed here, and thumbnails stay cached because they follow the pose instance.
    /// </summary>
    public void MoveFrameTo(int from, int to)
    {
        var a = CurAnim;
        var f = a.Frames[from];
        a.Frames.RemoveAt(from); a.Frames.Insert(to, f);
        FrameIdx = to;
        Dirty(); onionKey = null; RefreshPose(); RenderStage(false); strip.Invalidate(); UpdateInfo();
    }
    void PastePose()
    {
        if (clip == null || CurPose == null) return;
        // Replaces the frame's dictionary with a new object, so the old thumbnail is no longer
        // used.
        PushUndo(); CurAnim.Frames[FrameIdx] = Js.CloneObj(clip);
        Dirty(); InvalidateAll();
    }
    void ResetPose()
    {
        if (CurPose == null) return;
        PushUndo(); CurAnim.Frames[FrameIdx] = P.DefaultPose();
        Dirty(); InvalidateAll();
    }
    void Swap(string k1, string k2, string f1, string f2)
    {
        // Only for the human rig, whose pose has fixed limb keys.
        if (P.Custom) return;
        var pose = CurPose;
        if (pose == null) return;
        PushUndo();
        object a, b;
        pose.TryGetValue(k1, out a); pose.TryGetValue(k2, out b);
        // A key missing on one side gets null on the other, because TryGetValue leaves the out
        // value null.
        pose[k1] = b; pose[k2] = a;
        if (f1 != null)
        {
            object c, d;
            pose.TryGetValue(f1, out c); pose.TryGetValue(f2, out d);
            pose[f1] = d; pose[f2] = c;
        }
        Dirty(); InvalidateAll();
    }
    void ReverseFrames()
    {
        var a = CurAnim; if (a == null) return;
        PushUndo(); a.Frames.Reverse();
        Dirty(); InvalidateAll();
    }

    // ---------------- Esporta ----------------
    bool NeedProject()
    {
        if (CurAnim == null || !P.HasChar)
        {
            MessageBox.Show(this, "Nessun progetto aperto. Usa File > Importa personaggio dal gioco, Apri o Nuovo.", "Nice Animator");
            return true;
        }
        return false;
    }
    void ExportAny()
    {
        if (NeedProject()) return;
        Stop();
        ExportDlg.Show(this, P, CurAnim);
    }
    void EditSkeleton()
    {
        if (NeedProject()) return;
        // Does nothing for the human rig; EditPivots sends custom skeletons here instead.
        if (!P.Custom) return;
        Stop();
        // Views are refreshed only when the skeleton dialog returns true.
        if (SkelBuilder.Show(this, P.Skel, "Scheletro: ossa, immagini e forme"))
        { Dirty(); thumbs.Clear(); onionKey = null; InvalidateAll(); }
    }
    void EditPivots()
    {
        if (NeedProject()) return;
        if (P.Custom) { EditSkeleton(); return; }
        Stop();
        PivotDlg.Show(this, P.Rig);
        // Marks the project dirty even when the pivot dialog changed nothing.
        Dirty(); InvalidateAll();
    }

    // ---------------- Animazioni ----------------
    void NewAnim()
    {
        // A new animation takes frame size and hip X from the current one, or 256x256 and 124.67
        // when there is none.
        var a = new Anim { Name = UniqueName("nuova"), Fw = CurAnim != null ? CurAnim.Fw : 256, Fh = CurAnim != null ? CurAnim.Fh : 256, HipX0 = CurAnim != null ? CurAnim.HipX0 : 124.67 };
        a.Frames.Add(P.DefaultPose());
        P.Anims.Add(a);
        AnimIdx = P.Anims.Count - 1; FrameIdx = 0;
        Dirty(); InvalidateAll();
    }
    void DupAnim()
    {
        var cur = CurAnim; if (cur == null) return;
        var a = cur.Copy();
        a.Name = UniqueName(cur.Name + "_copia");
        P.Anims.Add(a);
        AnimIdx = P.Anims.Count - 1; FrameIdx = 0;
        Dirty(); InvalidateAll();
    }
    void DelAnim()
    {
        // The last animation cannot be deleted.
        if (P.Anims.Count <= 1 || CurAnim == null) return;
        if (MessageBox.Show(this, "Eliminare l'animazione \"" + CurAnim.Name + "\"?", "Nice Animator", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        P.Anims.RemoveAt(AnimIdx);
        undo.Clear(); // undo entries hold animation indices, which the delete shifts
        AnimIdx = Math.Max(0, AnimIdx - 1); FrameIdx = 0;
        Dirty(); InvalidateAll();
    }
    /// <summary>
    /// Appends 2, 3 and so on until no animation has the name: "nuova", "nuova2", "nuova3".
    /// </summary>
    string UniqueName(string b)
    {
        string n = b; int i = 2;
        while (P.Anims.Any(a => a.Name == n)) n = b + i++;
        return n;
    }
    /// <summary>
    /// Returns the text only when OK is pressed, and null on cancel or when the dialog is closed.
    /// </summary>
    string Ask(string title, string def)
    {
        var f = UI.Dialog(title, 340, 130);
        var t = new TextBox { Left = 12, Top = 14, Width = 300, Text = def, BackColor = Th.Bg3, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle };
        f.Controls.Add(t);
        string res = null;
        var ok = new TxtBtn("OK", delegate { res = t.Text; f.Close(); }, 80, 28) { Left = 130, Top = 50, Primary = true };
        f.Controls.Add(ok);
        f.Controls.Add(new TxtBtn("Annulla", delegate { f.Close(); }, 80, 28) { Left = 220, Top = 50 });
        f.ShowDialog(this);
        return res;
    }
    void RenameAnim()
    {
        var a = CurAnim; if (a == null) return;
        string n = Ask("Nome animazione", a.Name);
        // Empty or blank names are ignored, and a kept name is stored trimmed.
        if (string.IsNullOrWhiteSpace(n)) return;
        a.Name = n.Trim(); Dirty(); InvalidateAll();
    }

    // ---------------- File ----------------
    bool ConfirmDiscard()
    {
        if (!dirty) return true;
        var r = MessageBox.Show(this, "Salvare le modifiche al progetto?", "Nice Animator", MessageBoxButtons.YesNoCancel);
        if (r == DialogResult.Cancel) return false;
        if (r == DialogResult.Yes) return Save(false);
        return true;
    }
    /// <summary>
    /// Undo entries hold indices into the old project, so they are discarded with it.
    /// </summary>
    void Reload(Project p, string path, bool isDirty)
    {
        Stop();
        P = p; filePath = path;
        AnimIdx = p.Anims.Count > 0 ? 0 : -1; FrameIdx = 0;
        dirty = isDirty; undo.Clear();
        InvalidateAll(); stage.Fit(); UpdateTitle();
    }
    /// <summary>
    /// Choice 0 is the human rig, and choice k &gt; 0 uses template k-1. The last choice is
    /// remembered under "newKind" and clamped to the number of items.
    /// </summary>
    void NewProject()
    {
        if (!ConfirmDiscard()) return;
        var f = UI.Dialog("Nuovo progetto", 470, 230);
        var choice = -1;
        f.Controls.Add(UI.Lbl("Tipo di scheletro", 16, 16, 300, Th.Dim, Th.F9));
        var dd = new DropBtn { Left = 16, Top = 40, Width = 420 };
        dd.Items.Add("Umano compatibile con il gioco (da cartella di PNG)");
        foreach (string name in Skel.TemplateNames) dd.Items.Add("Personalizzato: " + name);
        dd.Index = Math.Min(dd.Items.Count - 1, Cfg.GetInt("newKind", 0));
        f.Controls.Add(dd);
        f.Controls.Add(new Label { Left = 16, Top = 84, Width = 420, Height = 60, ForeColor = Th.Dim, Font = Th.F8,
            Text = "Lo scheletro umano segue il formato del gioco Rewind Protocol (8 pezzi). Gli scheletri personalizzati hanno le ossa e le immagini che vuoi, con forme alternative per ogni pezzo; si possono esportare come immagini, video e Spine." });
        f.Controls.Add(new TxtBtn("Crea", delegate { choice = dd.Index; f.Close(); }, 100, 28) { Left = 230, Top = 160, Primary = true });
        f.Controls.Add(new TxtBtn("Annulla", delegate { f.Close(); }, 100, 28) { Left = 336, Top = 160 });
        f.ShowDialog(this);
        if (choice < 0) return;
        Cfg.Set("newKind", choice);
        if (choice == 0) NewFromPiecesCore();
        else CreateCustom(choice - 1);
    }
    void CreateCustom(int tpl)
    {
        Skel skel = Skel.Template(tpl);
        // Cancelling the skeleton dialog leaves the current project untouched.
        if (!SkelBuilder.Show(this, skel, "Nuovo scheletro personalizzato")) return;
        var p = new Project { Skel = skel, SkelName = "Personaggio" };
        p.Anims.Add(new Anim { Name = "idle", Frames = { p.DefaultPose() } });
        // The new project starts dirty because it has never been saved.
        Reload(p, null, true);
        stage.Fit();
    }
    void NewFromPieces()
    {
        if (!ConfirmDiscard()) return;
        NewFromPiecesCore();
    }
    void NewFromPiecesCore()
    {
        using (var dlg = new FolderBrowserDialog { Description = "Cartella con i pezzi del personaggio, visto di lato: torso.png, torsoNH.png (busto senza testa, facoltativo), head.png, thigh.png, shin.png, foot.png, armU.png, armL.png", SelectedPath = Cfg.GetStr("lastPieces", "") })
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // Cfg stores the folder only after loading succeeds, so a bad folder is not
                // offered again.
                var p = Project.FromPieces(dlg.SelectedPath);
                Cfg.Set("lastPieces", dlg.SelectedPath);
                Reload(p, null, true);
                MessageBox.Show(this, "Personaggio creato con perni provvisori. Ora si aprono i perni: trascina i punti sulle articolazioni di ogni pezzo.", "Nice Animator");
                // Opens the pivot editor at once, since the pieces start with provisional pivots.
                EditPivots();
            }
            catch (Exception e) { MessageBox.Show(this, e.Message, "Nice Animator"); }
        }
    }
    void Open()
    {
        if (!ConfirmDiscard()) return;
        // An empty stored folder becomes null, so the dialog picks its own start folder.
        using (var dlg = new OpenFileDialog { Filter = "Progetto Nice Animator (*.nan)|*.nan", InitialDirectory = Cfg.GetStr("lastDir", "") == "" ? null : Cfg.GetStr("lastDir", "") })
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try { Reload(Project.Load(dlg.FileName), dlg.FileName, false); Cfg.Set("lastDir", System.IO.Path.GetDirectoryName(dlg.FileName)); }
            catch (Exception e) { MessageBox.Show(this, e.Message, "Nice Animator"); }
        }
    }
    /// <summary>
    /// ask forces the dialog; a new project always asks. On failure the path and dirty state stay
    /// as they were and false is returned.
    /// </summary>
    bool Save(bool ask)
    {
        string path = filePath;
        // The dialog opens when ask is set or the project has no file yet.
        if (ask || path == null)
        {
            using (var dlg = new SaveFileDialog { Filter = "Progetto Nice Animator (*.nan)|*.nan", FileName = P.Name + ".nan", InitialDirectory = Cfg.GetStr("lastDir", "") == "" ? null : Cfg.GetStr("lastDir", "") })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return false;
                path = dlg.FileName;
            }
        }
        try
        {
            // On success the path becomes the project's file and its folder is stored under
            // "lastDir".
            P.Save(path);
            filePath = path;
            Cfg.Set("lastDir", System.IO.Path.GetDirectoryName(path));
            dirty = false; UpdateTitle();
            return true;
        }
        catch (Exception e) { MessageBox.Show(this, e.Message, "Nice Animator"); return false; }
    }

    void ImportGame()
    {
        if (!ConfirmDiscard()) return;
        using (var dlg = new FolderBrowserDialog { Description = "Cartella dei pezzi del personaggio (es. ...\\rewind\\rig oppure ...\\rig\\nova)", SelectedPath = Cfg.GetStr("lastGame", "") })
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            try
            {
                // Cfg stores the folder only after import succeeds.
                var p = Project.ImportGame(dlg.SelectedPath);
                Cfg.Set("lastGame", dlg.SelectedPath);
                Reload(p, null, true);
            }
            catch (Exception e) { MessageBox.Show(this, e.Message, "Nice Animator"); }
        }
    }
    void ExportGame()
    {
        if (NeedProject()) return;
        // The game export writes the human rig format only.
        if (P.Custom) { MessageBox.Show(this, "Questa esportazione e' solo per lo scheletro umano del gioco. Per uno scheletro personalizzato usa File > Esporta... (Spine, immagini, video).", "Nice Animator"); return; }
        using (var dlg = new FolderBrowserDialog { Description = "Cartella in cui scrivere rig_anims.js, rig_data.js e i PNG dei pezzi (scegli una cartella nuova o quella del personaggio nel gioco)" })
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // Only rig_anims.js is checked when deciding whether to ask before overwriting.
            if (System.IO.File.Exists(System.IO.Path.Combine(dlg.SelectedPath, "rig_anims.js")) &&
                MessageBox.Show(this, "In questa cartella esistono gia' i file del gioco. Sovrascriverli?", "Nice Animator", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            try { P.ExportGame(dlg.SelectedPath); MessageBox.Show(this, "Esportato in " + dlg.SelectedPath, "Nice Animator"); }
            catch (Exception e) { MessageBox.Show(this, e.Message, "Nice Animator"); }
        }
    }
    void ExportFrame()
    {
        if (NeedProject()) return;
        var a = CurAnim;
        // Suggested name is the animation name and the 1-based frame number.
        using (var dlg = new SaveFileDialog { Filter = "PNG|*.png", FileName = a.Name + "_" + (FrameIdx + 1) + ".png" })
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // Rendered at 1/SSF, then drawn scaled into a bitmap of exactly Fw x Fh.
            using (var img = P.Render(a, CurPose, 1.0 / P.SSF, false))
            using (var outBmp = new Bitmap(a.Fw, a.Fh))
            {
                using (var g = Graphics.FromImage(outBmp)) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(img, 0, 0, a.Fw, a.Fh); }
                outBmp.Save(dlg.FileName, System.Drawing.Imaging.ImageFormat.Png);
            }
        }
    }
    /// <summary>
    /// Replaces the image of one human rig part chosen from Rig.PartNames. A part absent from the
    /// rig is created, and the dialog closes only after a successful load.
    /// </summary>
    void ReplacePart()
    {
        var f = UI.Dialog("Sostituisci pezzo", 300, 130);
        var combo = new DropBtn { Left = 12, Top = 14, Width = 260 };
        foreach (string n in Rig.PartNames) combo.Items.Add(n);
        combo.Index = 0;
        f.Controls.Add(combo);
        f.Controls.Add(new TxtBtn("Scegli PNG...", delegate
        {
            using (var dlg = new OpenFileDialog { Filter = "Immagini e vettoriali|*.png;*.svg;*.svgz;*.ai;*.pdf|PNG|*.png|SVG / AI / PDF|*.svg;*.svgz;*.ai;*.pdf" })
            {
                if (dlg.ShowDialog(f) != DialogResult.OK) return;
                try
                {
                    string n = Rig.PartNames[combo.Index];
                    PartDef part = P.Rig.Parts.ContainsKey(n) ? P.Rig.Parts[n] : new PartDef { Name = n };
                    part.SetImage(Project.LoadPng(dlg.FileName));
                    part.ComputeLow();
                    // Pivots the part lacks are put at the image centre: a 64x120 image gets (32,
                    // 60). Existing pivots stay.
                    foreach (string pv in Rig.PivotNames[part.Name]) if (!part.Piv.ContainsKey(pv)) part.Piv[pv] = new PointF(part.W / 2f, part.H / 2f);
                    P.Rig.Parts[part.Name] = part;
                    // Rig.Compute runs after the part is stored back, so it uses the new image.
                    P.Rig.Compute();
                    Dirty(); f.Close();
                }
                catch (Exception ex) { MessageBox.Show(f, ex.Message); }
            }
        }, 120, 28) { Left = 12, Top = 54, Primary = true });
        f.ShowDialog(this);
        // Runs after the dialog closes, whether or not a part was replaced.
        InvalidateAll();
    }

    /// <summary>
    /// KeyPreview lets the form see keys before the focused control.
    /// </summary>
    void OnKey(object s, KeyEventArgs e)
    {
        // Keys are left alone while a numeric or text box has focus, so arrows, Delete and
        // Ctrl+C/V keep editing text there.
        if (ActiveControl is NumericUpDown || ActiveControl is TextBox) return;
        if (e.KeyCode == Keys.Space) { TogglePlay(); e.Handled = true; }
        else if (e.KeyCode == Keys.Left && FrameIdx > 0) { SelectFrame(FrameIdx - 1); e.Handled = true; }
        else if (e.KeyCode == Keys.Right && CurAnim != null && FrameIdx + 1 < CurAnim.Frames.Count) { SelectFrame(FrameIdx + 1); e.Handled = true; }
        else if (e.KeyCode == Keys.Delete) { DelFrame(); e.Handled = true; }
        else if (e.Control && e.KeyCode == Keys.Z) { DoUndo(); e.Handled = true; }
        else if (e.Control && e.KeyCode == Keys.C) { if (CurPose != null) clip = Js.CloneObj(CurPose); e.Handled = true; }
        else if (e.Control && e.KeyCode == Keys.V) { PastePose(); e.Handled = true; }
    }
}
