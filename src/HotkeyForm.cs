/*
 * A modal dialog with five read-only boxes, one for each hotkey, each showing the combination last
 * pressed in it. The caller reads the results through the five Spec properties, which return the
 * box texts by index in the same order as the labels.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EasyWin
{
    // Edits the five hotkeys: each box takes the combination pressed in it.
    class HotkeyForm : Form
    {
        readonly TextBox[] _boxes = new TextBox[5];

        public string HideSpec { get { return _boxes[0].Text; } }
        public string LockSpec { get { return _boxes[1].Text; } }
        public string ReloadSpec { get { return _boxes[2].Text; } }
        public string BackSpec { get { return _boxes[3].Text; } }
        public string ForwardSpec { get { return _boxes[4].Text; } }

        public HotkeyForm(Config cfg)
        {
            Text = "设置快捷键";
            Font = new Font("Microsoft YaHei", 9.5f);
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
            ClientSize = new Size(340, 232);
            string[] names = { "显示 / 隐藏窗口", "锁定屏幕", "刷新", "后退", "前进" };
            // With no config every box starts empty, because the null entries become "" below.
            string[] specs = cfg == null ? new string[5]
                : new[] { cfg.HotkeyHide, cfg.HotkeyLock, cfg.HotkeyReload, cfg.HotkeyBack, cfg.HotkeyForward };
            for (int i = 0; i < 5; i++)
            {
                // Rows are 34 pixels apart, so the fifth row ends at 174 and the buttons sit below
                // it at 192.
                var lb = new Label { Text = names[i], Bounds = new Rectangle(12, 14 + i * 34, 120, 24), TextAlign = ContentAlignment.MiddleLeft };
                _boxes[i] = new TextBox { Text = specs[i] ?? "", ReadOnly = true, Bounds = new Rectangle(136, 14 + i * 34, 192, 24) };
                _boxes[i].KeyDown += OnKey;
                Controls.Add(lb); Controls.Add(_boxes[i]);
            }
            var ok = new Button { Text = "确定", DialogResult = DialogResult.OK, Bounds = new Rectangle(160, 192, 80, 28) };
            var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(248, 192, 80, 28) };
            AcceptButton = ok; CancelButton = cancel;
            Controls.Add(ok); Controls.Add(cancel);
        }

        // Arrows in a box are keys to take, not focus moves (Mono moves focus on Alt+Left).
        protected override bool ProcessDialogKey(Keys keyData)
        {
            Keys k = keyData & Keys.KeyCode;
            // Returning false lets Left, Up, Right and Down reach the box's KeyDown handler, so a
            // combination such as Alt+Left can be recorded.
            if (ActiveControl is TextBox && k >= Keys.Left && k <= Keys.Down) return false;
            return base.ProcessDialogKey(keyData);
        }

        // Spec as ShellWindow.ParseHotkey reads it: "Ctrl+Alt+H", "Ctrl+1", "F5", "Alt+Left".
        static void OnKey(object sender, KeyEventArgs e)
        {
            e.SuppressKeyPress = true;
            var box = (TextBox)sender;
            Keys k = e.KeyCode;
            // Backspace and Delete clear the box, leaving that hotkey empty.
            if (k == Keys.Back || k == Keys.Delete) { box.Text = ""; return; }
            // A modifier pressed alone changes nothing. The box keeps its text until a
            // non-modifier key arrives while the modifiers are held.
            if (k == Keys.ControlKey || k == Keys.ShiftKey || k == Keys.Menu || k == Keys.LWin || k == Keys.RWin) return;
            string s = (e.Control ? "Ctrl+" : "") + (e.Alt ? "Alt+" : "") + (e.Shift ? "Shift+" : "");
            bool single = (k >= Keys.A && k <= Keys.Z) || (k >= Keys.D0 && k <= Keys.D9);
            // Letter and digit key codes equal their ASCII characters, so Ctrl+Shift with D1 gives
            // "Ctrl+Shift+1". Other keys use their enum name, such as F5 or NumPad1.
            box.Text = s + (single ? ((char)k).ToString() : k.ToString());
        }
    }
}
