/*
 * Draws a horizontal progress bar with a 2 px inset track; Value is clamped to 0..1, sets how much
 * of the track a left-to-right gradient fills, and repaints on every change.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Web.Script.Serialization;
using System.Linq;

class BusyBar : Control
{
    double val;
    public BusyBar(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);Height=14;}
    public double Value {get{return val;} set{val=Math.Max(0,Math.Min(1,value));Invalidate();}}
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g=e.Graphics; g.Clear(Th.Bg2);
        using(SolidBrush b=new SolidBrush(Th.Bg0)) g.FillRectangle(b,0,2,Width,Height-4);
        // Fill width is truncated: Width 200 and Value 0.37 give 74 px. Max(2,w) keeps the
        // gradient rectangle at least 2 px wide when w is 1.
        int w=(int)(Width*val);
        if(w>0)
        using(LinearGradientBrush l=new LinearGradientBrush(new Rectangle(0,2,Math.Max(2,w),Height-4),Th.AccentDark,Th.Accent,0f))
            g.FillRectangle(l,0,2,w,Height-4);
        using(Pen p=new Pen(Th.Line)) g.DrawRectangle(p,0,2,Width-1,Height-5);
    }
}
