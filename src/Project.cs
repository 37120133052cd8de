/*
 * Holds one character project and converts it between three forms: the in-memory rig or free
 * skeleton with its animations, a single JSON project file, and a game folder of PNGs plus
 * JavaScript assignment files. The Custom switch decides whether pose, blend and render calls go
 * to the skeleton code or to the standard rig code. Load, FromPieces and ImportGame each build a
 * fresh Project, fill Rig.Parts and call Rig.Compute only after every part is in place. Save and
 * ExportGame write the same data back, with images as PNG and pivot coordinates rounded to two
 * decimals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

class Project
{
    /// <summary>
    /// Rig is always allocated, even in custom mode, so Save can write its block unconditionally.
    /// </summary>
    public Rig Rig = new Rig();
    public List<Anim> Anims = new List<Anim>();

    // Personaggio personalizzato (ossatura libera): se non è null, si usa lui
    // al posto del rig standard.
    public Skel Skel;
    public string SkelName = "Personaggio";
    /// <summary>
    /// Custom depends only on Skel being non-null; setting Skel back to null sends every
    /// dispatching member below to Rig again.
    /// </summary>
    public bool Custom { get { return Skel != null; } }
    public string Name { get { return Custom ? SkelName : Rig.Name; } }
    public bool HasChar { get { return Custom ? Skel.Ready : Rig.Ready; } }
    /// <summary>
    /// In custom mode this is fixed at 1 instead of reading the rig's value.
    /// </summary>
    public int SSF { get { return Custom ? 1 : Rig.SSF; } }
    public Dictionary<string, object> DefaultPose()
    { return Custom ? SkelRender.DefaultPose(Skel) : Pose.Default(); }
    public Dictionary<string, object> Blend(Dictionary<string, object> a, Dictionary<string, object> b, double k)
    { return Custom ? SkelRender.Blend(a, b, k) : Pose.Blend(a, b, k, Rig); }
    public Bitmap Render(Anim a, Dictionary<string, object> pose, double scale, bool fast)
    {
        return Custom ? SkelRender.RenderFull(Skel, a, pose, scale, fast)
                      : Renderer.RenderFull(Rig, a, pose, false, false, scale, fast);
    }

    /// <summary>
    /// Writes the bones in list order, with each parent stored by name. A variant with no image
    /// gets an empty png string, which SkelFromObj reads back as a null image. Coordinates are
    /// rounded to two decimals.
    /// </summary>
    static object SkelToObj(Skel s)
    {
        var bones = new List<object>();
        foreach (var b in s.Bones)
        {
            var vars = new List<object>();
            foreach (var v in b.Vars)
                vars.Add(new Dictionary<string, object> {
                    { "name", v.Name }, { "png", v.Img == null ? "" : B64(v.Img) },
                    { "px", Math.Round(v.Pivot.X, 2) }, { "py", Math.Round(v.Pivot.Y, 2) } });
            bones.Add(new Dictionary<string, object> {
                { "name", b.Name }, { "parent", b.Parent },
                { "x", Math.Round(b.Pos.X, 2) }, { "y", Math.Round(b.Pos.Y, 2) },
                { "z", b.Z }, { "vars", vars } });
        }
        return bones;
    }
    static Skel SkelFromObj(object o)
    {
        var s = new Skel();
        foreach (var bv in Js.Arr(o))
        {
            var bo = Js.Obj(bv);
            var b = new Bone {
                Name = Convert.ToString(bo["name"]),
                Parent = (bo.ContainsKey("parent") && bo["parent"] != null) ? Convert.ToString(bo["parent"]) : null,
                Pos = new PointF((float)Js.Num(bo["x"], 0), (float)Js.Num(bo["y"], 0)),
                Z = (int)Js.Num(bo["z"], 0) };
            // Emptied first so that only the saved variants remain on the bone.
            b.Vars.Clear();
            foreach (var vv in Js.Arr(bo["vars"]))
            {
                var vo = Js.Obj(vv);
                string png = Convert.ToString(vo["png"]);
                b.Vars.Add(new Variant {
                    Name = Convert.ToString(vo["name"]),
                    Img = png.Length > 0 ? FromB64(png) : null,
                    Pivot = new PointF((float)Js.Num(vo["px"], 0), (float)Js.Num(vo["py"], 0)) });
            }
            // Every loaded bone ends up with at least one variant, even if the file listed none.
            if (b.Vars.Count == 0) b.Vars.Add(new Variant());
            s.Bones.Add(b);
        }
        return s;
    }

    // ============================================================ IMMAGINI
    public static Bitmap LoadPng(string path)
    {
        // Vector files are rendered to a bitmap whose side Vec.SuggestSide picks from the natural
        // size and the bounds 300 and 1024; all other files are read as raster images.
        if (Vec.IsVector(path))
            return Vec.Render(path, Vec.SuggestSide(Vec.NaturalSize(path), 300, 1024));
        return LoadRaster(path);
    }
    static Bitmap LoadRaster(string path)
    {
        // FileShare.ReadWrite lets the file be read while another process still has it open for
        // writing.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var img = Image.FromStream(fs))
        {
            // The image is copied into a new 32bpp ARGB bitmap because GDI+ images from
            // Image.FromStream need their stream alive, and the stream is disposed when this
            // method returns.
            var b = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b)) g.DrawImage(img, 0, 0, img.Width, img.Height);
            return b;
        }
    }
    static string B64(Bitmap b)
    {
        using (var m = new MemoryStream()) { b.Save(m, ImageFormat.Png); return Convert.ToBase64String(m.ToArray()); }
    }
    static Bitmap FromB64(string s)
    {
        using (var m = new MemoryStream(Convert.FromBase64String(s)))
        using (var img = Image.FromStream(m))
        {
            // Same copy as in LoadRaster, so the result outlives the MemoryStream.
            var b = new Bitmap(img.Width, img.Height, PixelFormat.Format32bppArgb);
            using (var g = Graphics.FromImage(b)) g.DrawImage(img, 0, 0, img.Width, img.Height);
            return b;
        }
    }

    /// <summary>
    /// Example: (12.3456, 7.1) becomes [12.35, 7.1].
    /// </summary>
    static object PtArr(PointF p) { return new object[] { Math.Round(p.X, 2), Math.Round(p.Y, 2) }; }

    // ============================================================ IO PROGETTO
    public void Save(string path)
    {
        var root = new Dictionary<string, object>();
        // Load never reads this value.
        root["version"] = 1;
        var rig = new Dictionary<string, object>();
        rig["name"] = Rig.Name; rig["KS"] = Rig.KS; rig["PS"] = Rig.PS; rig["SSF"] = Rig.SSF; rig["BM"] = Rig.BM;
        // The raw game data is stored unchanged, so a later BuildRigData can keep fields this
        // class does not model.
        rig["raw"] = Rig.RawData;
        var parts = new Dictionary<string, object>();
        foreach (var kv in Rig.Parts)
        {
            var p = new Dictionary<string, object>();
            // Part images are embedded as base64 PNG. Low points are not stored, because Load
            // recomputes them from the image.
            p["png"] = B64(kv.Value.Img);
            var piv = new Dictionary<string, object>();
            foreach (var q in kv.Value.Piv) piv[q.Key] = PtArr(q.Value);
            p["piv"] = piv;
            parts[kv.Key] = p;
        }
        rig["parts"] = parts;
        root["rig"] = rig;
        var an = new List<object>();
        foreach (var a in Anims) an.Add(AnimToObj(a, true));
        root["anims"] = an;
        // The skeleton block appears only in custom mode, and Load uses its presence to restore
        // that mode.
        if (Custom)
        {
            root["skel"] = SkelToObj(Skel);
            root["skelName"] = SkelName;
        }
        // UTF-8 without a byte order mark.
        File.WriteAllText(path, Js.Write(root), new UTF8Encoding(false));
    }

    /// <summary>
    /// With full false, name and hipX0 are left out; the game export keys animations by name
    /// instead. Extra entries are copied after the fixed fields, so one with the same key replaces
    /// that field. The only exception is frames, which is always written last from Frames.
    /// </summary>
    public static Dictionary<string, object> AnimToObj(Anim a, bool full)
    {
        var o = new Dictionary<string, object>();
        if (full) o["name"] = a.Name;
        o["fps"] = a.Fps; o["loop"] = a.Loop; o["fw"] = a.Fw; o["fh"] = a.Fh;
        if (full) o["hipX0"] = a.HipX0;
        foreach (var kv in a.Extra) o[kv.Key] = kv.Value;
        o["frames"] = a.Frames.Select(f => (object)f).ToList();
        return o;
    }

    public static Anim AnimFromObj(string name, Dictionary<string, object> o)
    {
        var a = new Anim();
        // An explicit name argument wins over the stored name, and "anim" is the last fallback.
        a.Name = name != null ? name : (o.ContainsKey("name") ? Convert.ToString(o["name"]) : "anim");
        a.Fps = Js.Num(o.ContainsKey("fps") ? o["fps"] : null, 8);
        // Loop is true unless the key holds a boolean false; a missing or non-boolean value counts
        // as true.
        a.Loop = !o.ContainsKey("loop") || !(o["loop"] is bool) || (bool)o["loop"];
        a.Fw = (int)Js.Num(o.ContainsKey("fw") ? o["fw"] : null, 256);
        a.Fh = (int)Js.Num(o.ContainsKey("fh") ? o["fh"] : null, 256);
        // Without hipX0 the value is derived from the width. For example, Fw 256 gives 256 × 0.487
        // = 124.672, which rounds to 124.67, the same number Js.Num falls back to when the key is
        // present.
        a.HipX0 = o.ContainsKey("hipX0") ? Js.Num(o["hipX0"], 124.67) : Math.Round(a.Fw * 0.487, 2);
        // Every key not handled above is kept in Extra so it survives a round trip through
        // AnimToObj.
        foreach (var kv in o)
        {
            if (kv.Key == "fps" || kv.Key == "loop" || kv.Key == "fw" || kv.Key == "fh"
                || kv.Key == "frames" || kv.Key == "name" || kv.Key == "hipX0") continue;
            a.Extra[kv.Key] = kv.Value;
        }
        var fr = Js.Arr(o.ContainsKey("frames") ? o["frames"] : null);
        // Frame entries that are not objects are skipped.
        if (fr != null) foreach (var f in fr) { var fo = Js.Obj(f); if (fo != null) a.Frames.Add(fo); }
        // An animation always ends up with at least one frame.
        if (a.Frames.Count == 0) a.Frames.Add(Pose.Default());
        return a;
    }

    public static Project Load(string path)
    {
        // Rig fields fall back to the same defaults ImportGame uses when a value is missing.
        var root = Js.Obj(Js.Parse(File.ReadAllText(path)));
        var p = new Project();
        var rig = Js.Obj(root["rig"]);
        var R = p.Rig;
        R.Name = Convert.ToString(rig["name"]);
        R.KS = Js.Num(rig["KS"], 0.28); R.PS = Js.Num(rig["PS"], 0.25);
        R.SSF = (int)Js.Num(rig["SSF"], 3); R.BM = (int)Js.Num(rig["BM"], 35);
        R.RawData = rig.ContainsKey("raw") ? Js.Obj(rig["raw"]) : null;
        foreach (var kv in Js.Obj(rig["parts"]))
        {
            var po = Js.Obj(kv.Value);
            var part = new PartDef { Name = kv.Key };
            part.SetImage(FromB64(Convert.ToString(po["png"])));
            // Low is rebuilt from the decoded image, since Save does not write it.
            part.ComputeLow();
            foreach (var q in Js.Obj(po["piv"])) { var a = Js.Arr(q.Value); part.Piv[q.Key] = new PointF((float)Js.Num(a[0], 0), (float)Js.Num(a[1], 0)); }
            R.Parts[kv.Key] = part;
        }
        foreach (var av in Js.Arr(root["anims"])) p.Anims.Add(AnimFromObj(null, Js.Obj(av)));
        if (root.ContainsKey("skel"))
        {
            p.Skel = SkelFromObj(root["skel"]);
            p.SkelName = root.ContainsKey("skelName") ? Convert.ToString(root["skelName"]) : "Personaggio";
        }
        // Called after all parts are loaded and before returning, so Compute sees the full part
        // set.
        R.Compute();
        return p;
    }

    // ============================================================ INIZIO DA PEZZI
    // Cartella con i PNG dei pezzi (torso.png, head.png, thigh.png,
    // shin.png, foot.png, armU.png, armL.png; o torsoNH.png come busto).
    // Pivot iniziali = punti di attacco plausibili (regolabili poi).
    public static Project FromPieces(string dir)
    {
        // Every name in Rig.PartNames except torsoNH must exist as a PNG, and all missing files
        // are reported together before any image is loaded.
        var p = new Project();
        var R = p.Rig;
        R.Name = new DirectoryInfo(dir).Name;
        var miss = new List<string>();
        foreach (string n in Rig.PartNames)
            if (!File.Exists(Path.Combine(dir, n + ".png")) && n != "torsoNH") miss.Add(n + ".png");
        if (miss.Count > 0) throw new Exception("Nella cartella mancano: " + string.Join(", ", miss.ToArray()));
        foreach (string n in Rig.PartNames)
        {
            string file = Path.Combine(dir, n + ".png");
            // Only torsoNH can reach this point without its own file, and it then reuses
            // torso.png.
            if (!File.Exists(file)) file = Path.Combine(dir, "torso.png"); // ripiego
            var part = new PartDef { Name = n };
            part.SetImage(LoadPng(file));
            part.ComputeLow();
            float w = part.W, h = part.H;
            // Pivots are fractions of the image size, rounded to 0.1 pixel. For example, a 200×400
            // torso gets HIP at (100, 360) and NECK at (100, 16). A name without a case here gets
            // no pivots.
            Func<float, float, PointF> at = (fx, fy) => new PointF((float)Math.Round(w * fx, 1), (float)Math.Round(h * fy, 1));
            switch (n)
            {
                case "torso":
                    part.Piv["HIP"] = at(0.5f, 0.90f); part.Piv["SH"] = at(0.4f, 0.30f); part.Piv["NECK"] = at(0.5f, 0.04f); break;
                case "torsoNH": part.Piv["HIP"] = at(0.5f, 0.90f); break;
                case "head": part.Piv["NECK"] = at(0.5f, 0.90f); break;
                case "thigh": part.Piv["HIP"] = at(0.5f, 0.10f); part.Piv["KNEE"] = at(0.5f, 0.90f); break;
                case "shin": part.Piv["KNEE"] = at(0.5f, 0.08f); part.Piv["ANK"] = at(0.5f, 0.94f); break;
                case "foot": part.Piv["ANK"] = at(0.30f, 0.25f); break;
                case "armU": part.Piv["SH"] = at(0.5f, 0.12f); part.Piv["EL"] = at(0.5f, 0.90f); break;
                case "armL": part.Piv["EL"] = at(0.5f, 0.10f); part.Piv["WR"] = at(0.5f, 0.80f); part.Piv["GRIP"] = at(0.5f, 0.95f); break;
            }
            R.Parts[n] = part;
        }
        R.Compute();
        // Un'animazione vuota per partire
        p.Anims.Add(new Anim { Name = "idle", Frames = { Pose.Default() } });
        return p;
    }

    // ============================================================ IMPORT / EXPORT GIOCO
    // rig_data.js è "window.RIG_DATA = {... };" — non è JSON: tiro fuori l'oggetto.
    static string FindUp(string dir, string file)
    {
        // cerca il file salendo al massimo di 3 livelli
        for (int i = 0; i < 3 && dir != null; i++)
        {
            string cand = Path.Combine(dir, file);
            if (File.Exists(cand)) return cand;
            var par = Directory.GetParent(dir);
            dir = par != null ? par.FullName : null;
        }
        return null;
    }
    /// <summary>
    /// Finds the first occurrence of name, then the next '=', then the first '{' or '[' after it.
    /// It then scans forward and counts bracket depth until the opening bracket is balanced.
    /// Brackets inside double-quoted strings are ignored, and a backslash skips the following
    /// character. For example, in name = {"a":"}"}; the quoted brace is skipped and {"a":"}"} is
    /// parsed. The method returns null if the name is absent or the brackets never balance.
    /// </summary>
    static object ParseAssign(string text, string name)
    {
        int i = text.IndexOf(name);
        if (i < 0) return null;
        i = text.IndexOf('=', i);
        int s = text.IndexOfAny(new char[] { '{', '[' }, i);
        int depth = 0; bool str = false;
        for (int j = s; j < text.Length; j++)
        {
            char c = text[j];
            if (str) { if (c == '\\') j++; else if (c == '"') str = false; continue; }
            if (c == '"') { str = true; continue; }
            if (c == '{' || c == '[') depth++;
            else if (c == '}' || c == ']') { depth--; if (depth == 0) return Js.Parse(text.Substring(s, j - s + 1)); }
        }
        return null;
    }
    // Importa il rig esportato dal gioco: cartella con rig_data.js + i PNG dei pezzi,
    // rig_anims.js opzionale (cerca anche su per le cartelle).
    public static Project ImportGame(string pieceDir)
    {
        // rig_data.js is searched upward from the piece folder, and rig_anims.js is then searched
        // upward from the folder where rig_data.js was found.
        string rigfile = FindUp(pieceDir, "rig_data.js");
        if (rigfile == null) throw new Exception("Non trovo rig_data.js accanto alla cartella dei pezzi.");
        string animfile = FindUp(Path.GetDirectoryName(rigfile), "rig_anims.js");
        string basedir = Path.GetDirectoryName(rigfile);

        var raw = Js.Obj(ParseAssign(File.ReadAllText(rigfile), "window.RIG_DATA"));
        var p = new Project();
        var R = p.Rig;
        // The raw object is kept whole so BuildRigData can write back keys this code does not
        // touch.
        R.RawData = raw;
        R.Name = new DirectoryInfo(pieceDir).Name;
        R.KS = Js.Num(raw["KS"], 0.28);
        R.PS = Js.Num(raw["PS"], 0.25);
        R.SSF = (int)Js.Num(raw["SSF"], 3);
        R.BM = (int)Js.Num(raw["BM"], 35);

        Dictionary<string, object> pivData = null;
        var animList = new List<KeyValuePair<string, object>>();
        if (animfile != null)
        {
            string at = File.ReadAllText(animfile);
            var an = Js.Obj(ParseAssign(at, "window.RIG_ANIMS"));
            if (an != null) foreach (var kv in an) animList.Add(kv);
            // RIG_PIVOTS is optional; a missing assignment leaves pivData null.
            pivData = Js.Obj(ParseAssign(at, "window.RIG_PIVOTS"));
        }
        var parts = Js.Obj(raw["parts"]);
        foreach (string n in Rig.PartNames)
        {
            // prima la cartella aperta, poi quella di rig_data.js
            string png = Path.Combine(pieceDir, n + ".png");
            // Unlike FromPieces, there is no torso fallback here, so every part name, torsoNH
            // included, needs its own file.
            if (!File.Exists(png)) png = Path.Combine(basedir, n + ".png");
            if (!File.Exists(png)) throw new Exception("Manca il pezzo " + n + ".png");
            var part = new PartDef { Name = n };
            part.SetImage(LoadPng(png));
            var pd = (parts != null && parts.ContainsKey(n)) ? Js.Obj(parts[n]) : null;
            // Low points come from the game data when present and are otherwise computed from the
            // image.
            if (pd != null && pd.ContainsKey("low"))
            {
                foreach (var pv in Js.Arr(pd["low"])) { var a = Js.Arr(pv); part.Low.Add(new PointF((float)Js.Num(a[0], 0), (float)Js.Num(a[1], 0))); }
            }
            else part.ComputeLow();
            if (pd != null && pd.ContainsKey("piv"))
                foreach (var q in Js.Obj(pd["piv"])) { var a = Js.Arr(q.Value); part.Piv[q.Key] = new PointF((float)Js.Num(a[0], 0), (float)Js.Num(a[1], 0)); }
            // RIG_PIVOTS entries are applied last and override pivots with the same key from
            // rig_data.js.
            if (pivData != null && pivData.ContainsKey(n))
                foreach (var q in Js.Obj(pivData[n])) { var a = Js.Arr(q.Value); part.Piv[q.Key] = new PointF((float)Js.Num(a[0], 0), (float)Js.Num(a[1], 0)); }
            R.Parts[n] = part;
        }
        R.Compute();

        foreach (var kv in animList) p.Anims.Add(AnimFromObj(kv.Key, Js.Obj(kv.Value)));
        // Guarantees at least one animation, holding a single default pose.
        if (p.Anims.Count == 0) p.Anims.Add(new Anim { Frames = { Pose.Default() } });
        return p;
    }

    // Schema rig_data.js come nel gioco (parts con w/h/ox/oy/low/piv)
    public Dictionary<string, object> BuildRigData()
    {
        // Starts from a clone of the imported raw data, so unknown keys and parts missing from
        // Rig.Parts are carried over.
        var raw = Rig.RawData != null ? Js.CloneObj(Rig.RawData) : new Dictionary<string, object>();
        raw["KS"] = Rig.KS; raw["SSF"] = Rig.SSF; raw["BM"] = Rig.BM; raw["PS"] = Rig.PS;
        var parts = raw.ContainsKey("parts") ? Js.Obj(raw["parts"]) : new Dictionary<string, object>();
        raw["parts"] = parts;
        foreach (var kv in Rig.Parts)
        {
            Dictionary<string, object> o = parts.ContainsKey(kv.Key) ? Js.Obj(parts[kv.Key]) : new Dictionary<string, object>();
            parts[kv.Key] = o;
            o["w"] = kv.Value.W; o["h"] = kv.Value.H;
            // Existing offsets are kept, and parts without them get 0.
            if (!o.ContainsKey("ox")) o["ox"] = 0;
            if (!o.ContainsKey("oy")) o["oy"] = 0;
            // Low points are truncated to integers on export.
            o["low"] = kv.Value.Low.Select(q => (object)new object[] { (int)q.X, (int)q.Y }).ToList();
            var piv = new Dictionary<string, object>();
            foreach (var q in kv.Value.Piv) piv[q.Key] = PtArr(q.Value);
            o["piv"] = piv;
        }
        return raw;
    }

    public Dictionary<string, object> BuildAnimsObj(IEnumerable<Anim> list)
    {
        var obj = new Dictionary<string, object>();
        // Animations are keyed by name, so with duplicate names the later one wins.
        foreach (var a in list) obj[a.Name] = AnimToObj(a, false);
        return obj;
    }
    /// <summary>
    /// Produces the per-part pivot map in the same shape that ImportGame reads from RIG_PIVOTS.
    /// </summary>
    public Dictionary<string, object> BuildPivotsObj()
    {
        var piv = new Dictionary<string, object>();
        foreach (var kv in Rig.Parts)
        {
            var d = new Dictionary<string, object>();
            foreach (var q in kv.Value.Piv) d[q.Key] = PtArr(q.Value);
            piv[kv.Key] = d;
        }
        return piv;
    }

    // Esporta tutto nella cartella del gioco: PNG + rig_data.js + rig_anims.js (anims e pivots)
    public void ExportGame(string dir)
    {
        Directory.CreateDirectory(dir);
        // Each part image is written under its dictionary key, which is the file name ImportGame
        // looks for.
        foreach (var kv in Rig.Parts) kv.Value.Img.Save(Path.Combine(dir, kv.Key + ".png"), ImageFormat.Png);
        // Both files are written as window assignments in the form ParseAssign expects, so the
        // exported folder can be imported again with ImportGame.
        File.WriteAllText(Path.Combine(dir, "rig_data.js"),
            "window.RIG_DATA = " + Js.Write(BuildRigData()) + ";" + Environment.NewLine, new UTF8Encoding(false));
        File.WriteAllText(Path.Combine(dir, "rig_anims.js"),
            "window.RIG_ANIMS = " + Js.Write(BuildAnimsObj(Anims)) + ";" + Environment.NewLine
            + "window.RIG_PIVOTS = " + Js.Write(BuildPivotsObj()) + ";" + Environment.NewLine, new UTF8Encoding(false));
    }
}
