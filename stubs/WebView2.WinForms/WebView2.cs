// Stand-in for Microsoft.Web.WebView2.WinForms (Windows' Edge WebView2 control): only the members the client calls.
// It shows the frames of the page that Chromium renders at the control's size, and hands mouse and keys on to the page.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        static readonly Dictionary<Keys, string> keyNames = new Dictionary<Keys, string> {
            { Keys.Back, "Backspace" }, { Keys.Tab, "Tab" }, { Keys.Enter, "Enter" }, { Keys.Delete, "Delete" }, { Keys.Escape, "Escape" },
            { Keys.Left, "ArrowLeft" }, { Keys.Right, "ArrowRight" }, { Keys.Up, "ArrowUp" }, { Keys.Down, "ArrowDown" }, { Keys.Home, "Home" }, { Keys.End, "End" } };
        Image frame;
        Uri source;

        public WebView2() { SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.Selectable, true); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source {
            get { return source; }
            // A Source set before initialization is only stored and is not loaded later, whereas
            // WebView2 starts initialization itself and then navigates.
            set { source = value; if (CoreWebView2 != null) { var navigating = CoreWebView2.Navigate(value.AbsoluteUri); } }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment, CoreWebView2ControllerOptions controllerOptions) {
            if (CoreWebView2 != null) return;
            var view = await CoreWebView2.Start(environment, controllerOptions);
            view.Frame += delegate (byte[] data) {
                Image old = frame;
                using (var stream = new MemoryStream(data)) using (var image = Image.FromStream(stream)) frame = new Bitmap(image);
                if (old != null) old.Dispose();
                Invalidate();
            };
            CoreWebView2 = view;
            await Resized();
            await view.Send("Page.startScreencast", new { format = "jpeg", quality = 85 });
        }

        public Task<string> ExecuteScriptAsync(string script) { return CoreWebView2.ExecuteScriptAsync(script); }

        Task Resized() {
            if (CoreWebView2 == null || Width <= 0 || Height <= 0) return Task.FromResult(0);
            return CoreWebView2.Send("Emulation.setDeviceMetricsOverride", new { width = Width, height = Height, deviceScaleFactor = 1, mobile = false });
        }

        protected override void OnResize(EventArgs e) { base.OnResize(e); var resizing = Resized(); }

        protected override void OnPaint(PaintEventArgs e) {
            e.Graphics.Clear(Color.White);
            if (frame != null) e.Graphics.DrawImageUnscaled(frame, 0, 0);
        }

        void Mouse(string type, MouseEventArgs e, int clicks) {
            if (CoreWebView2 == null) return;
            string button = e.Button == MouseButtons.Left ? "left" : e.Button == MouseButtons.Right ? "right" : e.Button == MouseButtons.Middle ? "middle" : "none";
            var sending = CoreWebView2.Send("Input.dispatchMouseEvent", new { type = type, x = e.X, y = e.Y, button = button, clickCount = clicks, deltaX = 0, deltaY = -e.Delta });
        }

        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); Mouse("mousePressed", e, e.Clicks); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); Mouse("mouseReleased", e, 1); }
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); Mouse("mouseMoved", e, 0); }
        protected override void OnMouseWheel(MouseEventArgs e) { base.OnMouseWheel(e); Mouse("mouseWheel", e, 0); }

        /// <summary>
        /// Only these eleven keys and printable characters reach the page, so shortcuts such as
        /// Ctrl+C or F5 are not passed on, unlike WebView2, where the browser receives all keyboard
        /// input.
        /// </summary>
        protected override bool IsInputKey(Keys keyData) { return keyNames.ContainsKey(keyData & Keys.KeyCode) || base.IsInputKey(keyData); }

        protected override void OnKeyDown(KeyEventArgs e) {
            base.OnKeyDown(e);
            string key;
            if (CoreWebView2 == null || !keyNames.TryGetValue(e.KeyCode, out key)) return;
            var down = CoreWebView2.Send("Input.dispatchKeyEvent", new { type = key == "Enter" ? "keyDown" : "rawKeyDown", key = key, windowsVirtualKeyCode = (int)e.KeyCode, text = key == "Enter" ? "\r" : "" });
            var up = CoreWebView2.Send("Input.dispatchKeyEvent", new { type = "keyUp", key = key, windowsVirtualKeyCode = (int)e.KeyCode });
        }

        protected override void OnKeyPress(KeyPressEventArgs e) {
            base.OnKeyPress(e);
            if (CoreWebView2 != null && !char.IsControl(e.KeyChar)) { var typing = CoreWebView2.Send("Input.insertText", new { text = e.KeyChar.ToString() }); }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && CoreWebView2 != null) { CoreWebView2.Close(); CoreWebView2 = null; }
            base.Dispose(disposing);
        }
    }
}
