/*
 * Stacks caller-supplied controls in collapsible titled sections inside one child panel, scrolling
 * them together by a shared pixel offset with a single scrollbar docked on the right. Callers get
 * an opaque handle from AddSection, pass it to Add for each row, then call Relayout, since Add
 * only parents the control. Relayout totals the height and bounds the offset, and Place then
 * positions rows and rebuilds the header rectangles that painting and click hit-testing both read.
 * Wheel events from the panel, or forwarded by child controls, move the offset in 60-pixel steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

// colonna laterale a scorrimento con sezioni collassabili e una sola scrollbar.

internal class SideScroll : Control
{
    class Row { public Control C; public int H; public Sec S; }
    class Sec { public string Title; public bool Open = true; public List<Row> Rows = new List<Row>(); }

    List<Sec> secs = new List<Sec>();
    Content content = new Content();
    DarkScroll vs = new DarkScroll(true);
    int offset, total;
    /// <summary>
    /// heads and headSec are parallel lists with matching indexes, rebuilt together by Place.
    /// </summary>
    List<Rectangle> heads = new List<Rectangle>();
    List<Sec> headSec = new List<Sec>();

    public SideScroll()
    {
        BackColor = Th.Bg1;
        content.BackColor = Th.Bg1;
        vs.Width = 10; vs.Dock = DockStyle.Right;
        Controls.Add(content);
        Controls.Add(vs);
        // Scrollbar drags only reposition rows; the total height is unchanged, so a full Relayout
        // is not needed.
        vs.Scrolled += delegate { offset = (int)vs.Value; Place(); };
        content.Paint += new PaintEventHandler(PaintHeads);
        content.MouseDown += delegate(object s, MouseEventArgs e)
        {
            for (int i = 0; i < heads.Count; i++)
                if (heads[i].Contains(e.Location))
                {
                    headSec[i].Open = !headSec[i].Open;
                    // Toggling a section changes the total height, so the whole layout is
                    // recomputed rather than just placing rows.
                    Relayout();
                    return;
                }
        };
        content.MouseWheel += delegate(object s, MouseEventArgs e) { Wheel(e.Delta); };
        // prende il focus per la rotellina solo se nessun campo di testo ha il focus
        content.MouseEnter += delegate
        {
            if (Form.ActiveForm == null || !(Form.ActiveForm.ActiveControl is TextBox)) content.Focus();
        };
    }

    public void Clear()
    {
        // The controls are copied to a list first because removing them while enumerating
        // content.Controls would alter the collection being walked.
        foreach (Control c in content.Controls.Cast<Control>().ToList())
        {
            content.Controls.Remove(c);
            c.Dispose();
        }
        secs.Clear(); heads.Clear(); headSec.Clear();
        offset = 0;
    }

    public object AddSection(string title, bool open = true)
    {
        Sec s = new Sec { Title = title, Open = open };
        secs.Add(s);
        return s;
    }

    public void Add(object section, Control c, int h)
    {
        Sec s = (Sec)section;
        Row r = new Row { C = c, H = h, S = s };
        s.Rows.Add(r);
        content.Controls.Add(c);
    }

    public void Wheel(int delta)
    {
        // Each wheel event moves 60 pixels whatever the delta's size; the upper bound is total
        // minus visible height, never below 0.
        offset = Th.Clamp(offset - Math.Sign(delta) * 60, 0, Math.Max(0, total - Height));
        Place();
        vs.SetState(total, Height, offset);
    }

    protected override void OnResize(EventArgs e) { base.OnResize(e); Relayout(); }

    /// <summary>
    /// Uses the same spacing as Place: 6 pixels at the top, 30 per header (26 drawn plus a gap),
    /// the open rows' heights, and 6 after each section. Two sections, the first open with rows 40
    /// and 40 and the second closed, give 6+30+80+6+30+6 = 158.
    /// </summary>
    public void Relayout()
    {
        content.SetBounds(0, 0, Math.Max(10, Width - vs.Width), Height);
        int y = 6;
        foreach (Sec s in secs)
        {
            y += 30;
            if (s.Open) foreach (Row r in s.Rows) { y += r.H; }
            y += 6;
        }
        total = y;
        offset = Th.Clamp(offset, 0, Math.Max(0, total - Height));
        vs.Visible = total > Height;
        Place();
        vs.SetState(total, Height, offset);
    }

    void Place()
    {
        int y = 6 - offset;
        int w = content.Width;
        heads.Clear(); headSec.Clear();
        foreach (Sec s in secs)
        {
            heads.Add(new Rectangle(4, y, w - 8, 26));
            headSec.Add(s);
            y += 30;
            foreach (Row r in s.Rows)
            {
                // Rows of closed sections are hidden and do not advance y, while their header is
                // still placed.
                r.C.Visible = s.Open;
                if (s.Open) { r.C.SetBounds(4, y, w - 8, r.H); y += r.H; }
            }
            y += 6;
        }
        // Headers are painted on the panel itself, so it must repaint after every placement.
        content.Invalidate();
    }

    void PaintHeads(object sender, PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Th.Bg1);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        for (int i = 0; i < heads.Count; i++)
        {
            Rectangle r = heads[i];
            using (SolidBrush b = new SolidBrush(Th.Bg2)) g.FillRectangle(b, r);
            // freccetta di apertura
            using (Pen p = new Pen(Th.Dim, 1.8f))
            {
                int ax = r.X + 12, ay = r.Y + 13;
                if (headSec[i].Open)
                { g.DrawLine(p, ax - 4, ay - 2, ax, ay + 2); g.DrawLine(p, ax, ay + 2, ax + 4, ay - 2); }
                else
                { g.DrawLine(p, ax - 2, ay - 4, ax + 2, ay); g.DrawLine(p, ax + 2, ay, ax - 2, ay + 4); }
            }
            TextRenderer.DrawText(g, headSec[i].Title, Th.F8B,
                new Rectangle(r.X + 24, r.Y, r.Width - 24, r.Height), Th.Sel,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    class Content : Control
    {
        public Content()
        {
            // Selectable lets the panel take focus, which it needs in order to receive MouseWheel
            // events.
            SetStyle(ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.Selectable, true);
        }
    }
}
