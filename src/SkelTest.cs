/*
 * Attaches images and pivots to the bones of a template skeleton, builds a three-frame animation,
 * renders two of its poses to PNG, then saves and reloads the project. It then exports the
 * reloaded project to Spine JSON and rebuilds each Spine bone's world position from its rest
 * offset and its rotate and translate keys at four sampled frames. It compares those positions
 * with the renderer's own joints and reports the largest pixel gap. Last, it runs the sequence and
 * sheet exports, writing any failure into the returned text report instead of throwing.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections.Generic;

// Niente finestra: esercita il percorso "completo" - modello codificato a mano,
// pose disegnate a mano, salva/carica, export Spine personalizzato e gli export
// a sequenza e sheet. Restituisce un report testuale.
internal static class SkelTest
{
    public static string Run(string dir)
    {
        var log = new System.Text.StringBuilder();
        Directory.CreateDirectory(dir);

        // The image folder comes from the saved config, with a fixed default when the key is
        // absent.
        string rig = Cfg.GetStr("lastGame", @"G:\Drive\siti\demo.example\gioco\rig");
        Skel sk = Skel.Template(1);
        Func<string, Bitmap> L = n => Project.LoadPng(Path.Combine(rig, n + ".png"));
        // B looks up a bone by name and gives it an image and a pivot; left and right limbs share
        // the same images and pivots.
        Action<string, string, float, float> B = (bone, png, px, py) =>
        { var b = sk.Find(bone); b.Img = L(png); b.Pivot = new PointF(px, py); };
        B("bacino", "torsoNH", 35, 168); B("torso", "torsoNH", 35, 168);
        B("testa", "head", 39, 65);
        B("braccio_sx", "armU", 11, 15); B("avambraccio_sx", "armL", 17, 12);
        B("braccio_dx", "armU", 11, 15); B("avambraccio_dx", "armL", 17, 12);
        B("coscia_sx", "thigh", 33, 20); B("stinco_sx", "shin", 25, 12); B("piede_sx", "foot", 23, 20);
        B("coscia_dx", "thigh", 33, 20); B("stinco_dx", "shin", 25, 12); B("piede_dx", "foot", 23, 20);
        // The reload check below counts this extra entry among the testa forms.
        sk.Find("testa").Vars.Add(new Variant { Name = "alternativa", Img = L("torso"), Pivot = new PointF(30f, 10f) });

        var proj = new Project { Skel = sk, SkelName = "Prova" };
        var anim = new Anim { Name = "prova", Fps = 4 };
        var p1 = proj.DefaultPose();
        // p2 and p3 start as copies of the default pose, so their edits leave p1 unchanged.
        var p2 = Js.CloneObj(p1);
        var p3 = Js.CloneObj(p1);
        p2["a_braccio_sx"] = 40.0; p2["a_avambraccio_sx"] = 25.0; p2["a_coscia_dx"] = -30.0;
        p2["a_stinco_dx"] = 20.0; p2["dx"] = 20.0;
        p3["a_torso"] = 15.0; p3["v_testa"] = 1.0; p3["a_testa"] = -10.0;
        anim.Frames.Add(p1); anim.Frames.Add(p2); anim.Frames.Add(p3);
        proj.Anims.Add(anim);
        using (var b1 = proj.Render(anim, p2, 1, false))
            b1.Save(Path.Combine(dir, "custom_p1.png"), System.Drawing.Imaging.ImageFormat.Png);
        using (var b2 = proj.Render(anim, p3, 1, false))
            b2.Save(Path.Combine(dir, "custom_p2.png"), System.Drawing.Imaging.ImageFormat.Png);

        string cpath = Path.Combine(dir, "custom.nan");
        proj.Save(cpath);
        // Reading the saved file back shows what survives the round trip; the rest of the run uses
        // this reloaded copy.
        Project back = Project.Load(cpath);
        log.AppendLine("riletto: custom=" + back.Custom + " ossa=" + back.Skel.Bones.Count
            + " forme testa=" + back.Skel.Find("testa").Vars.Count
            + " anim=" + back.Anims.Count + " frame=" + back.Anims[0].Frames.Count);

        string scust = Path.Combine(dir, "spine_custom");
        SpineCustom.Export(back, back.Anims, scust, "4.1.24");
        var root = Js.Obj(Js.Parse(File.ReadAllText(Path.Combine(scust, "Prova.json"))));
        var bones = Js.Arr(root["bones"]);
        var timelines = Js.Obj(Js.Obj(Js.Obj(root["animations"])["prova"])["bones"]);
        var names = new List<string>();
        var parent = new Dictionary<string, string>();
        var rest = new Dictionary<string, double[]>();
        foreach (var bo in bones)
        {
            var d = Js.Obj(bo);
            string nm = (string)d["name"]; names.Add(nm);
            parent[nm] = d.ContainsKey("parent") ? (string)d["parent"] : null;
            rest[nm] = new[] { Js.Num(d.ContainsKey("x") ? d["x"] : null, 0), Js.Num(d.ContainsKey("y") ? d["y"] : null, 0) };
        }
        // The sample count comes from the root translate timeline, and every other timeline is
        // indexed with the same key positions.
        int nfr = Js.Arr(Js.Obj(timelines["root"])["translate"]).Count;
        double maxErr = 0; var an = back.Anims[0];
        // Samples the first, last and two middle keys; for example, nfr = 13 gives keys 0, 4, 6
        // and 12.
        foreach (var fi in new[] { 0, nfr / 3, nfr / 2, nfr - 1 })
        {
            // Spreads the key index evenly over the animation's duration, which is taken as frame
            // count divided by Fps.
            double t = an.Frames.Count / an.Fps * fi / (nfr - 1);
            var pose = Exporter.PoseAt(an, t, back);
            var joints = SkelRender.Joints(back.Skel, pose, an.Fw, an.Fh);
            var mats = new Dictionary<string, M>();
            // Spine lists each parent before its children, so mats[parent] is already built when a
            // child needs it.
            foreach (string nm in names)
            {
                double tx = rest[nm][0], ty = rest[nm][1], rot = 0;
                var ch = Js.Obj(timelines[nm]);
                if (ch.ContainsKey("rotate")) rot = Js.Num(Js.Obj(Js.Arr(ch["rotate"])[fi])["value"], 0);
                if (ch.ContainsKey("translate")) { var k2 = Js.Obj(Js.Arr(ch["translate"])[fi]); tx += Js.Num(k2["x"], 0); ty += Js.Num(k2["y"], 0); }
                double r = rot * Math.PI / 180;
                // The local transform is a rotation by the keyed angle in degrees, followed by the
                // rest offset plus the keyed translation.
                var local = new M { a = Math.Cos(r), b = -Math.Sin(r), c = Math.Sin(r), d = Math.Cos(r), tx = tx, ty = ty };
                mats[nm] = parent[nm] == null ? local : M.Mul(mats[parent[nm]], local);
            }
            foreach (Bone b in back.Skel.Bones)
            {
                M m = mats[b.Name];
                // Moves the Spine origin to the frame centre and flips y, because Spine's y axis
                // points up while bitmap y points down.
                double wxS = m.tx + an.Fw / 2.0, wyS = -m.ty + an.Fh / 2.0;
                PointF j = joints[b.Name];
                // Euclidean distance between the two positions; maxErr keeps the worst value over
                // all bones and all samples.
                maxErr = Math.Max(maxErr, Math.Sqrt(Math.Pow(wxS - j.X, 2) + Math.Pow(wyS - j.Y, 2)));
            }
        }
        log.AppendLine("spine personalizzato: campioni " + nfr + ", errore massimo " + maxErr.ToString("0.000") + " px");

        // Export: sequenza e sheet.
        var opt = new ExportOpts { Format = 0, Interp = true, Fps = 8, Scale = 1 };
        try
        {
            // Progress messages are ignored; only the returned summary or the exception message
            // goes into the log.
            log.AppendLine(Exporter.Run(back, an, Path.Combine(dir, "seq"), opt, s => { }));
        }
        catch (Exception e) { log.AppendLine("sequenza ERRORE " + e.Message); }
        // The same options are reused, so only the format changes between the two exports.
        opt.Format = 5;
        try
        {
            log.AppendLine(Exporter.Run(back, an, Path.Combine(dir, "sheet.png"), opt, s => { }));
        }
        catch (Exception e) { log.AppendLine("sheet ERRORE " + e.Message); }

        return log.ToString();
    }

    /// <summary>
    /// M is a 2x3 affine matrix [a b tx; c d ty], and its defaults make it the identity.
    /// </summary>
    private class M { public double a = 1, b = 0, c = 0, d = 1, tx = 0, ty = 0;
        /// <summary>
        /// Returns p·l, which applies l first and then p, so l's translation is carried through p's
        /// rotation before p's own translation is added.
        /// </summary>
        public static M Mul(M p, M l) => new M { a = p.a * l.a + p.b * l.c, b = p.a * l.b + p.b * l.d,
            c = p.c * l.a + p.d * l.c, d = p.c * l.b + p.d * l.d,
            tx = p.a * l.tx + p.b * l.ty + p.tx, ty = p.c * l.tx + p.d * l.ty + p.ty };
    }
}
