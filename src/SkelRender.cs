using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

// Pose e disegno dello scheletro personalizzato: la controparte di Pose e Renderer.
// Un angolo positivo ruota in senso orario sullo schermo; la posa ha "a_osso" (gradi),
// "v_osso" (indice della forma) e lo spostamento della figura "dx", "dy".
internal static class SkelRender
{
    public static string Key(string bone) { return "a_" + bone; }
    public static string VKey(string bone) { return "v_" + bone; }

    public static Dictionary<string, object> DefaultPose(Skel s)
    {
        var p = new Dictionary<string, object>();
        foreach (Bone b in s.Bones) p[Key(b.Name)] = 0.0;
        p["dx"] = 0.0; p["dy"] = 0.0;
        return p;
    }
    public static double Ang(Dictionary<string, object> p, string bone) { return Pose.N(p, Key(bone), 0); }
    public static int Var(Dictionary<string, object> p, string bone) { return (int)Math.Round(Pose.N(p, VKey(bone), 0)); }

    /// <summary>
    /// As Pose.Blend: a at k &lt;= 0, b at k &gt;= 1, otherwise a copy of a with rotations and offsets
    /// interpolated and the forms switching at the midpoint.
    /// </summary>
    public static Dictionary<string, object> Blend(Dictionary<string, object> a, Dictionary<string, object> b, double k)
    {
        if (k <= 0) return a; if (k >= 1) return b;
        var r = Js.CloneObj(a);
        var keys = new HashSet<string>(a.Keys); keys.UnionWith(b.Keys);
        foreach (string key in keys)
        {
            if (key.StartsWith("a_") || key == "dx" || key == "dy") r[key] = Pose.Lerp(Pose.N(a, key, 0), Pose.N(b, key, 0), k);
            else if (key.StartsWith("v_")) r[key] = Pose.N(k < 0.5 ? a : b, key, 0);
        }
        return r;
    }

    // Angolo totale (l'osso e i suoi antenati), in gradi.
    public static double World(Skel s, Dictionary<string, object> p, Bone b)
    {
        double a = 0;
        for (int d = 0; b != null && d < 50; d++) { a += Ang(p, b.Name); b = b.Parent == null ? null : s.Find(b.Parent); }
        return a;
    }
    public static PointF Turn(PointF v, double deg)
    {
        double r = deg * Math.PI / 180, c = Math.Cos(r), sn = Math.Sin(r);
        return new PointF((float)(v.X * c - v.Y * sn), (float)(v.X * sn + v.Y * c));
    }

    /// <summary>Articolazione di ogni osso, in pixel del fotogramma.</summary>
    public static Dictionary<string, PointF> Joints(Skel s, Dictionary<string, object> p, int fw, int fh)
    {
        var j = new Dictionary<string, PointF>();
        foreach (Bone b in s.Bones) Joint(s, p, b, fw, fh, j, 0);
        return j;
    }
    static PointF Joint(Skel s, Dictionary<string, object> p, Bone b, int fw, int fh, Dictionary<string, PointF> j, int depth)
    {
        PointF r;
        if (j.TryGetValue(b.Name, out r)) return r;
        Bone par = b.Parent == null ? null : s.Find(b.Parent);
        if (par == null || depth > 50)
            r = new PointF((float)(fw / 2.0 + Pose.N(p, "dx", 0) + b.Pos.X), (float)(fh / 2.0 + Pose.N(p, "dy", 0) + b.Pos.Y));
        else
        {
            PointF o = Joint(s, p, par, fw, fh, j, depth + 1), v = Turn(b.Pos, World(s, p, par));
            r = new PointF(o.X + v.X, o.Y + v.Y);
        }
        j[b.Name] = r;
        return r;
    }

    public static Bitmap RenderFull(Skel s, Anim a, Dictionary<string, object> p, double scale, bool fast)
    {
        var bm = new Bitmap(Math.Max(1, (int)(a.Fw * scale)), Math.Max(1, (int)(a.Fh * scale)), PixelFormat.Format32bppPArgb);
        var j = Joints(s, p, a.Fw, a.Fh);
        using (var g = Graphics.FromImage(bm))
        {
            g.SmoothingMode = SmoothingMode.HighQuality;
            g.InterpolationMode = fast ? InterpolationMode.Bilinear : InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = fast ? PixelOffsetMode.Default : PixelOffsetMode.HighQuality;
            g.ScaleTransform((float)scale, (float)scale);
            foreach (Bone b in s.DrawOrder())
            {
                Variant v = b.V(Var(p, b.Name));
                if (v.Img == null) continue;
                var st = g.Save();
                g.TranslateTransform(j[b.Name].X, j[b.Name].Y);
                g.RotateTransform((float)World(s, p, b));
                g.DrawImage(v.Img, -v.Pivot.X, -v.Pivot.Y, v.Img.Width, v.Img.Height);
                g.Restore(st);
            }
        }
        return bm;
    }
}
