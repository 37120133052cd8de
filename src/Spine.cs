/*
 * Exports a finished character rig as a Spine project: a PNG atlas of all part images, a libGDX
 * .atlas text describing their regions, and a JSON file with skeleton, slots, a default skin and
 * baked animations. Export checks and computes the rig, shelf-packs the parts, draws and saves the
 * atlas, then derives base bone angles and offsets that both the setup pose and BakeAnim depend
 * on. BakeAnim samples each animation at 30 steps per second through Exporter.PoseAt and turns
 * pose values into rotate, translate, scale and attachment keys relative to those base angles. Rig
 * Y values are negated on output, turning downward image coordinates into Spine's upward axis.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;

// ================================================================== SPINE EXPORT
// Scrive un progetto Spine: un'immagine + .atlas (parti ritagliate dalla silhouette)
// e un .json con lo scheletro e le animazioni.
static class Spine {
    /// <summary>
    /// Rig angles are in radians while Spine angles are in degrees, so values cross over through
    /// these factors.
    /// </summary>
    const double D2R = Math.PI / 180.0, R2D = 180.0 / Math.PI;

    /// <summary>
    /// Every number written to the JSON passes through here and is rounded to three decimals.
    /// </summary>
    static double R(double v) { return Math.Round(v, 3); }
    /// <summary>
    /// Builds a dictionary from alternating key/value arguments, so D("name", "root") gives {name:
    /// root}; keys must be strings or the cast throws, and a repeated key keeps the later value.
    /// </summary>
    static Dictionary<string, object> D(params object[] kv) {
        var d = new Dictionary<string, object>();
        for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }

    public static void Export(Project p, List<Anim> anims, string dir, string ver) {
        Rig rig = p.Rig;
        // Compute and everything after it rely on all parts and pivots being present, so an
        // incomplete rig stops here before any file is written.
        if (!rig.Ready) throw new Exception("Il personaggio non e' completo (mancano pezzi o perni).");
        rig.Compute();
        Directory.CreateDirectory(dir);
        string name = Safe(rig.Name);
        double KP = rig.KP; int SSF = rig.SSF;
        var P = rig.Parts;

        // --- posiziona i ritagli in un atlante (shelf packing) ---
        var pos = new Dictionary<string, Point>();
        // The atlas width is fixed at 512, and x, rowY and the gaps keep a 2 pixel margin around
        // every region.
        int CW = 512, x = 2, rowY = 2, rowH = 0;
        // Tallest parts go first, so each shelf row is as tall as its first part and later,
        // shorter parts fit under it.
        foreach (string pn in Rig.PartNames.OrderByDescending(n => P[n].H)) {
            PartDef d = P[pn];
            // Wraps to a new row when the part plus gap would pass the width: with x = 400 and W =
            // 120, 522 > 512, so it moves to x = 2 and rowY + rowH + 2.
            if (x + d.W + 2 > CW) { x = 2; rowY += rowH + 2; rowH = 0; }
            pos[pn] = new Point(x, rowY);
            x += d.W + 2;
            rowH = Math.Max(rowH, d.H);
        }
        // The height ends just below the last row, plus the margin.
        int CH = rowY + rowH + 2;

        // --- immagine atlante ---
        using (Bitmap bmp = new Bitmap(CW, CH, PixelFormat.Format32bppArgb)) {
            using (Graphics g = Graphics.FromImage(bmp)) {
                // SourceCopy writes part pixels unblended, so transparent areas keep their exact
                // alpha.
                g.CompositingMode = CompositingMode.SourceCopy;
                foreach (string pn in Rig.PartNames) {
                    PartDef d = P[pn];
                    // Mono applies SourceCopy outside the drawn rectangle too: the clip keeps the earlier parts.
                    g.SetClip(new Rectangle(pos[pn].X, pos[pn].Y, d.W, d.H));
                    g.DrawImage(d.Img, pos[pn].X, pos[pn].Y, d.W, d.H);
                }
            }
            bmp.Save(Path.Combine(dir, name + ".png"), ImageFormat.Png);
        }

        // --- .atlas (libGDX) ---
        var at = new StringBuilder();
        // The header names the page image and its size and declares non-premultiplied RGBA.
        at.Append(name + ".png\nsize:" + CW + "," + CH + "\nformat:RGBA8888\nfilter:Linear,Linear\nrepeat:none\npma:false\n");
        foreach (string pn in Rig.PartNames) {
            // Region names are the part names, which the skin attachments below reference by the
            // same string.
            at.Append(pn + "\nbounds:" + pos[pn].X + "," + pos[pn].Y + "," + P[pn].W + "," + P[pn].H + "\n");
        }
        File.WriteAllText(Path.Combine(dir, name + ".atlas"), at.ToString(), new UTF8Encoding(false));

        // --- angoli base (gradi) e helper ---
        double BT = rig.BT * R2D, BS = rig.BS * R2D, BAU = rig.BAU * R2D, BAL = rig.BAL * R2D;
        // Turns a degree angle and a length into a child bone offset: 0° gives (0, -len) and 90°
        // gives (len, 0).
        Func<double, double, double[]> off = (ang, len) =>
            new double[] { R(Math.Sin(ang * D2R) * len), R(-Math.Cos(ang * D2R) * len) };
        // Hip height of the default pose, used as the hip setup y; per-frame hip keys subtract it
        // so only the change is keyed.
        double hy0 = -Renderer.HipY(rig, Pose.Default());

        // --- scheletro ---
        var bones = new List<object>();
        // Zero offsets are left out of the JSON; since Spine needs a parent listed before its
        // children, the call order below matters.
        Action<string, string, double, double> addBone = (nm, par, bx, by) => {
            var b = D("name", nm);
            if (par != null) b["parent"] = par;
            if (Math.Abs(bx) > 1e-9) b["x"] = R(bx);
            if (Math.Abs(by) > 1e-9) b["y"] = R(by);
            bones.Add(b);
        };
        addBone("root", null, 0, 0);
        addBone("hip", "root", 0, hy0);
        addBone("torso", "hip", 0, 0);
        // Neck and shoulder positions relative to the torso come from the rig with Y flipped.
        addBone("head", "torso", rig.NeckRel.X, -rig.NeckRel.Y);
        foreach (string s in new string[] { "B", "F" }) {
            addBone("armU_" + s, "torso", rig.ShRel.X, -rig.ShRel.Y);
            // The elbow sits one upper-arm length away along the base upper-arm angle.
            var pa = off.Invoke(BAU, rig.LAU);
            addBone("armL_" + s, "armU_" + s, pa[0], pa[1]);
        }
        foreach (string s in new string[] { "B", "F" }) {
            addBone("thigh_" + s, "hip", 0, 0);
            // thighI and shinI carry the images with zero offset, so the stretch scale keyed on
            // them does not reach shin or foot, which hang from thigh and shin.
            addBone("thighI_" + s, "thigh_" + s, 0, 0);
            var pa = off.Invoke(BT, rig.LT);
            addBone("shin_" + s, "thigh_" + s, pa[0], pa[1]);
            addBone("shinI_" + s, "shin_" + s, 0, 0);
            var pb = off.Invoke(BS, rig.LS);
            addBone("foot_" + s, "shin_" + s, pb[0], pb[1]);
        }

        // --- slot (ordine di disegno, basso → alto) e skin ---
        var slotDefs = new List<string[]>(); // slot ordine, bone, attachment, dark
        // Slots are drawn in the order they are added here, from the back limbs forward.
        Action<string, string, string, bool> addSlot = (sn, bn, part, dark)
            => slotDefs.Add(new string[] { sn, bn, part, dark ? "1" : "0" });
        addSlot("armU_B", "armU_B", "armU", true);
        addSlot("armL_B", "armL_B", "armL", true);
        addSlot("thigh_B", "thighI_B", "thigh", true);
        addSlot("shin_B", "shinI_B", "shin", true);
        addSlot("foot_B", "foot_B", "foot", true);
        addSlot("torso", "torso", "torso", false);
        addSlot("torsoNH", "torso", "torsoNH", false);       // torso senza testa (quando la testa ruota)
        addSlot("head", "head", "head", false);
        addSlot("thigh_F", "thighI_F", "thigh", false);
        addSlot("shin_F", "shinI_F", "shin", false);
        addSlot("foot_F", "foot_F", "foot", false);
        addSlot("armU_F", "armU_F", "armU", false);
        addSlot("armL_F", "armL_F", "armL", false);

        // un attachment per slot: posizionato col pivot giusto rispetto all'osso del suo slot
        var slots = new List<object>();
        var skinAtt = new Dictionary<string, object>();
        // Maps each attachment to the pivot name inside its part image that must land on the bone
        // origin.
        var pivKey = new Dictionary<string, string> {
            {"armU","SH"},{"armL","EL"},{"thigh","HIP"},{"shin","KNEE"},{"foot","ANK"},
            {"torso","HIP"},{"torsoNH","HIP"},{"head","NECK"}
        };
        foreach (var sd in slotDefs) {
            var sl = D("name", sd[0], "bone", sd[1]);
            // Back-side slots are tinted grey.
            if (sd[3] == "1") sl["color"] = "adadadff";
            if (sd[0] != "torsoNH" && sd[0] != "head") sl["attachment"] = sd[2]; // torsoNH e head partono nascosti
            slots.Add(sl);
            PartDef d = P[sd[2]];
            PointF piv = d.Piv[pivKey[sd[2]]];
            // The region centre is placed relative to the pivot and scaled by KP: with W = 40,
            // piv.X = 10 and KP = 0.5, x = (20 − 10) × 0.5 = 5.
            skinAtt[sd[0]] = D(sd[2],
                D("x", R((d.W / 2.0 - piv.X) * KP), "y", R(-(d.H / 2.0 - piv.Y) * KP),
                  "width", R(d.W * KP), "height", R(d.H * KP)));
        }

        // --- animazioni ---
        var animsO = new Dictionary<string, object>();
        // Animation names become keys, so a repeated name keeps only the last bake.
        foreach (Anim a in anims) animsO[a.Name] = BakeAnim(rig, a, off, BT, BS, BAU, BAL, hy0);

        // Skeleton bounds come from the first animation's frame size and hip x; with no animations
        // a default Anim is used.
        Anim ref0 = anims.Count > 0 ? anims[0] : new Anim();
        var skeleton = D("hash", "nice-animator", "spine", ver,
            "x", R(-ref0.HipX0 * SSF), "y", R(-rig.BM),
            "width", R(ref0.Fw * SSF), "height", R(ref0.Fh * SSF),
            "images", "./", "audio", "");
        var root = D("skeleton", skeleton,
            "bones", bones,
            "slots", slots,
            "skins", new List<object> { D("name", "default", "attachments", skinAtt) },
            "animations", animsO);
        File.WriteAllText(Path.Combine(dir, name + ".json"), Js.Write(root), new UTF8Encoding(false));
    }

    /// <summary>
    /// Replaces each character that is not allowed in file names with an underscore.
    /// </summary>
    static string Safe(string n) {
        foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
        return n;
    }

    // ---------------------------------------------------------------- BAKE
    static Dictionary<string, object> BakeAnim(Rig rig, Anim a, Func<double, double, double[]> off,
                                               double BT, double BS, double BAU, double BAL, double hy0) {
        // A loop also plays the step back to frame one, so 8 frames at 12 fps last 8/12 s looped
        // or 7/12 s once; a single frame gives 0, and fps is held at 0.01 or more.
        double dur = a.Frames.Count <= 1 ? 0 : (a.Loop ? a.Frames.Count : a.Frames.Count - 1) / Math.Max(0.01, a.Fps);
        const double SF = 30.0;
        // Sample count at 30 per second: 7/12 s gives ceil(17.5) = 18.
        int n = dur <= 0 ? 0 : Math.Max(1, (int)Math.Ceiling(dur * SF));
        var rot = new Dictionary<string, List<object>>();
        var tr  = new Dictionary<string, List<object>>();
        var sc  = new Dictionary<string, List<object>>();
        var att = new Dictionary<string, List<object>>();
        // Last attachment keyed for each slot, so only changes are keyed.
        var lastAtt = new Dictionary<string, string>();
        Action<Dictionary<string, List<object>>, string, object> add = (dic, bn, key) => {
            if (!dic.ContainsKey(bn)) dic[bn] = new List<object>();
            dic[bn].Add(key);
        };

        // Base offsets of shin and foot from their parents, used to push them out when a segment
        // stretches.
        double[] ty = off.Invoke(BT, rig.LT), sy = off.Invoke(BS, rig.LS);

        // Runs to n inclusive so both ends are keyed; n = 0 yields one key at t = 0.
        for (int i = 0; i <= n; i++) {
            double t = n == 0 ? 0 : dur * i / (double)n;
            Dictionary<string, object> k = Exporter.PoseAt(a, t, rig);
            double tt = R(t);
            double lean = Pose.N(k, "lean"), head = Pose.N(k, "head"), ts = Pose.N(k, "ts", 1), ss = Pose.N(k, "ss", 1), xs = Pose.N(k, "xs", 1);
            double dx = Pose.N(k, "dx");
            // The rotation goes under both value and angle, the key names read by Spine 4 and 3.8
            // runtimes.
            Action<string, double> rn = (bn, v) => add(rot, bn, D("time", tt, "value", R(v), "angle", R(v)));
            add(tr, "hip", D("time", tt, "x", R(dx * rig.SSF), "y", R(-Renderer.HipY(rig, k) - hy0)));
            add(sc, "hip", D("time", tt, "x", R(xs), "y", 1.0));
            // Adding lean back into the upper arm angle cancels the torso rotation it inherits.
            rn("torso", -lean); rn("head", head);
            foreach (string s in new[] { "B", "F" }) {
                double shU = Pose.A(k, "arm" + s, 0), shL = Pose.A(k, "arm" + s, 1);
                double hipA = Pose.A(k, "leg" + s, 0), kneeA = Pose.A(k, "leg" + s, 1);
                double lanR = hipA - kneeA;
                // Without an explicit fp, the foot follows 0.6 of lanR clamped to −0.9..0.7 rad:
                // lanR = 30° gives 0.314 rad, about 18°.
                double fp = Pose.NN(k, "fp" + s) ?? (Math.Max(-0.9, Math.Min(0.7, lanR * D2R * 0.6)) * R2D);
                rn("armU_" + s, shU - BAU + lean);
                rn("armL_" + s, shL - BAL + BAU);
                rn("thigh_" + s, hipA - BT);
                rn("shin_" + s, -kneeA - BS + BT);
                rn("foot_" + s, fp - lanR + BS);
                // Stretch moves the child along the base offset by (ts − 1): ts = 1.2 with offset
                // (0, −50) gives (0, −10).
                add(tr, "shin_" + s, D("time", tt, "x", R(ty[0] * (ts - 1)), "y", R(ty[1] * (ts - 1))));
                add(tr, "foot_" + s, D("time", tt, "x", R(sy[0] * (ss - 1)), "y", R(sy[1] * (ss - 1))));
                add(sc, "thighI_" + s, D("time", tt, "x", 1.0, "y", R(ts)));
                add(sc, "shinI_" + s, D("time", tt, "x", 1.0, "y", R(ss)));
            }
            // testa: quando ruota si mostra il torso senza testa + la testa separata
            bool tuck = Math.Abs(head) > 0.01;
            // The first frame always keys each slot; later frames key only a changed name, and
            // null hides the slot.
            Action<string, string> setAtt = (sn, val) => {
                string acurr; if (!lastAtt.TryGetValue(sn, out acurr) || acurr != val) { lastAtt[sn] = val; add(att, sn, D("time", tt, "name", val)); }
            };
            setAtt("torso", tuck ? null : "torso");
            setAtt("torsoNH", tuck ? "torsoNH" : null);
            setAtt("head", tuck ? "head" : null);
        }
        var bones = new Dictionary<string, object>();
        // Only bones that received at least one timeline appear in the animation.
        var all = new HashSet<string>(rot.Keys.Concat(tr.Keys).Concat(sc.Keys));
        foreach (string bn in all) {
            var o = new Dictionary<string, object>();
            if (rot.ContainsKey(bn)) o["rotate"] = rot[bn];
            if (tr.ContainsKey(bn)) o["translate"] = tr[bn];
            if (sc.ContainsKey(bn)) o["scale"] = sc[bn];
            bones[bn] = o;
        }
        var slotsAnim = new Dictionary<string, object>();
        foreach (var kv in att) slotsAnim[kv.Key] = D("attachment", kv.Value);
        return D("slots", slotsAnim, "bones", bones);
    }
}
