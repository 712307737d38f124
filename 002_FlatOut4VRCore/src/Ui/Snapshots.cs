using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using FlatOut4VR.Core;
using FlatOut4VR.Host;

namespace FlatOut4VR.Ui;

/// <summary>
/// Draws the window's pages for a sandbox into PNG files (--snapshot), without running any job:
/// the opening page, or with --snapshot-screens every page this PC's state reaches.
/// </summary>
internal static class Snapshots
{
    public static int Render(IHost host, Options opt)
    {
        App app;
        try { app = new App(host, opt); }
        catch (InvalidDataException bad) { Console.Error.WriteLine(bad.Message); return 5; }
        Directory.CreateDirectory(opt.SnapshotDir!);
        using var form = new MainForm(app);
        Save(form, opt.SnapshotDir!);
        // Ports, Uninstall and Repair are reached from the Play page; every other page is the only
        // one its state reaches until a job has run.
        if (opt.SnapshotScreens && form.Page == "play")
        {
            form.ShowPorts(); Save(form, opt.SnapshotDir!);
            form.ShowUninstall(); Save(form, opt.SnapshotDir!);
            form.OpenRepair(false); Save(form, opt.SnapshotDir!);
        }
        return 0;
    }

    private static void Save(MainForm form, string dir)
    {
        // Tall enough for the whole page, so nothing is hidden behind a scroll bar.
        form.ClientSize = new Size(form.ClientSize.Width, Math.Max(640, form.FullHeight));
        form.PerformLayout();
        using var bmp = new Bitmap(form.ClientSize.Width, form.ClientSize.Height);
        using (var g = Graphics.FromImage(bmp)) Draw(form, g, Point.Empty);
        var file = Path.Combine(dir, form.Page + ".png");
        bmp.Save(file, ImageFormat.Png);
        Console.Out.WriteLine("SNAPSHOT: " + file);
    }

    /// <summary>
    /// Each control's own DrawToBitmap, placed at its spot: Mono's DrawToBitmap of a whole form
    /// leaves the children out. A multi-line TextBox draws its lines on one another there, so its
    /// text is drawn here.
    /// </summary>
    private static void Draw(Control c, Graphics g, Point at)
    {
        if (c.Width <= 0 || c.Height <= 0) return;
        if (c is TextBox { Multiline: true } box)
        {
            var r = new Rectangle(at, box.Size);
            g.FillRectangle(SystemBrushes.Window, r);
            g.DrawRectangle(SystemPens.ControlDark, r.X, r.Y, r.Width - 1, r.Height - 1);
            r.Inflate(-4, -4);
            TextRenderer.DrawText(g, box.Text, box.Font, r, box.ForeColor, TextFormatFlags.WordBreak);
            return;
        }
        using (var b = new Bitmap(c.Width, c.Height))
        {
            c.DrawToBitmap(b, new Rectangle(Point.Empty, c.Size));
            g.DrawImage(b, at.X, at.Y);
        }
        // The first child is the top one, so it is drawn last.
        for (int i = c.Controls.Count - 1; i >= 0; i--)
        {
            var k = c.Controls[i];
            Draw(k, g, new Point(at.X + k.Left, at.Y + k.Top));
        }
    }
}
