/*
 * A white panel laid over the window with a centred card. It either checks the lock password or,
 * in setup mode, takes a new one twice and saves it; either success raises Unlocked. The card is
 * stacked top to bottom by AddLabel and AddBox, and LockStore keeps the password in lock.dat as a
 * random salt plus a SHA-256 hash.
 */
using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace EasyWin
{
    // Covers the whole window: asks for the lock password, or (setup) sets a new one.
    class LockPanel : Panel
    {
        public event Action Unlocked;
        readonly Panel _card = new Panel();
        readonly TextBox _pass;
        readonly TextBox _confirm;
        readonly Label _error;
        /// <summary>
        /// The next free vertical position in the card. Every AddLabel and AddBox places its
        /// control at _y and then moves it down.
        /// </summary>
        int _y;

        public LockPanel(bool setup)
        {
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei", 9.5f);
            AddLabel(setup ? "设置锁屏密码" : "屏幕已锁定", Color.FromArgb(22, 26, 32), 16f, 48);
            _pass = AddBox(setup ? "新密码" : "请输入密码解锁");
            // _confirm stays null in unlock mode; Submit and the Enter handler use that null to
            // tell the two modes apart.
            if (setup) _confirm = AddBox("确认密码");
            _error = AddLabel("", Color.FromArgb(242, 69, 61), 9.5f, 30);
            var btn = new Button { Text = setup ? "确定" : "解锁", Bounds = new Rectangle(0, _y, 280, 34) };
            btn.FlatStyle = FlatStyle.Flat;
            btn.FlatAppearance.BorderSize = 0;
            btn.BackColor = Color.FromArgb(241, 242, 245);
            btn.ForeColor = Color.FromArgb(22, 26, 32);
            btn.Cursor = Cursors.Hand;
            btn.Click += (s, e) => Submit();
            _card.Controls.Add(btn);
            // The card ends at the bottom of the button. In unlock mode the button top is 48 + 60
            // + 30 = 138, giving a card height of 172; setup adds another 60.
            _card.Size = new Size(280, _y + 34);
            Controls.Add(_card);
        }

        public void FocusInput()
        {
            _pass.Focus();
        }

        Label AddLabel(string text, Color color, float size, int height)
        {
            var lb = new Label { Text = text, ForeColor = color, Font = new Font("Microsoft YaHei", size), Bounds = new Rectangle(0, _y, 280, height) };
            lb.TextAlign = ContentAlignment.MiddleCenter;
            _card.Controls.Add(lb);
            _y += height;
            return lb;
        }

        TextBox AddBox(string caption)
        {
            var lb = AddLabel(caption, Color.FromArgb(139, 147, 161), 9.5f, 24);
            lb.TextAlign = ContentAlignment.MiddleLeft;
            var box = new TextBox { UseSystemPasswordChar = true, Font = new Font("Microsoft YaHei", 11f), Bounds = new Rectangle(0, _y, 280, 28) };
            box.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                // Enter in the first box moves to the confirmation box in setup mode; in any other
                // case it submits.
                if (box == _pass && _confirm != null) _confirm.Focus();
                else Submit();
            };
            _card.Controls.Add(box);
            _y += 36;
            return box;
        }

        void Submit()
        {
            string p = _pass.Text;
            if (p.Length == 0) { ShowError("请输入密码"); return; }
            if (_confirm != null)
            {
                if (p != _confirm.Text) { ShowError("两次输入的密码不一致"); return; }
                // Setup also raises Unlocked once the new password is stored.
                LockStore.SetPassword(p);
            }
            else if (!LockStore.Check(p)) { _pass.Text = ""; ShowError("密码错误"); return; }
            if (Unlocked != null) Unlocked();
        }

        void ShowError(string text)
        {
            _error.Text = text;
            _pass.Focus();
        }

        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            _card.Location = new Point((Width - _card.Width) / 2, (Height - _card.Height) / 2);
        }

        // Keep Tab inside the panel so the locked page behind gets no focus.
        protected override bool ProcessDialogKey(Keys keyData)
        {
            // Matches only Tab and Shift+Tab; Ctrl+Tab still goes to the base handling.
            if ((keyData & ~Keys.Shift) == Keys.Tab)
            {
                Form f = FindForm();
                _card.SelectNextControl(f == null ? null : f.ActiveControl, (keyData & Keys.Shift) == 0, true, true, true);
                return true;
            }
            return base.ProcessDialogKey(keyData);
        }
    }

    // The lock password as salt + SHA-256 in lock.dat beside the exe.
    static class LockStore
    {
        static string FilePath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lock.dat"); } }

        public static bool HasPassword()
        {
            return File.Exists(FilePath);
        }

        public static void SetPassword(string password)
        {
            var salt = new byte[16];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            // A new 16-byte salt is made on each call, so the same password gives a different
            // lock.dat every time. The file holds "salt:hash", both in Base64.
            File.WriteAllText(FilePath, Convert.ToBase64String(salt) + ":" + Hash(salt, password));
        }

        public static bool Check(string password)
        {
            // Without lock.dat no password matches. A file that does not split into exactly two
            // parts is rejected as well.
            if (!HasPassword()) return false;
            string[] p = File.ReadAllText(FilePath).Trim().Split(':');
            return p.Length == 2 && Hash(Convert.FromBase64String(p[0]), password) == p[1];
        }

        static string Hash(byte[] salt, string password)
        {
            byte[] pw = Encoding.UTF8.GetBytes(password);
            // The bytes hashed are the salt followed by the UTF-8 password.
            var data = new byte[salt.Length + pw.Length];
            salt.CopyTo(data, 0);
            pw.CopyTo(data, salt.Length);
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(data));
        }
    }
}
