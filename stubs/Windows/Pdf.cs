// Stand-in for Windows' PDF engine (Windows.Data.Pdf, Windows.Storage), which these machines lack:
// only the types and members that PdfVec reaches by reflection. The real work is handed on to
// poppler-utils: pdfinfo gives the page count and sizes, pdftocairo the page's pixels.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Windows.Foundation
{
    public interface IAsyncOperation<T> { T GetResults(); }
    public interface IAsyncAction { void GetResults(); }
    public struct Size { public double Width, Height; }
    // operazione gia' pronta: il lavoro si fa quando si chiedono i risultati
    internal sealed class Op<T> : IAsyncOperation<T>, IAsyncAction
    {
        readonly Func<T> run;
        public Op(Func<T> f) { run = f; }
        /// <summary>
        /// GetResults runs the work again on every call, on the caller's thread. Windows differs:
        /// the operation starts when it is created, and GetResults only hands back its single
        /// result.
        /// </summary>
        public T GetResults() { return run(); }
        void IAsyncAction.GetResults() { run(); }
    }
}

namespace Windows.UI { public struct Color { public byte A, R, G, B; } }

namespace Windows.Storage
{
    using Windows.Foundation;
    public sealed class StorageFile
    {
        public string Path { get; private set; }
        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path)
        {
            return new Op<StorageFile>(() =>
            {
                // Here a relative path is accepted as long as the file exists. Windows'
                // GetFileFromPathAsync rejects any path that is not absolute.
                if (!File.Exists(path)) throw new FileNotFoundException("File non trovato: " + path);
                return new StorageFile { Path = path };
            });
        }
    }
}

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal MemoryStream Data = new MemoryStream();
        public void Seek(ulong position) { Data.Position = (long)position; }
        public void Dispose() { Data.Dispose(); }
    }
}

namespace Windows.Data.Pdf
{
    using Windows.Foundation;
    using Windows.Storage;
    using Windows.Storage.Streams;

    public sealed class PdfPageRenderOptions
    {
        public uint DestinationWidth { get; set; }
        public uint DestinationHeight { get; set; }
        public UI.Color BackgroundColor { get; set; }
    }

    public sealed class PdfDocument
    {
        internal string File;
        readonly List<Size> sizes = new List<Size>();
        public uint PageCount { get { return (uint)sizes.Count; } }

        internal static string Run(string tool, string args)
        {
            var si = new ProcessStartInfo(tool, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true };
            using (Process p = Process.Start(si))
            {
                var err = p.StandardError.ReadToEndAsync();
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                // l'ultima riga dell'errore dice perche'
                string[] e = err.Result.Trim().Split('\n');
                if (p.ExitCode != 0) throw new Exception(tool + ": " + e[e.Length - 1].Trim());
                return o;
            }
        }
        static string Q(string s) { return "\"" + s.Replace("\"", "\\\"") + "\""; }

        public static IAsyncOperation<PdfDocument> LoadFromFileAsync(StorageFile file)
        {
            return new Op<PdfDocument>(() =>
            {
                var d = new PdfDocument { File = file.Path };
                var m = Regex.Match(Run("pdfinfo", Q(file.Path)), @"^Pages:\s*(\d+)", RegexOptions.Multiline);
                if (!m.Success) throw new Exception("Il file non e' un PDF leggibile.");
                int n = int.Parse(m.Groups[1].Value);
                // dimensioni di ogni pagina in punti, portate a pixel indipendenti (96 per pollice)
                string info = Run("pdfinfo", "-f 1 -l " + n + " " + Q(file.Path));
                foreach (Match s in Regex.Matches(info, @"^Page\s+\d+\s+size:\s*([\d.]+)\s*x\s*([\d.]+)", RegexOptions.Multiline))
                    d.sizes.Add(new Size { Width = double.Parse(s.Groups[1].Value, CultureInfo.InvariantCulture) * 96 / 72,
                        Height = double.Parse(s.Groups[2].Value, CultureInfo.InvariantCulture) * 96 / 72 });
                if (d.sizes.Count != n) throw new Exception("Il file non e' un PDF leggibile.");
                return d;
            });
        }
        public PdfPage GetPage(uint index)
        {
            if (index >= PageCount) throw new ArgumentOutOfRangeException("index");
            return new PdfPage { Doc = this, Index = index, Size = sizes[(int)index] };
        }
    }

    public sealed class PdfPage : IDisposable
    {
        internal PdfDocument Doc;
        internal uint Index;
        public Size Size { get; internal set; }
        public IAsyncAction RenderToStreamAsync(InMemoryRandomAccessStream output, PdfPageRenderOptions options)
        {
            return new Op<bool>(() =>
            {
                string tmp = Path.Combine(Path.GetTempPath(), "pdfpage_" + Guid.NewGuid().ToString("N"));
                uint w = options.DestinationWidth > 0 ? options.DestinationWidth : (uint)Math.Round(Size.Width);
                uint h = options.DestinationHeight > 0 ? options.DestinationHeight : (uint)Math.Round(Size.Height);
                // Only the alpha of BackgroundColor is read, so any opaque color gives
                // pdftocairo's default white page. Windows fills the page with the color that was
                // asked for.
                try
                {
                    // sfondo trasparente se il colore chiesto lo e'
                    PdfDocument.Run("pdftocairo", "-png -singlefile" + (options.BackgroundColor.A == 0 ? " -transp" : "") + " -f " + (Index + 1) + " -l " + (Index + 1)
                        + " -scale-to-x " + w + " -scale-to-y " + h + " \"" + Doc.File.Replace("\"", "\\\"") + "\" \"" + tmp + "\"");
                    byte[] png = File.ReadAllBytes(tmp + ".png");
                    output.Data.SetLength(0);
                    output.Data.Write(png, 0, png.Length);
                }
                finally { try { File.Delete(tmp + ".png"); } catch { } }
                return true;
            });
        }
        public void Dispose() { }
    }
}
