/*
 * Poses a figure built from bitmap parts, using a Rig and a pose dictionary, and then draws it,
 * measures it or edits it. HipY places the hip so the lowest point of the legs (and optionally the
 * torso) rests on the ground line at y = 0. It uses the same rotation math that Place later
 * applies to the images. Draw stacks the parts with Graphics transforms around that hip, and
 * RenderFull moves the origin to the ground point. Joints repeats the same angle chain without
 * drawing, and DragJoint inverts it to turn a dragged point back into pose angles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

internal static class Renderer {
  const double D2R = Math.PI / 180.0;
  const double SH = 330.0;
  /// <summary>
  /// Gives degrees measured from straight down toward +x, because the x difference is passed to
  /// Atan2 first. A point directly below gives 0, and one directly to the right gives 90.
  /// </summary>
  static Func<double, double, double, double, double> angle = delegate (double x0, double y0, double x1, double y1) { return Math.Atan2(x1 - x0, y1 - y0) / D2R; };
  /// <summary>
  /// Folds a degree value into -180..180, so 200 becomes -160 and -190 becomes 170.
  /// </summary>
  static Func<double, double> wrap = delegate (double d) { while (d > 180) d -= 360; while (d < -180) d += 360; return d; };
  static Func<double, double, double, double> clamp = delegate (double v, double lo, double hi) { return Math.Max(lo, Math.Min(hi, v)); };

  /// <summary>
  /// Builds a direction in the same convention as angle, so th = 0 points along +y.
  /// </summary>
  static double[] Vec(double th, double l) { return new double[] { Math.Sin(th) * l, Math.Cos(th) * l }; }
  static double[] Rot(double x, double y, double th) {
    double c = Math.Cos(th), s = Math.Sin(th);
    // Rotates (x, y) the same way Place's RotateTransform(-th) does, so offsets taken on the
    // upright torso follow the lean.
    return new double[] { x * c + y * s, -x * s + y * c };
  }

  /// <summary>
  /// Returns only the y of each Low point after the part is posed as Place would draw it: offset
  /// from the pivot, scaled by KP (y also by sy), then rotated by delta.
  /// </summary>
  static double[] Tf(Rig r, string part, string pivName, double tx, double ty, double delta, double sy) {
    var P = r.Parts[part]; var piv = P.Piv[pivName];
    double c = Math.Cos(delta), s = Math.Sin(delta);
    double k = r.KP;
    var ys = new double[P.Low.Count];
    for (int i = 0; i < ys.Length; i++) {
      double lx = (P.Low[i].X - piv.X) * k, ly = (P.Low[i].Y - piv.Y) * k * sy;
      ys[i] = ty + (-lx * s + ly * c);
    }
    return ys;
  }
  /// <summary>
  /// An empty array gives 0 rather than double.MinValue.
  /// </summary>
  static double Max(double[] a) { double m = double.MinValue; foreach (var v in a) if (v > m) m = v; return a.Length > 0 ? m : 0; }

  /// <summary>
  /// Builds one leg with the hip fixed at (0, SH) and returns the lowest y reached by the foot,
  /// shin or thigh. The shin direction is the thigh angle a minus the knee bend kb.
  /// </summary>
  static double LowestLeg(Rig r, double a, double kb, Dictionary<string, object> p, double? fp) {
    double ts = Pose.N(p, "ts", 1), ss = Pose.N(p, "ss", 1);
    double t = r.LT * ts, sl = r.LS * ss;
    var th = Vec(a, t);
    double kx = th[0], ky = SH + th[1];
    double kd = a - kb;
    var sv = Vec(kd, sl);
    double ax = kx + sv[0], ay = ky + sv[1];
    // Without an explicit pitch, the foot follows the shin at 0.6 of its angle, kept within
    // -0.9..0.7 radians. For example, kd = 1 gives 0.6, and kd = 2 gives 1.2, which is clamped to
    // 0.7.
    double fpb = fp != null ? (double)fp : Math.Max(-0.9, Math.Min(0.7, kd * 0.6));
    return Math.Max(Math.Max(Max(Tf(r, "foot", "ANK", ax, ay, fpb, 1)),
                             Max(Tf(r, "shin", "KNEE", kx, ky, kd - r.BS, ss))),
                    Max(Tf(r, "thigh", "HIP", 0.0, SH, a - r.BT, ts)));
  }

  public static double HipY(Rig r, Dictionary<string, object> p) {
    double? air = Pose.NN(p, "air");
    // When an air value is present, the ground-contact search is skipped and the hip height comes
    // straight from that value.
    if (air != null) return (double)air - 370.0;
    double lean = Pose.N(p, "lean", 0) * D2R;
    var fpB = Pose.NN(p, "fpB"); var fpF = Pose.NN(p, "fpF");
    double lmax = Math.Max(LowestLeg(r, Pose.A(p, "legB", 0, 0) * D2R, Pose.A(p, "legB", 1, 0) * D2R, p, fpB != null ? fpB * D2R : null),
                           LowestLeg(r, Pose.A(p, "legF", 0, 0) * D2R, Pose.A(p, "legF", 1, 0) * D2R, p, fpF != null ? fpF * D2R : null));
    if (Pose.B(p, "groundAll")) lmax = Math.Max(lmax, Max(Tf(r, "torso", "HIP", 0.0, SH, -lean, 1)));
    // The legs were measured with the hip at SH, so moving the hip to SH - lmax puts the lowest
    // point at y = 0; lmax = 400 gives -70. Lift then raises the hip further, scaled by SSF.
    return SH - lmax - Pose.N(p, "lift", 0) * r.SSF;
  }

  /// <summary>
  /// Translating, then rotating, then scaling makes the part's pivot pixel land exactly on (tx,
  /// ty).
  /// </summary>
  static void Place(Graphics g, Rig r, bool dark, string name, string pivName, double tx, double ty, double delta, double sy) {
    var P = r.Parts[name]; var piv = P.Piv[pivName];
    var st = g.Save();
    g.TranslateTransform((float)tx, (float)ty);
    g.RotateTransform((float)(-delta / D2R));
    g.ScaleTransform((float)r.KP, (float)(r.KP * sy));
    g.DrawImage(dark ? P.Dark : P.Img, -piv.X, -piv.Y, P.Img.Width, P.Img.Height);
    g.Restore(st);
  }

  static void DrawLeg(Graphics g, Rig r, bool dark, double[] H, double a, double kb, Dictionary<string, object> p, double? fp) {
    double ts = Pose.N(p, "ts", 1), ss = Pose.N(p, "ss", 1);
    double t = r.LT * ts, sl = r.LS * ss;
    var th = Vec(a, t);
    double kx = H[0] + th[0], ky = H[1] + th[1];
    double kd = a - kb;
    var sv = Vec(kd, sl);
    double ax = kx + sv[0], ay = ky + sv[1];
    // Uses the same default foot pitch as LowestLeg, so the drawn foot matches the one measured
    // for ground contact.
    double fpb = fp != null ? (double)fp : Math.Max(-0.9, Math.Min(0.7, kd * 0.6));
    Place(g, r, dark, "thigh", "HIP", H[0], H[1], a - r.BT, ts);
    Place(g, r, dark, "shin", "KNEE", kx, ky, kd - r.BS, ss);
    Place(g, r, dark, "foot", "ANK", ax, ay, fpb, 1);
  }

  static void DrawArm(Graphics g, Rig r, bool dark, double[] Sh, double u, double e) {
    var th = Vec(u, r.LAU);
    double ex = Sh[0] + th[0], ey = Sh[1] + th[1];
    Place(g, r, dark, "armU", "SH", Sh[0], Sh[1], u - r.BAU, 1);
    Place(g, r, dark, "armL", "EL", ex, ey, u + e - r.BAL, 1);
  }

  /// <summary>
  /// The painting order sets the layering: dark back limbs first, then the body, then the front
  /// limbs on top.
  /// </summary>
  public static void Draw(Graphics g, Rig r, Dictionary<string, object> p, bool noFrontArm, bool noHead) {
    double lean = Pose.N(p, "lean", 0) * D2R;
    var H = new double[] { 0.0, HipY(r, p) };
    var rs = Rot(r.ShRel.X, r.ShRel.Y, -lean);
    var Sh = new double[] { H[0] + rs[0], H[1] + rs[1] };
    double bB = Pose.A(p, "legB", 0, 0) * D2R, kB = Pose.A(p, "legB", 1, 0) * D2R;
    double bF = Pose.A(p, "legF", 0, 0) * D2R, kF = Pose.A(p, "legF", 1, 0) * D2R;
    var fpB = Pose.NN(p, "fpB"); var fpF = Pose.NN(p, "fpF");
    double xs = Pose.N(p, "xs", 1);
    var sav = g.Save();
    // An xs of -1 mirrors the figure about the hip. The scale covers every part drawn until
    // Restore.
    if (Math.Abs(xs - 1.0) > 1e-6) g.ScaleTransform((float)xs, 1f);
    DrawArm(g, r, true, Sh, Pose.A(p, "armB", 0, 0) * D2R, Pose.A(p, "armB", 1, 0) * D2R);
    DrawLeg(g, r, true, H, bB, kB, p, fpB != null ? fpB * D2R : (double?)null);
    double head = Pose.N(p, "head", 0);
    // A turned head (over 0.01 degrees) or no head uses the headless torso. In that case the head
    // is drawn separately at the rotated neck offset.
    if (noHead || Math.Abs(head) > 0.01) {
      Place(g, r, false, "torsoNH", "HIP", H[0], H[1], -lean, 1);
      if (!noHead) {
        var rn = Rot(r.NeckRel.X, r.NeckRel.Y, -lean);
        Place(g, r, false, "head", "NECK", H[0] + rn[0], H[1] + rn[1], -lean + head * D2R, 1);
      }
    } else Place(g, r, false, "torso", "HIP", H[0], H[1], -lean, 1);
    DrawLeg(g, r, false, H, bF, kF, p, fpF != null ? fpF * D2R : (double?)null);
    if (!noFrontArm) DrawArm(g, r, false, Sh, Pose.A(p, "armF", 0, 0) * D2R, Pose.A(p, "armF", 1, 0) * D2R);
    g.Restore(sav);
  }

  // Joint positions, with x scaled by the pose's xs factor.
  public static Dictionary<string, PointF> Joints(Rig r, Dictionary<string, object> p) {
    // Uses the same angles and lengths as DrawLeg and DrawArm with the hip at x = 0, so each knee,
    // ankle and elbow lands where the next part's pivot is drawn.
    var j = new Dictionary<string, PointF>();
    double lean = Pose.N(p, "lean", 0) * D2R;
    double xs = Pose.N(p, "xs", 1);
    double hipY = HipY(r, p);
    var rs = Rot(r.ShRel.X, r.ShRel.Y, -lean);
    double shX = rs[0], shY = hipY + rs[1];
    foreach (var s in new[] { "B", "F" }) {
      double a = Pose.A(p, "leg" + s, 0, 0) * D2R;
      double kb = Pose.A(p, "leg" + s, 1, 0) * D2R;
      double ts = Pose.N(p, "ts", 1), ss = Pose.N(p, "ss", 1);
      var th = Vec(a, r.LT * ts);
      double kx = th[0], ky = hipY + th[1];
      double kd = a - kb;
      var sv = Vec(kd, r.LS * ss);
      j["knee" + s] = new PointF((float)(kx * xs), (float)ky);
      j["ank" + s] = new PointF((float)((kx + sv[0]) * xs), (float)(ky + sv[1]));
      double au = Pose.A(p, "arm" + s, 0, 0) * D2R;
      double ae = Pose.A(p, "arm" + s, 1, 0) * D2R;
      var uu = Vec(au, r.LAU);
      double elx = shX + uu[0], ely = shY + uu[1];
      var fr = Vec(au + ae, r.LAL);
      j["el" + s] = new PointF((float)(elx * xs), (float)ely);
      j["wr" + s] = new PointF((float)((elx + fr[0]) * xs), (float)(ely + fr[1]));
    }
    j["body"] = new PointF(0, (float)hipY);
    j["sh"] = new PointF((float)(shX * xs), (float)shY);
    // Both hips share the body point and both shoulders share sh, so DragJoint can handle either
    // side's name.
    foreach (var s in new[] { "B", "F" }) { j["hip" + s] = j["body"]; j["sh" + s] = j["sh"]; }
    return j;
  }

  // Solves one joint from its joint name, clamps, and writes to p.
  public static void DragJoint(Rig r, Dictionary<string, object> p, string name, double x, double y) {
    double xs = Pose.N(p, "xs", 1);
    // Guards the division below by treating a near-zero xs as 1, which also undoes the scaling
    // applied by Joints.
    if (Math.Abs(xs) < 0.01) xs = 1;
    x /= xs;
    var j = Joints(r, p);
    double hipY = HipY(r, p);
    // The last character is the side (B or F) and the rest is the joint. Names outside hip, knee,
    // ank, sh and el change nothing, and an empty name throws.
    string s = name.Substring(name.Length - 1), segn = name.Substring(0, name.Length - 1);
    if (segn == "hip") {
      Pose.SetA(p, "leg" + s, 0, Math.Round(angle(0, hipY, x, y), 1));
    } else if (segn == "knee") {
      double a = Pose.A(p, "leg" + s, 0, 0);
      var k = j["knee" + s];
      // Knee bend is the thigh angle minus the shin direction. For example, a thigh at 10 with the
      // cursor at -30 from the knee gives 40, which is kept within 0..150.
      double d = wrap(a - angle(k.X / xs, k.Y, x, y));
      Pose.SetA(p, "leg" + s, 1, clamp(d, 0, 150));
      Pose.SetA(p, "leg" + s, 1, Math.Round(Pose.A(p, "leg" + s, 1, 0), 1));
    } else if (segn == "ank") {
      var k = j["ank" + s];
      // Foot pitch is stored in degrees under fpB or fpF, clamped to -100..80; HipY and Draw
      // convert it to radians.
      p["fp" + s] = Math.Round(clamp(angle(k.X / xs, k.Y, x, y), -100, 80), 1);
    } else if (segn == "sh") {
      var k = j["sh"];
      Pose.SetA(p, "arm" + s, 0, Math.Round(angle(k.X / xs, k.Y, x, y), 1));
    } else if (segn == "el") {
      double u = Pose.A(p, "arm" + s, 0, 0);
      var k = j["el" + s];
      // Elbow bend is the forearm direction relative to the upper arm, wrapped and then kept
      // within 0..160.
      double e = wrap(angle(k.X / xs, k.Y, x, y) - u);
      Pose.SetA(p, "arm" + s, 1, Math.Round(clamp(e, 0, 160), 1));
    }
  }

  // Full-canvas render.
  public static Bitmap RenderFull(Rig r, Anim a, Dictionary<string, object> p, bool noFrontArm, bool noHead, double scale = 1.0, bool fast = false) {
    // Frame size is in pose units times SSF, and the bitmap is that size times scale, at least 1
    // pixel each way.
    int w = a.Fw * r.SSF, h = a.Fh * r.SSF;
    var bm = new Bitmap(Math.Max(1, (int)(w * scale)), Math.Max(1, (int)(h * scale)), System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
    using (var g = Graphics.FromImage(bm)) {
      g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
      g.InterpolationMode = fast ? System.Drawing.Drawing2D.InterpolationMode.Bilinear : System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
      g.PixelOffsetMode = fast ? System.Drawing.Drawing2D.PixelOffsetMode.Default : System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
      // Scale is set before the translate, so cx and cy stay in unscaled units.
      g.ScaleTransform((float)scale, (float)scale);
      double cx = a.HipX0 * r.SSF + Pose.N(p, "dx", 0) * r.SSF;
      // Puts the origin at the hip's x and on the ground line BM above the bottom edge, which is
      // where HipY placed the lowest point.
      double cy = h - r.BM;
      g.TranslateTransform((float)cx, (float)cy);
      Draw(g, r, p, noFrontArm, noHead);
    }
    return bm;
  }
}
