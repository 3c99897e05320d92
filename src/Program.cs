/*
 * Opens one shell window for the configured mode and stops a second launch from opening another.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace EasyWin
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            bool first;
            // The named mutex is held until Application.Run returns, so a later launch gets first
            // false. That launch broadcasts a registered message instead; the message number is
            // the same in every process for the same name.
            using (var mutex = new Mutex(true, "EasyWinShell_SingleInstance", out first))
            {
                if (!first)
                {
                    // Already running: ask that window to show itself.
                    Win32.PostMessage(Win32.HWND_BROADCAST, Win32.RegisterWindowMessage("EasyWinShell_ShowApp"), IntPtr.Zero, IntPtr.Zero);
                    return;
                }
                Config cfg = Config.Load(AppDomain.CurrentDomain.BaseDirectory);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new ShellWindow(cfg, cfg.Mode == "login" ? cfg.Login : cfg.Main, cfg.Timeout, true));
            }
        }
    }
}
