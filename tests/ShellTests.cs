/*
 * Runs ShellWindow end to end against login.html and main.html. Each test builds a window from
 * Ui.Cfg() and drives it through page scripts, menu items, reflection on private members or direct
 * window messages. It then checks window bounds, page state and lines in debug.log. The helpers
 * stack: Open shows a window and calls Loaded, Loaded waits for the URL and then for a ready page,
 * and LoggedIn reaches main.html through the page's loginOk button. Tests that change shared state
 * put it back themselves: the static environment task, config.ini, environment variables and
 * lock.dat.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace EasyWin.Tests
{
    // The jobs, through ShellWindow on the stub site in the Chromium stand-in.
    public class ShellTests
    {
        static async Task<ShellWindow> Open(Config cfg, WindowOptions opt, string page)
        {
            var w = new ShellWindow(cfg, opt, 3000, true);
            w.Show();
            await Loaded(w, page);
            return w;
        }

        static async Task Loaded(ShellWindow w, string page)
        {
            // The wait has two stages. First the window must be visible with page in its URL. Then
            // the page must report readyState "complete" and an external.loginOk function, which
            // the concatenation gives as the JSON "completefunction". A page without external
            // throws, reads as "null" and keeps the wait going.
            await Ui.Until(() => w.Visible && Ui.Url(w).Contains(page), page);
            await PageIs(w, "document.readyState + typeof external.loginOk", "\"completefunction\"");
        }

        static async Task Click(ShellWindow w, string id)
        {
            // The click is queued with setTimeout so that the evaluation returns at once. A click
            // that opens a confirm, prompt or alert would otherwise hold the evaluation open until
            // the dialog is answered, and the test could never answer it.
            await Ui.Eval(w, "setTimeout(function(){ document.getElementById('" + id + "').click(); }, 0)");
        }

        // The main window, logged in through the page's external.loginOk.
        static async Task<ShellWindow> LoggedIn(Config cfg = null)
        {
            cfg = cfg ?? Ui.Cfg();
            var w = await Open(cfg, cfg.Login, "login.html");
            await Click(w, "loginOk");
            await Loaded(w, "main.html");
            // Reaching main.html is not enough, because the tests that follow check sizes and
            // bounds, so LoggedIn also waits for _animating to clear.
            await Ui.Until(() => !Ui.Get<bool>(w, "_animating"), "animation");
            return w;
        }

        static async Task<Form> Modal(string typeName)
        {
            Form f = null;
            // Returns the first visible open form whose type name contains typeName. The
            // assignment inside the predicate keeps the form that was found.
            await Ui.Until(() => (f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name.Contains(typeName) && x.Visible)) != null, typeName);
            return f;
        }

        // Waits until a script's JSON result in the page is the one expected.
        static async Task PageIs(ShellWindow w, string js, string json)
        {
            // Polls every 50 ms for up to 20 s and compares the exact JSON text. Strings must
            // therefore be given with their quotes, as in "\"undefined\"", and a script that
            // throws reads as "null".
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (await Ui.Eval(w, js) != json)
            {
                if (sw.ElapsedMilliseconds > 20000) throw new TimeoutException("page " + js + " = " + json);
                await Task.Delay(50);
            }
        }

        static Task OutIs(ShellWindow w, string expect)
        {
            // Only wraps expect in quotes, so it suits values that JSON writes without escapes,
            // such as confirm=true or prompt=abc.
            return PageIs(w, "document.getElementById('out').textContent", "\"" + expect + "\"");
        }

        static ToolStripItem MenuItem(ShellWindow w, string text)
        {
            // Matches with StartsWith because an item's text can carry its hotkey after the label,
            // as the hotkey test shows with Ctrl+Alt+K. First throws when nothing matches.
            return Ui.Get<ContextMenuStrip>(w, "_menu").Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith(text));
        }

        static async Task RightClick(ShellWindow w)
        {
            // Raises a synthetic contextmenu event inside the page at client point (30, 30). The
            // menu counts as open only once _menu exists and is visible, and the null check covers
            // a menu not yet built.
            await Ui.Eval(w, "document.body.dispatchEvent(new MouseEvent('contextmenu', {clientX: 30, clientY: 30, bubbles: true}))");
            await Ui.Until(() => Ui.Get<ContextMenuStrip>(w, "_menu") != null && Ui.Get<ContextMenuStrip>(w, "_menu").Visible, "menu");
        }

        /// <summary>
        /// Reads the whole file, so a Contains check matches any line already in it as well as
        /// those this test caused.
        /// </summary>
        static string Log() { return File.ReadAllText(Path.Combine(Ui.Dir, "debug.log")); }

        [Fact]
        public void StartOpensTheLoginWindowWithStyleAndScript()
        {
            Ui.Run(async () =>
            {
                // t.js carries the __TITLE__ placeholder. window.__t must come back as the
                // configured title, which shows the script was injected with the placeholder
                // replaced, and a 3px outline shows that t.css was applied.
                File.WriteAllText(Path.Combine(Ui.Dir, "t.css"), "body { outline: 3px solid red; }");
                File.WriteAllText(Path.Combine(Ui.Dir, "t.js"), "window.__t = '__TITLE__';");
                var cfg = Ui.Cfg();
                cfg.Title = "测试系统";
                cfg.Login.Style = "t.css";
                cfg.Login.Script = "t.js";
                var w = await Open(cfg, cfg.Login, "login.html");
                Assert.Equal("测试系统", w.Text);
                Assert.Equal(new Size(420, 520), w.ClientSize);
                Assert.Equal("\"测试系统\"", await Ui.Eval(w, "window.__t"));
                Assert.Equal("\"3px\"", await Ui.Eval(w, "getComputedStyle(document.body).outlineWidth"));
                // The navigation line may be logged after Loaded returns, so it is awaited rather
                // than checked at once.
                await Ui.Until(() => Log().Contains("nav done success=True"), "nav line");
                Assert.Contains("start url=" + cfg.Login.Url, Log());
            });
        }

        [Fact]
        public void LoginFormSwitchesToMainWhenTheUrlLeavesTheLoginPage()
        {
            Ui.Run(async () =>
            {
                var cfg = Ui.Cfg();
                // With SuccessUrlFlag empty, only the URL leaving the login page can trigger the
                // switch to main.
                cfg.SuccessUrlFlag = "";
                var w = await Open(cfg, cfg.Login, "login.html");
                await Ui.Eval(w, "document.getElementById('user').value = 'u'; document.getElementById('login').click()");
                await Loaded(w, "main.html");
                await Ui.Until(() => w.ClientSize == new Size(900, 600), "main size");
                Assert.True(Ui.Get<bool>(w, "_switched"));

                // An error page holds no login flag either: it is no login.
                cfg.Login.Url = "http://127.0.0.1:" + Ui.FreePort() + "/login.html";
                w = new ShellWindow(cfg, cfg.Login, 3000, true);
                w.Show();
                // The window is built without Open because its page never loads and Loaded would
                // time out. The wait is only for the core to exist.
                await Ui.Until(() => Ui.Web(w).CoreWebView2 != null, "core");
                await PageIs(w, "location.href", "\"chrome-error://chromewebdata/\"");
                await Task.Delay(1500);
                Assert.False(Ui.Get<bool>(w, "_switched"));
            });
        }

        [Fact]
        public void LoginOkFromThePageOpensMainMaximized()
        {
            Ui.Run(async () =>
            {
                var cfg = Ui.Cfg();
                // Both URL flags are empty and MainMaximized is set. After loginOk, the window
                // must fill the working area and the page's getPos must report x as 0.
                cfg.SuccessUrlFlag = cfg.LoginUrlFlag = "";
                cfg.MainMaximized = true;
                var w = await LoggedIn(cfg);
                await Ui.Until(() => w.Bounds == Screen.FromControl(w).WorkingArea, "maximized bounds");
                Assert.Equal("0", await Ui.Eval(w, "JSON.parse(external.getPos()).x"));
                w.Close();

                // loginOk with the main page's own URL goes there too.
                w = await Open(cfg, cfg.Login, "login.html");
                // The page gets its session cookie first, then calls loginOk directly with the
                // main URL as its argument instead of through the button.
                await Ui.Eval(w, "document.cookie = 'session=1;path=/'; external.loginOk('" + cfg.Main.Url + "')");
                await Loaded(w, "main.html");
            });
        }

        [Fact]
        public void RememberedSessionOpensMainElseLogin()
        {
            Ui.Run(async () =>
            {
                (await LoggedIn()).Close();
                var cfg = Ui.Cfg();
                cfg.RememberLogin = true;
                // The window is opened with the login options, yet with RememberLogin and a live
                // session it must go straight to main.html at the main window's 900×600.
                var w = await Open(cfg, cfg.Login, "main.html");
                await Ui.Until(() => w.ClientSize == new Size(900, 600), "main size");
                Assert.Contains("session alive -> main", Log());
                // Deleting the cookies before closing is what makes the next start find no session
                // and stay on the 420×520 login page.
                Ui.Web(w).CoreWebView2.CookieManager.DeleteAllCookies();
                w.Close();

                w = await Open(cfg, cfg.Login, "login.html");
                await Ui.Until(() => Log().Contains("no session -> login page"), "probe");
                Assert.Equal(new Size(420, 520), w.ClientSize);
                w.Close();

                // A main page given as a file beside the program.
                File.WriteAllText(Path.Combine(Ui.Dir, "main.html"), "<title>main</title>");
                cfg.Main.Url = "main.html";
                w = await Open(cfg, cfg.Login, "main.html");
                Assert.StartsWith("file:///", Ui.Url(w));
                w.Close();

                // The window shows after the timeout while the main page is still loading.
                var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
                silent.Start();
                try
                {
                    cfg.Main.Url = "http://" + silent.LocalEndpoint + "/main.html";
                    // One closed before its page comes: its watchdog must not fire on it.
                    var closed = new ShellWindow(cfg, cfg.Login, 1000, true);
                    closed.Show();
                    closed.Close();
                    w = new ShellWindow(cfg, cfg.Login, 1000, true);
                    w.Show();
                    // The window's X rising above -30000 counts as it being placed on screen. That
                    // must happen within 6 s with the 1000 ms timeout, even though its page never
                    // completes.
                    await Ui.Until(() => w.Location.X > -30000, "window on screen", 6000);
                }
                finally { silent.Stop(); }
            });
        }

        [Fact]
        public void LogoutClearsCookiesAndReturnsToLogin()
        {
            Ui.Run(async () =>
            {
                var w = await LoggedIn();
                await Click(w, "logout");
                await Loaded(w, "login.html");
                await Ui.Until(() => w.ClientSize == new Size(420, 520), "login size");
                // An empty cookie string, "\"\"" as JSON, shows that logout removed the session.
                // _switched back to false shows the window is in login state again.
                Assert.Equal("\"\"", await Ui.Eval(w, "document.cookie"));
                Assert.False(Ui.Get<bool>(w, "_switched"));
            });
        }

        [Fact]
        public void PageControlsTheWindow()
        {
            Ui.Run(async () =>
            {
                var w = await LoggedIn();
                // setPos in the page must move the window to (40, 40) at 800×500 client size.
                // getPos and getScreen must report those values and the primary screen's width as
                // JSON.
                await Click(w, "setPos");
                await Ui.Until(() => w.Location == new Point(40, 40) && w.ClientSize == new Size(800, 500), "setPos");
                Assert.Equal("800", await Ui.Eval(w, "JSON.parse(external.getPos()).width"));
                Assert.Equal(Screen.PrimaryScreen.Bounds.Width.ToString(), await Ui.Eval(w, "JSON.parse(external.getScreen()).width"));

                // hitmax toggles. The first click maximizes to the working area and the second
                // restores the earlier (40, 40) position.
                await Click(w, "hitmax");
                await Ui.Until(() => w.Bounds == Screen.FromControl(w).WorkingArea, "maximized");
                await Click(w, "hitmax");
                await Ui.Until(() => w.Location == new Point(40, 40), "restored");

                // Dragging an empty area follows the pointer's screen position.
                Point start = w.Location, cur = Cursor.Position;
                // The drag is synthesized in the page, starting from the real cursor position.
                // clientX moves by 30 while the screen position moves by (30, 20), and the window
                // must follow the screen delta.
                await Ui.Eval(w, "var b = document.body, o = {bubbles: true, button: 0, clientX: 300, clientY: 400, screenX: " + cur.X + ", screenY: " + cur.Y + "};" +
                    "b.dispatchEvent(new MouseEvent('mousedown', o)); o.clientX += 30; o.screenX += 30; o.screenY += 20; b.dispatchEvent(new MouseEvent('mousemove', o));" +
                    "b.dispatchEvent(new MouseEvent('mouseup', o))");
                await Ui.Until(() => w.Location == new Point(start.X + 30, start.Y + 20), "dragged");

                await Click(w, "close2");
                // close2 must close and dispose the window.
                await Ui.Until(() => w.IsDisposed, "closed");
            });
        }

        [Fact]
        public void DialogsAnswerThePage()
        {
            Ui.Run(async () =>
            {
                var w = await LoggedIn();
                // Setting DialogResult on a form shown modally closes it, and that answers the
                // page's confirm. OK must give confirm=true and Cancel confirm=false.
                await Click(w, "confirm");
                (await Modal("MessageBox")).DialogResult = DialogResult.OK;
                await OutIs(w, "confirm=true");
                await Click(w, "confirm");
                (await Modal("MessageBox")).DialogResult = DialogResult.Cancel;
                await OutIs(w, "confirm=false");
                await Click(w, "prompt");
                Form p = await Modal("PromptDialog");
                // The first TextBox of the prompt dialog holds the answer, which the page must
                // receive as prompt=abc.
                p.Controls.OfType<TextBox>().First().Text = "abc";
                p.DialogResult = DialogResult.OK;
                await OutIs(w, "prompt=abc");
                await Click(w, "extAlert");
                (await Modal("MessageBox")).DialogResult = DialogResult.OK;
                // The earlier prompt must have been logged with its kind and its message.
                Assert.Contains("dialog Prompt 请输入", Log());
            });
        }

        [Fact]
        public void ChildWindowsOpenFromAlertwebAndBlankLinks()
        {
            Ui.Run(async () =>
            {
                var w = await LoggedIn();
                await Click(w, "alertweb");
                ShellWindow child = null;
                // Any ShellWindow other than w is the child. alertweb's child must carry its own
                // title and a 600×400 client size.
                await Ui.Until(() => (child = Application.OpenForms.OfType<ShellWindow>().FirstOrDefault(f => f != w)) != null, "alertweb child");
                await Loaded(child, "main.html");
                Assert.Equal("子窗口", child.Text);
                Assert.Equal(new Size(600, 400), child.ClientSize);
                child.Close();

                await Click(w, "blank");
                // Disposed forms are skipped so that the first child, already closed, cannot
                // match. The count of 2 then means only w and the new child are open.
                await Ui.Until(() => (child = Application.OpenForms.OfType<ShellWindow>().FirstOrDefault(f => f != w && !f.IsDisposed)) != null, "blank child");
                await Loaded(child, "main.html");
                Assert.Equal(new Size(810, 600), child.ClientSize);
                Assert.Equal(2, Application.OpenForms.OfType<ShellWindow>().Count());
            });
        }
    
        static void Send(ShellWindow w, int msg, int wParam)
        {
            // Calls the protected WndProc by reflection, so the message is handled at once on this
            // thread without passing through the message queue or a registered hotkey.
            typeof(ShellWindow).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(w, new object[] { Message.Create(w.Handle, msg, (IntPtr)wParam, IntPtr.Zero) });
        }

        /// <summary>
        /// Searches depth first in Controls order, testing a control before its children, and
        /// returns null when nothing in the subtree matches. root itself is never tested.
        /// </summary>
        static Control Find(Control root, Func<Control, bool> match)
        {
            foreach (Control c in root.Controls)
            {
                if (match(c)) return c;
                Control inner = Find(c, match);
                if (inner != null) return inner;
            }
            return null;
        }

        [Fact]
        public void ContextMenuNavigatesReloadsAndShowsAbout()
        {
            Ui.Run(async () =>
            {
                var w = await LoggedIn();
                await RightClick(w);
                // After login the history holds the login page then main, so back is enabled and
                // forward is not.
                Assert.True(MenuItem(w, "后退").Enabled);
                Assert.False(MenuItem(w, "前进").Enabled);
                MenuItem(w, "后退").PerformClick();
                await Loaded(w, "login.html");
                await RightClick(w);
                Assert.True(MenuItem(w, "前进").Enabled);
                MenuItem(w, "前进").PerformClick();
                await Loaded(w, "main.html");
                // __mark survives a script run but not a reload, so its absence below shows the
                // reload happened.
                await Ui.Eval(w, "window.__mark = 1");
                await RightClick(w);
                MenuItem(w, "刷新").PerformClick();
                await PageIs(w, "typeof window.__mark", "\"undefined\"");
                await RightClick(w);
                ToolStripItem about = MenuItem(w, "版权信息");
                // The about box is modal, so PerformClick would not return until the box closes.
                // Posting it with BeginInvoke lets this body go on to find the box and close it.
                w.BeginInvoke((Action)(() => about.PerformClick()));
                Form box = await Modal("MessageBox");
                Assert.Equal("版权信息", box.Text);
                box.DialogResult = DialogResult.OK;
                await RightClick(w);
                MenuItem(w, "退出程序").PerformClick();
                await Ui.Until(() => w.IsDisposed, "exit");
            });
        }

        [Fact]
        public void LockScreenSetsChecksAndChangesThePassword()
        {
            Ui.Run(async () =>
            {
                // Without lock.dat no password is stored, so the first lock asks for a new one in
                // two boxes.
                File.Delete(Path.Combine(Ui.Dir, "lock.dat"));
                var w = await LoggedIn();
                // Fills the TextBoxes found one level below the panel's children, clicks the first
                // Button in the panel and reports whether the panel is still there. The length
                // check also proves how many boxes the panel shows: two when setting a password,
                // one when unlocking.
                Func<string[], bool> enter = pw =>
                {
                    var panel = w.Controls.OfType<LockPanel>().Single();
                    TextBox[] all = panel.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<TextBox>()).ToArray();
                    Assert.Equal(pw.Length, all.Length);
                    for (int i = 0; i < pw.Length; i++) all[i].Text = pw[i];
                    ((Button)Find(panel, c => c is Button)).PerformClick();
                    return w.Controls.OfType<LockPanel>().Any();
                };
                await RightClick(w);
                MenuItem(w, "锁定屏幕").PerformClick();
                // Different entries and empty entries both keep the screen locked. Matching
                // entries set the password and unlock, and lock.dat must not hold the password as
                // plain text.
                Assert.True(enter(new[] { "pw1", "pw2" }));
                Assert.True(enter(new[] { "", "" }));
                Assert.False(enter(new[] { "pw1", "pw1" }));
                Assert.DoesNotContain("pw1", File.ReadAllText(Path.Combine(Ui.Dir, "lock.dat")));

                await RightClick(w);
                MenuItem(w, "锁定屏幕").PerformClick();
                // With a password stored, the panel shows one box. A wrong or empty entry keeps it
                // locked and the stored password unlocks.
                Assert.True(enter(new[] { "bad" }));
                Assert.True(enter(new[] { "" }));
                Assert.False(enter(new[] { "pw1" }));

                await RightClick(w);
                MenuItem(w, "设置 / 修改锁屏密码").PerformClick();
                // The change item asks for the new password twice. Afterwards LockStore accepts
                // pw2 and no longer accepts pw1.
                Assert.False(enter(new[] { "pw2", "pw2" }));
                Assert.True(LockStore.Check("pw2"));
                Assert.False(LockStore.Check("pw1"));
            });
        }

        [Fact]
        public void HiddenWindowComesBackOnAScreen()
        {
            Ui.Run(async () =>
            {
                var w = await LoggedIn();
                await RightClick(w);
                MenuItem(w, "显示 / 隐藏窗口").PerformClick();
                Assert.False(w.Visible);
                // The hidden window is moved off every screen. Hotkey id 1 must show it again with
                // its bounds overlapping some screen's working area.
                w.Location = new Point(-5000, -5000);
                Send(w, Win32.WM_HOTKEY, 1);
                Assert.True(w.Visible);
                Assert.Contains(Screen.AllScreens, s => s.WorkingArea.IntersectsWith(w.Bounds));
            });
        }

        [Fact]
        public void HotkeyDialogSavesRegistersAndShowsTheKeys()
        {
            // This test rewrites config.ini, so the file's text is kept and written back in
            // finally, whatever happens.
            string ini = Path.Combine(Ui.Dir, "config.ini"), before = File.ReadAllText(ini);
            try
            {
                Ui.Run(async () =>
                {
                    var w = await LoggedIn();
                    await RightClick(w);
                    ToolStripItem edit = MenuItem(w, "设置快捷键");
                    w.BeginInvoke((Action)(() => edit.PerformClick()));
                    Form dlg = await Modal("HotkeyForm");
                    TextBox box = dlg.Controls.OfType<TextBox>().ElementAt(1);
                    // OnKeyDown is protected, so it is raised by reflection on the second TextBox,
                    // whose text must become Ctrl+Alt+K. OK must then store that key as HotkeyLock
                    // in Config and in config.ini.
                    typeof(Control).GetMethod("OnKeyDown", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(box, new object[] { new KeyEventArgs(Keys.K | Keys.Control | Keys.Alt) });
                    Assert.Equal("Ctrl+Alt+K", box.Text);
                    dlg.DialogResult = DialogResult.OK;
                    await Ui.Until(() => Ui.Get<Config>(w, "_cfg").HotkeyLock == "Ctrl+Alt+K", "saved hotkey");
                    Assert.Contains("lock=Ctrl+Alt+K", File.ReadAllLines(ini));
                    Assert.Contains("hotkeys registered ok=True", Log());
                    await RightClick(w);
                    Assert.Equal("锁定屏幕      Ctrl+Alt+K", MenuItem(w, "锁定屏幕").Text);
                    // Hotkey id 2 must now lock the window, adding exactly one LockPanel.
                    Send(w, Win32.WM_HOTKEY, 2);
                    Assert.Single(w.Controls.OfType<LockPanel>());
                });
            }
            finally { File.WriteAllText(ini, before); }
        }

        [Fact]
        public void ParseHotkeyReadsModifiersAndKeys()
        {
            var parse = typeof(ShellWindow).GetMethod("ParseHotkey", BindingFlags.Static | BindingFlags.NonPublic);
            Func<string, string> p = spec =>
            {
                // Each call passes the spec and two uint out arguments. A true result prints both
                // outputs in order, and a false one prints "no", as for the unknown key name Nope.
                var args = new object[] { spec, 0u, 0u };
                return (bool)parse.Invoke(null, args) ? args[1] + "," + args[2] : "no";
            };
            Assert.Equal("3,72", p("Ctrl+Alt+H"));
            Assert.Equal("1,37", p("alt+left"));
            Assert.Equal("0,116", p("F5"));
            Assert.Equal("12,49", p("Win+Shift+1"));
            Assert.Equal("no", p("Ctrl+Nope"));
        }

        [Fact]
        public void CaptionBarShowsTitleAndDimsForPageDialogs()
        {
            Ui.Run(async () =>
            {
                var cfg = Ui.Cfg();
                cfg.Main.Title = "主窗口";
                var w = await LoggedIn(cfg);
                var bar = Ui.Get<Panel>(w, "_captionBar");
                Assert.True(bar.Visible);
                Assert.Equal("主窗口", bar.Controls.OfType<Label>().Single().Text);
                await Click(w, "openModal");
                // openModal and closeModal in the page must show and then hide the dim panel over
                // the caption bar.
                await Ui.Until(() => Ui.Get<Panel>(w, "_captionDim") != null && Ui.Get<Panel>(w, "_captionDim").Visible, "dim");
                await Click(w, "closeModal");
                await Ui.Until(() => !Ui.Get<Panel>(w, "_captionDim").Visible, "undim");
                // The × button closes the window synchronously, so IsDisposed must hold at once.
                bar.Controls.OfType<Button>().Single(b => b.Text == "×").PerformClick();
                Assert.True(w.IsDisposed);
            });
        }

        [Fact]
        public void FramelessLookFollowsTheWindowAndSwitchesWithMain()
        {
            Ui.Run(async () =>
            {
                var cfg = Ui.Cfg();
                cfg.Login.Transparent = cfg.Login.Acrylic = true;
                var w = await Open(cfg, cfg.Login, "login.html");
                // Transparent and Acrylic on the login options must give a transparent page
                // background and a round window region. The shadow window must follow the window,
                // inflated by its Spread on every side.
                Assert.Equal(Color.Transparent, Ui.Web(w).DefaultBackgroundColor);
                Assert.NotEqual(IntPtr.Zero, Ui.Get<IntPtr>(w, "_roundRgn"));
                var shadow = Ui.Get<ShadowWindow>(w, "_shadowWin");
                w.Location = new Point(100, 80);
                await Ui.Until(() => shadow.Visible && shadow.Bounds == Rectangle.Inflate(w.Bounds, shadow.Spread, shadow.Spread), "shadow follows");

                await Click(w, "loginOk");
                await Loaded(w, "main.html");
                await Ui.Until(() => !Ui.Get<bool>(w, "_animating"), "animation");
                // The main options set neither, so after the switch the background is white again,
                // the extended-style bit is cleared and _roundRgn is back to zero.
                Assert.Equal(Color.White, Ui.Web(w).DefaultBackgroundColor);
                Assert.Equal(0, Win32.GetWindowLongPtr(w.Handle, Win32.GWL_EXSTYLE).ToInt64() & 0x80000);
                Assert.Equal(IntPtr.Zero, Ui.Get<IntPtr>(w, "_roundRgn"));
            });
        }

        [Fact]
        public void MissingRuntimeShowsTheStartFailure()
        {
            var env = typeof(ShellWindow).GetField("_envTask", BindingFlags.Static | BindingFlags.NonPublic);
            object saved = env.GetValue(null);
            string empty = Path.Combine(Path.GetTempPath(), "easywin-empty");
            Directory.CreateDirectory(empty);
            try
            {
                // Clearing the static _envTask makes this window create its environment again. The
                // browser folder variable now points at an empty folder, so no chromium is found
                // there, and both are restored in finally.
                env.SetValue(null, null);
                Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", empty);
                Ui.Run(async () =>
                {
                    var cfg = Ui.Cfg();
                    var w = new ShellWindow(cfg, cfg.Login, 3000, true);
                    // Show is posted, so it runs from the message loop after this body has started
                    // waiting in Modal for the failure box.
                    SynchronizationContext.Current.Post(_ => w.Show(), null);
                    Form box = await Modal("MessageBox");
                    Assert.Equal("启动失败", box.Text);
                    box.DialogResult = DialogResult.OK;
                    Assert.Contains("runtime setup not found", Log());
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", null);
                env.SetValue(null, saved);
            }
        }

        [Fact]
        public void SecondStartEndsAndTheShowMessageRevealsTheWindow()
        {
            using (new Mutex(true, "EasyWinShell_SingleInstance"))
            {
                // While this mutex is held, running Main counts as a second start. It runs on its
                // own thread and must return within 10 s.
                var main = new Thread(() => typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, null));
                main.Start();
                Assert.True(main.Join(10000));
            }
            Ui.Run(async () =>
            {
                // The second start must not have opened any ShellWindow.
                Assert.Empty(Application.OpenForms.OfType<ShellWindow>());
                var w = await LoggedIn();
                w.Hide();
                // The registered show message, sent to the hidden window, must make it visible
                // again.
                Send(w, (int)Win32.RegisterWindowMessage("EasyWinShell_ShowApp"), 0);
                Assert.True(w.Visible);
            });
        }
    }
}
