using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>
/// Brings chat content in from the screen: the user picks a part of the screen, and its text is read
/// by the helper script chat-ocr.cjs.
/// </summary>
internal static class NativeImport {
    /// <summary>
    /// Shows a screenshot of the primary screen full-screen; the rectangle dragged over it is returned,
    /// or null when the user presses Esc or picks nothing.
    /// </summary>
    public static Bitmap Capture() {
        Rectangle bounds = Screen.PrimaryScreen.Bounds;
        using (var screen = new Bitmap(bounds.Width, bounds.Height)) {
            using (var g = Graphics.FromImage(screen)) g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            Bitmap result = null; Point start = Point.Empty; Rectangle pick = Rectangle.Empty; bool dragging = false;
            using (var f = new Form { FormBorderStyle = FormBorderStyle.None, TopMost = true, StartPosition = FormStartPosition.Manual, Bounds = bounds, BackgroundImage = screen, Cursor = Cursors.Cross, KeyPreview = true, ShowInTaskbar = false }) {
                f.KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) f.Close(); };
                f.MouseDown += (s, e) => { dragging = true; start = e.Location; pick = Rectangle.Empty; };
                f.MouseMove += (s, e) => { if (!dragging) return; pick = Rectangle.FromLTRB(Math.Min(start.X, e.X), Math.Min(start.Y, e.Y), Math.Max(start.X, e.X), Math.Max(start.Y, e.Y)); f.Invalidate(); };
                f.MouseUp += (s, e) => {
                    dragging = false;
                    pick.Intersect(new Rectangle(Point.Empty, screen.Size));
                    if (pick.Width < 4 || pick.Height < 4) return;
                    result = screen.Clone(pick, PixelFormat.Format32bppArgb); f.Close();
                };
                f.Paint += (s, e) => { using (var pen = new Pen(Color.Red, 2)) e.Graphics.DrawRectangle(pen, pick); };
                f.ShowDialog();
            }
            return result;
        }
    }

    /// <summary>
    /// Returns chat-ocr.cjs's JSON for the image, which is saved as a temporary PNG for the script and
    /// deleted afterwards.
    /// </summary>
    public static async Task<string> Recognize(Bitmap image, string root) {
        string file = Path.Combine(Path.GetTempPath(), "chat-ocr-" + Guid.NewGuid().ToString("N") + ".png");
        image.Save(file, ImageFormat.Png);
        try { return (await LocalStartup.Command(root, "chat-ocr.cjs", new[] { file }, "")).Trim(); }
        finally { File.Delete(file); }
    }
}
