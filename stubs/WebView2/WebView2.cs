// Stands in for the Microsoft.Web.WebView2 package and the Edge WebView2 runtime,
// driving Debian's headless Chromium over the DevTools protocol.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    // Paints the page's screencast frames and passes mouse and keys on to the page.
    public class WebView2 : Control
    {
        static readonly Dictionary<Keys, string> KeyNames = new Dictionary<Keys, string>
        {
            { Keys.Enter, "Enter" }, { Keys.Back, "Backspace" }, { Keys.Tab, "Tab" }, { Keys.Delete, "Delete" },
            { Keys.Escape, "Escape" }, { Keys.Left, "ArrowLeft" }, { Keys.Up, "ArrowUp" }, { Keys.Right, "ArrowRight" },
            { Keys.Down, "ArrowDown" }, { Keys.Home, "Home" }, { Keys.End, "End" }
        };
        Color _background = Color.White;
        Bitmap _frame;
        MouseButtons _held;
        int _clicks;

        public WebView2()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.Opaque | ControlStyles.Selectable, true);
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Color DefaultBackgroundColor
        {
            get { return _background; }
            set { _background = value; if (CoreWebView2 != null) CoreWebView2.SetBackground(value); }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            var core = new CoreWebView2(environment ?? await CoreWebView2Environment.CreateAsync(), this);
            await core.Init();
            CoreWebView2 = core;
            SyncView();
        }

        /// <summary>
        /// Before EnsureCoreWebView2Async finishes, CoreWebView2 is null and this throws
        /// NullReferenceException. The WinForms control throws InvalidOperationException for an
        /// uninitialized core.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string script) { return CoreWebView2.ExecuteScriptAsync(script); }

        internal void OnNavigationCompleted(CoreWebView2NavigationCompletedEventArgs e)
        {
            if (NavigationCompleted != null) NavigationCompleted(this, e);
        }

        internal void SetFrame(Bitmap frame)
        {
            if (_frame != null) _frame.Dispose();
            _frame = frame;
            if (!IsDisposed) Invalidate();
        }

        internal void SyncView()
        {
            if (IsHandleCreated) CoreWebView2.SyncView(PointToScreen(Point.Empty), ClientSize, Screen.FromControl(this).Bounds);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(_background.A == 0 ? BackColor : _background);
            if (_frame != null) e.Graphics.DrawImage(_frame, 0, 0, _frame.Width, _frame.Height);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (CoreWebView2 != null) SyncView();
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            _held |= e.Button;
            _clicks = Math.Max(1, e.Clicks);
            Mouse("mousePressed", e, e.Button, _clicks);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _held &= ~e.Button;
            Mouse("mouseReleased", e, e.Button, _clicks);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Mouse("mouseMoved", e, (_held & MouseButtons.Left) != 0 ? MouseButtons.Left : _held, 0);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Mouse("mouseWheel", e, MouseButtons.None, 0);
        }

        void Mouse(string type, MouseEventArgs e, MouseButtons button, int clicks)
        {
            if (CoreWebView2 == null) return;
            SyncView();
            int buttons = ((_held & MouseButtons.Left) != 0 ? 1 : 0) | ((_held & MouseButtons.Right) != 0 ? 2 : 0) | ((_held & MouseButtons.Middle) != 0 ? 4 : 0);
            string name = button == MouseButtons.Left ? "left" : button == MouseButtons.Right ? "right" : button == MouseButtons.Middle ? "middle" : "none";
            CoreWebView2.Call("Input.dispatchMouseEvent", new { type, x = e.X, y = e.Y, button = name, buttons, clickCount = clicks,
                deltaX = 0, deltaY = -e.Delta, modifiers = Modifiers(ModifierKeys) });
        }

        static int Modifiers(Keys k)
        {
            return ((k & Keys.Alt) != 0 ? 1 : 0) | ((k & Keys.Control) != 0 ? 2 : 0) | ((k & Keys.Shift) != 0 ? 8 : 0);
        }

        protected override bool IsInputKey(Keys keyData) { return true; }

        /// <summary>
        /// Only the keys in KeyNames reach the page as key events, and only printable characters
        /// arrive through OnKeyPress, so shortcuts and other keys are dropped. The WinForms control
        /// passes keyboard input to the browser itself.
        /// </summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            string key;
            if (CoreWebView2 == null || !KeyNames.TryGetValue(e.KeyCode, out key)) return;
            var k = new Dictionary<string, object> { { "type", "rawKeyDown" }, { "key", key }, { "code", key },
                { "windowsVirtualKeyCode", (int)e.KeyCode }, { "modifiers", Modifiers(e.Modifiers) } };
            if (key == "Enter") { k["type"] = "keyDown"; k["text"] = "\r"; }
            CoreWebView2.Call("Input.dispatchKeyEvent", k);
            k["type"] = "keyUp";
            k.Remove("text");
            CoreWebView2.Call("Input.dispatchKeyEvent", k);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (CoreWebView2 != null && e.KeyChar >= ' ' && e.KeyChar != (char)127)
                CoreWebView2.Call("Input.insertText", new { text = e.KeyChar.ToString() });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
