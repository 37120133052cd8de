/*
 * Program entry point. A recognised first argument runs a headless task (test, render or import)
 * that writes to paths given on the command line. Every other case, including a switch with too
 * few arguments, starts the windowed app: license check, splash screen, then the main form.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

static class Program {
    [STAThread]
    static void Main(string[] args) {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Each branch checks the argument count before reading the extra arguments, so a switch
        // without its path falls through to the windowed app.
        if (args.Length > 1 && args[0] == "--perf") {
            File.WriteAllText(args[1], PerfTest.Run());
        } else if (args.Length > 1 && args[0] == "--exporttest") {
            File.WriteAllText(args[1] + ".txt", ExportTest.Run(args[1]));
        } else if (args.Length > 2 && args[0] == "--piecestest") {
            Project p = Project.FromPieces(args[1]);
            using (Bitmap bmp = Renderer.RenderFull(p.Rig, p.Anims[0], p.Anims[0].Frames[0], false, false, 1d, false))
                bmp.Save(args[2], ImageFormat.Png);
        } else if (args.Length > 2 && args[0] == "--importsave") {
            Project p = Project.ImportGame(args[1]);
            // An optional fourth argument renames the rig before it is saved.
            p.Rig.Name = args.Length > 3 ? args[3] : p.Rig.Name;
            p.Save(args[2]);
        } else if (args.Length > 1 && args[0] == "--skeltest") {
            File.WriteAllText(args[1] + ".txt", SkelTest.Run(args[1]));
        } else if (args.Length > 2 && args[0] == "--vectortest") {
            using (Bitmap bmp = Project.LoadPng(args[1]))
                bmp.Save(args[2], ImageFormat.Png);
        } else if (args.Length > 1 && args[0] == "--jointtest") {
            File.WriteAllText(args[1], JointTest.Run());
        } else if (args.Length > 1 && args[0] == "--selftest") {
            SelfTest.Run(args[1]);
        } else {
            // If the license check fails, the program exits before any window opens.
            if (!NiceLicense.Check("animator", "Nice Animator")) return;
            SplashForm sp = null;
            try {
                sp = new SplashForm();
                sp.Show();
                Application.DoEvents();
            } catch { }
            NiceAnimatorForm form = new NiceAnimatorForm(args);
            DateTime started = DateTime.Now;
            // lo splash resta visibile almeno 1,4 secondi dall'avvio
            form.Shown += delegate {
                if (sp == null) return;
                // For example, if the form is shown 900 ms after start, the timer waits 500 ms;
                // past 1400 ms it waits the 50 ms minimum.
                Timer t = new Timer { Interval = Math.Max(50, 1400 - (int)(DateTime.Now - started).TotalMilliseconds) };
                // The timer stops on its first tick, so the splash is closed only once.
                t.Tick += delegate { t.Stop(); sp.Close(); };
                t.Start();
            };
            Application.Run(form);
        }
    }
}
