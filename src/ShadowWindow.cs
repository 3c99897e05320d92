// SHELL ONLY: to be written (issue: window look).
using System;
using System.Windows.Forms;

namespace EasyWin
{
    class ShadowWindow : Form
    {
        public ShadowWindow(int spread, float opacity, int radius) { Spread = spread; }
        public int Spread { get; private set; }
        public void UpdateShadow(int w, int h) { }
    }

    static class Acrylic
    {
        public static void Enable(IntPtr hwnd) { }
        public static void Disable(IntPtr hwnd) { }
    }

    class ModernMenuRenderer : ToolStripProfessionalRenderer { }
}
