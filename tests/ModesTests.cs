/*
 * Each test runs one command-line mode end to end through GameRig.Main, the same entry point the
 * system uses, and then checks the files the mode writes: images, text reports, projects or
 * exports. The constructor makes sure the shared game folder exists and that lastGame points at
 * it. Reports are read as plain text; Errors extracts their numeric error figures, and Pdf writes
 * a minimal PDF for the vector mode.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// Un test per ogni modo a riga di comando, avviato da Program.Main.
public class ModesTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this runs before each one; the files
    /// themselves are written only once.
    /// </summary>
    public ModesTests() { GameRig.Make(); }

    /// <summary>
    /// Reads every number after "errore massimo" in a report. A comma decimal is turned into a dot
    /// and parsed with the invariant culture, so "errore massimo 0,37" gives 0.37 on any machine
    /// locale.
    /// </summary>
    static double[] Errors(string report)
    {
        return Regex.Matches(report, @"errore massimo ([\d.,]+)").Cast<Match>().Select(m => double.Parse(m.Groups[1].Value.Replace(',', '.'), System.Globalization.CultureInfo.InvariantCulture)).ToArray();
    }

    [Fact]
    public void PiecesTestRendersFrameOneAndNamesAMissingPiece()
    {
        string dir = GameRig.Temp("pieces"); Directory.CreateDirectory(dir);
        // All part images except torsoNH are copied, which is enough for the mode to render;
        // head.png is removed later to test the failure.
        foreach (string n in Rig.PartNames.Where(n => n != "torsoNH")) File.Copy(Path.Combine(GameRig.Dir, n + ".png"), Path.Combine(dir, n + ".png"));
        string png = Path.Combine(dir, "out.png");
        GameRig.Main("--piecestest", dir, png);
        // Opaque samples one pixel in four, so more than 500 means roughly 2000 drawn pixels.
        using (var b = new Bitmap(png)) { Assert.Equal(768, b.Width); Assert.True(GameRig.Opaque(b) > 500); }
        File.Delete(Path.Combine(dir, "head.png"));
        // With head.png gone the run must fail and name the missing file; the type is exactly
        // Exception because GameRig.Main unwraps the reflection wrapper.
        var e = Assert.Throws<Exception>(() => GameRig.Main("--piecestest", dir, png));
        Assert.Contains("head.png", e.Message);
    }

    [Fact]
    public void ImportSaveWritesTheProjectAndRenamesTheRig()
    {
        string a = GameRig.Temp("imp") + ".nan", b = GameRig.Temp("imp") + ".nan";
        GameRig.Main("--importsave", GameRig.Dir, a, "Nova");
        // Without the third argument the rig takes its folder's name, which is "rig" since
        // GameRig.Dir ends in game/rig.
        GameRig.Main("--importsave", GameRig.Dir, b);
        Project p = Project.Load(a);
        Assert.Equal("Nova", p.Rig.Name);
        Assert.Equal(new[] { "idle", "walk", "run", "jump" }, p.Anims.Select(x => x.Name));
        Assert.Equal("rig", Project.Load(b).Rig.Name);
        // i perni di RIG_PIVOTS vincono su quelli di rig_data.js
        Assert.Equal(new PointF(30, 55), p.Rig.Parts["head"].Piv["NECK"]);
    }

    [Fact]
    public void SelfTestRendersSavesReloadsAndExportsForTheGame()
    {
        string dir = GameRig.Temp("self");
        GameRig.Main("--selftest", dir);
        // The names part gives the frames per animation: idle 1, walk 4, run 3, jump 3, as written
        // by GameRig.Make.
        Assert.Equal("anims=4 reload=4 names=idle:1,walk:4,run:3,jump:3", File.ReadAllText(Path.Combine(dir, "info.txt")));
        // One *_0.png per animation shows that the first frame of all four was rendered.
        Assert.Equal(4, Directory.GetFiles(dir, "*_0.png").Length);
        foreach (string f in Rig.PartNames.Select(n => n + ".png").Concat(new[] { "rig_data.js", "rig_anims.js" }))
            Assert.True(File.Exists(Path.Combine(dir, "export", f)), f);
    }

    [Fact]
    public void JointTestDragsEachJointOntoItsOwnLimbAndKeepsThePose()
    {
        string f = GameRig.Temp("joint") + ".txt";
        GameRig.Main("--jointtest", f);
        string[] lines = File.ReadAllLines(f);
        // One line per joint, each read as "name angles before -> angles after".
        Assert.Equal(8, lines.Length);
        // il ginocchio trascinato sulla propria caviglia e il gomito sul proprio polso lasciano gli angoli
        Assert.Equal("kneeB 20,5 -> 20,5", lines[0]);
        Assert.Equal("elF 20,10 -> 20,10", lines[6]);
    }

    [Fact]
    public void PerfReportsImportAndRenderTimings()
    {
        string f = GameRig.Temp("perf") + ".txt";
        GameRig.Main("--perf", f);
        string r = File.ReadAllText(f);
        Assert.Contains("import ms", r);
        // Six "ms/frame" lines must appear in the timing report.
        Assert.Equal(6, Regex.Matches(r, "ms/frame").Count);
        Assert.Contains("joints x100 ms", r);
    }

    [Fact]
    public void ExportTestMatchesSpineJointsAndSavesEveryFormat()
    {
        string dir = GameRig.Temp("exp");
        GameRig.Main("--exporttest", dir);
        string r = File.ReadAllText(dir + ".txt");
        double[] err = Errors(r);
        // Three error figures are expected, and each must stay under one; the whole report is the
        // failure message, so a failing run shows every figure.
        Assert.Equal(3, err.Length);
        Assert.All(err, e => Assert.True(e < 1, r));
        Assert.DoesNotContain("ERRORE", r);
        // Formats 0 to 6 must each report a line; below, every single-file output must exceed 100
        // bytes, so an empty or header-only file fails.
        for (int i = 0; i <= 6; i++) Assert.Contains("formato " + i + ":", r);
        foreach (string f in new[] { "fmt1.gif", "fmt2.webp", "fmt3.mp4", "fmt4.webm", "fmt5.png", "fmt5.json", "fmt6.js" })
            Assert.True(new FileInfo(Path.Combine(dir, f)).Length > 100, f);
        // Walk has four key frames, so more than four files in fmt0/walk means frames beyond the
        // keys were written.
        Assert.True(Directory.GetFiles(Path.Combine(dir, "fmt0", "walk")).Length > 4);
    }

    [Fact]
    public void SkelTestBuildsSavesReloadsAndExportsACustomSkeleton()
    {
        string dir = GameRig.Temp("skel");
        GameRig.Main("--skeltest", dir);
        string r = File.ReadAllText(dir + ".txt");
        Assert.Contains("riletto: custom=True ossa=13 forme testa=2 anim=1 frame=3", r);
        Assert.True(Errors(r).Single() < 1, r);
        Assert.Contains("Sequenze PNG salvate", r);
        Assert.Contains("Spritesheet salvata", r);
        using (var a = new Bitmap(Path.Combine(dir, "custom_p1.png"))) using (var b = new Bitmap(Path.Combine(dir, "custom_p2.png")))
            Assert.True(GameRig.Opaque(a) > 100 && GameRig.Opaque(b) > 100);
    }

    [Fact]
    public void VectorTestRasterizesSvgSvgzPdfAndAi()
    {
        string dir = GameRig.Temp("vec"); Directory.CreateDirectory(dir);
        string svg = Path.Combine(dir, "a.svg"), svgz = Path.Combine(dir, "a.svgz"), pdf = Path.Combine(dir, "a.pdf"), ai = Path.Combine(dir, "a.ai");
        File.WriteAllText(svg, "<svg xmlns='http://www.w3.org/2000/svg' width='400' height='200'><rect x='0' y='0' width='200' height='200' fill='red'/>"
            + "<circle cx='300' cy='100' r='90' fill='#00f'/></svg>");
        // The .svgz is the same SVG gzip-compressed, so both files must give identical pixels.
        using (var o = File.Create(svgz)) using (var gz = new GZipStream(o, CompressionMode.Compress)) { byte[] d = File.ReadAllBytes(svg); gz.Write(d, 0, d.Length); }
        // Two pages: the first is 200x100 with a red 100x100 square on its left half, the second
        // is 100x100 with a green square inset by 10.
        File.WriteAllText(pdf, Pdf(new[] { "200 100", "100 100" }, new[] { "1 0 0 rg 0 0 100 100 re f", "0 1 0 rg 10 10 80 80 re f" }));
        File.Copy(pdf, ai);
        foreach (string f in new[] { svg, svgz })
        {
            GameRig.Main("--vectortest", f, f + ".png");
            using (var b = new Bitmap(f + ".png"))
            {
                Assert.Equal(new Size(400, 200), b.Size);
                Assert.Equal(Color.Red.ToArgb(), b.GetPixel(50, 100).ToArgb());
                Assert.Equal(Color.Blue.ToArgb(), b.GetPixel(300, 100).ToArgb());
                // The corner (399,0) is about 141 units from the circle centre (300,100), well
                // outside radius 90, so it must stay transparent.
                Assert.Equal(0, b.GetPixel(399, 0).A);
            }
        }
        foreach (string f in new[] { pdf, ai })
        {
            GameRig.Main("--vectortest", f, f + ".png");
            // la pagina 1 (200x100 punti = 267x133 px) portata al lato minimo di 300, rossa a sinistra e vuota a destra
            using (var b = new Bitmap(f + ".png"))
            {
                Assert.Equal(new Size(300, 150), b.Size);
                // After scaling, x 75 lies in the red left half of the page and x 225 in the empty
                // right half.
                Assert.Equal(Color.Red.ToArgb(), b.GetPixel(75, 75).ToArgb());
                Assert.Equal(0, b.GetPixel(225, 75).A);
            }
        }
        Assert.Equal(2, Vec.PageCount(pdf));
        // Page indices start at zero: index 1 is the second page, whose green square covers the
        // middle.
        using (var b = Vec.RenderPage(pdf, 1, 100)) Assert.Equal(Color.Lime.ToArgb(), b.GetPixel(50, 50).ToArgb());
        File.WriteAllText(pdf, "non e' un pdf");
        // A file that is not a PDF must fail with a message naming pdfinfo, and the output PNG
        // must not be created.
        Assert.Contains("pdfinfo", Assert.ThrowsAny<Exception>(() => GameRig.Main("--vectortest", pdf, Path.Combine(dir, "no.png"))).Message);
        Assert.False(File.Exists(Path.Combine(dir, "no.png")));
    }

    /// <summary>Un PDF minimo: una pagina per ogni dimensione, col suo contenuto.</summary>
    public static string Pdf(string[] sizes, string[] contents)
    {
        // Object numbers are fixed: 1 is the catalog and 2 the page tree, then page i is object
        // 3+2i and its content stream 4+2i. For two sizes, Kids is "3 0 R 5 0 R" and the contents
        // are 4 and 6.
        var objs = new System.Collections.Generic.List<string> { "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [" + string.Join(" ", sizes.Select((s, i) => (3 + 2 * i) + " 0 R")) + "] /Count " + sizes.Length + " >>" };
        for (int i = 0; i < sizes.Length; i++)
        {
            objs.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 " + sizes[i] + "] /Contents " + (4 + 2 * i) + " 0 R >>");
            // /Length uses the string length, which matches the byte count only because the
            // content is ASCII.
            objs.Add("<< /Length " + contents[i].Length + " >>\nstream\n" + contents[i] + "\nendstream");
        }
        var sb = new System.Text.StringBuilder("%PDF-1.4\n");
        var offs = new System.Collections.Generic.List<int>();
        // The offset is taken before each object is appended, so it points at its "n 0 obj" line;
        // because the text is ASCII, characters equal bytes.
        for (int i = 0; i < objs.Count; i++) { offs.Add(sb.Length); sb.Append((i + 1) + " 0 obj\n" + objs[i] + "\nendobj\n"); }
        int x = sb.Length;
        // The xref has one more entry than there are objects: entry 0 is the required free entry,
        // and each offset is padded to ten digits.
        sb.Append("xref\n0 " + (objs.Count + 1) + "\n0000000000 65535 f \n");
        foreach (int o in offs) sb.Append(o.ToString("0000000000") + " 00000 n \n");
        // startxref gives the offset of the "xref" keyword saved in x, which is how a reader finds
        // the table.
        sb.Append("trailer\n<< /Size " + (objs.Count + 1) + " /Root 1 0 R >>\nstartxref\n" + x + "\n%%EOF\n");
        return sb.ToString();
    }
}
