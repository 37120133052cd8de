/*
 * Shows a borderless topmost window centered on the primary screen, drawing an embedded image
 * stretched to 560 pixels wide at the image's own aspect ratio, with a one-pixel frame and a
 * loading caption along the bottom.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

internal class SplashForm : Form
{
    public SplashForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        BackColor = Th.Bg0;
        // img is a field initializer, so it is loaded before this body runs; an 800x500 image
        // gives ratio 1.6 and height 350, and without an image the fallback 1.5 gives 373.
        double ratio = img != null ? (double)img.Width / img.Height : 1.5;
        ClientSize = new Size(560, (int)(560d / ratio));
        DoubleBuffered = true;
        Rectangle wa = Screen.PrimaryScreen.Bounds;
        Location = new Point(wa.Left + (wa.Width - Width) / 2, wa.Top + (wa.Height - Height) / 2);
        if (Res.AppIcon != null) Icon = Res.AppIcon;
    }

    readonly Bitmap img = LoadSplash();
    protected override void Dispose(bool disposing)
    {
        if (disposing && img != null) img.Dispose();
        base.Dispose(disposing);
    }

    static Bitmap LoadSplash()
    {
        // Any failure returns null, and the form then paints only its background, frame and
        // caption.
        try
        {
            Assembly a = Assembly.GetExecutingAssembly();
            using (Stream s = a.GetManifestResourceStream("logo_splash.png"))
            {
                if (s == null) return null;
                // The image is copied into a new Bitmap because an image from Image.FromStream
                // depends on its stream, which is closed here.
                using (Image im = Image.FromStream(s)) return new Bitmap(im);
            }
        }
        catch { return null; }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Th.Bg0);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (img != null) g.DrawImage(img, 0, 0, ClientSize.Width, ClientSize.Height);
        // Width and height minus one keep the frame's right and bottom edges inside the client
        // area.
        using (Pen p = new Pen(Th.Line)) g.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        TextRenderer.DrawText(g, "Caricamento...", Th.F8, new Rectangle(0, ClientSize.Height - 24, ClientSize.Width, 20), Th.Dim,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
