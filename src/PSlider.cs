/*
 * Draws and drives a horizontal slider with a label, an optional "auto" toggle and a clickable
 * value readout. Clicks, drags, Ctrl+wheel, double-clicks and typed entries all go through
 * SetValue, which snaps to Step and raises ValueChanged only on a real change. Each of these
 * user-driven changes is bracketed by DragStart and DragEnd, so listeners can treat a whole drag
 * or a single edit as one operation. While HasAuto and Auto are both set, the track ignores the
 * mouse and the readout shows a dash.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using System.Drawing.Drawing2D;

internal class PSlider : Control
{
    public double Min, Max, Default; public string Label;
    public bool HasAuto, Auto;
    double val; public double Step = 1; public string Unit = "";
    bool drag, hover;
    TextBox edit;
    public event EventHandler ValueChanged, DragStart, DragEnd, AutoChanged;
    public PSlider()
    {
        Height = 40; Cursor = Cursors.Hand; TabStop = false;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    public double Value { get { return val; } set { SetValue(value, true); } }
    /// <summary>
    /// Unlike the Value setter, this skips the Step snapping and the 1e-9 comparison and never
    /// raises ValueChanged.
    /// </summary>
    public void SetSilently(double v) { val = Th.Clamp(v, Min, Max); Invalidate(); }
    /// <summary>
    /// Snaps to a multiple of Step after passing the input through Th.Clamp with Min and Max; with
    /// Step 0.5, the input 3.3 is 6.6 steps, rounded to 7, so 3.5. Changes under 1e-9 are ignored,
    /// so a drag that stays inside one step neither repaints nor raises ValueChanged.
    /// </summary>
    void SetValue(double v, bool raise)
    {
        v = Math.Round(Th.Clamp(v, Min, Max) / Step) * Step;
        if (Math.Abs(v - val) < 1e-9) return;
        val = v; Invalidate();
        if (raise && ValueChanged != null) ValueChanged(this, EventArgs.Empty);
    }
    /// <summary>
    /// Track, ValueRect and AutoRect are derived from the current Width, so hit-testing and
    /// painting agree after a resize; the readout takes the right 74 pixels and the toggle sits
    /// just left of it.
    /// </summary>
    Rectangle Track { get { return new Rectangle(8, 26, Width - 16, 8); } }
    Rectangle ValueRect { get { return new Rectangle(Width - 74, 0, 70, 20); } }
    Rectangle AutoRect { get { return new Rectangle(Width - 128, 0, 52, 20); } }
    /// <summary>
    /// Maps a pixel column to a value by its position across the track; with Width 216 the track
    /// spans x 8 to 208, so x 108 gives ratio 0.5, the midpoint of Min and Max.
    /// </summary>
    double FromX(int x) { Rectangle r = Track; return Min + (Max - Min) * Th.Clamp((double)(x - r.X) / r.Width, 0, 1); }

    protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); }
    /// <summary>
    /// The order of checks matters: the auto toggle and the readout respond even when Auto is on,
    /// while the track and the double-click reset are blocked by it.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        if (HasAuto && AutoRect.Contains(e.Location)) { Auto = !Auto; Invalidate(); if (AutoChanged != null) AutoChanged(this, EventArgs.Empty); return; }
        if (ValueRect.Contains(e.Location)) { BeginEdit(); return; }
        if (HasAuto && Auto) return;
        if (e.Clicks == 2)
        {
            if (DragStart != null) DragStart(this, EventArgs.Empty);
            SetValue(Default, true);
            if (DragEnd != null) DragEnd(this, EventArgs.Empty);
            return;
        }
        if (DragStart != null) DragStart(this, EventArgs.Empty);
        // Capture keeps mouse moves arriving after the pointer leaves the control, so dragging
        // past either end still updates; OnMouseUp releases it and closes the drag.
        drag = true; Capture = true; SetValue(FromX(e.X), true);
    }
    protected override void OnMouseMove(MouseEventArgs e) { if (drag) SetValue(FromX(e.X), true); }
    protected override void OnMouseUp(MouseEventArgs e) { if (drag) { drag = false; Capture = false; if (DragEnd != null) DragEnd(this, EventArgs.Empty); } }
    protected override void OnMouseWheel(MouseEventArgs e)
    {
        // Only Ctrl alone steps the value, one Step per wheel event whatever the delta size; any
        // other wheel use is passed to the nearest SideScroll ancestor.
        if (ModifierKeys == Keys.Control && (!HasAuto || !Auto))
        {
            if (DragStart != null) DragStart(this, EventArgs.Empty);
            SetValue(val + Math.Sign(e.Delta) * Step, true);
            if (DragEnd != null) DragEnd(this, EventArgs.Empty);
        }
        else
        {
            // scorre la colonna laterale, non lo slider
            Control p = Parent;
            while (p != null && !(p is SideScroll)) p = p.Parent;
            if (p != null) ((SideScroll)p).Wheel(e.Delta);
        }
    }

    // valore numerico cliccabile per digitare un valore preciso
    void BeginEdit()
    {
        // Only one edit box exists at a time; a further click on the readout while editing is
        // ignored.
        if (edit != null) return;
        edit = new TextBox { Left = ValueRect.X, Top = 1, Width = ValueRect.Width, BackColor = Th.Bg3, ForeColor = Th.Text,
            BorderStyle = BorderStyle.FixedSingle, Text = val.ToString("0.##"), Font = Th.F8, TextAlign = HorizontalAlignment.Right };
        Controls.Add(edit);
        edit.Focus(); edit.SelectAll();
        // Clearing the edit field before removing the box makes this run once: Return commits and
        // removes the box, and a LostFocus that follows finds edit null and returns.
        Action<bool> end = delegate(bool ok) {
            if (edit == null) return;
            TextBox t = edit; edit = null;
            double nv;
            // Commas become dots and the text is parsed with the invariant culture, so "2,5" and
            // "2.5" both give 2.5; text that fails to parse leaves the value as it was.
            if (ok && double.TryParse(t.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out nv))
            {
                if (DragStart != null) DragStart(this, EventArgs.Empty);
                SetValue(nv, true);
                if (DragEnd != null) DragEnd(this, EventArgs.Empty);
            }
            Controls.Remove(t);
            t.Dispose();
            Invalidate();
        };
        edit.KeyDown += delegate(object s, KeyEventArgs e) {
            if (e.KeyCode == Keys.Return) { end(true); e.SuppressKeyPress = true; }
            else if (e.KeyCode == Keys.Escape) { end(false); e.SuppressKeyPress = true; }
        };
        // Leaving the box commits like Return; only Escape discards the text.
        edit.LostFocus += delegate { end(true); };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Parent != null ? Parent.BackColor : Th.Bg1);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool off = HasAuto && Auto;
        Color lab = off ? Color.FromArgb(100, 106, 118) : Th.Text;

        TextRenderer.DrawText(g, Label, Th.F8, new Rectangle(8, 0, Width - 140, 20), lab,
            TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        if (HasAuto)
        {
            Rectangle ar = AutoRect;
            using (SolidBrush bb = new SolidBrush(Auto ? Th.AccentDark : Th.Bg3))
                g.FillRectangle(bb, ar.X, 3, ar.Width, 15);
            TextRenderer.DrawText(g, "auto", Th.F8, new Rectangle(ar.X, 1, ar.Width, 18), Th.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        // The readout is skipped while the edit box covers it.
        if (edit == null)
            TextRenderer.DrawText(g, off ? "-" : (val.ToString("0.#") + Unit), Th.F8B, ValueRect,
                off ? Th.Dim : ((hover || drag) ? Th.Sel : Th.Dim),
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        Rectangle r = Track;
        using (SolidBrush bg = new SolidBrush(Th.Bg0)) g.FillRectangle(bg, r.X, r.Y + 2, r.Width, 4);
        // Positions are fractions of the range, with the divisor kept at least 1e-9 so Max equal
        // to Min does not divide by zero.
        double t = (val - Min) / Math.Max(1e-9, (Max - Min));
        double td = (Default - Min) / Math.Max(1e-9, (Max - Min));
        float cx = r.X + (float)(r.Width * t);
        float dx = r.X + (float)(r.Width * td);
        // The accent bar runs between the thumb and the Default mark in either direction; with Min
        // 0, Max 100, Default 50, value 20 and a 200-pixel track, cx is 48 and dx 108, so it fills
        // 60 pixels from 48.
        using (SolidBrush f = new SolidBrush(off ? Th.Bg3 : Th.AccentDark))
            g.FillRectangle(f, Math.Min(cx, dx), r.Y + 2, Math.Abs(cx - dx), 4);
        using (Pen pn = new Pen(Th.Dim, 1f)) g.DrawLine(pn, dx, r.Y, dx, r.Y + 8); // marca di default
        using (SolidBrush th = new SolidBrush(off ? Th.Bg3 : (drag ? Th.Sel : (hover ? Color.White : Th.Text))))
            g.FillEllipse(th, cx - 5, r.Y - 1, 10, 10);
    }
}
