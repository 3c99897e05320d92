/*
 * Turns the blurred acrylic backdrop of a window on or off by handing an accent policy to
 * SetWindowCompositionAttribute; Enable and Disable differ only in the accent state they pass.
 */
using System;
using System.Runtime.InteropServices;

namespace EasyWin
{
    // Blurred desktop behind a transparent window (undocumented accent policy).
    static class Acrylic
    {
        public static void Enable(IntPtr hwnd) { SetAccent(hwnd, 4); }   // ACCENT_ENABLE_ACRYLICBLURBEHIND
        public static void Disable(IntPtr hwnd) { SetAccent(hwnd, 0); }  // ACCENT_DISABLED

        static void SetAccent(IntPtr hwnd, int state)
        {
            // GradientColor is AABBGGRR: a faint white tint.
            var accent = new Win32.AccentPolicy { AccentState = state, AccentFlags = 2, GradientColor = 0x01FFFFFF };
            int size = Marshal.SizeOf(accent);
            // The native call reads the policy through a pointer, so the struct is copied into
            // unmanaged memory and freed right after the call returns.
            IntPtr p = Marshal.AllocHGlobal(size);
            Marshal.StructureToPtr(accent, p, false);
            var data = new Win32.WindowCompositionAttributeData { Attribute = Win32.WCA_ACCENT_POLICY, Data = p, SizeOfData = size };
            Win32.SetWindowCompositionAttribute(hwnd, ref data);
            Marshal.FreeHGlobal(p);
        }
    }
}
