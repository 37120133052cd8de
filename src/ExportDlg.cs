/*
 * Builds and runs the modal export dialog. Controls are stacked top to bottom with a running y
 * offset, and most of them start from values saved in Cfg. A refresh delegate, run once at start
 * and again on each format change, shows, hides, enables or disables the other controls and sets
 * warnings from the format index. The export button copies the control values into an ExportOpts,
 * asks for a folder or a file according to Exporter.Dest, saves the choices back to Cfg and calls
 * Exporter.Run. The dialog closes only when Run returns a non-null result.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

/// <summary>Finestra di esportazione: formato, animazioni, dimensione, fotogrammi intermedi, sfondo e versione Spine.</summary>
class ExportDlg {
    public static void Show(NiceAnimatorForm owner, Project P, Anim cur) {
        Form f = UI.Dialog("Esporta", 560, 520);
        int y = 14;
        ExportOpts opts = new ExportOpts();

        f.Controls.Add(UI.Lbl("Formato", 16, y + 4, 90, Th.Dim, Th.F9));
        DropBtn fmt = new DropBtn { Left = 110, Top = y, Width = 420 };
        fmt.Items.AddRange(Exporter.FormatNames);
        // With no saved value the format starts at index 1.
        fmt.Index = Cfg.GetInt("expFormat", 1);
        f.Controls.Add(fmt);
        y += 40;

        Label help = new Label { Left = 16, Top = y, Width = 514, Height = 52, ForeColor = Th.Dim, Font = Th.F8 };
        f.Controls.Add(help);
        y += 58;

        f.Controls.Add(UI.Lbl("Animazioni", 16, y + 4, 90, Th.Dim, Th.F9));
        DropBtn which = new DropBtn { Left = 110, Top = y, Width = 420 };
        which.Items.Add("Solo quella corrente (" + cur.Name + ")");
        which.Items.Add("Tutte (" + P.Anims.Count + ")");
        which.Index = 0;
        f.Controls.Add(which);
        y += 38;

        f.Controls.Add(UI.Lbl("Dimensione", 16, y + 4, 90, Th.Dim, Th.F9));
        DropBtn scale = new DropBtn { Left = 110, Top = y, Width = 420 };
        scale.Items.Add("Pixel del gioco (" + cur.Fw + " x " + cur.Fh + ")");
        scale.Items.Add("Doppia (" + cur.Fw * 2 + " x " + cur.Fh * 2 + ")");
        scale.Items.Add("Tripla, alta risoluzione (" + cur.Fw * 3 + " x " + cur.Fh * 3 + ")");
        // The saved scale is clamped to 0..2 so it always selects one of the three items; doExport
        // later stores Index + 1, giving a factor of 1, 2 or 3.
        scale.Index = Math.Max(0, Math.Min(2, Cfg.GetInt("expScale", 0)));
        f.Controls.Add(scale);
        y += 38;

        CheckBox interp = new CheckBox { Text = "Fotogrammi intermedi (come nel gioco, movimento fluido)", Left = 16, Top = y, Width = 360,
            ForeColor = Th.Text, Checked = Cfg.GetInt("expInterp", 1) == 1 };
        f.Controls.Add(interp);
        f.Controls.Add(UI.Lbl("fps", 400, y + 3, 30, Th.Dim, Th.F9));
        // Accepts whole frame rates from 1 to 120 and starts from the saved value, or 30.
        NumericUpDown nfps = UI.Num(432, y, 70, 1m, 120m, Cfg.GetInt("expFps", 30), 0);
        f.Controls.Add(nfps);
        y += 36;

        f.Controls.Add(UI.Lbl("Sfondo", 16, y + 4, 90, Th.Dim, Th.F9));
        DropBtn bg = new DropBtn { Left = 110, Top = y, Width = 420 };
        bg.Items.AddRange(new string[] { "Trasparente", "Nero", "Bianco", "Grigio scuro", "Verde (per ritagliare)" });
        bg.Index = Cfg.GetInt("expBg", 0);
        f.Controls.Add(bg);
        y += 38;

        Label verL = UI.Lbl("Versione Spine", 16, y + 4, 90, Th.Dim, Th.F9);
        DropBtn ver = new DropBtn { Left = 110, Top = y, Width = 420 };
        ver.Items.AddRange(new string[] { "4.2", "4.1", "4.0" });
        // The Spine version is never saved to Cfg, so it always opens on the second entry (4.1).
        ver.Index = 1;
        f.Controls.Add(verL);
        f.Controls.Add(ver);
        y += 44;

        Label info = new Label { Left = 16, Top = y, Width = 514, Height = 36, ForeColor = Th.Dim, Font = Th.F8 };
        f.Controls.Add(info);

        // Only format 7 shows the Spine version row. Formats 6 and 7 disable size, interpolation,
        // fps and background. Formats 1 to 4 show a warning when Exporter.Ffmpeg returns null.
        // Format 3 with a transparent background switches the background to black (index 1).
        Action refresh = delegate {
            int i = fmt.Index;
            help.Text = Exporter.FormatHelp[i];
            bool spine = i == 7;
            verL.Visible = ver.Visible = spine;
            bool noFrames = i == 6 || i == 7;
            scale.Enabled = !noFrames;
            interp.Enabled = nfps.Enabled = !noFrames;
            bg.Enabled = !noFrames;
            bool video = i >= 1 && i <= 4;
            info.Text = video && Exporter.Ffmpeg() == null ? "Attenzione: ffmpeg.exe non trovato (serve per questo formato)." : "";
            if (i == 3 && bg.Index == 0) bg.Index = 1;
        };
        fmt.Changed += delegate { refresh(); };
        // Run once before the dialog is shown so the help text and enabled states match the
        // restored format.
        refresh();

        Action doExport = delegate {
            opts.Format = fmt.Index;
            opts.All = which.Index == 1;
            opts.Scale = scale.Index + 1;
            opts.Interp = interp.Checked;
            opts.Fps = (double)nfps.Value;
            // The array order must match the Sfondo items; entry 0 is never read because index 0
            // yields null.
            Color[] colors = { Color.Transparent, Color.Black, Color.White, Color.FromArgb(40, 44, 52), Color.FromArgb(0, 255, 0) };
            // A null Bg means transparent, and it is also null whenever the background control is
            // disabled (formats 6 and 7).
            opts.Bg = bg.Index != 0 && bg.Enabled ? colors[bg.Index] : (Color?)null;
            opts.SpineVer = ver.Index == 0 ? "4.2.43" : ver.Index == 1 ? "4.1.24" : "4.0.64";

            string dest = null;
            // Kind 0 asks for a folder; any other kind saves a single file with the extension from
            // Exporter.Ext.
            int kind = Exporter.Dest(opts.Format, opts.All);
            string lastDir = Cfg.GetStr("expDir", "");
            if (kind == 0) {
                using (FolderBrowserDialog fb = new FolderBrowserDialog { Description = "Cartella in cui salvare i file", SelectedPath = lastDir }) {
                    if (fb.ShowDialog(f) != DialogResult.OK) return;
                    dest = fb.SelectedPath;
                }
            } else {
                string ext = Exporter.Ext(opts.Format);
                // The suggested file name is the project name for formats 5 and 6 and the current
                // animation's name for the rest.
                using (SaveFileDialog sd = new SaveFileDialog { Filter = "*" + ext + "|*" + ext,
                    FileName = (opts.Format == 5 || opts.Format == 6 ? P.Name : cur.Name) + ext,
                    InitialDirectory = lastDir == "" ? null : lastDir }) {
                    if (sd.ShowDialog(f) != DialogResult.OK) return;
                    dest = sd.FileName;
                }
            }

            // Remembers dest itself when it is a folder, otherwise its parent directory.
            Cfg.Set("expDir", Directory.Exists(dest) ? dest : Path.GetDirectoryName(dest));
            // Settings are saved only after a target is picked, so cancelling the picker leaves
            // Cfg unchanged.
            Cfg.Set("expFormat", opts.Format);
            Cfg.Set("expScale", scale.Index);
            Cfg.Set("expInterp", interp.Checked ? 1 : 0);
            Cfg.Set("expFps", (int)nfps.Value);
            Cfg.Set("expBg", bg.Index);

            f.Cursor = Cursors.WaitCursor;
            string result = null;
            try {
                // The progress callback writes each status message into the info label.
                result = Exporter.Run(P, cur, dest, opts, s => info.Text = s);
            } catch (Exception ex) {
                MessageBox.Show(f, ex.Message, "Nice Animator");
            }
            f.Cursor = Cursors.Default;
            if (result != null) {
                MessageBox.Show(f, result, "Nice Animator");
                f.Close();
            }
        };

        TxtBtn ok = new TxtBtn("Esporta...", doExport, 130, 28) { Left = 400, Top = 440, Primary = true };
        f.Controls.Add(ok);
        f.Controls.Add(new TxtBtn("Annulla", delegate { f.Close(); }, 90, 28) { Left = 300, Top = 440 });
        // The using block disposes the form after ShowDialog returns.
        using (f) f.ShowDialog(owner);
    }
}
