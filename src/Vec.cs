using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

// Importatore vettoriale: SVG/SVGZ (renderer interno), PDF (via motore
// Windows.Data.Pdf di WinRT) e AI (i file .ai salvati con "Crea file compatibile
// PDF" sono PDF a tutti gli effetti; i .ai nativi non hanno una libreria
// gratuita che li legga, e in quel caso il messaggio lo dice in chiaro).
internal static class Vec
{
    public const string FilterExts = "*.svg;*.svgz;*.ai;*.pdf";
    /// <summary>
    /// Reset at the start of every Render and RenderPage call. NaturalSize leaves it untouched.
    /// </summary>
    public static string LastWarning = "";

    public static bool IsVector(string f)
    {
        if (string.IsNullOrEmpty(f)) return false;
        string e = Path.GetExtension(f).ToLowerInvariant();
        return e == ".svg" || e == ".svgz" || e == ".ai" || e == ".pdf";
    }

    public static Size NaturalSize(string path)
    {
        string e = Path.GetExtension(path).ToLowerInvariant();
        if (e == ".ai" || e == ".pdf")
        {
            SizeF s = PdfVec.PageSize(path);
            // Rounded to whole pixels, never below 1 on either side.
            return new Size((int)Math.Max(1, Math.Round(s.Width)), (int)Math.Max(1, Math.Round(s.Height)));
        }
        SvgRenderer r = new SvgRenderer(path);
        return new Size((int)Math.Max(1, Math.Round(r.Width)), (int)Math.Max(1, Math.Round(r.Height)));
    }

    public static Bitmap Render(string path, int maxSide)
    {
        LastWarning = "";
        string e = Path.GetExtension(path).ToLowerInvariant();
        if (e == ".ai" || e == ".pdf") return PdfVec.Render(path, maxSide);
        return new SvgRenderer(path).Render(maxSide);
    }

    // ---- vettoriale multi-pagina (PDF/AI) ----
    public static int PageCount(string path)
    {
        string e = Path.GetExtension(path).ToLowerInvariant();
        // SVG and SVGZ always count as a single page.
        return (e == ".ai" || e == ".pdf") ? PdfVec.PageCount(path) : 1;
    }

    public static Bitmap RenderPage(string path, int page, int maxSide)
    {
        LastWarning = "";
        // Always goes to the PDF engine, whatever the extension. The page index is zero-based.
        return PdfVec.Render(path, maxSide, page);
    }
    public static int SuggestSide(Size nat, int minSide, int maxSide)
    {
        int big = Math.Max(nat.Width, nat.Height);
        // Longest natural side clamped to [minSide, maxSide]. With min 256 and max 1024, 300x1200
        // gives 1024 and 100x50 gives 256.
        return Math.Max(minSide, Math.Min(maxSide, big < minSide ? minSide : big));
    }
}

// Motore PDF/AI: accede a Windows.Data.Pdf attraverso WinRT via reflection
// (così il programma compila senza riferimenti extra).
internal static class PdfVec
{
    static Assembly rtAsm;
    /// <summary>
    /// Returns null when the WinRT type cannot be resolved, which OpenPage turns into its Windows
    /// 10/11 message.
    /// </summary>
    static Type WinRtType(string n){ return Type.GetType(n + ", Windows, ContentType=WindowsRuntime"); }
    /// <summary>
    /// Loaded once and reused on later calls.
    /// </summary>
    static Assembly Rt(){ if (rtAsm == null) rtAsm = Assembly.Load("System.Runtime.WindowsRuntime, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"); return rtAsm; }

    /// <summary>
    /// Blocks until the WinRT operation completes. IAsyncOperation&lt;T&gt; yields its result, and
    /// anything else is treated as IAsyncAction and yields null.
    /// </summary>
    static object CallAsync(MethodInfo mi, object target, params object[] args)
    {
        object op = mi.Invoke(target, args);
        Type rt = mi.ReturnType;
        Type ext = Rt().GetType("System.WindowsRuntimeSystemExtensions");
        Task t;
        if (rt.IsGenericType && rt.Name == "IAsyncOperation`1")
        {
            // Picks the one-argument generic AsTask for IAsyncOperation`1 and closes it over the
            // operation's result type.
            MethodInfo asTask = ext.GetMethods().First(m => m.Name == "AsTask" && m.IsGenericMethodDefinition && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.Name == "IAsyncOperation`1");
            MethodInfo gen = asTask.MakeGenericMethod(rt.GetGenericArguments()[0]);
            t = (Task)gen.Invoke(null, new object[] { op });
            t.Wait();
            return t.GetType().GetProperty("Result").GetValue(t);
        }
        else
        {
            MethodInfo asTask = ext.GetMethods().First(m => m.Name == "AsTask" && !m.IsGenericMethodDefinition && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.Name == "IAsyncAction");
            t = (Task)asTask.Invoke(null, new object[] { op });
            t.Wait();
            return null;
        }
    }

    class PageInfo
    {
        public object Doc;
        public object Page;
        public Type TPage;
        public double W;
        public double H;
    }

    static PageInfo OpenPage(string path, int index = 0)
    {
        Type tFile = WinRtType("Windows.Storage.StorageFile");
        Type tDoc = WinRtType("Windows.Data.Pdf.PdfDocument");
        // Checked before any file access so the message explains the missing platform.
        if (tFile == null || tDoc == null) throw new Exception("Per i file AI e PDF serve Windows 10 o 11.");
        MethodInfo getFile = tFile.GetMethod("GetFileFromPathAsync");
        object file = CallAsync(getFile, null, Path.GetFullPath(path));
        MethodInfo loadAsync = tDoc.GetMethods().First(m => m.Name == "LoadFromFileAsync" && m.GetParameters().Length == 1);
        object doc = CallAsync(loadAsync, null, file);
        MethodInfo getPage = tDoc.GetMethod("GetPage");
        PageInfo pi = new PageInfo{ Doc = doc, TPage = getPage.ReturnType };
        pi.Page = getPage.Invoke(pi.Doc, new object[] { (uint)index });
        object sz = pi.TPage.GetProperty("Size").GetValue(pi.Page);
        Type tSz = pi.TPage.GetProperty("Size").PropertyType;
        // Width and Height are read as a field when one exists, otherwise as a property.
        pi.W = Convert.ToDouble(tSz.GetField("Width") != null ? tSz.GetField("Width").GetValue(sz) : tSz.GetProperty("Width").GetValue(sz));
        pi.H = Convert.ToDouble(tSz.GetField("Height") != null ? tSz.GetField("Height").GetValue(sz) : tSz.GetProperty("Height").GetValue(sz));
        return pi;
    }

    /// <summary>
    /// Only the page is disposed, and errors while disposing are ignored.
    /// </summary>
    static void Close(PageInfo pi) { try { var d = pi.Page as IDisposable; if (d != null) d.Dispose(); } catch { } }

    // Le chiamate WinRT attese in modo sincrono non devono bloccare il thread
    // dell'interfaccia: tutto il lavoro PDF gira su un thread del thread-pool. Le
    // eccezioni di reflection vengono srotolate fino al messaggio vero.
    static T OnPool<T>(Func<T> f)
    {
        // Task.Run wraps failures in AggregateException, and reflection adds
        // TargetInvocationException layers. Only the innermost exception is rethrown.
        try { return Task.Run(f).Result; }
        catch (AggregateException ae)
        {
            Exception inner = ae.InnerException;
            while (inner is TargetInvocationException && inner.InnerException != null) inner = inner.InnerException;
            throw inner;
        }
    }

    public static SizeF PageSize(string path)
    {
        return OnPool<SizeF>(delegate { PageInfo pi = OpenPage(path, 0); try { return new SizeF((float)pi.W, (float)pi.H); } finally { Close(pi); } });
    }

    public static int PageCount(string path)
    {
        return OnPool<int>(delegate
        {
            Type tDoc = WinRtType("Windows.Data.Pdf.PdfDocument");
            Type tFile = WinRtType("Windows.Storage.StorageFile");
            MethodInfo getFile = tFile.GetMethod("GetFileFromPathAsync");
            object file = CallAsync(getFile, null, Path.GetFullPath(path));
            MethodInfo loadAsync = tDoc.GetMethods().First(m => m.Name == "LoadFromFileAsync" && m.GetParameters().Length == 1);
            object doc = CallAsync(loadAsync, null, file);
            return Convert.ToInt32(tDoc.GetProperty("PageCount").GetValue(doc));
        });
    }

    public static Bitmap Render(string path, int maxSide, int page = 0)
    {
        // Every failure is rethrown with the file name and the AI-compatibility hint, keeping the
        // original message.
        try { return OnPool(() => RenderCore(path, maxSide, page)); }
        catch (Exception e) { throw new Exception("Impossibile leggere il file " + Path.GetFileName(path) + ". I file .ai devono essere salvati con \"Crea file compatibile PDF\" (Illustrator lo fa di default). Dettagli: " + e.Message); }
    }

    static Bitmap RenderCore(string path, int maxSide, int page = 0)
    {
        PageInfo pi = OpenPage(path, page);
        try
        {
            double w = pi.W, h = pi.H;
            // With maxSide > 0 the longer side becomes maxSide, even enlarging. Otherwise the
            // natural size is kept, shrunk only past 4096. A 612x792 page at maxSide 512 gives
            // scale 0.6465 and 396x512.
            double scale = maxSide > 0 ? maxSide / Math.Max(w, h) : Math.Min(1.0, 4096 / Math.Max(w, h));
            int W = (int)Math.Max(1, Math.Round(w * scale)), H = (int)Math.Max(1, Math.Round(h * scale));
            // Hard cap of 8192 per side, keeping the ratio. 10000x5000 becomes 8192x4096.
            if (W > 8192 || H > 8192) { double r = 8192.0 / Math.Max(W, H); W = (int)(W * r); H = (int)(H * r); }

            Type tOpt = WinRtType("Windows.Data.Pdf.PdfPageRenderOptions");
            object opts = Activator.CreateInstance(tOpt);
            tOpt.GetProperty("DestinationWidth").SetValue(opts, (uint)W);
            tOpt.GetProperty("DestinationHeight").SetValue(opts, (uint)H);
            PropertyInfo pBg = tOpt.GetProperty("BackgroundColor");
            if (pBg != null)
            {
                Type tCol = pBg.PropertyType; object col = Activator.CreateInstance(tCol);
                // All four channels are set to zero, so the page background renders transparent.
                foreach (string ch in new string[] { "A", "R", "G", "B" })
                {
                    FieldInfo f = tCol.GetField(ch);
                    if (f != null) f.SetValue(col, (byte)0);
                    else { PropertyInfo p = tCol.GetProperty(ch); if (p != null && p.CanWrite) p.SetValue(col, (byte)0); }
                }
                pBg.SetValue(opts, col);
            }

            Type tStream = WinRtType("Windows.Storage.Streams.InMemoryRandomAccessStream");
            object stream = Activator.CreateInstance(tStream);
            try
            {
                MethodInfo render = pi.TPage.GetMethods().First(m => m.Name == "RenderToStreamAsync" && m.GetParameters().Length == 2);
                CallAsync(render, pi.Page, stream, opts);
                // The render leaves the stream position at the end, so it is rewound before
                // reading.
                tStream.GetMethod("Seek").Invoke(stream, new object[] { 0UL });
                MethodInfo asStream = Rt().GetType("System.IO.WindowsRuntimeStreamExtensions").GetMethods().First(m => m.Name == "AsStreamForRead" && m.GetParameters().Length == 1);
                using (Stream ms = (Stream)asStream.Invoke(null, new object[] { stream }))
                using (Image img = Image.FromStream(ms))
                {
                    // Copied into a new bitmap because an image from Image.FromStream needs its
                    // stream kept open. SourceCopy keeps alpha instead of blending it onto the
                    // empty bitmap.
                    Bitmap bmp = new Bitmap(img.Width, img.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        g.CompositingMode = CompositingMode.SourceCopy;
                        g.DrawImage(img, 0, 0, img.Width, img.Height);
                    }
                    return bmp;
                }
            }
            finally { IDisposable d = stream as IDisposable; if (d != null) d.Dispose(); }
        }
        finally { Close(pi); }
    }
}
