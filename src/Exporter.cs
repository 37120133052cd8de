/*
 * Turns a project's animations into files: PNG frame folders, animated GIF or WebP, MP4 or WebM
 * video, a spritesheet with a JSON atlas, a single game .js pack, or Spine data. Run dispatches on
 * the format number, which is an index into FormatNames, and Dest and Ext map that same number to
 * the kind of target and its extension. Every format except the game pack and Spine gets its poses
 * from Poses and draws each one with Frame, so scale, interpolation and background apply to all of
 * them. The four animated formats write numbered PNGs to a temporary folder and hand them to an
 * external ffmpeg, found by Ffmpeg.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

// Esportazione delle animazioni in vari formati. Il GIF, WebP, MP4 e WebM si fanno con ffmpeg, se c'e' (lo si trova accanto, in WinGet o in PATH),
// perche' GIF e WebP animati e video in .NET a mano non potrebbero essere di qualita' decente.
static class Exporter
{
    /// <summary>
    /// The position of each name is the format code that Dest, Ext, Run and Video switch on, and
    /// FormatHelp holds the text for the same code at the same position, so the two arrays must
    /// stay in step.
    /// </summary>
    public static readonly string[] FormatNames = {
        "Sequenza di PNG (una cartella per animazione)",
        "GIF animato",
        "WebP animato",
        "Video MP4 (sfondo pieno)",
        "Video WebM (con trasparenza)",
        "Spritesheet PNG + atlante JSON",
        "File unico per il gioco (.js con le immagini dentro)",
        "Spine (JSON + atlante + PNG)"
    };
    public static readonly string[] FormatHelp = {
        "Una cartella con un PNG per ogni fotogramma, in sottocartelle una per animazione.",
        "Un file GIF per animazione. Il GIF ha solo 256 colori e la trasparenza e' tutto o niente. Serve ffmpeg.",
        "Un file WebP animato per animazione, con trasparenza vera e colori pieni. Serve ffmpeg.",
        "Un video MP4 per animazione. Non supporta la trasparenza: scegli un colore di sfondo. Serve ffmpeg.",
        "Un video WebM (VP9) per animazione, con trasparenza. Serve ffmpeg.",
        "Un'unica immagine con tutti i fotogrammi in griglia e un file JSON con le coordinate (formato 'JSON Hash', " +
            "letto da Phaser, Unity, Godot e altri) e l'elenco delle animazioni.",
        "Un solo file .js con pezzi (immagini), perni e animazioni: window.RIG_PACK. Il gioco deve essere adattato per leggerlo.",
        "Scheletro Spine con le 8 parti come ossa, animazioni a fotogrammi chiave, atlante e PNG. Non provato con Spine: scegli la " +
            "versione giusta."
    };

    // Dove va l'esportazione: 0 una cartella, 1 un file per l'animazione corrente, 2 un solo file con tutte le animazioni.
    public static int Dest(int fmt, bool all)
    {
        // PNG sequences and Spine always write several files, so the target is a folder whether
        // one animation or all of them are exported.
        if (fmt == 0 || fmt == 7) return 0;
        // The animated formats write one file per animation, so exporting all of them needs a
        // folder; the spritesheet and the game pack fall through to a single file even for all
        // animations.
        if (fmt >= 1 && fmt <= 4) return all ? 0 : 1;
        return 2;
    }
    public static string Ext(int fmt)
    {
        switch (fmt)
        {
            case 1: return ".gif";
            case 2: return ".webp";
            case 3: return ".mp4";
            case 4: return ".webm";
            case 5: return ".png";
            case 6: return ".js";
            // Codes 0 and 7 target a folder, so they and any unknown code get no extension.
            default: return "";
        }
    }
    // ffmpeg: accanto all'exe, installato con winget, o nel PATH.
    public static string Ffmpeg()
    {
        string a = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
        if (File.Exists(a)) return a;
        string winget = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WinGet", "Links", "ffmpeg.exe");
        if (File.Exists(winget)) return winget;
        // Each PATH entry is tried in order after the two fixed places; the try around each entry
        // skips one that Path.Combine rejects for bad characters instead of ending the search.
        foreach (string p in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';'))
        { try { string c = Path.Combine(p.Trim(), "ffmpeg.exe"); if (File.Exists(c)) return c; } catch { } }
        return null;
    }
    static void RunFfmpeg(string args)
    {
        string f = Ffmpeg();
        if (f == null) throw new Exception("Per questo formato serve ffmpeg.exe: mettilo accanto al programma o installalo.");
        // The fixed options suppress the banner and all output except errors, and -y lets ffmpeg
        // overwrite an existing output file without asking.
        ProcessStartInfo si = new ProcessStartInfo(f, "-hide_banner -loglevel error -y " + args);
        si.UseShellExecute = false; si.RedirectStandardError = true; si.CreateNoWindow = true;
        using (Process p = Process.Start(si))
        {
            // Standard error is read to the end before waiting, so ffmpeg cannot block on a full
            // pipe while this process waits for it to exit.
            string err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            // Only the last 600 characters of the error text are kept, which is where ffmpeg's
            // final error usually is, so the message stays short.
            if (p.ExitCode != 0) throw new Exception("ffmpeg non ha completato l'operazione.\n" +
                err.Substring(Math.Max(0, err.Length - 600)));
        }
    }
    static string Safe(string n)
    {
        // Each character that is not allowed in a file name becomes an underscore, so animation
        // names can be used as file and folder names.
        foreach (char c in Path.GetInvalidFileNameChars()) n = n.Replace(c, '_');
        return n;
    }
    // Posa al tempo t dell'animazione (cicla se Loop, altrimenti ferma sull'ultimo).
    public static Dictionary<string, object> PoseAt(Anim a, double t, Rig rig)
    {
        int n = a.Frames.Count;
        if (n == 1) return a.Frames[0];
        // The time becomes a fractional frame index, for example t = 0.25 s at 10 fps gives 2.5,
        // so frames 2 and 3 are blended half and half.
        double ix = t * a.Fps;
        // The tiny epsilon lets a value like 2.9999999999 from floating-point error land on frame
        // 3 instead of 2.
        int i0 = (int)Math.Floor(ix + 1e-9);
        double f = ix - i0;
        if (a.Loop)
        {
            // The double modulo wraps indexes past the end and negative ones: with 4 frames, t =
            // 0.45 s at 10 fps gives index 4, which wraps to 0 and blends frames 0 and 1.
            i0 = ((i0 % n) + n) % n;
            return Pose.Blend(a.Frames[i0], a.Frames[(i0 + 1) % n], f, rig);
        }
        // A non-looping animation holds its last frame from the last index onward, with nothing
        // after it to blend toward.
        if (i0 >= n - 1) return a.Frames[n - 1];
        return Pose.Blend(a.Frames[i0], a.Frames[i0 + 1], f, rig);
    }
    // Come sopra ma con il progetto, che fa la fusione delle pose.
    public static Dictionary<string, object> PoseAt(Anim a, double t, Project p)
    {
        int n = a.Frames.Count;
        if (n == 1) return a.Frames[0];
        double ix = t * a.Fps;
        int i0 = (int)Math.Floor(ix + 1e-9);
        double f = ix - i0;
        if (a.Loop)
        {
            i0 = ((i0 % n) + n) % n;
            return p.Blend(a.Frames[i0], a.Frames[(i0 + 1) % n], f);
        }
        if (i0 >= n - 1) return a.Frames[n - 1];
        return p.Blend(a.Frames[i0], a.Frames[i0 + 1], f);
    }
    static double Duration(Anim a)
    {
        if (a.Frames.Count <= 1) return 0;
        // A looping animation also spends one frame interval going from the last frame back to the
        // first, so 5 frames at 10 fps last 0.5 s when looping and 0.4 s when not; the 0.01 floor
        // keeps a zero fps from dividing by zero.
        return (a.Loop ? a.Frames.Count : a.Frames.Count - 1) / Math.Max(0.01, a.Fps);
    }
    // I fotogrammi da esportare. Senza interpolazione sono quelli definiti; con l'interpolazione il tempo scorre a passo fisso
    // (fps di esportazione) e si calcola la posa in quel momento, cosi' escono dei frame intermedi in piu'.
    static List<Dictionary<string, object>> Poses(Project p, Anim a, ExportOpts o, out double fps)
    {
        List<Dictionary<string, object>> res = new List<Dictionary<string, object>>();
        // Without interpolation, and for single-frame animations, the stored frames are used as
        // they are at the animation's own fps.
        if (!o.Interp || a.Frames.Count == 1)
        {
            fps = a.Fps;
            res.AddRange(a.Frames);
            return res;
        }
        fps = o.Fps;
        double dur = Duration(a);
        // The sample count is the duration times the export fps, at least 1; for example 0.4 s at
        // 30 fps gives 12 poses taken at 0, 1/30 s, 2/30 s and so on.
        int n = Math.Max(1, (int)Math.Round(dur * fps));
        for (int i = 0; i < n; i++) res.Add(PoseAt(a, i / fps, p));
        return res;
    }
    // Un fotogramma dell'animazione renderizzato, con lo sfondo scelto se c'e'.
    static Bitmap Frame(Project p, Anim a, Dictionary<string, object> pose, ExportOpts o)
    {
        // The scale is divided by the project's SSF before rendering, and the rendered bitmap is
        // disposed once it has been copied.
        using (Bitmap tmp = p.Render(a, pose, (double)o.Scale / p.SSF, false))
        {
            // The copy goes onto a new 32-bit ARGB bitmap, so areas that are still transparent
            // stay transparent when no background is chosen.
            Bitmap b = new Bitmap(tmp.Width, tmp.Height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(b))
            {
                if (o.Bg != null) g.Clear(o.Bg.Value); // sfondo pieno
                g.DrawImage(tmp, 0, 0, tmp.Width, tmp.Height);
            }
            return b;
        }
    }
    // Esporta secondo le opzioni. Ritorna un messaggio di riepilogo; lancia se non riesce.
    public static string Run(Project p, Anim current, string dest, ExportOpts o, Action<string> status)
    {
        // Only the current animation is exported unless the options ask for all of them.
        List<Anim> anims = o.All ? p.Anims : new List<Anim> { current };
        switch (o.Format)
        {
            case 0:
                foreach (Anim a in anims)
                {
                    double fps;
                    List<Dictionary<string, object>> poses = Poses(p, a, o, out fps);
                    string dir = Path.Combine(dest, Safe(a.Name));
                    Directory.CreateDirectory(dir);
                    status("PNG: " + a.Name);
                    for (int i = 0; i < poses.Count; i++)
                        using (Bitmap b = Frame(p, a, poses[i], o))
                            b.Save(Path.Combine(dir, Safe(a.Name) + "_" + (i + 1).ToString("0000") + ".png"), ImageFormat.Png);
                }
                return "Sequenze PNG salvate in " + dest;
            case 1: case 2: case 3: case 4:
                int n = 0;
                foreach (Anim a in anims)
                {
                    // The status label is the first word of the format's name, such as GIF or
                    // Video.
                    status(FormatNames[o.Format].Split(' ')[0] + ": " + a.Name);
                    // With several animations each one gets its own file in the dest folder; with
                    // one, dest is already the full file path.
                    string file = o.All ? Path.Combine(dest, Safe(a.Name) + Ext(o.Format)) : dest;
                    Video(p, a, file, o);
                    n++;
                }
                return n + " file salvati.";
            case 5:
                Sheet(p, anims, dest, o);
                return "Spritesheet salvata: " + dest;
            case 6:
                if (p.Custom) throw new Exception("Il file unico per il gioco e' solo per lo scheletro umano.");
                Pack(p, anims, dest);
                return "File unico salvato: " + dest;
            case 7:
                if (p.Custom) SpineCustom.Export(p, anims, dest, o.SpineVer); else Spine.Export(p, anims, dest, o.SpineVer);
                return "File Spine salvati in " + dest;
            default:
                return "";
        }
    }
    static void Video(Project p, Anim a, string file, ExportOpts o)
    {
        // The dark default background is written into the options object itself, so it stays set
        // for the following animations and for the caller.
        if (o.Format == 3 && o.Bg == null) o.Bg = Th.Bg1;  // MP4 non ha trasparenza: sfondo scuro di default
        double fps;
        List<Dictionary<string, object>> poses = Poses(p, a, o, out fps);
        // An fps below 1 is raised to 1 before it is given to ffmpeg as the input frame rate.
        if (fps < 1) fps = 1;
        // A new folder with a GUID in its name keeps the frames of this export apart from any
        // other run.
        string tmp = Path.Combine(Path.GetTempPath(), "NiceAnimator_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tmp);
        try
        {
            for (int i = 0; i < poses.Count; i++)
                using (Bitmap b = Frame(p, a, poses[i], o))
                    b.Save(Path.Combine(tmp, (i + 1).ToString("00000") + ".png"), ImageFormat.Png);
            // The invariant culture makes sure the frame rate is written with a dot, for example
            // 12.5, even where the system uses a decimal comma.
            string input = "-framerate " + fps.ToString("0.###", CultureInfo.InvariantCulture) + " -i \"" + Path.Combine(tmp, "%05d.png") + "\" ";
            string outArg = " \"" + file + "\"";
            // For GIF, -loop 0 repeats forever and -1 plays once; the WebP case builds its own
            // value, where 1 plays once.
            string loopArg = a.Loop ? "0" : "-1";
            switch (o.Format)
            {
                case 1: // GIF: palette con trasparenza (con alpha_threshold i pixel poco opachi diventano trasparenti)
                    // The input is split in two: one copy builds a palette that keeps a slot for
                    // transparency, and paletteuse applies it to the other copy, turning pixels
                    // with alpha below 128 fully transparent.
                    RunFfmpeg(input + "-vf \"split[a][b];[a]palettegen=reserve_transparent=1[p];[b][p]paletteuse=alpha_threshold=128\" -loop " + loopArg + outArg);
                    break;
                case 2: // WebP animato con alfa
                    RunFfmpeg(input + "-c:v libwebp -lossless 0 -quality 92 -loop " + (a.Loop ? "0" : "1") + " -pix_fmt yuva420p" + outArg);
                    break;
                case 3: // MP4, le dimensioni dispari vanno portate a pari
                    // yuv420p with libx264 needs even width and height, so padding rounds each
                    // side up, for example 301x200 to 302x200.
                    RunFfmpeg(input + "-vf \"pad=ceil(iw/2)*2:ceil(ih/2)*2\" -c:v libx264 -pix_fmt yuv420p -crf 16 -movflags +faststart" + outArg);
                    break;
                default: // WebM VP9 con alfa
                    // -b:v 0 together with -crf 24 asks VP9 for constant quality without a bitrate
                    // target.
                    RunFfmpeg(input + "-c:v libvpx-vp9 -pix_fmt yuva420p -b:v 0 -crf 24 -auto-alt-ref 0" + outArg);
                    break;
            }
        }
        finally { try { Directory.Delete(tmp, true); } catch { } }
    }
    static void Sheet(Project p, List<Anim> anims, string pngPath, ExportOpts o)
    {
        // Dimensione di una cella: quella dell'animazione piu' grande (le altre ci stanno dentro).
        int cw = 0, ch = 0;
        List<KeyValuePair<Anim, List<Dictionary<string, object>>>> poseList = new List<KeyValuePair<Anim, List<Dictionary<string, object>>>>();
        Dictionary<Anim, double> fpsOf = new Dictionary<Anim, double>();
        foreach (Anim a in anims)
        {
            double fa;
            List<Dictionary<string, object>> ps = Poses(p, a, o, out fa);
            poseList.Add(new KeyValuePair<Anim, List<Dictionary<string, object>>>(a, ps));
            fpsOf[a] = fa;
            cw = Math.Max(cw, a.Fw * o.Scale);
            ch = Math.Max(ch, a.Fh * o.Scale);
        }
        // The columns are as many as the longest animation's frame count, but no more than fit in
        // 8192 pixels and at least 1; for example 256-pixel cells and a 40-frame animation give 32
        // columns.
        int cols = Math.Max(1, Math.Min(poseList.Max(kv => kv.Value.Count), 8192 / cw));
        // Each animation starts on a new row and takes its frame count divided by the columns,
        // rounded up: with 32 columns, 40 frames take 2 rows and 10 frames take 1.
        int rows = poseList.Sum(kv => (kv.Value.Count + cols - 1) / cols);
        // Only the height is checked against 16384 pixels, because the columns already keep the
        // width within 8192.
        if (rows * ch > 16384) throw new Exception("La spritesheet verrebbe troppo grande (" + (cols * cw) + "x" + (rows * ch) +
            "): riduci la scala o esporta meno animazioni.");
        Dictionary<string, object> frames = new Dictionary<string, object>();
        Dictionary<string, object> animations = new Dictionary<string, object>();
        int rowOff = 0;
        using (Bitmap b = new Bitmap(cols * cw, rows * ch, PixelFormat.Format32bppArgb))
        {
            using (Graphics g = Graphics.FromImage(b))
            {
                if (o.Bg != null) g.Clear(o.Bg.Value);
                foreach (KeyValuePair<Anim, List<Dictionary<string, object>>> kv in poseList)
                {
                    Anim a = kv.Key;
                    List<object> names = new List<object>();
                    for (int i = 0; i < kv.Value.Count; i++)
                    {
                        int x = (i % cols) * cw;
                        int y = (rowOff + i / cols) * ch;
                        // Each frame is drawn at its own animation's size in the top-left corner
                        // of its cell, so smaller animations leave empty space to the right and
                        // below.
                        int w = a.Fw * o.Scale, h = a.Fh * o.Scale;
                        using (Bitmap fr = Frame(p, a, kv.Value[i], o))
                            g.DrawImage(fr, x, y, w, h);
                        string fname = Safe(a.Name) + "_" + (i + 1).ToString("0000");
                        names.Add(fname);
                        // The entries follow the JSON Hash layout: no trimming or rotation, so the
                        // source rectangle is the whole frame.
                        frames[fname] = new Dictionary<string, object>
                        {
                            { "frame", new Dictionary<string, object> { { "x", x }, { "y", y }, { "w", w }, { "h", h } } },
                            { "rotated", false }, { "trimmed", false },
                            { "spriteSourceSize", new Dictionary<string, object> { { "x", 0 }, { "y", 0 }, { "w", w }, { "h", h } } },
                            { "sourceSize", new Dictionary<string, object> { { "w", w }, { "h", h } } }
                        };
                    }
                    // Animations are keyed by their own name, while the frame names inside use the
                    // name with invalid file characters replaced.
                    animations[a.Name] = new Dictionary<string, object>
                    {
                        { "fps", fpsOf[a] }, { "loop", a.Loop }, { "frames", names }
                    };
                    // The next animation starts below all the rows this one used.
                    rowOff += (kv.Value.Count + cols - 1) / cols;
                }
            }
            b.Save(pngPath, ImageFormat.Png);
        }
        Dictionary<string, object> meta = new Dictionary<string, object>
        {
            { "app", "Nice Animator" }, { "version", "1.0" },
            { "image", Path.GetFileName(pngPath) }, { "format", "RGBA8888" },
            { "size", new Dictionary<string, object> { { "w", cols * cw }, { "h", rows * ch } } },
            { "scale", "1" }
        };
        Dictionary<string, object> sheet = new Dictionary<string, object>
        {
            { "frames", frames }, { "meta", meta }, { "animations", animations }
        };
        // The JSON goes next to the PNG with the same base name, in UTF-8 without a byte order
        // mark.
        File.WriteAllText(Path.ChangeExtension(pngPath, ".json"), Js.Write(sheet), new UTF8Encoding(false));
    }
    // Tutto in un file .js: pezzi come PNG in base64 (data URI), la struttura e le animazioni come le usa il gioco.
    static void Pack(Project p, List<Anim> anims, string file)
    {
        Dictionary<string, object> imgs = new Dictionary<string, object>();
        foreach (KeyValuePair<string, PartDef> kv in p.Rig.Parts)
            using (MemoryStream ms = new MemoryStream())
            {
                // Each part image is encoded as PNG in memory and stored as a base64 data URI
                // under its part key, so the pack needs no other image files.
                kv.Value.Img.Save(ms, ImageFormat.Png);
                imgs[kv.Key] = "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
            }
        Dictionary<string, object> o = new Dictionary<string, object>
        {
            { "name", p.Rig.Name },
            { "RIG_DATA", p.BuildRigData() },
            { "RIG_ANIMS", p.BuildAnimsObj(anims) },
            { "RIG_PIVOTS", p.BuildPivotsObj() },
            { "IMAGES", imgs }
        };
        string head = "// Nice Animator - personaggio con animazioni in un solo file. Contiene i pezzi (IMAGES: data URI PNG), " +
            "RIG_DATA, RIG_ANIMS e RIG_PIVOTS del gioco." + Environment.NewLine;
        // The file is a single assignment to window.RIG_PACK after one header comment line, so a
        // page can load it with a plain script tag.
        File.WriteAllText(file, head + "window.RIG_PACK = " + Js.Write(o) + ";" + Environment.NewLine, new UTF8Encoding(false));
    }
}
