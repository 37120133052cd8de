using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

// L'editor come lo costruisce il programma, pilotato dai suoi controlli.
static class Editor
{
    public static NiceAnimatorForm Open(string nan)
    {
        var f = new NiceAnimatorForm(nan == null ? new string[0] : new[] { nan });
        f.Show(); Application.DoEvents();
        return f;
    }
    public static IEnumerable<Control> All(Control c) { foreach (Control k in c.Controls) { yield return k; foreach (Control d in All(k)) yield return d; } }
    public static T Find<T>(Control root, Func<T, bool> ok) where T : Control { return All(root).OfType<T>().First(ok); }
    public static IconBtn Icon(Form f, string name) { return Find<IconBtn>(f, b => b.Icon == name); }
    public static TxtBtn Btn(Control root, string text) { return Find<TxtBtn>(root, b => b.Text == text); }
    public static PSlider Slider(Form f, string label) { return Find<PSlider>(f, s => s.Label.Trim() == label); }

    static object Call(object o, Type t, string m, params object[] a)
    {
        try { return t.GetMethod(m, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).Invoke(o, a); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }
    public static object Call(object o, string m, params object[] a) { return Call(o, o.GetType(), m, a); }
    public static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }

    public static void Click(Control c) { Call(c, typeof(Control), "OnClick", EventArgs.Empty); Application.DoEvents(); }
    public static void Key(Form f, Keys k) { Call(f, typeof(Control), "OnKeyDown", new KeyEventArgs(k)); Application.DoEvents(); }
    // come il ciclo dei messaggi: il controllo col fuoco preelabora WM_KEYDOWN e lo riceve solo se non l'ha consumato
    public static void Press(Control c, Keys k)
    {
        var m = Message.Create(c.Handle, 0x100, (IntPtr)(int)k, IntPtr.Zero);
        if (!c.PreProcessMessage(ref m)) Call(c, typeof(Control), "WndProc", m);
        Application.DoEvents();
    }
    public static void Mouse(Control c, string what, int x, int y, MouseButtons b = MouseButtons.Left, int delta = 0)
    { Call(c, typeof(Control), "OnMouse" + what, new MouseEventArgs(b, 1, x, y, delta)); }
    public static void Drag(Control c, System.Drawing.PointF a, System.Drawing.PointF b)
    {
        Mouse(c, "Down", (int)a.X, (int)a.Y);
        Mouse(c, "Move", (int)((a.X + b.X) / 2), (int)((a.Y + b.Y) / 2));
        Mouse(c, "Move", (int)b.X, (int)b.Y);
        Mouse(c, "Up", (int)b.X, (int)b.Y);
        Application.DoEvents();
    }
    public static void Pick(DropBtn d, int i) { Call(d, "Pick", i); Application.DoEvents(); }
    public static void Menu(Form f, params string[] path)
    {
        ToolStripItemCollection items = f.MainMenuStrip.Items;
        ToolStripMenuItem it = null;
        foreach (string p in path) { it = items.OfType<ToolStripMenuItem>().First(m => m.Text == p); items = it.DropDownItems; }
        it.PerformClick(); Application.DoEvents();
    }

    /// <summary>Fa <paramref name="run"/> mentre le finestre modali che apre ricevono, una per volta, le risposte date.</summary>
    static int depth;
    public static void Modal(Action run, params Action<Form>[] answers)
    {
        // le finestre di file di Mono partono dall'ultima cartella e vi fanno le miniature su un thread che puo' bloccarsi
        // con la loro chiusura: si parte da una cartella vuota
        string empty = Path.Combine(GameRig.Root, "vuota"); Directory.CreateDirectory(empty);
        typeof(Form).Assembly.GetType("System.Windows.Forms.MWFConfig").GetMethod("SetValue").Invoke(null, new object[] { "FileDialog", "LastFolder", empty });
        var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
        int next = 0, extra = 0, my = ++depth;
        Exception err = null;
        var t = new Timer { Interval = 60 };
        t.Tick += delegate
        {
            // risponde solo la Modal piu' interna
            Form d = depth != my ? null : Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Visible && !seen.Contains(x));
            if (d == null) return;
            seen.Add(d);
            // una finestra non attesa si chiude, perche' la prova non resti ferma
            // la risposta parte dal ciclo della finestra, cosi' il timer continua a girare se ne apre un'altra
            if (next < answers.Length)
            {
                var a = answers[next++];
                d.BeginInvoke((Action)(() => { try { a(d); } catch (Exception e) { err = err ?? e; Answer(d, DialogResult.Cancel); } }));
            }
            else { extra++; Answer(d, DialogResult.Cancel); }
        };
        t.Start();
        try { run(); } finally { t.Stop(); t.Dispose(); depth--; }
        if (err != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(err).Throw();
        if (next < answers.Length || extra > 0) throw new Exception("finestre attese: " + answers.Length + ", aperte: " + (next + extra));
    }
    public static void Answer(Form d, DialogResult r) { d.DialogResult = r; d.Close(); }
    /// <summary>Risponde a una finestra di file scrivendo il percorso e premendo Apri o Salva.</summary>
    public static void FileAnswer(Form d, string path)
    {
        // la finestra di Mono fa le miniature su un suo thread: si aspetta che finisca, o la chiusura vi resta appesa
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 600) { Application.DoEvents(); System.Threading.Thread.Sleep(10); }
        Find<ComboBox>(d, c => c.Visible && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        Find<Button>(d, b => b.Text.Replace("&", "") == "Open" || b.Text.Replace("&", "") == "Save").PerformClick();
    }
    /// <summary>Risponde alla finestra delle cartelle con quella data.</summary>
    public static void FolderAnswer(Form d, string dir)
    {
        var tv = Find<Control>(d, c => c.GetType().Name == "FolderBrowserTreeView");
        ((FolderBrowserDialog)tv.GetType().GetField("parentDialog", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tv)).SelectedPath = dir;
        Press(d, "OK");
    }
    /// <summary>Preme il pulsante di una finestra di sistema (file, cartelle, messaggi) dal suo testo.</summary>
    public static void Press(Form d, string text) { Find<Button>(d, b => b.Text.Replace("&", "") == text).PerformClick(); }
}

// Tutto il lavoro delle finestre su un solo thread STA, come nel programma; una prova ferma fallisce invece di restare appesa.
static class Sta
{
    static readonly System.Collections.Concurrent.BlockingCollection<Action> q = new System.Collections.Concurrent.BlockingCollection<Action>();
    static Sta()
    {
        var t = new System.Threading.Thread(() => { foreach (Action a in q.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        t.SetApartmentState(System.Threading.ApartmentState.STA);
        t.Start();
    }
    public static void Run(Action a)
    {
        Exception err = null;
        var done = new System.Threading.ManualResetEventSlim();
        q.Add(() => { try { a(); } catch (Exception e) { err = e; } finally { done.Set(); } });
        if (!done.Wait(TimeSpan.FromSeconds(180))) throw new TimeoutException("la prova non e' finita in 3 minuti");
        if (err != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(err).Throw();
    }
}
