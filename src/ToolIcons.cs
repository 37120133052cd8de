/*
 * Draws 28×28 anti-aliased line icons in a colour the caller chooses, using a 1.7 px pen with
 * rounded caps and joins. The stamp head and the bucket body also get a translucent fill of that
 * colour at alpha 60. Each icon method takes a fresh canvas from New, disposes its Graphics and
 * returns the bitmap for the caller to own.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

static class ToolIcons
{
    /// <summary>
    /// The Graphics is handed back through out and must be disposed by the caller, which each icon
    /// method does with using.
    /// </summary>
    static Bitmap New(out Graphics g)
    {
        Bitmap b = new Bitmap(28,28);
        g = Graphics.FromImage(b);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        return b;
    }
    public static Bitmap Syringe(Color c)
    {
        Graphics g; Bitmap b = New(out g);
        using (g)
        using (Pen p = new Pen(c,1.7f){StartCap=LineCap.Round,EndCap=LineCap.Round,LineJoin=LineJoin.Round}) {
            // The origin moves to the centre, then the drawing is rotated 45° and scaled by 0.95.
            // The syringe is therefore drawn upright around (0,0) but appears diagonal.
            g.TranslateTransform(14,14); g.RotateTransform(45); g.ScaleTransform(0.95f,0.95f);
            g.DrawLine(p,-4.5f,-12,4.5f,-12); // plunger head
            g.DrawLine(p,0,-12,0,-7);
            g.DrawLine(p,-7,-7,7,-7);         // flanges
            g.DrawRectangle(p,-4,-7,8,12);    // barrel
            g.DrawLine(p,-4,-3,-1,-3); g.DrawLine(p,-4,0,-1,0); g.DrawLine(p,-4,3,-1,3); // markings
            g.DrawRectangle(p,-1.5f,5,3,2.5f); // nozzle
            g.DrawLine(p,0,7.5f,0,13);        // needle
        }
        return b;
    }
    public static Bitmap Stamp(Color c)
    {
        Graphics g; Bitmap b = New(out g);
        using (g)
        using (Pen p = new Pen(c,1.7f){StartCap=LineCap.Round,EndCap=LineCap.Round,LineJoin=LineJoin.Round}) {
            g.DrawEllipse(p,9.5f,2.5f,9,8);   // handle
            g.DrawLine(p,11.5f,10,11,15); g.DrawLine(p,16.5f,10,17,15);
            g.DrawRectangle(p,5.5f,15,17,5);  // stamp head
            using (SolidBrush f = new SolidBrush(Color.FromArgb(60,c))) g.FillRectangle(f,5.5f,15,17,5);
            g.DrawLine(p,4,24,24,24);
        }
        return b;
    }
    public static Bitmap Bucket(Color c)
    {
        Graphics g; Bitmap b = New(out g);
        using (g)
        using (Pen p = new Pen(c,1.7f){StartCap=LineCap.Round,EndCap=LineCap.Round,LineJoin=LineJoin.Round}) {
            // A start of 180° with a sweep of 180° draws the upper half of the circle as the
            // handle.
            g.DrawArc(p,5.5f,2.5f,17,17,180,180); // handle
            PointF[] pts = {new PointF(4.5f,11),new PointF(23.5f,11),new PointF(21,25),new PointF(7,25)};
            // The fill is drawn before the outline so that the stroke stays on top.
            using (SolidBrush f = new SolidBrush(Color.FromArgb(60,c))) g.FillPolygon(f,pts);
            g.DrawPolygon(p,pts);
            g.DrawEllipse(p,4.5f,8.5f,19,5);            // rim
            g.DrawLine(p,8,17,20,17);                   // fill line
        }
        return b;
    }
}
