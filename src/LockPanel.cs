// SHELL ONLY: to be written (issue: lock screen).
using System;
using System.Windows.Forms;

namespace EasyWin
{
    class LockPanel : Panel
    {
        public event Action Unlocked;
        public LockPanel(bool setup) { }
        public void FocusInput() { }
    }

    static class LockStore
    {
        public static bool HasPassword() { return false; }
    }
}
