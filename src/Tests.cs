/*
 * Headless checks started from command-line switches. Each one imports the game rig from the
 * folder stored under "lastGame" in Cfg, or a fixed folder when that is unset. SelfTest writes
 * sample renders, a save/reload round trip and a game export. JointTest reports limb angles before
 * and after dragging joints. PerfTest times import, rendering and joint computation. ExportTest
 * checks Spine output against the drawn joints and then runs the other formats. Each returns or
 * writes a text report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;

static class SelfTest {
    public static void Run(string outDir) {
        Directory.CreateDirectory(outDir);
        Project p = Project.ImportGame(Cfg.GetStr("lastGame", "G:\\Il mio Drive\\siti\\sito.example\\rewind\\rig"));
        // Renders the first frame of at most six animations.
        foreach (Anim a in p.Anims.Take(6)) {
            using (Bitmap bmp = Renderer.RenderFull(p.Rig, a, a.Frames[0], false, false, 1d, false))
                bmp.Save(Path.Combine(outDir, a.Name + "_0.png"), ImageFormat.Png);
        }
        p.Save(Path.Combine(outDir, "t.nan"));
        Project back = Project.Load(Path.Combine(outDir, "t.nan"));
        p.ExportGame(Path.Combine(outDir, "export"));
        // Comparing anims with reload shows whether the saved file reloads with the same number of
        // animations.
        File.WriteAllText(Path.Combine(outDir, "info.txt"), "anims=" + p.Anims.Count + " reload=" + back.Anims.Count
            + " names=" + string.Join(",", p.Anims.Select(a => a.Name + ":" + a.Frames.Count).ToArray()));
    }
}

static class JointTest {
    public static string Run() {
        Project p = Project.ImportGame(Cfg.GetStr("lastGame", "G:\\Il mio Drive\\siti\\sito.example\\rewind\\rig"));
        // Uses frame 2 of "walk"; First throws if the rig has no animation with that name.
        Dictionary<string, object> fr = p.Anims.First(a => a.Name == "walk").Frames[2];
        StringBuilder sb = new StringBuilder();
        foreach (string j in new string[] { "kneeB", "ankB", "kneeF", "ankF", "elB", "wrB", "elF", "wrF" }) {
            string side = j.EndsWith("B") ? "B" : "F";
            string limb = (j.StartsWith("knee") || j.StartsWith("ank") ? "leg" : "arm") + side;
            double a0 = Pose.A(fr, limb, 0, 0d);
            double a1 = Pose.A(fr, limb, 1, 0d);
            // Joints are recomputed each pass because the previous pass restores the angles it
            // changed.
            Dictionary<string, PointF> joints = Renderer.Joints(p.Rig, fr);
            // Knees and elbows are dragged onto the current position of the ankle or wrist below
            // them; ankles and wrists are dragged onto their own current position.
            PointF pt = j.StartsWith("knee") ? joints["ank" + side] : j.StartsWith("el") ? joints["wr" + side] : joints[j];
            Renderer.DragJoint(p.Rig, fr, j, pt.X, pt.Y);
            sb.AppendLine(j + " " + a0 + "," + a1 + " -> " + Pose.A(fr, limb, 0, 0d) + "," + Pose.A(fr, limb, 1, 0d));
            // Restoring both angles keeps each joint's test independent of the ones before it.
            Pose.SetA(fr, limb, 0, a0);
            Pose.SetA(fr, limb, 1, a1);
        }
        return sb.ToString();
    }
}

static class PerfTest {
    public static string Run() {
        Stopwatch sw = Stopwatch.StartNew();
        StringBuilder sb = new StringBuilder();
        Project p = Project.ImportGame(Cfg.GetStr("lastGame", "G:\\Il mio Drive\\siti\\sito.example\\rewind\\rig"));
        sb.AppendLine("import ms " + sw.ElapsedMilliseconds);
        foreach (KeyValuePair<string, PartDef> kv in p.Rig.Parts)
            sb.AppendLine(kv.Key + " " + kv.Value.W + "x" + kv.Value.H);
        Anim anim = p.Anims[1];
        Dictionary<string, object> fr = anim.Frames[2];
        // Each scale is timed with fast off and on over 10 renders; 230 ms in total is reported as
        // 23 ms/frame.
        foreach (double sc in new double[] { 1d, 0.53, 0.3 }) {
            foreach (bool fast in new bool[] { false, true }) {
                sw.Restart();
                for (int i = 0; i < 10; i++)
                    using (Renderer.RenderFull(p.Rig, anim, fr, false, false, sc, fast)) { }
                sb.AppendLine("render sc=" + sc + " fast=" + fast + " ms/frame " + sw.ElapsedMilliseconds / 10d);
            }
        }
        sw.Restart();
        for (int i = 0; i < 100; i++) Renderer.Joints(p.Rig, fr);
        sb.AppendLine("joints x100 ms " + sw.ElapsedMilliseconds);
        return sb.ToString();
    }
}

/// <summary>Confronta le articolazioni ricostruite dall'esportazione Spine con quelle del disegno,
/// poi prova l'esportazione in ogni formato.</summary>
static class ExportTest {
    public static string Run(string dir) {
        StringBuilder sb = new StringBuilder();
        Project p = Project.ImportGame(Cfg.GetStr("lastGame", "G:\\Il mio Drive\\siti\\sito.example\\rewind\\rig"));
        Directory.CreateDirectory(dir);
        // Each animation is exported to Spine 4.1.24 in its own folder. The test rebuilds bone
        // world transforms from the JSON and compares them with Renderer.Joints.
        foreach (string name in new string[] { "walk", "run", "jump" }) {
            Anim anim = p.Anims.First(x => x.Name == name);
            string spineDir = Path.Combine(dir, "spine_" + name);
            Spine.Export(p, new List<Anim> { anim }, spineDir, "4.1.24");
            Dictionary<string, object> root = Js.Obj(Js.Parse(File.ReadAllText(Path.Combine(spineDir, p.Rig.Name + ".json"))));
            IList<object> bones = Js.Arr(root["bones"]);
            Dictionary<string, object> animJs = Js.Obj(Js.Obj(root["animations"])[name]);
            Dictionary<string, object> timelines = Js.Obj(animJs["bones"]);
            List<string> order = new List<string>();
            Dictionary<string, string> parent = new Dictionary<string, string>();
            Dictionary<string, double[]> setup = new Dictionary<string, double[]>();
            foreach (object o in bones) {
                Dictionary<string, object> bj = Js.Obj(o);
                string bn = (string)bj["name"];
                order.Add(bn);
                parent[bn] = bj.ContainsKey("parent") ? (string)bj["parent"] : null;
                // Setup position of the bone; a missing x or y counts as 0.
                setup[bn] = new double[] { Js.Num(bj.ContainsKey("x") ? bj["x"] : null, 0d), Js.Num(bj.ContainsKey("y") ? bj["y"] : null, 0d) };
            }
            // The sample count comes from the hip translate timeline, and k indexes the other
            // timelines too, so they are expected to hold the same number of entries.
            int samples = Js.Arr(Js.Obj(timelines["hip"])["translate"]).Count;
            double maxErr = 0d;
            // Checks four samples: first, one third, middle and last; with 31 samples that is 0,
            // 10, 15 and 30.
            foreach (int k in new int[] { 0, samples / 3, samples / 2, samples - 1 }) {
                // A looping animation lasts Frames.Count / Fps and a non-looping one (Count - 1) /
                // Fps; 12 frames at 12 fps looping gives 1.0 s. When last is 0, time 0 is used to
                // avoid dividing by zero.
                double dur = anim.Loop ? anim.Frames.Count / anim.Fps : (anim.Frames.Count - 1) / anim.Fps;
                int last = samples - 1;
                Dictionary<string, object> pose = Exporter.PoseAt(anim, last == 0 ? 0d : dur * k / last, p.Rig);
                Dictionary<string, M> world = new Dictionary<string, M>();
                // Bones are walked in file order and world[parent] is read directly, so each
                // parent must appear before its children.
                foreach (string bn in order) {
                    double px = setup[bn][0];
                    double py = setup[bn][1];
                    double rot = 0d, sx = 1d, sy = 1d;
                    if (timelines.ContainsKey(bn)) {
                        Dictionary<string, object> tl = Js.Obj(timelines[bn]);
                        if (tl.ContainsKey("rotate")) rot = Js.Num(Js.Obj(Js.Arr(tl["rotate"])[k])["value"], 0d);
                        if (tl.ContainsKey("translate")) {
                            Dictionary<string, object> kf = Js.Obj(Js.Arr(tl["translate"])[k]);
                            px += Js.Num(kf["x"], 0d);
                            py += Js.Num(kf["y"], 0d);
                        }
                        if (tl.ContainsKey("scale")) {
                            Dictionary<string, object> kf = Js.Obj(Js.Arr(tl["scale"])[k]);
                            sx = Js.Num(kf["x"], 1d);
                            sy = Js.Num(kf["y"], 1d);
                        }
                    }
                    double rad = rot * Math.PI / 180d;
                    // The rotation columns are scaled by sx and sy, and the bone's setup plus
                    // timeline translation becomes tx and ty.
                    M local = new M { a = Math.Cos(rad) * sx, b = -Math.Sin(rad) * sy, c = Math.Sin(rad) * sx, d = Math.Cos(rad) * sy, tx = px, ty = py };
                    // A root bone's world matrix is its local one; any other bone's is parent
                    // world times local.
                    world[bn] = parent[bn] == null ? local : M.Mul(world[parent[bn]], local);
                }
                Dictionary<string, PointF> joints = Renderer.Joints(p.Rig, pose);
                // The root's horizontal offset, scaled by SSF, is removed from the Spine x, and
                // Spine y is negated, before comparing with drawing coordinates.
                double dx = Pose.N(pose, "dx", 0d) * p.Rig.SSF;
                string[][] pairs = {
                    new string[] { "kneeB", "shin_B" }, new string[] { "ankB", "foot_B" },
                    new string[] { "kneeF", "shin_F" }, new string[] { "ankF", "foot_F" },
                    new string[] { "elB", "armL_B" }, new string[] { "elF", "armL_F" } };
                foreach (string[] pair in pairs) {
                    M m = world[pair[1]];
                    double spx = m.tx - dx;
                    double spy = -m.ty;
                    PointF jp = joints[pair[0]];
                    double err = Math.Sqrt(Math.Pow(spx - jp.X, 2d) + Math.Pow(spy - jp.Y, 2d));
                    maxErr = Math.Max(maxErr, err);
                    // Only errors above 1 unit are listed; maxErr still tracks every pair.
                    if (err > 1d)
                        sb.AppendLine("  " + name + " k=" + k + " " + pair[0] + ": spine (" + spx.ToString("0.0") + "," + spy.ToString("0.0")
                            + ") disegno (" + jp.X.ToString("0.0") + "," + jp.Y.ToString("0.0") + ")");
                }
            }
            sb.AppendLine(name + ": campioni " + samples + ", errore massimo " + maxErr.ToString("0.000") + " (unita' alta risoluzione)");
        }

        Anim walk = p.Anims.First(x => x.Name == "walk");
        ExportOpts eo = new ExportOpts();
        // Formats 0 to 6 are each run on "walk" at 15 fps and scale 1, with interpolation off for
        // format 5 only. A folder-type format gets a path without an extension.
        foreach (int fmt in new int[] { 0, 1, 2, 3, 4, 5, 6 }) {
            eo.Format = fmt;
            eo.Interp = fmt != 5;
            eo.Fps = 15d;
            eo.Scale = 1;
            string target = Path.Combine(dir, "fmt" + fmt + Exporter.Ext(fmt));
            if (Exporter.Dest(fmt, false) == 0) target = Path.Combine(dir, "fmt" + fmt);
            try {
                string res = Exporter.Run(p, walk, target, eo, s => { });
                sb.AppendLine("formato " + fmt + ": " + res);
            } catch (Exception ex) {
                // Only the first line of the exception message goes into the report.
                sb.AppendLine("formato " + fmt + " ERRORE: " + ex.Message.Split('\n')[0]);
            }
        }
        return sb.ToString();
    }

    /// <summary>Matrice affine 2D (a b / c d, traslazione tx ty).</summary>
    class M {
        /// <summary>
        /// Returns p·l: a point is transformed by l and then by p. A parent with tx 10 and an
        /// identity local with tx 5 gives tx 15.
        /// </summary>
        public static M Mul(M p, M l) {
            return new M {
                a = p.a * l.a + p.b * l.c, b = p.a * l.b + p.b * l.d,
                c = p.c * l.a + p.d * l.c, d = p.c * l.b + p.d * l.d,
                tx = p.a * l.tx + p.b * l.ty + p.tx, ty = p.c * l.tx + p.d * l.ty + p.ty };
        }
        /// <summary>
        /// The field defaults make a new M the identity transform.
        /// </summary>
        public double a = 1d;
        public double b = 0d;
        public double c = 0d;
        public double d = 1d;
        public double tx = 0d;
        public double ty = 0d;
    }
}
