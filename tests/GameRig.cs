/*
 * Builds a fake game folder once per test process, under a unique temp root, and lets tests run
 * the program. The folder holds one solid-colour PNG per entry of Parts, a rig_data.js with each
 * part's size and pivots, and a rig_anims.js with four animations whose frames come from P. Every
 * test class calls Make from its constructor: the static made flag writes the files only once, but
 * lastGame is pointed at the folder on every call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Cartella di un personaggio del gioco fatta per le prove: 8 pezzi PNG, rig_data.js e rig_anims.js
// (idle, walk, run, jump). Le impostazioni vanno in una cartella temporanea, con lastGame su di essa.
static class GameRig
{
    /// <summary>
    /// A new GUID per process keeps runs apart; everything below, settings included, lives under
    /// this root so one delete at exit removes it all.
    /// </summary>
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "na_tests_" + Guid.NewGuid().ToString("N"));
    public static readonly string Dir = Path.Combine(Root, "game", "rig");
    static bool made;

    /// <summary>
    /// Each value holds width, height, fill colour and a JSON fragment of named pivots, in that
    /// order, because Make reads them by position. Parts meet where they share a pivot name, e.g.
    /// HIP on torso and on thigh.
    /// </summary>
    public static readonly Dictionary<string, object[]> Parts = new Dictionary<string, object[]> {
        { "torso", new object[] { 70, 180, Color.IndianRed, "\"HIP\":[35,168],\"SH\":[30,40],\"NECK\":[35,8]" } },
        { "torsoNH", new object[] { 70, 170, Color.Brown, "\"HIP\":[35,158]" } },
        { "head", new object[] { 60, 60, Color.Wheat, "\"NECK\":[30,56]" } },
        { "thigh", new object[] { 30, 90, Color.Blue, "\"HIP\":[15,8],\"KNEE\":[15,82]" } },
        { "shin", new object[] { 26, 90, Color.SteelBlue, "\"KNEE\":[13,6],\"ANK\":[13,84]" } },
        { "foot", new object[] { 50, 22, Color.Black, "\"ANK\":[14,6]" } },
        { "armU", new object[] { 22, 70, Color.Goldenrod, "\"SH\":[11,8],\"EL\":[11,62]" } },
        { "armL", new object[] { 20, 70, Color.Khaki, "\"EL\":[10,6],\"WR\":[10,56],\"GRIP\":[10,66]" } } };

    public static void Png(string path, int w, int h, Color c)
    {
        using (var b = new Bitmap(w, h, PixelFormat.Format32bppArgb))
        {
            // The Graphics is disposed before Save so the Clear has reached the bitmap, and the
            // 32-bit ARGB format keeps an alpha channel in the PNG.
            using (var g = Graphics.FromImage(b)) g.Clear(c);
            b.Save(path, ImageFormat.Png);
        }
    }
    /// <summary>
    /// Builds one pose frame as JSON: the eight ints become the legB, legF, armB and armF pairs,
    /// and lean, lift and head default to 2, 0 and 0. For example, P(0,0,0,0,5,5,5,5) gives legB
    /// [0,0] and armB [5,5].
    /// </summary>
    static string P(int lb0, int lb1, int lf0, int lf1, int ab0, int ab1, int af0, int af1, int lean = 2, int lift = 0, int head = 0)
    {
        return "{\"legB\":[" + lb0 + "," + lb1 + "],\"legF\":[" + lf0 + "," + lf1 + "],\"armB\":[" + ab0 + "," + ab1 + "],\"armF\":[" + af0 + "," + af1
            + "],\"lean\":" + lean + ",\"ts\":1,\"ss\":1,\"fpB\":null,\"fpF\":null,\"lift\":" + lift + ",\"dx\":0,\"xs\":1,\"air\":null,\"groundAll\":false,\"head\":" + head + "}";
    }

    /// <summary>Crea la cartella (una volta) e punta lastGame su di essa.</summary>
    public static string Make()
    {
        if (!made)
        {
            // XDG_CONFIG_HOME is the standard config-folder variable; it is set before the Cfg.Set
            // below, so settings are written under Root.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
            AppDomain.CurrentDomain.ProcessExit += delegate { try { Directory.Delete(Root, true); } catch { } };
            Directory.CreateDirectory(Dir);
            var pd = new List<string>();
            foreach (var kv in Parts)
            {
                Png(Path.Combine(Dir, kv.Key + ".png"), (int)kv.Value[0], (int)kv.Value[1], (Color)kv.Value[2]);
                pd.Add("\"" + kv.Key + "\":{\"w\":" + kv.Value[0] + ",\"h\":" + kv.Value[1] + ",\"ox\":0,\"oy\":0,\"piv\":{" + kv.Value[3] + "}}");
            }
            File.WriteAllText(Path.Combine(Root, "game", "rig_data.js"), "window.RIG_DATA = {\"KS\":0.28,\"PS\":0.25,\"SSF\":3,\"BM\":35,\"parts\":{" + string.Join(",", pd) + "}};\n");
            // Frame counts are relied on by other tests: idle 1, walk 4, run 3, jump 3, and only
            // jump is not looped. RIG_PIVOTS gives head NECK [30,55] against [30,56] in
            // rig_data.js, so a test can tell which source won.
            File.WriteAllText(Path.Combine(Root, "game", "rig_anims.js"), "window.RIG_ANIMS = {"
                + "\"idle\":{\"fps\":4,\"frames\":[" + P(0, 0, 0, 0, 5, 5, 5, 5) + "]},"
                + "\"walk\":{\"fps\":8,\"loop\":true,\"fw\":256,\"fh\":256,\"frames\":[" + P(-20, 10, 20, 5, 20, 10, -20, 15) + "," + P(0, 30, 0, 0, 0, 5, 0, 5) + ","
                    + P(20, 5, -20, 10, -20, 15, 20, 10) + "," + P(0, 0, 0, 30, 0, 5, 0, 5) + "]},"
                + "\"run\":{\"fps\":12,\"loop\":true,\"fw\":256,\"fh\":256,\"frames\":[" + P(-35, 20, 35, 10, 40, 60, -40, 60, 8) + "," + P(0, 70, 10, 5, 0, 70, 0, 70, 8, 10) + ","
                    + P(35, 10, -35, 20, -40, 60, 40, 60, 8) + "]},"
                + "\"jump\":{\"fps\":6,\"loop\":false,\"fw\":256,\"fh\":256,\"frames\":[" + P(-10, 40, 10, 40, -30, 20, -30, 20, 10) + "," + P(-5, 10, 5, 10, 150, 10, 150, 10, -5, 60, 15) + ","
                    + P(-10, 30, 10, 30, 20, 20, 20, 20, 5) + "]}};\n"
                + "window.RIG_PIVOTS = {\"head\":{\"NECK\":[30,55]}};\n");
            made = true;
        }
        // Runs on every call, so each test class starts with lastGame on this folder even if an
        // earlier test changed it.
        Cfg.Set("lastGame", Dir);
        return Dir;
    }

    public static string Temp(string name)
    {
        // Only builds a path; nothing is created, so callers that need the folder create it
        // themselves.
        string d = Path.Combine(Root, name + "_" + Guid.NewGuid().ToString("N").Substring(0, 6));
        return d;
    }

    /// <summary>Program.Main, come lo avvia il sistema.</summary>
    public static void Main(params string[] args)
    {
        // The TargetInvocationException wrapper is removed and the inner exception is rethrown
        // with its own stack, so tests see the program's exact exception type and message.
        Sta.Run(() =>
        {
            try { typeof(Program).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { args }); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        });
    }

    /// <summary>Quanti pixel non trasparenti ha l'immagine.</summary>
    public static int Opaque(Bitmap b)
    {
        int n = 0;
        // Only every second row and column is sampled, so the count is about a quarter: a fully
        // opaque 100x100 image gives 2500.
        for (int y = 0; y < b.Height; y += 2) for (int x = 0; x < b.Width; x += 2) if (b.GetPixel(x, y).A > 0) n++;
        return n;
    }
}
