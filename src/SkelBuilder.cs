using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

// Editor dello scheletro personalizzato: ossa (genitore, posizione, ordine), forme di ogni osso
// con la loro immagine e il loro perno, anteprima. Lavora su una copia rimessa a posto solo con OK.
internal static class SkelBuilder
{
    public static bool Show(IWin32Window owner, Skel skel, string title)
    {
        Skel sk = skel.Copy();
        var was = sk.Bones.ToDictionary(b => b, b => b.Name);   // nome di ogni osso all'apertura
        Form f = UI.Dialog(title, 900, 600);
        bool ok = false, busy = false;
        Bone sel = null;

        Func<ListBox> list = () => new ListBox { BackColor = Th.Bg0, ForeColor = Th.Text, BorderStyle = BorderStyle.None, Font = Th.F9, IntegralHeight = false };
        // ---- ossa ----
        f.Controls.Add(UI.Lbl("Ossa", 12, 10, 260, Th.Dim, Th.F9));
        ListBox bones = list(); bones.SetBounds(12, 32, 260, 250);
        f.Controls.Add(bones);
        TextBox name = new TextBox { Left = 12, Top = 330, Width = 170, BackColor = Th.Bg3, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle };
        f.Controls.Add(name);
        f.Controls.Add(UI.Lbl("Genitore", 12, 368, 70, Th.Dim, Th.F8));
        DropBtn parent = new DropBtn { Left = 84, Top = 362, Width = 188 };
        f.Controls.Add(parent);
        f.Controls.Add(UI.Lbl("X", 12, 404, 14, Th.Dim, Th.F8));
        NumericUpDown nx = UI.Num(28, 400, 70, -4000, 4000, 0, 1);
        f.Controls.Add(UI.Lbl("Y", 104, 404, 14, Th.Dim, Th.F8));
        NumericUpDown ny = UI.Num(120, 400, 70, -4000, 4000, 0, 1);
        f.Controls.Add(UI.Lbl("Z", 196, 404, 14, Th.Dim, Th.F8));
        NumericUpDown nz = UI.Num(212, 400, 60, -999, 999, 0, 0);
        f.Controls.AddRange(new Control[] { nx, ny, nz });
        Label hint = UI.Lbl("X e Y: posto nel genitore. Z: ordine di disegno (piu' alto = sopra).", 12, 430, 260, Th.Dim, Th.F8);
        hint.Height = 34; f.Controls.Add(hint);

        // ---- forme ----
        f.Controls.Add(UI.Lbl("Forme dell'osso", 290, 10, 240, Th.Dim, Th.F9));
        ListBox forms = list(); forms.SetBounds(290, 32, 240, 110);
        f.Controls.Add(forms);
        TextBox fname = new TextBox { Left = 290, Top = 186, Width = 150, BackColor = Th.Bg3, ForeColor = Th.Text, BorderStyle = BorderStyle.FixedSingle };
        f.Controls.Add(fname);
        Panel piv = new Panel { Left = 290, Top = 262, Width = 240, Height = 240, BackColor = Th.Bg0, Cursor = Cursors.Cross };
        f.Controls.Add(piv);
        Label hint2 = UI.Lbl("Clic sull'immagine: perno (il punto che ruota).", 290, 506, 240, Th.Dim, Th.F8);
        hint2.Height = 34; f.Controls.Add(hint2);

        // ---- anteprima ----
        f.Controls.Add(UI.Lbl("Anteprima", 550, 10, 330, Th.Dim, Th.F9));
        Panel prev = new Panel { Left = 550, Top = 32, Width = 336, Height = 470, BackColor = Th.Bg0 };
        f.Controls.Add(prev);

        Func<Variant> form = () => sel == null ? null : sel.V(sel.View);
        // ossa in ordine ad albero (radici, poi i figli di ciascuna)
        Func<List<Bone>> tree = () =>
        {
            var res = new List<Bone>();
            Action<Bone> visit = null;
            visit = b => { if (res.Contains(b)) return; res.Add(b); foreach (Bone c in sk.Children(b.Name)) visit(c); };
            foreach (Bone b in sk.Bones.Where(b => b.Parent == null || sk.Find(b.Parent) == null).ToList()) visit(b);
            foreach (Bone b in sk.Bones) if (!res.Contains(b)) res.Add(b);
            return res;
        };
        Func<Bone, Bone, bool> under = (b, anc) => { for (int d = 0; b != null && d < 50; d++) { if (b == anc) return true; b = b.Parent == null ? null : sk.Find(b.Parent); } return false; };
        List<Bone> order = new List<Bone>();
        List<Bone> cands = new List<Bone>();

        Action fillForms = delegate
        {
            busy = true;
            forms.Items.Clear();
            if (sel != null) { foreach (Variant v in sel.Vars) forms.Items.Add(v.Name + (v.Img == null ? "  (senza immagine)" : "")); forms.SelectedIndex = Math.Max(0, Math.Min(sel.Vars.Count - 1, sel.View)); }
            fname.Text = form() != null ? form().Name : "";
            busy = false;
            piv.Invalidate(); prev.Invalidate();
        };
        Action fill = delegate
        {
            busy = true;
            order = tree();
            bones.Items.Clear();
            foreach (Bone b in order) bones.Items.Add(new string(' ', sk.Depth(b) * 3) + b.Name);
            if (sel == null || !sk.Bones.Contains(sel)) sel = order.FirstOrDefault();
            bones.SelectedIndex = order.IndexOf(sel);
            name.Text = sel != null ? sel.Name : "";
            cands = sk.Bones.Where(b => sel != null && !under(b, sel)).ToList();
            parent.Items.Clear(); parent.Items.Add("(nessuno)");
            foreach (Bone b in cands) parent.Items.Add(b.Name);
            parent.Index = sel == null || sel.Parent == null ? 0 : cands.FindIndex(b => b.Name == sel.Parent) + 1;
            if (sel != null)
            {
                nx.Value = (decimal)Th.Clamp(sel.Pos.X, -4000, 4000); ny.Value = (decimal)Th.Clamp(sel.Pos.Y, -4000, 4000); nz.Value = Th.Clamp(sel.Z, -999, 999);
            }
            busy = false;
            fillForms();
        };

        bones.SelectedIndexChanged += delegate { if (busy || bones.SelectedIndex < 0) return; sel = order[bones.SelectedIndex]; fill(); };
        EventHandler pos = delegate
        {
            if (busy || sel == null) return;
            sel.Pos = new PointF((float)nx.Value, (float)ny.Value); sel.Z = (int)nz.Value; prev.Invalidate();
        };
        nx.ValueChanged += pos; ny.ValueChanged += pos; nz.ValueChanged += pos;
        parent.Changed += delegate
        {
            if (sel == null) return;
            sel.Parent = parent.Index <= 0 ? null : cands[parent.Index - 1].Name; fill();
        };
        f.Controls.Add(new TxtBtn("Aggiungi figlio", delegate
        {
            var b = new Bone { Name = sk.UniqueName("osso"), Parent = sel != null ? sel.Name : null, Pos = new PointF(0, 40), Z = sk.Bones.Count == 0 ? 0 : sk.Bones.Max(x => x.Z) + 1 };
            sk.Bones.Add(b); sel = b; fill();
        }, 127, 28) { Left = 12, Top = 290 });
        f.Controls.Add(new TxtBtn("Elimina", delegate
        {
            if (sel == null || sk.Bones.Count <= 1) return;
            // i figli passano al genitore dell'osso eliminato, senza spostarsi
            foreach (Bone c in sk.Children(sel.Name)) { c.Parent = sel.Parent; c.Pos = new PointF(c.Pos.X + sel.Pos.X, c.Pos.Y + sel.Pos.Y); }
            sk.Bones.Remove(sel); sel = null; fill();
        }, 127, 28) { Left = 145, Top = 290 });
        f.Controls.Add(new TxtBtn("Rinomina", delegate
        {
            string n = name.Text.Trim();
            if (sel == null || n.Length == 0 || n == sel.Name) return;
            if (sk.Find(n) != null) n = sk.UniqueName(n);
            foreach (Bone c in sk.Children(sel.Name)) c.Parent = n;
            sel.Name = n; fill();
        }, 84, 24) { Left = 188, Top = 328 });

        forms.SelectedIndexChanged += delegate { if (busy || sel == null || forms.SelectedIndex < 0) return; sel.View = forms.SelectedIndex; fillForms(); };
        f.Controls.Add(new TxtBtn("Aggiungi", delegate
        {
            if (sel == null) return;
            string n = "forma" + (sel.Vars.Count + 1);
            while (sel.Vars.Any(v => v.Name == n)) n += "_";
            sel.Vars.Add(new Variant { Name = n }); sel.View = sel.Vars.Count - 1; fillForms();
        }, 116, 28) { Left = 290, Top = 150 });
        f.Controls.Add(new TxtBtn("Elimina", delegate
        {
            if (sel == null || sel.Vars.Count <= 1) return;
            sel.Vars.RemoveAt(Math.Min(sel.View, sel.Vars.Count - 1)); sel.View = Math.Max(0, sel.View - 1); fillForms();
        }, 116, 28) { Left = 414, Top = 150 });
        f.Controls.Add(new TxtBtn("Rinomina", delegate
        {
            string n = fname.Text.Trim();
            if (form() == null || n.Length == 0) return;
            form().Name = n; fillForms();
        }, 84, 24) { Left = 446, Top = 184 });
        f.Controls.Add(new TxtBtn("Carica immagine...", delegate
        {
            if (form() == null) return;
            using (var dlg = new OpenFileDialog { Filter = "Immagini e vettoriali|*.png;" + Vec.FilterExts + "|PNG|*.png|SVG / AI / PDF|" + Vec.FilterExts })
            {
                if (dlg.ShowDialog(f) != DialogResult.OK) return;
                try
                {
                    Variant v = form();
                    v.Img = Project.LoadPng(dlg.FileName);
                    // il perno parte dal centro dell'immagine
                    v.Pivot = new PointF(v.Img.Width / 2f, v.Img.Height / 2f);
                    fillForms();
                }
                catch (Exception ex) { MessageBox.Show(f, ex.Message, "Nice Animator"); }
            }
        }, 150, 28) { Left = 290, Top = 222, Primary = true });
        f.Controls.Add(new TxtBtn("Togli", delegate { if (form() != null) { form().Img = null; fillForms(); } }, 82, 28) { Left = 448, Top = 222 });

        // ---- perno: l'immagine della forma adattata al pannello ----
        Func<Variant, RectangleF> fit = v =>
        {
            float k = Math.Min((piv.Width - 20f) / v.Img.Width, (piv.Height - 20f) / v.Img.Height);
            return new RectangleF((piv.Width - v.Img.Width * k) / 2, (piv.Height - v.Img.Height * k) / 2, v.Img.Width * k, v.Img.Height * k);
        };
        piv.Paint += (s, e) =>
        {
            Variant v = form(); if (v == null || v.Img == null) return;
            RectangleF r = fit(v); float k = r.Width / v.Img.Width;
            e.Graphics.DrawImage(v.Img, r);
            using (var p = new Pen(Th.Line)) e.Graphics.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
            float px = r.X + v.Pivot.X * k, py = r.Y + v.Pivot.Y * k;
            using (var p = new Pen(Color.Red, 2)) { e.Graphics.DrawLine(p, px - 8, py, px + 8, py); e.Graphics.DrawLine(p, px, py - 8, px, py + 8); }
        };
        piv.MouseDown += (s, e) =>
        {
            Variant v = form(); if (v == null || v.Img == null) return;
            RectangleF r = fit(v); float k = r.Width / v.Img.Width;
            v.Pivot = new PointF((float)Math.Round((e.X - r.X) / k, 1), (float)Math.Round((e.Y - r.Y) / k, 1));
            piv.Invalidate(); prev.Invalidate();
        };

        // ---- anteprima: posa base, la forma scelta di ogni osso ----
        prev.Paint += (s, e) =>
        {
            if (!sk.Ready) return;
            var a = new Anim { Fw = prev.Width, Fh = prev.Height };
            var pose = SkelRender.DefaultPose(sk);
            foreach (Bone b in sk.Bones) pose[SkelRender.VKey(b.Name)] = (double)b.View;
            using (Bitmap bmp = SkelRender.RenderFull(sk, a, pose, 1, true)) e.Graphics.DrawImage(bmp, 0, 0);
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var j = SkelRender.Joints(sk, pose, a.Fw, a.Fh);
            foreach (Bone b in sk.Bones)
            {
                PointF q = j[b.Name];
                if (b.Parent != null && j.ContainsKey(b.Parent)) using (var p = new Pen(Th.Dim)) e.Graphics.DrawLine(p, j[b.Parent], q);
                using (var br = new SolidBrush(b == sel ? Th.Sel : Th.AccentDark)) e.Graphics.FillEllipse(br, q.X - (b == sel ? 6 : 4), q.Y - (b == sel ? 6 : 4), b == sel ? 12 : 8, b == sel ? 12 : 8);
            }
        };

        f.Controls.Add(new TxtBtn("OK", delegate { ok = true; f.Close(); }, 100, 30) { Left = 680, Top = 556, Primary = true });
        f.Controls.Add(new TxtBtn("Annulla", delegate { f.Close(); }, 100, 30) { Left = 786, Top = 556 });
        fill();
        f.ShowDialog(owner);
        if (!ok) return false;
        skel.Bones.Clear(); skel.Bones.AddRange(sk.Bones);
        // le ossa rinominate portano con se' le loro chiavi in ogni fotogramma del progetto aperto
        var nf = owner as NiceAnimatorForm;
        var ren = sk.Bones.Where(b => was.ContainsKey(b) && was[b] != b.Name).SelectMany(b => new[] {
            new[] { SkelRender.Key(was[b]), SkelRender.Key(b.Name) }, new[] { SkelRender.VKey(was[b]), SkelRender.VKey(b.Name) } }).ToList();
        if (nf != null && nf.P.Skel == skel)
            foreach (Anim a in nf.P.Anims)
                foreach (var fr in a.Frames)
                {
                    var vals = ren.Select(k => fr.ContainsKey(k[0]) ? fr[k[0]] : null).ToList();
                    foreach (var k in ren) fr.Remove(k[0]);
                    for (int i = 0; i < ren.Count; i++) if (vals[i] == null) fr.Remove(ren[i][1]); else fr[ren[i][1]] = vals[i];
                }
        return true;
    }
}
