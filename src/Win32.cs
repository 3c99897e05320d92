/*
 * Gathers the constants, structures and native entry points the other files pass to user32 and
 * gdi32. The structures use sequential layout, so their fields reach native code in the order
 * declared. Only GetWindowLongPtr and SetWindowLongPtr add logic: they choose the export that
 * matches the process bitness.
 */
using System;
using System.Runtime.InteropServices;

namespace EasyWin
{
    // P/Invoke declarations used by the shell (user32 / gdi32).
    static class Win32
    {
        /// <summary>
        /// Index of the extended window style, for the GetWindowLongPtr and SetWindowLongPtr
        /// wrappers below.
        /// </summary>
        public const int GWL_EXSTYLE = -20;
        /// <summary>
        /// Sent together with HTCAPTION, this makes Windows treat a mouse press as a press on the
        /// title bar.
        /// </summary>
        public const int WM_NCLBUTTONDOWN = 0xA1;
        public const int HTCAPTION = 2;
        public const int WM_HOTKEY = 0x0312;
        public const uint GW_HWNDPREV = 3;
        /// <summary>
        /// A held key sends WM_HOTKEY once instead of repeating it.
        /// </summary>
        public const uint MOD_NOREPEAT = 0x4000;
        /// <summary>
        /// ULW_ALPHA together with AC_SRC_ALPHA makes UpdateLayeredWindow use each pixel's alpha,
        /// which it takes as premultiplied.
        /// </summary>
        public const int ULW_ALPHA = 2;
        public const byte AC_SRC_OVER = 0, AC_SRC_ALPHA = 1;
        public const int WCA_ACCENT_POLICY = 19;
        /// <summary>
        /// Posting to this handle addresses every top-level window.
        /// </summary>
        public static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);

        [StructLayout(LayoutKind.Sequential)]
        public struct POINT { public int X, Y; public POINT(int x, int y) { X = x; Y = y; } }

        [StructLayout(LayoutKind.Sequential)]
        public struct SIZE { public int CX, CY; public SIZE(int cx, int cy) { CX = cx; CY = cy; } }

        /// <summary>
        /// Pack = 1 keeps the four bytes contiguous, matching the native four-byte struct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }

        [StructLayout(LayoutKind.Sequential)]
        public struct AccentPolicy { public int AccentState, AccentFlags, GradientColor, AnimationId; }

        /// <summary>
        /// Data points at an AccentPolicy in unmanaged memory, and SizeOfData is its size in bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WindowCompositionAttributeData { public int Attribute; public IntPtr Data; public int SizeOfData; }

        // GetWindowLongPtr / SetWindowLongPtr exist only in 64-bit user32.
        public static IntPtr GetWindowLongPtr(IntPtr hWnd, int index)
        {
            // IntPtr.Size is 8 in a 64-bit process; a 32-bit process gets the 32-bit result
            // widened to IntPtr.
            return IntPtr.Size == 8 ? GetWindowLongPtr64(hWnd, index) : new IntPtr(GetWindowLong32(hWnd, index));
        }

        public static IntPtr SetWindowLongPtr(IntPtr hWnd, int index, IntPtr value)
        {
            // In a 32-bit process the value is narrowed with ToInt32, which always fits there
            // because IntPtr is 32 bits wide.
            return IntPtr.Size == 8 ? SetWindowLongPtr64(hWnd, index, value) : new IntPtr(SetWindowLong32(hWnd, index, value.ToInt32()));
        }

        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        static extern IntPtr GetWindowLongPtr64(IntPtr hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        static extern int GetWindowLong32(IntPtr hWnd, int index);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int index, IntPtr value);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        static extern int SetWindowLong32(IntPtr hWnd, int index, int value);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint flags);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateRoundRectRgn(int x1, int y1, int x2, int y2, int w, int h);

        [DllImport("user32.dll")]
        public static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool redraw);

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        public static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr GetWindow(IntPtr hWnd, uint cmd);

        /// <summary>
        /// Unicode marshalling matches the W export. The same name gives the same message number in
        /// every process of the session.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "RegisterWindowMessageW", CharSet = CharSet.Unicode)]
        public static extern uint RegisterWindowMessage(string name);

        [DllImport("user32.dll")]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint mods, uint vk);

        [DllImport("user32.dll")]
        public static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        /// <summary>
        /// pptDst and psize set the window's new position and size, and pptSrc picks the top-left
        /// point of the bitmap selected into hdcSrc.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool UpdateLayeredWindow(IntPtr hWnd, IntPtr hdcDst, ref POINT pptDst, ref SIZE psize,
            IntPtr hdcSrc, ref POINT pptSrc, int crKey, ref BLENDFUNCTION pblend, int flags);

        [DllImport("user32.dll")]
        public static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr obj);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr obj);

        /// <summary>
        /// Not part of the documented API; Acrylic calls it with WCA_ACCENT_POLICY.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int SetWindowCompositionAttribute(IntPtr hWnd, ref WindowCompositionAttributeData data);
    }
}
