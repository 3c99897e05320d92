// SHELL ONLY: to be written (issue: hotkey dialog).
using System.Windows.Forms;

namespace EasyWin
{
    class HotkeyForm : Form
    {
        public HotkeyForm(Config cfg) { }
        public string HideSpec { get { return ""; } }
        public string LockSpec { get { return ""; } }
        public string ReloadSpec { get { return ""; } }
        public string BackSpec { get { return ""; } }
        public string ForwardSpec { get { return ""; } }
    }
}
