using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// Editor interattivo dei perni articolari di ogni pezzo: punti colorati
// trascinabili sopra l'immagine.
internal class PivotDlg
{
    public static void Show(IWin32Window owner, Rig rig)
    {
        Form f = UI.Dialog("Perni dei pezzi", 760, 640);
        string cur = "torso";

        ComboBox combo = new ComboBox{ Left = 12, Top = 10, Width = 160, DropDownStyle = ComboBoxStyle.DropDownList,
            BackColor = Th.Bg3, ForeColor = Th.Text, FlatStyle = FlatStyle.Flat };
        foreach (string n in Rig.PartNames) combo.Items.Add(n);
        combo.SelectedIndex = 0;
        f.Controls.Add(combo);
        f.Controls.Add(UI.Lbl("Trascina i punti colorati: HIP anca, KNEE ginocchio, ANK caviglia, SH spalla, EL gomito, WR polso, GRIP impugnatura, NECK collo.", 184, 12, 560, Th.Dim, Th.F8));

        Panel pic = new Panel{ Left = 12, Top = 44, Width = 730, Height = 550, BackColor = Th.Bg0 };
        f.Controls.Add(pic);

        string drag = null;
        double zoom = 2.0;
        // Maps image pixels to panel pixels by centring the zoomed image in the panel. Screen
        // point = origin + pivot * zoom. For example, a 730-wide panel with a 100-px image at zoom
        // 2 gives origin X = (730 - 200) / 2 = 265.
        Func<PointF> org = () =>
        {
            Bitmap b = rig.Parts[cur].Img;
            return new PointF((float)((pic.Width - b.Width * zoom) / 2), (float)((pic.Height - b.Height * zoom) / 2));
        };

        pic.Paint += (s, e) =>
        {
            Graphics g = e.Graphics;
            PartDef p = rig.Parts[cur];
            PointF o = org();
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            g.DrawImage(p.Img, o.X, o.Y, (float)(p.W * zoom), (float)(p.H * zoom));
            using (Pen pn = new Pen(Th.Line)) g.DrawRectangle(pn, o.X, o.Y, (float)(p.W * zoom), (float)(p.H * zoom));
            int i = 0;
            // Colours follow the dictionary's enumeration order, so a sixth pivot reuses red.
            Color[] cols = { Color.Red, Color.Lime, Color.Cyan, Color.Yellow, Color.Magenta };
            foreach (KeyValuePair<string, PointF> kv in p.Piv)
            {
                float x = o.X + (float)(kv.Value.X * zoom), y = o.Y + (float)(kv.Value.Y * zoom);
                using (SolidBrush br = new SolidBrush(cols[i % cols.Length])) g.FillEllipse(br, x - 5, y - 5, 10, 10);
                g.DrawEllipse(Pens.Black, x - 5, y - 5, 10, 10);
                g.DrawString(kv.Key, Th.F8B, Brushes.White, x + 7, y - 7);
                i++;
            }
        };

        pic.MouseDown += (s, e) =>
        {
            PartDef p = rig.Parts[cur];
            PointF o = org();
            // Each press starts with no grab, so pressing away from every pivot leaves MouseMove
            // inert.
            drag = null;
            // The grab radius is 14 screen pixels whatever the zoom, and the nearest pivot within
            // it wins.
            double best = 14;
            foreach (KeyValuePair<string, PointF> kv in p.Piv)
            {
                double d = Math.Sqrt(Math.Pow(o.X + kv.Value.X * zoom - e.X, 2) + Math.Pow(o.Y + kv.Value.Y * zoom - e.Y, 2));
                if (d < best) { best = d; drag = kv.Key; }
            }
        };
        pic.MouseMove += (s, e) =>
        {
            if (drag == null || e.Button != MouseButtons.Left) return;
            PartDef p = rig.Parts[cur];
            PointF o = org();
            // Inverse of the origin mapping, rounded to 0.1 image pixel. For example, e.X = 365
            // with origin 265 at zoom 2 gives 50.0.
            p.Piv[drag] = new PointF((float)Math.Round((e.X - o.X) / zoom, 1), (float)Math.Round((e.Y - o.Y) / zoom, 1));
            pic.Invalidate();
        };
        pic.MouseUp += (s, e) => { drag = null; };
        // Each wheel notch scales by 1.2 or 1/1.2, kept within 0.5..8.
        pic.MouseWheel += (s, e) => { zoom = Th.Clamp(zoom * (e.Delta > 0 ? 1.2 : 1 / 1.2), 0.5, 8); pic.Invalidate(); };

        combo.SelectedIndexChanged += (s, e) =>
        {
            cur = (string)combo.SelectedItem;
            PartDef p = rig.Parts[cur];
            // se mancano perni standard, mettili al centro
            foreach (string n in Rig.PivotNames[cur])
                if (!p.Piv.ContainsKey(n)) p.Piv[n] = new PointF(p.W / 2f, p.H / 2f);
            // Largest zoom that fits the part in 700x520, clamped to 0.5..5. A 140x260 part gets
            // min(5, 700/140, 520/260) = 2.
            zoom = Math.Max(0.5, Math.Min(5, Math.Min(700.0 / p.W, 520.0 / p.H)));
            pic.Invalidate();
        };

        f.Controls.Add(UI.Btn("Chiudi", 640, 600, 100, 28, Th.Accent, () => f.Close()));
        // SelectedIndex was set before the handler was attached, so the initial part is only
        // fitted here.
        f.Shown += (s, e) => { PartDef p = rig.Parts[cur]; zoom = Math.Max(0.5, Math.Min(5, Math.Min(700.0 / p.W, 520.0 / p.H))); pic.Invalidate(); };
        using (f) f.ShowDialog(owner);
        // Pivots were edited in place on the rig, and it is recomputed however the dialog closes.
        rig.Compute();
    }
}
