/*
 * Writes a project's skeleton as three files in the target folder: a PNG texture atlas, a text
 * atlas describing its regions, and a JSON skeleton. Export first gives each image-bearing variant
 * a unique key, packs the images in rows, then builds bones, slots and skin attachments from those
 * keys. Bake then samples each animation's pose over time into rotation, root translation and
 * attachment-switch timelines. The key map built first is shared by the atlas, the skin and Bake,
 * so every attachment name matches an atlas region.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

internal static class SpineCustom {
    /// <summary>
    /// Rounds to three decimals so the JSON stays compact.
    /// </summary>
    static double R(double v) { return Math.Round(v, 3); }
    /// <summary>
    /// Takes alternating key, value arguments; a repeated key keeps the later value.
    /// </summary>
    static Dictionary<string, object> D(params object[] kv) {
        var d = new Dictionary<string, object>();
        for (int i = 0; i < kv.Length; i += 2) d[(string)kv[i]] = kv[i + 1];
        return d;
    }
    static string Safe(string n) {
        foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
        return n;
    }
    /// <summary>
    /// The exporter adds its own top-level bone named "root", so a user bone with that name is
    /// renamed to keep the names distinct.
    /// </summary>
    static string BoneName(Bone b) { return b.Name == "root" ? "root_osso" : b.Name; }
    public static void Export(Project p, List<Anim> anims, string dir, string ver) {
        var sk = p.Skel;
        if (sk == null || !sk.Ready) throw new Exception("Lo scheletro e' vuoto.");
        Directory.CreateDirectory(dir);
        string fname = Safe(p.Name);
        var vars = new List<KeyValuePair<string, Variant>>();
        var keyOf = new Dictionary<Variant, string>();
        var used = new HashSet<string>();
        foreach (Bone b in sk.Bones) for (int vi = 0; vi < b.Vars.Count; vi++) {
            var v = b.Vars[vi]; if (v.Img == null) continue;
            // The first variant takes the bare bone name and later ones take the bone name plus
            // the variant name; if a key is already taken, 2, 3 and so on are appended, so a
            // second "arm" becomes "arm2".
            string key = (vi == 0 ? b.Name : b.Name + "_" + v.Name);
            int t = 2; string bk = key; while (!used.Add(key)) key = bk + (t++);
            keyOf[v] = key; vars.Add(new KeyValuePair<string, Variant>(key, v));
        }
        if (vars.Count == 0) throw new Exception("Nessun osso ha un'immagine.");
        // atlante
        var pos = new Dictionary<string, Point>();
        const int W = 1024;
        int x = 2, y = 2, rh = 0;
        // Shelf packing: images go tallest first, left to right with 2px gaps, starting a new row
        // when the 1024px width would be exceeded; for widths 600 then 500, the second image
        // starts at x=2 on the next row, because 604+500+2 > 1024.
        foreach (var kv in vars.OrderByDescending(r => r.Value.Img.Height)) {
            var img = kv.Value.Img;
            if (x + img.Width + 2 > W) { x = 2; y += rh + 2; rh = 0; }
            pos[kv.Key] = new Point(x, y);
            x += img.Width + 2;
            rh = Math.Max(rh, img.Height);
        }
        // The height is only as tall as the rows used, plus the bottom margin.
        int H = y + rh + 2;
        using (var bmp = new Bitmap(W, H, PixelFormat.Format32bppArgb))
        using (var g = Graphics.FromImage(bmp)) {
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            // Mono applies SourceCopy outside the drawn rectangle too: the clip keeps the earlier images.
            foreach (var kv in vars) { g.SetClip(new Rectangle(pos[kv.Key], kv.Value.Img.Size)); g.DrawImage(kv.Value.Img, pos[kv.Key].X, pos[kv.Key].Y, kv.Value.Img.Width, kv.Value.Img.Height); }
            bmp.Save(Path.Combine(dir, fname + ".png"), ImageFormat.Png);
        }
        var at = new StringBuilder();
        at.Append(fname + ".png\nsize:" + W + "," + H + "\nformat:RGBA8888\nfilter:Linear,Linear\nrepeat:none\npma:false\n");
        foreach (var kv in vars) {
            at.Append(kv.Key + "\nbounds:" + pos[kv.Key].X + "," + pos[kv.Key].Y + "," + kv.Value.Img.Width + "," + kv.Value.Img.Height + "\n");
        }
        File.WriteAllText(Path.Combine(dir, fname + ".atlas"), at.ToString(), new UTF8Encoding(false));
        // scheletro
        var bones = new List<object>();
        bones.Add(D("name", "root"));
        foreach (Bone b in sk.Bones) {
            // Bones without a parent hang from the added root; bone positions are written relative
            // to the parent, and near-zero offsets are left out.
            var o = D("name", BoneName(b), "parent", b.Parent == null ? "root" : BoneName(sk.Find(b.Parent)));
            if (Math.Abs(b.Pos.X) > 1e-9) o["x"] = R(b.Pos.X);
            // Y is negated because image coordinates grow downward and the skeleton's grow upward.
            if (Math.Abs(b.Pos.Y) > 1e-9) o["y"] = R(-b.Pos.Y);
            bones.Add(o);
        }
        var slots = new List<object>();
        var skinCt = new Dictionary<string, object>();
        var slotBones = new List<Bone>();
        foreach (Bone b in sk.DrawOrder()) {
            if (!b.Vars.Any(v => v.Img != null)) continue;
            slotBones.Add(b);
            // A slot shows nothing at start when its first variant has no image.
            string defAtt = b.Vars[0].Img != null ? keyOf[b.Vars[0]] : null;
            var sl = D("name", BoneName(b), "bone", BoneName(b));
            if (defAtt != null) sl["attachment"] = defAtt;
            slots.Add(sl);
            var ats = new Dictionary<string, object>();
            foreach (Variant v in b.Vars) if (v.Img != null) {
                // The attachment is centred on the image, offset from the pivot; for a 100x60
                // image with pivot (20,10) this gives x=30 and y=-20.
                ats[keyOf[v]] = D("x", R(v.Img.Width / 2.0 - v.Pivot.X),
                                  "y", R(-(v.Img.Height / 2.0 - v.Pivot.Y)),
                                  "width", v.Img.Width, "height", v.Img.Height);
            }
            skinCt[BoneName(b)] = ats;
        }
        var anJ = new Dictionary<string, object>();
        foreach (Anim a in anims) anJ[a.Name] = Bake(p, a, slotBones, keyOf);
        // The skeleton bounds come from the first animation's frame size, centred on the origin,
        // or from a new Anim when the list is empty.
        Anim f1 = anims.Count > 0 ? anims[0] : new Anim();
        var skJ = D("hash", "nice-animator", "spine", ver,
            "x", R(-f1.Fw / 2.0), "y", R(-f1.Fh / 2.0), "width", f1.Fw, "height", f1.Fh,
            "images", "./", "audio", "");
        var doc = D("skeleton", skJ, "bones", bones, "slots", slots,
            "skins", new List<object>() { D("name", "default", "attachments", skinCt) },
            "animations", anJ);
        File.WriteAllText(Path.Combine(dir, fname + ".json"), Js.Write(doc), new UTF8Encoding(false));
    }
    static Dictionary<string, object> Bake(Project p, Anim a, List<Bone> slotBones, Dictionary<Variant, string> keyOf) {
        var sk = p.Skel;
        // A looping animation also spans the step back to its first frame: 10 frames at 12 fps
        // give 10/12 ≈ 0.833s, a non-looping one 9/12 = 0.75s; at most one frame gives zero.
        double span = a.Frames.Count <= 1 ? 0 : (a.Loop ? a.Frames.Count : a.Frames.Count - 1) / Math.Max(0.01, a.Fps);
        // Sampling runs at 30 per second whatever the animation's rate: 0.833s gives n=25 steps,
        // so 26 keys including both ends.
        int n = span <= 0 ? 0 : Math.Max(1, (int)Math.Ceiling(span * 30));
        var rots = new Dictionary<string, List<object>>();
        var trans = new List<object>();
        var atts = new Dictionary<string, List<object>>();
        var last = new Dictionary<string, string>();
        foreach (Bone b in sk.Bones) rots[BoneName(b)] = new List<object>();
        for (int k = 0; k <= n; k++) {
            double ts = n == 0 ? 0 : span * k / n;
            var pose = Exporter.PoseAt(a, ts, p);
            double t = R(ts);
            // The whole-figure offset is keyed on the added root bone, again with Y flipped.
            trans.Add(D("time", t, "x", R(Pose.N(pose, "dx")), "y", R(-Pose.N(pose, "dy"))));
            foreach (Bone b in sk.Bones) {
                // The angle is negated for the same axis flip; it is written under both "value"
                // and "angle".
                double ang = -SkelRender.Ang(pose, b.Name);
                rots[BoneName(b)].Add(D("time", t, "value", R(ang), "angle", R(ang)));
            }
            foreach (Bone b in slotBones) {
                // Bones with one variant never switch, so they get no attachment timeline.
                if (b.Vars.Count < 2) continue;
                var v = b.V(SkelRender.Var(pose, b.Name));
                string want = v.Img == null ? null : keyOf[v];
                string cur;
                // A key is written only when the shown attachment changes, so the first sample
                // always writes one; a null name hides the slot.
                if (!last.TryGetValue(BoneName(b), out cur) || cur != want) {
                    last[BoneName(b)] = want;
                    if (!atts.ContainsKey(BoneName(b))) atts[BoneName(b)] = new List<object>();
                    atts[BoneName(b)].Add(D("time", t, "name", want));
                }
            }
        }
        var bo = new Dictionary<string, object>();
        foreach (Bone b in sk.Bones) bo[BoneName(b)] = D("rotate", rots[BoneName(b)]);
        // The translation goes on the added root, which no renamed user bone can overwrite.
        bo["root"] = D("translate", trans);
        var sl = new Dictionary<string, object>();
        foreach (var kv in atts) sl[kv.Key] = D("attachment", kv.Value);
        return D("slots", sl, "bones", bo);
    }
}
