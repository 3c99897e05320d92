/*
 * Draws the shadow as a bitmap of black pixels whose alpha fades with distance outside a rounded
 * rectangle, and hands it to UpdateLayeredWindow. The owner places this form Spread pixels larger
 * than its window on every side and calls UpdateShadow with its own size. The bitmap is rebuilt
 * only when that size changes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EasyWin
{
    // Soft shadow of a frameless window: a click-through layered window
    // behind it, drawn with per-pixel alpha through UpdateLayeredWindow.
    class ShadowWindow : Form
    {
        readonly float _opacity;
        readonly int _radius;
        int _w, _h;

        public ShadowWindow(int spread, float opacity, int radius)
        {
            Spread = spread;
            _opacity = opacity;
            _radius = radius;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
        }

        public int Spread { get; private set; }

        /// <summary>
        /// Showing the shadow does not take focus from the window it belongs to.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x80000 | 0x20 | 0x80 | 0x08000000; // LAYERED | TRANSPARENT | TOOLWINDOW | NOACTIVATE
                return cp;
            }
        }

        // The window it shadows (Spread inside its bounds) stays above it.
        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (!Visible) return;
            // A form counts as the shadowed one when its bounds, grown by Spread, equal these
            // bounds. BringToFront is posted with BeginInvoke, so it runs from the message queue
            // after this handler.
            foreach (Form f in Application.OpenForms)
                if (f != this && Rectangle.Inflate(f.Bounds, Spread, Spread) == Bounds) BeginInvoke((Action)f.BringToFront);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // A new handle has no layered content yet, so the cached size is cleared. The next
            // UpdateShadow then draws even if the size has not changed.
            _w = _h = 0;
        }

        public void UpdateShadow(int w, int h)
        {
            if (w == _w && h == _h) return;
            _w = w;
            _h = h;
            IntPtr hbmp;
            using (Bitmap bmp = Draw(w, h)) hbmp = bmp.GetHbitmap(Color.FromArgb(0));
            IntPtr screen = Win32.GetDC(IntPtr.Zero);
            IntPtr mem = Win32.CreateCompatibleDC(screen);
            IntPtr old = Win32.SelectObject(mem, hbmp);
            var dst = new Win32.POINT(Left, Top);
            var size = new Win32.SIZE(w + 2 * Spread, h + 2 * Spread);
            var src = new Win32.POINT(0, 0);
            var blend = new Win32.BLENDFUNCTION { BlendOp = Win32.AC_SRC_OVER, SourceConstantAlpha = 255, AlphaFormat = Win32.AC_SRC_ALPHA };
            Win32.UpdateLayeredWindow(Handle, screen, ref dst, ref size, mem, ref src, 0, ref blend, Win32.ULW_ALPHA);
            // The old bitmap is selected back into the DC before the HBITMAP is deleted, because
            // GDI will not delete a bitmap still selected into a DC.
            Win32.SelectObject(mem, old);
            Win32.DeleteObject(hbmp);
            Win32.DeleteDC(mem);
            Win32.ReleaseDC(IntPtr.Zero, screen);
        }

        // Black, so straight and premultiplied ARGB are the same pixels.
        // Alpha falls off with the distance d outside the rounded rect.
        Bitmap Draw(int w, int h)
        {
            int s = Spread, bw = w + 2 * s, bh = h + 2 * s;
            // Min(w, h) / 2 is integer division. With w 100, h 60 and radius 8, r is 8, hx 42 and
            // hy 22, which are the half lengths of the straight edges.
            float r = Math.Min(_radius, Math.Min(w, h) / 2), hx = w / 2f - r, hy = h / 2f - r;
            int[] px = new int[bw * bh];
            for (int y = 0; y < bh; y++)
            {
                float qy = Math.Max(Math.Abs(y + 0.5f - s - h / 2f) - hy, 0);
                for (int x = 0; x < bw; x++)
                {
                    float qx = Math.Max(Math.Abs(x + 0.5f - s - w / 2f) - hx, 0);
                    float d = (float)Math.Sqrt(qx * qx + qy * qy) - r;
                    // Pixels inside the shape, and pixels Spread or more outside it, stay fully
                    // transparent.
                    if (d <= 0 || d >= s) continue;
                    float f = 1 - d / s;
                    // Alpha falls off with the square of f. With opacity 0.3, Spread 12 and d 3, f
                    // is 0.75 and alpha is (int)(0.3 × 255 × 0.5625) = 43.
                    px[y * bw + x] = (int)(_opacity * 255 * f * f) << 24;
                }
            }
            Bitmap bmp = new Bitmap(bw, bh, PixelFormat.Format32bppArgb);
            BitmapData data = bmp.LockBits(new Rectangle(0, 0, bw, bh), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            Marshal.Copy(px, 0, data.Scan0, px.Length);
            bmp.UnlockBits(data);
            return bmp;
        }
    }
}
