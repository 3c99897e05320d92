/*
 * Hosts a web page in a WinForms window through WebView2 and turns that window into a desktop app
 * shell. The constructor sets up the form, DPI scale, caption bar, shadow and event wiring. Load
 * calls StartInit, which calls InitCore: it gets the shared browser environment, injects the
 * bridge script and optional style and script files, hooks the WebView2 events and navigates.
 * Pages talk back through pipe-separated strings that OnWebMessage dispatches to window moves,
 * drags, dialogs, child windows and the login-to-main switch. In login mode the primary window
 * either probes an existing session off-screen or polls the page URL, then SwitchToMain reshapes
 * and animates the window. The flags _switched, _maximized, _dragging and _animating are shared by
 * the shadow, rounding and drag code, and each of them gates that code.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace EasyWin
{
    /// <summary>
    /// One instance per top-level window. The primary instance carries the login/main flow;
    /// instances created for pop-ups or alertweb messages are non-primary, so they never probe the
    /// session or watch for a login.
    /// </summary>
    class ShellWindow : Form
    {
        // Bridge injected into every document: exposes window.external to the
        // pages, drags the window from empty areas, forwards the context menu
        // and hides leftover dark backdrops.
        const string BridgeJs =
            "(function(){\n" +
            "  var post = function(s){ try { window.chrome.webview.postMessage(s); } catch(e) {} };\n" +
            "  var j = function(o){ return JSON.stringify(o); };\n" +
            "  window.external = {\n" +
            "    getPos: function(){ return window.__wv2_pos || j({x:0,y:0,width:0,height:0}); },\n" +
            "    getScreen: function(){ return window.__wv2_screen || j({width:0,height:0}); },\n" +
            "    loginOk: function(u){ post('loginOk|'+(u||'')); },\n" +
            "    openMain: function(u){ post('loginOk|'+(u||'')); },\n" +
            "    setPos: function(x,y,w,h){ post('setPos|'+x+'|'+y+'|'+w+'|'+h); },\n" +
            "    hitCaption: function(){ post('hitCaption'); },\n" +
            "    hitmin: function(){ post('hitmin'); },\n" +
            "    hitmax: function(){ post('hitmax'); },\n" +
            "    close: function(){ post('close'); },\n" +
            "    close2: function(){ post('close2'); },\n" +
            "    logout: function(){ post('logout'); },\n" +
            "    alert: function(t){ post('alert|'+t); },\n" +
            "    alertweb: function(u,t,f,w,h){ post('alertweb|'+u+'|'+t+'|'+f+'|'+w+'|'+h); }\n" +
            "  };\n" +
            "  var ds = null, armed = false, dragging = false;\n" +
            "  var OVERLAY_KEYS = ['modal','dialog','popup','popover','drawer','pt-'];\n" +
            "  var inDialog = function(t){\n" +
            "    var el = t, guard = 0;\n" +
            "    while (el && el.nodeName !== 'BODY' && guard++ < 15) {\n" +
            "      var cs = getComputedStyle(el);\n" +
            "      var pos = cs.position;\n" +
            "      if (pos === 'fixed' || pos === 'absolute') {\n" +
            "        var c = ((typeof el.className === 'string' ? el.className : '') + ' ' + (el.id || '')).toLowerCase();\n" +
            "        for (var i = 0; i < OVERLAY_KEYS.length; i++) { if (c.indexOf(OVERLAY_KEYS[i]) >= 0) return true; }\n" +
            "        if (pos === 'fixed') {\n" +
            "          var r = el.getBoundingClientRect();\n" +
            "          if (r.width > window.innerWidth * 0.3 && r.height > window.innerHeight * 0.2) return true;\n" +
            "        }\n" +
            "      }\n" +
            "      el = el.parentElement;\n" +
            "    }\n" +
            "    return false;\n" +
            "  };\n" +
            "  var skipDrag = function(t){\n" +
            "    if (!t || !t.closest) return false;\n" +
            "    if (t.closest('input,textarea,select,button,a,label,[contenteditable],.pt-inp,.pt-btn,.no-drag')) return true;\n" +
            "    return inDialog(t);\n" +
            "  };\n" +
            "  document.addEventListener('mousedown', function(e){\n" +
            "    if (e.button !== 0) return;\n" +
            "    if (skipDrag(e.target)) return;\n" +
            "    ds = {x:e.clientX, y:e.clientY};\n" +
            "    armed = true;\n" +
            "  }, true);\n" +
            "  document.addEventListener('mousemove', function(e){\n" +
            "    if (!armed || !ds) return;\n" +
            "    if (!dragging) {\n" +
            "      if (Math.abs(e.clientX - ds.x) + Math.abs(e.clientY - ds.y) < 5) return;\n" +
            "      dragging = true;\n" +
            "      try { window.getSelection().removeAllRanges(); } catch(err) {}\n" +
            "      post('dragstart');\n" +
            "    }\n" +
            "    post('dragmove|' + e.screenX + '|' + e.screenY);\n" +
            "  }, true);\n" +
            "  document.addEventListener('mouseup', function(){\n" +
            "    if (dragging) post('dragend');\n" +
            "    armed = false; ds = null; dragging = false;\n" +
            "  }, true);\n" +
            "  document.addEventListener('mousemove', function(e){ if (e.clientY <= 6) post('captionin'); }, true);\n" +
            "  document.addEventListener('contextmenu', function(e){\n" +
            "    e.preventDefault();\n" +
            "    post('menu|' + e.clientX + '|' + e.clientY);\n" +
            "  }, true);\n" +
            "  var veil = function(el){\n" +
            "    var cs = getComputedStyle(el);\n" +
            "    var pos = cs.position;\n" +
            "    if (pos !== 'fixed' && pos !== 'absolute') return false;\n" +
            "    var r = el.getBoundingClientRect();\n" +
            "    if (r.width < window.innerWidth * 0.6) return false;\n" +
            "    if (r.height < window.innerHeight * 0.6) return false;\n" +
            "    var sh = cs.boxShadow || '';\n" +
            "    if (/\\d{3,}px/.test(sh)) return true;\n" +
            "    var bg = cs.backgroundColor || '';\n" +
            "    var m = /^rgba?\\(\\s*(\\d+)\\s*,\\s*(\\d+)\\s*,\\s*(\\d+)\\s*(?:,\\s*([\\d.]+)\\s*)?\\)$/.exec(bg);\n" +
            "    if (!m) return false;\n" +
            "    var a = (m[4] === undefined) ? 1 : parseFloat(m[4]);\n" +
            "    return a > 0 && a < 0.95 && (+m[1]) < 70 && (+m[2]) < 70 && (+m[3]) < 80;\n" +
            "  };\n" +
            "  var hasContent = function(el){\n" +
            "    try {\n" +
            "      if (el.querySelector && el.querySelector('input,textarea,select,button,a,form,table,iframe')) return true;\n" +
            "      if (((el.textContent || '').replace(/\\s+/g, '')).length > 30) return true;\n" +
            "    } catch(err) {}\n" +
            "    return false;\n" +
            "  };\n" +
            "  var dialogUp = function(){\n" +
            "    var L = document.querySelectorAll('body > *, [class*=modal],[class*=Modal],[class*=dialog],[class*=Dialog],[class*=popup],[class*=Popup]');\n" +
            "    for (var i = 0; i < L.length; i++) {\n" +
            "      var el = L[i];\n" +
            "      var cs = getComputedStyle(el);\n" +
            "      if (cs.display === 'none' || cs.visibility === 'hidden' || cs.opacity === '0') continue;\n" +
            "      if (cs.position !== 'fixed' && cs.position !== 'absolute') continue;\n" +
            "      var r = el.getBoundingClientRect();\n" +
            "      if (r.width < window.innerWidth * 0.15 || r.height < window.innerHeight * 0.1) continue;\n" +
            "      if (hasContent(el)) return true;\n" +
            "    }\n" +
            "    return false;\n" +
            "  };\n" +
            "  var dimState = -1;\n" +
            "  var syncDim = function(){\n" +
            "    var on = 0;\n" +
            "    try { on = dialogUp() ? 1 : 0; } catch(err) { post('veil|dimErr ' + err); return; }\n" +
            "    if (on !== dimState) { dimState = on; post('dim|' + on); }\n" +
            "  };\n" +
            "  var hideMask = function(){\n" +
            "    try {\n" +
            "      syncDim();\n" +
            "      if (dimState === 1) return;\n" +
            "      var list = document.querySelectorAll('body > *, [class*=mask],[class*=Mask],[class*=overlay],[class*=Overlay],[class*=shade],[class*=backdrop]');\n" +
            "      for (var i = 0; i < list.length; i++) {\n" +
            "        var el = list[i];\n" +
            "        if (el.style.display === 'none' || el.__wv2veil) continue;\n" +
            "        if (veil(el) && !hasContent(el)) {\n" +
            "          el.__wv2veil = 1;\n" +
            "          el.style.setProperty('display', 'none', 'important');\n" +
            "        }\n" +
            "      }\n" +
            "    } catch(err) {}\n" +
            "  };\n" +
            "  var veilScan = function(){\n" +
            "    var out = [], docs = [document];\n" +
            "    try {\n" +
            "      var fr = document.querySelectorAll('iframe');\n" +
            "      for (var f = 0; f < fr.length; f++) { if (fr[f].contentDocument) docs.push(fr[f].contentDocument); }\n" +
            "    } catch(err) {}\n" +
            "    for (var d = 0; d < docs.length && out.length < 8; d++) {\n" +
            "      var doc = docs[d];\n" +
            "      if (!doc || !doc.body) continue;\n" +
            "      var w = doc.defaultView, L = doc.querySelectorAll('*');\n" +
            "      for (var i = 0; i < L.length && out.length < 8; i++) {\n" +
            "        var e = L[i];\n" +
            "        if (e === doc.body || e === doc.documentElement) continue;\n" +
            "        var s = w.getComputedStyle(e);\n" +
            "        if (s.display === 'none' || s.visibility === 'hidden' || s.opacity === '0') continue;\n" +
            "        var r = e.getBoundingClientRect();\n" +
            "        if (r.width < w.innerWidth * 0.2 || r.height < w.innerHeight * 0.2) continue;\n" +
            "        var bg = s.backgroundColor || '', sh = s.boxShadow || '';\n" +
            "        var dark = /rgba?\\([^)]*,\\s*(0?\\.\\d+)\\)/.test(bg) && /rgba\\(\\s*(\\d+)/.test(bg) && (+/rgba\\(\\s*(\\d+)/.exec(bg)[1]) < 70;\n" +
            "        if (!dark && !/\\d{3,}px/.test(sh)) continue;\n" +
            "        out.push(e.tagName + '.' + ((typeof e.className === 'string') ? e.className : '') + '|' + s.position + '|' + bg + '|' + sh.slice(0, 30) + '|z' + s.zIndex + '|' + Math.round(r.width) + 'x' + Math.round(r.height));\n" +
            "      }\n" +
            "    }\n" +
            "    var w2 = document.defaultView;\n" +
            "    var at = function(fx, fy){\n" +
            "      var el = document.elementFromPoint(w2.innerWidth * fx, w2.innerHeight * fy);\n" +
            "      if (!el) return 'none';\n" +
            "      var cs = w2.getComputedStyle(el);\n" +
            "      return el.tagName + '.' + ((typeof el.className === 'string') ? el.className : '') + '[' + cs.backgroundColor + ']';\n" +
            "    };\n" +
            "    out.push('top@center=' + at(0.5, 0.5));\n" +
            "    out.push('top@q=' + at(0.25, 0.35));\n" +
            "    return out.length ? out.join(' /// ') : 'clean';\n" +
            "  };\n" +
            "  document.addEventListener('mousedown', function(){ try { post('click'); } catch(err) {} }, true);\n" +
            "  document.addEventListener('dblclick', function(){\n" +
            "    setTimeout(function(){ try { post('veil|' + veilScan()); } catch(err) {} }, 200);\n" +
            "  }, true);\n" +
            "  hideMask();\n" +
            "  setTimeout(hideMask, 300);\n" +
            "  setTimeout(hideMask, 1200);\n" +
            "  if (window.MutationObserver) {\n" +
            "    var mo = new MutationObserver(hideMask);\n" +
            "    var startMO = function(){ mo.observe(document.body, { childList: true, subtree: true, attributes: true }); };\n" +
            "    if (document.body) startMO();\n" +
            "    else document.addEventListener('DOMContentLoaded', startMO);\n" +
            "  }\n" +
            "})();\n";

        /// <summary>
        /// Length in ms of the bounds transition. OnAnimTick divides elapsed time by it, so 160 ms
        /// gives t = 0.5 and an eased progress of 1 - 0.5³ = 0.875.
        /// </summary>
        const int AnimMs = 320;

        // One shared WebView2 environment: a single browser process for the
        // whole app, so the children share cookies (sessions) and startup is fast.
        static Task<CoreWebView2Environment> _envTask;
        /// <summary>
        /// Guards _envTask so that windows starting at the same moment get the same CreateAsync
        /// task instead of creating two environments.
        /// </summary>
        static readonly object EnvLock = new object();

        static Task<CoreWebView2Environment> GetEnvironment()
        {
            lock (EnvLock)
            {
                if (_envTask == null)
                {
                    string userData = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "EasyWin.WebView2");
                    var options = new CoreWebView2EnvironmentOptions(
                        "--allow-file-access-from-files");
                    _envTask = CoreWebView2Environment.CreateAsync(null, userData, options);
                }
                return _envTask;
            }
        }

        /// <summary>
        /// Lets the next GetEnvironment start a fresh CreateAsync after the runtime has been
        /// installed, instead of handing back the task that failed.
        /// </summary>
        static void ResetEnvironment()
        {
            lock (EnvLock) { _envTask = null; }
        }

        readonly WebView2 _web;
        readonly Config _cfg;
        readonly WindowOptions _opt;
        /// <summary>
        /// Only the primary window runs the session probe and the login watch (see NeedSessionProbe
        /// and StartWatch).
        /// </summary>
        readonly bool _primary;
        /// <summary>
        /// Milliseconds before the watchdog in StartInit reveals the window anyway. Values below
        /// 300 are raised to 300.
        /// </summary>
        readonly int _timeout;
        /// <summary>
        /// A shadow window is only used when the window has no system border.
        /// </summary>
        readonly bool _shadow;
        /// <summary>
        /// Ratio of the screen DPI to 96, never below 1. For example, 144 DPI gives 1.5. Scale and
        /// DragTo multiply by it.
        /// </summary>
        readonly float _dpiScale;
        /// <summary>
        /// True while the window is parked at (-32000, -32000) during the session probe. Reveal
        /// clears it and centers the window once.
        /// </summary>
        bool _offscreen;

        // Frameless windows can't be moved by the OS, so we provide our own
        // drag region (the caption bar) and native min/close buttons.
        Panel _captionBar;
        /// <summary>
        /// Whether the current mode wants a caption. ShowCaption refuses to bring the bar back
        /// while this is false.
        /// </summary>
        bool _captionEnabled;
        bool _dragging;
        /// <summary>
        /// Cursor position minus window location at the start of a drag, in physical pixels. Each
        /// move subtracts it from the cursor so the window keeps the same grab point.
        /// </summary>
        Point _dragOff;

        ContextMenuStrip _menu;
        LockPanel _lockPanel;
        /// <summary>
        /// False when any hotkey failed to register. EnsureHotkeys retries on every activation
        /// until all of them succeed.
        /// </summary>
        bool _hotkeysOk;
        readonly bool _acrylic;
        /// <summary>
        /// Current layered state. It starts from the options and is flipped by SetTransparent on
        /// login/main switches, and CreateParams reads it when the handle is created.
        /// </summary>
        bool _transparent;
        string _currentUrl;
        Exception _lastError;
        /// <summary>
        /// Set once the WebView2 event handlers are attached, so a second InitCore after a runtime
        /// install does not attach them twice.
        /// </summary>
        bool _navHooked;
        Label _status;
        /// <summary>
        /// True once the window has switched to the main page. It stops SwitchToMain from running
        /// twice and stops the login watch, and DoLogout clears it.
        /// </summary>
        bool _switched;
        /// <summary>
        /// Maximize is emulated: the window stays FormWindowState.Normal with its bounds set to the
        /// working area, and this flag records that state for UpdateState, SyncShadow and
        /// RevealFromHidden.
        /// </summary>
        bool _maximized;
        /// <summary>
        /// Bounds that ToggleMaximize restores when leaving the emulated maximize.
        /// </summary>
        Rectangle _normalBounds;
        /// <summary>
        /// One-second login poll. It exists only between StartWatch and StopWatch.
        /// </summary>
        Timer _watch;
        /// <summary>
        /// Set by the session probe so that the next NavigationCompleted decides between the main
        /// page and the login page, and does so only once.
        /// </summary>
        bool _checkPending;
        ShadowWindow _shadowWin;
        int _roundPx;
        /// <summary>
        /// Region handle currently applied by ApplyRound. Zero means square corners.
        /// </summary>
        IntPtr _roundRgn;

        // Eased bounds transition (login <-> main).
        Timer _anim;
        /// <summary>
        /// While true, SyncShadow keeps the shadow hidden. The last animation tick clears it and
        /// re-shows the shadow.
        /// </summary>
        bool _animating;
        Rectangle _animFrom, _animTo;
        DateTime _animStart;

        /// <summary>
        /// Fields read by CreateParams (_transparent) and by Scale (_dpiScale) are set before the
        /// size is assigned or the handle can be created. The event wiring keeps the page's
        /// position data, the shadow, the corner region and the hotkeys in step with the window.
        /// </summary>
        public ShellWindow(Config cfg, WindowOptions opt, int timeout, bool primary)
        {
            _web = new WebView2();
            _cfg = cfg;
            _opt = opt;
            _timeout = timeout;
            _primary = primary;
            // Bordered windows already get a system frame, so the custom shadow is only used when
            // there is no border.
            _shadow = opt.Shadow && !opt.Border;
            _acrylic = opt.Acrylic;
            // Acrylic implies transparent, because the blur needs the layered window with no
            // background painted.
            _transparent = opt.Transparent || opt.Acrylic;
            _currentUrl = ResolveUrl(opt.Url);

            if (_transparent)
            {
                // Borderless areas drawn transparently -> the blurred desktop behind shows.
                SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque
                    | ControlStyles.AllPaintingInWmPaint, true);
                _web.DefaultBackgroundColor = Color.Transparent;
            }

            float dpi = 96f;
            try { using (Graphics g = CreateGraphics()) { dpi = g.DpiX; } } catch { }
            // Failing to read the DPI leaves 96, which means a scale of 1. For example, a 900-wide
            // option becomes 1350 physical pixels at 144 DPI.
            _dpiScale = dpi > 96f ? dpi / 96f : 1f;

            Text = cfg.Title;
            LoadAppIcon(cfg);
            StartPosition = opt.Center ? FormStartPosition.CenterScreen : FormStartPosition.Manual;
            FormBorderStyle = opt.Border ? FormBorderStyle.FixedSingle : FormBorderStyle.None;
            // Width and height that are not positive fall back to 900×600 logical pixels before
            // scaling.
            ClientSize = new Size(
                Scale(opt.Width > 0 ? opt.Width : 900),
                Scale(opt.Height > 0 ? opt.Height : 600));

            // The probe loads the main URL first, so the window is parked off-screen until
            // HandleSessionProbe decides which page to show.
            if (NeedSessionProbe())
            {
                _offscreen = true;
                StartPosition = FormStartPosition.Manual;
                Location = new Point(-32000, -32000);
            }

            _web.Dock = DockStyle.Fill;
            Controls.Add(_web);

            // The caption text comes from the window options, then the configuration title, then
            // an empty string when there is no configuration.
            string captionTitle = string.IsNullOrEmpty(opt.Title) ? (_cfg == null ? "" : _cfg.Title) : opt.Title;
            if (opt.Caption) BuildCaptionBar(captionTitle);

            Load += (s, e) => StartInit();
            // Both page-visible geometry (UpdateState) and the shadow follow every move and
            // resize. A resize also rebuilds the rounded region and stretches the caption bar.
            LocationChanged += (s, e) => { UpdateState(); SyncShadow(); };
            SizeChanged += (s, e) => { UpdateState(); SyncShadow(); ApplyRound(_roundPx); if (_captionBar != null) _captionBar.Width = ClientSize.Width; };
            VisibleChanged += (s, e) => SyncShadow();
            LocationChanged += (s, e) => SyncShadow();
            Activated += (s, e) => { SyncShadow(); EnsureHotkeys(); };
            // The filter is registered for the whole application thread, so it must be removed
            // when this window closes or it would keep calling into a closed form.
            var clickFilter = new ClickFilter(this);
            Application.AddMessageFilter(clickFilter);
            FormClosed += (s, e) => Application.RemoveMessageFilter(clickFilter);
            Activated += (s, e) => PlaceShadowBelow();
            FormClosed += (s, e) => CloseShadow();
            FormClosing += (s, e) => UnregisterAllHotkeys();
            _roundPx = opt.Round;
            // Rounding and hotkeys both need a window handle, so they are applied when the handle
            // appears and again once the form is shown at its final size.
            HandleCreated += (s, e) => { ApplyRound(_roundPx); RegisterHotkeys(); };
            Shown += (s, e) => { ApplyRound(_roundPx); SyncShadow(); RegisterHotkeys(); };
            // The spread and corner radius are scaled to physical pixels, and the radius defaults
            // to 12 logical pixels when the options give none.
            if (_shadow) _shadowWin = new ShadowWindow(Scale(opt.ShadowSize), 0.35f, Scale(opt.Round > 0 ? opt.Round : 12));
        }

        // ---- transparent + acrylic backdrop -------------------------------

        protected override CreateParams CreateParams
        {
            get
            {
                // The layered style has to be present when the handle is created. Later changes go
                // through SetTransparent.
                CreateParams cp = base.CreateParams;
                if (_transparent) cp.ExStyle |= 0x00080000; // WS_EX_LAYERED
                return cp;
            }
        }

        // Skipping background paint is how a layered window shows through to the
        // desktop wherever no child control draws over it.
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (!_transparent) base.OnPaintBackground(e);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // The acrylic blur is only enabled on a layered window, and only once its handle
            // exists.
            if (_transparent && _acrylic) Acrylic.Enable(Handle);
        }

        // Toggled on the login/main switch: layered lets the desktop show
        // wherever the page paints nothing; opaque gives a white background.
        void SetTransparent(bool on)
        {
            // Calling it with the current state, or before the handle exists, does nothing, so the
            // switch code can call it unconditionally.
            if (_transparent == on || !IsHandleCreated) return;
            _transparent = on;
            long ex = Win32.GetWindowLongPtr(Handle, Win32.GWL_EXSTYLE).ToInt64();
            if (on)
            {
                ex |= 0x00080000;
                _web.DefaultBackgroundColor = Color.Transparent;
            }
            else
            {
                // The blur is turned off before the layered bit is cleared, and the web view and
                // form both get white so no transparent area is left undrawn.
                Acrylic.Disable(Handle);
                ex &= ~0x00080000;
                _web.DefaultBackgroundColor = Color.White;
                BackColor = Color.White;
            }
            Win32.SetWindowLongPtr(Handle, Win32.GWL_EXSTYLE, new IntPtr(ex));
            // The blur is re-enabled only after the layered style is back on the window.
            if (on && _acrylic) Acrylic.Enable(Handle);
            const uint SWP_FRAMECHANGED = 0x20, SWP_NOMOVE = 0x2, SWP_NOSIZE = 0x1, SWP_NOACTIVATE = 0x10;
            // Windows only applies a changed extended style after a frame-changed SetWindowPos.
            // The other flags keep the position, size and activation as they are.
            Win32.SetWindowPos(Handle, IntPtr.Zero, 0, 0, 0, 0,
                SWP_FRAMECHANGED | SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE);
            Invalidate(true);
        }

        /// <summary>
        /// Runs from Load as async void, so every failure is handled inside it. It starts a
        /// watchdog, then tries InitCore. If the runtime is missing it installs it and tries once
        /// more. If initialisation still fails it reveals the window and shows an error box.
        /// </summary>
        async void StartInit()
        {
            Log("start url=" + _currentUrl + " size=" + ClientSize.Width + "x" + ClientSize.Height);
            // Watchdog: reveal the window after the timeout even if the first
            // navigation has not completed yet.
            var timer = new Timer();
            // The watchdog reveals the window after the configured timeout, but never sooner than
            // 300 ms.
            timer.Interval = Math.Max(_timeout, 300);
            timer.Tick += (s, e) => { timer.Stop(); Reveal(); };
            timer.Start();
            // Stopping on close keeps the watchdog from calling Reveal on a closed form.
            FormClosed += (s, e) => timer.Stop();

            bool ok = await InitCore();
            // The first completed navigation makes the watchdog redundant. This handler is only
            // attached when initialisation succeeded.
            if (ok) _web.NavigationCompleted += (s, e) => timer.Stop();
            // The runtime-missing check walks the inner exceptions. The watchdog is stopped for
            // the length of the install.
            if (!ok && IsRuntimeMissing())
            {
                timer.Stop();
                ShowStatus("正在安装运行环境（WebView2），请稍候…");
                if (await InstallRuntimeAsync())
                {
                    // Drops the cached failed environment task so the retry creates a new one.
                    ResetEnvironment();
                    ok = await InitCore();
                    HideStatus();
                }
                else
                {
                    HideStatus();
                }
            }
            // The window is made visible before the error box appears. The box shows a localized
            // explanation together with the last exception message.
            if (!ok)
            {
                Reveal();
                Log("EXCEPTION " + _lastError);
                MessageBox.Show(
                    "程序启动失败，无法初始化 WebView2 运行环境。\n\n" +
                    "请确认系统为 Windows 10/11 并已联网，然后重新运行本程序。\n" +
                    "若反复失败，请手动安装：https://go.microsoft.com/fwlink/p/?LinkId=2124703\n\n" +
                    "错误：" + (_lastError == null ? "" : _lastError.Message),
                    "启动失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The order matters. Scripts registered with AddScriptToExecuteOnDocumentCreatedAsync only
        /// affect documents created afterwards, so all of them are added before Navigate. The
        /// bridge comes first so the style and user scripts can already use window.external. Any
        /// exception is stored in _lastError and turned into false.
        /// </summary>
        async Task<bool> InitCore()
        {
            try
            {
                var env = await GetEnvironment();
                await _web.EnsureCoreWebView2Async(env);
                Log("core ready browser=" + _web.CoreWebView2.Environment.BrowserVersionString);
                // The default context menu is off because the bridge posts a menu message and
                // ShowMenu draws a native one instead.
                _web.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                // With the built-in dialogs off, alert, confirm and prompt raise
                // ScriptDialogOpening, which OnScriptDialog answers with native dialogs.
                _web.CoreWebView2.Settings.AreDefaultScriptDialogsEnabled = false;
                await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BridgeJs);
                string css = LoadStyleFile();
                if (css != null)
                {
                    await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(BuildCssInjectScript(css));
                    Log("style injected len=" + css.Length);
                }
                string js = LoadScriptFile();
                if (js != null)
                {
                    await _web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(js);
                    Log("script injected len=" + js.Length);
                }
                if (!_navHooked)
                {
                    _navHooked = true;
                    _web.CoreWebView2.WebMessageReceived += OnWebMessage;
                    _web.CoreWebView2.ScriptDialogOpening += OnScriptDialog;
                    _web.CoreWebView2.NewWindowRequested += OnNewWindow;
                    // Runs after every navigation. It refreshes the page's position data, reveals
                    // the window, logs a DOM snapshot and, if a session probe is pending, resolves
                    // it exactly once.
                    _web.NavigationCompleted += (s, ev) =>
                    {
                        Log("nav done success=" + ev.IsSuccess + " err=" + ev.WebErrorStatus + " url=" + _web.CoreWebView2.Source);
                        UpdateState();
                        Reveal();
                        ProbeDom();
                        if (_checkPending) { _checkPending = false; HandleSessionProbe(); }
                    };
                }
                // During the probe the main URL is loaded instead of the login URL. Whether the
                // server leaves it there or sends it to a login page decides the outcome in
                // HandleSessionProbe.
                if (NeedSessionProbe())
                {
                    _checkPending = true;
                    _currentUrl = ResolveUrl(_cfg.Main.Url);
                    ShowStatus("正在检查登录状态…");
                }
                else StartWatch();
                _web.CoreWebView2.Navigate(_currentUrl);
                Log("navigate called " + _currentUrl);
                return true;
            }
            catch (Exception ex)
            {
                _lastError = ex;
                Log("init failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Walks the whole InnerException chain, because the runtime-not-found exception can be
        /// wrapped by the async calls.
        /// </summary>
        bool IsRuntimeMissing()
        {
            for (Exception e = _lastError; e != null; e = e.InnerException)
                if (e is WebView2RuntimeNotFoundException) return true;
            return false;
        }

        /// <summary>
        /// Looks for the runtime installer in the application folder and runs it silently with
        /// elevation. It waits on a thread-pool thread so the UI stays responsive. Only exit code 0
        /// counts as success. A missing installer, a failure to start (such as a declined elevation
        /// prompt) or any other exception returns false.
        /// </summary>
        async Task<bool> InstallRuntimeAsync()
        {
            string setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MicrosoftEdgeWebview2Setup.exe");
            if (!File.Exists(setup))
            {
                Log("runtime setup not found: " + setup);
                return false;
            }
            Log("running runtime setup: " + setup);
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(setup, "/silent /install");
                psi.UseShellExecute = true;
                psi.Verb = "runas";
                var p = System.Diagnostics.Process.Start(psi);
                await Task.Run(new Action(p.WaitForExit));
                Log("runtime setup exit=" + p.ExitCode);
                return p.ExitCode == 0;
            }
            catch (Exception e) { Log("runtime setup failed: " + e.Message); return false; }
        }

        /// <summary>
        /// The status label is created on first use, docked over the whole client area and brought
        /// to the front, then reused for later texts.
        /// </summary>
        void ShowStatus(string text)
        {
            if (_status == null)
            {
                _status = new Label();
                _status.Dock = DockStyle.Fill;
                _status.TextAlign = ContentAlignment.MiddleCenter;
                _status.BackColor = Color.White;
                _status.ForeColor = Color.FromArgb(139, 147, 161);
                _status.Font = new Font("Microsoft YaHei", 10F);
                Controls.Add(_status);
                _status.BringToFront();
            }
            _status.Text = text;
            _status.Visible = true;
        }

        void HideStatus()
        {
            if (_status != null) _status.Visible = false;
        }

        // Caption bar used as the drag region for frameless windows.
        void BuildCaptionBar(string title)
        {
            int h = Scale(38);
            _captionBar = new Panel();
            _captionBar.Dock = DockStyle.Top;
            _captionBar.Height = h;
            _captionBar.BackColor = Color.White;
            _captionBar.MouseDown += (s, e) =>
            {
                // Every press on the bar also schedules the diagnostic overlay dump.
                ScheduleOverlayDump();
                if (e.Button == MouseButtons.Left) StartDrag(_captionBar);
            };
            _captionBar.MouseMove += (s, e) => { if (_dragging) MoveDragged(Cursor.Position); };
            _captionBar.MouseUp += (s, e) => EndDrag();

            Label lbl = new Label();
            lbl.Text = title;
            lbl.Dock = DockStyle.Fill;
            lbl.TextAlign = ContentAlignment.MiddleLeft;
            lbl.Padding = new Padding(Scale(14), 0, 0, 0);
            lbl.ForeColor = Color.FromArgb(139, 147, 161);
            lbl.Font = new Font("Microsoft YaHei", 11F);
            lbl.MouseDown += (s, e) =>
            {
                if (e.Button == MouseButtons.Left) StartDrag(lbl);
            };
            lbl.MouseMove += (s, e) => { if (_dragging) MoveDragged(Cursor.Position); };
            lbl.MouseUp += (s, e) => EndDrag();

            Button closeBtn = MakeCaptionButton("×", true);
            closeBtn.Click += (s, e) => Close();
            Button minBtn = MakeCaptionButton("─", false);
            minBtn.Click += (s, e) => { WindowState = FormWindowState.Minimized; };

            _captionBar.Controls.Add(lbl);
            _captionBar.Controls.Add(minBtn);
            _captionBar.Controls.Add(closeBtn);
            // The bar is added after the web view, so it docks first at the top and the filled web
            // view takes the space below it.
            Controls.Add(_captionBar);
        }

        /// <summary>
        /// Builds a flat caption button 38 logical pixels wide. The danger variant (close) turns
        /// red with white text on hover, the other turns light grey, and both go back to white on
        /// leave.
        /// </summary>
        Button MakeCaptionButton(string text, bool danger)
        {
            Button b = new Button();
            b.Text = text;
            b.Width = Scale(38);
            b.Dock = DockStyle.Right;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.BackColor = Color.White;
            b.ForeColor = Color.FromArgb(95, 102, 114);
            b.Font = new Font("Microsoft YaHei", 11F);
            b.Cursor = Cursors.Hand;
            b.MouseEnter += (s, e) =>
            {
                b.BackColor = danger ? Color.FromArgb(242, 69, 61) : Color.FromArgb(241, 242, 245);
                b.ForeColor = danger ? Color.White : Color.FromArgb(22, 26, 32);
            };
            b.MouseLeave += (s, e) =>
            {
                b.BackColor = Color.White;
                b.ForeColor = Color.FromArgb(95, 102, 114);
            };
            return b;
        }

        // Round the window corners by clipping its region (px = 0 -> square).
        void ApplyRound(int px)
        {
            if (!IsHandleCreated) return;
            // Round only while restored (px = 0 or not normal -> square corners).
            if (px <= 0 || WindowState != FormWindowState.Normal)
            {
                if (_roundRgn != IntPtr.Zero)
                {
                    // Clearing the region restores square corners. This happens only when a region
                    // was set before.
                    Win32.SetWindowRgn(Handle, IntPtr.Zero, true);
                    _roundRgn = IntPtr.Zero;
                }
                return;
            }
            IntPtr rgn = Win32.CreateRoundRectRgn(0, 0, Width + 1, Height + 1, Scale(px), Scale(px));
            if (rgn != IntPtr.Zero) { Win32.SetWindowRgn(Handle, rgn, true); _roundRgn = rgn; }
        }

        // Property setters used when switching between login and main.
        void SetRound(int px) { _roundPx = px; ApplyRound(px); }
        void SetCaption(bool on) { _captionEnabled = on; if (_captionBar != null) _captionBar.Visible = on; }
        /// <summary>
        /// Created on first use by SetCaptionDim, then only shown or hidden.
        /// </summary>
        DimPanel _captionDim;

        // The caption bar sits above the page, so a page backdrop can never
        // cover it - dim it to grey while a dialog is open.
        void SetCaptionDim(bool on)
        {
            if (_captionBar == null) return;
            if (_captionDim == null)
            {
                _captionDim = new DimPanel();
                _captionDim.BackColor = Color.FromArgb(0x77, 0x77, 0x77);
                _captionDim.SetBounds(0, 0, _captionBar.Width, _captionBar.Height);
                _captionDim.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
                _captionBar.Controls.Add(_captionDim);
                _captionDim.BringToFront();
            }
            _captionDim.Visible = on;
            Log("caption dim=" + on);
        }

        // Brings the caption bar back when the mouse reaches the top edge.
        void ShowCaption()
        {
            if (_captionBar == null || !_captionEnabled) return;
            _captionBar.Width = ClientSize.Width;
            if (!_captionBar.Visible)
            {
                _captionBar.Visible = true;
                _captionBar.BringToFront();
            }
        }

        // Hands the drag to the system move loop via WM_NCLBUTTONDOWN on the caption.
        void HitCaption()
        {
            Win32.ReleaseCapture();
            Win32.SendMessage(Handle, Win32.WM_NCLBUTTONDOWN, (IntPtr)Win32.HTCAPTION, IntPtr.Zero);
        }

        /// <summary>
        /// Ignored while the form is system-maximized. For example, with the cursor at (500, 300)
        /// and the window at (400, 250) the offset is (100, 50). A null control means a page-driven
        /// drag, which captures nothing. The shadow is hidden for the whole drag and EndDrag brings
        /// it back.
        /// </summary>
        void StartDrag(Control c)
        {
            if (WindowState == FormWindowState.Maximized) return;
            _dragging = true;
            _dragOff = new Point(Cursor.Position.X - Location.X, Cursor.Position.Y - Location.Y);
            if (c != null) c.Capture = true;
            if (_shadowWin != null && _shadowWin.Visible) _shadowWin.Hide();
        }

        /// <summary>
        /// ClickFilter calls this on every left-button release, so the early return keeps it a
        /// no-op when no drag is running.
        /// </summary>
        void EndDrag()
        {
            if (!_dragging) return;
            _dragging = false;
            if (_captionBar != null && _captionBar.Capture) _captionBar.Capture = false;
            SyncShadow();
        }

        /// <summary>
        /// Moves the window only when the position actually changes, which avoids redundant
        /// LocationChanged and shadow work.
        /// </summary>
        void MoveDragged(Point screen)
        {
            if (!_dragging || WindowState == FormWindowState.Maximized) return;
            Point p = new Point(screen.X - _dragOff.X, screen.Y - _dragOff.Y);
            if (p != Location) Location = p;
        }

        // Follow the page's own drag (screenX/screenY are in CSS pixels; our
        // Location is physical, so convert).
        void DragTo(int screenX, int screenY)
        {
            if (!_dragging || WindowState == FormWindowState.Maximized) return;
            int x = (int)Math.Round(screenX * _dpiScale) - _dragOff.X;
            int y = (int)Math.Round(screenY * _dpiScale) - _dragOff.Y;
            if (x != Location.X || y != Location.Y) Location = new Point(x, y);
        }

        /// <summary>
        /// Coalesces presses into one dump per 250 ms window.
        /// </summary>
        bool _dumpPending;
        internal void ScheduleOverlayDump()
        {
            if (_dumpPending) return;
            _dumpPending = true;
            var t = new Timer();
            t.Interval = 250;
            t.Tick += (s, e) => { t.Stop(); t.Dispose(); _dumpPending = false; DumpOverlays(); };
            t.Start();
        }

        /// <summary>
        /// Logs every visible control other than the web view that covers at least half the client
        /// area, plus the shadow window's state and its z-order neighbour above it. The expected
        /// neighbour is this window. Any exception is swallowed because the dump is only for
        /// diagnostics.
        /// </summary>
        void DumpOverlays()
        {
            try
            {
                var sb = new StringBuilder();
                foreach (Control c in Controls)
                {
                    if (!c.Visible || ReferenceEquals(c, _web)) continue;
                    // only controls covering at least half the client area matter
                    if (c.Bounds.Width < ClientSize.Width * 0.5 || c.Bounds.Height < ClientSize.Height * 0.5) continue;
                    sb.Append(c.GetType().Name)
                      .Append("(argb=").Append(c.BackColor.ToArgb().ToString("X"))
                      .Append(",h=").Append(c.Bounds.Height).Append(") ");
                }
                if (_shadowWin != null && _shadowWin.IsHandleCreated)
                {
                    IntPtr below = Win32.GetWindow(_shadowWin.Handle, Win32.GW_HWNDPREV);
                    string rel = below == Handle ? "below-main" : below == IntPtr.Zero ? "TOPMOST" : "prev=" + below.ToInt64();
                    sb.Append("shadow[").Append(_shadowWin.Visible ? "visible" : "hidden").Append(',').Append(rel).Append("] ");
                }
                sb.Append("state=").Append(WindowState).Append(" main=").Append(Handle.ToInt64());
                Log("overlay " + sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Takes the fields of an alertweb message in order (name, url, title, then width at index
        /// 4 and height at index 5). Width and height default to 300 logical pixels, and a title of
        /// "undefined" counts as empty. The child shares the configuration but is non-primary.
        /// </summary>
        void OpenChild(string[] p)
        {
            string url = p.Length > 1 ? p[1] : "";
            string title = (p.Length > 2 && p[2] != "undefined") ? p[2] : "";
            int cw = Arg(p, 4, 300), ch = Arg(p, 5, 300);
            var opt = new WindowOptions { Url = url, Width = cw, Height = ch, Border = false, Shadow = true, Center = true };
            var win = new ShellWindow(_cfg, opt, _timeout, false) { Text = string.IsNullOrEmpty(title) ? _cfg.Title : title };
            win.Show();
        }

        // Pop-ups (window.open / target=_blank) open in a shell window of
        // their own instead of a default browser window.
        void OnNewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            try
            {
                string uri = e.Uri;
                Log("new window requested " + uri);
                e.Handled = true;
                if (!string.IsNullOrEmpty(uri) && uri != "about:blank")
                    OpenChildUrl(uri);
            }
            catch (Exception ex) { Log("new window failed " + ex.Message); }
        }

        /// <summary>
        /// The child gets 90% of this window's outer size, at least 800×600, and the main page's
        /// corner radius.
        /// </summary>
        void OpenChildUrl(string url)
        {
            var opt = new WindowOptions
            {
                Url = url,
                Width = Math.Max(800, (int)(Width * 0.9)),
                Height = Math.Max(600, (int)(Height * 0.9)),
                Border = false, Shadow = true, Center = true,
                Round = _cfg == null ? 0 : _cfg.Main.Round
            };
            new ShellWindow(_cfg, opt, _timeout, false)
            { Text = _cfg == null ? "管理系统" : _cfg.Title }.Show();
        }

        // Native replacement for alert()/confirm()/prompt().
        void OnScriptDialog(object sender, CoreWebView2ScriptDialogOpeningEventArgs e)
        {
            // Defer the dialog so it runs outside this event handler.
            var d = e.GetDeferral();
            try
            {
                Log("dialog " + e.Kind + " " + e.Message);
                BeginInvoke((Action)(() =>
                {
                    try { ShowScriptDialog(e); }
                    catch (Exception ex) { Log("dialog failed " + ex.Message); }
                    finally { d.Complete(); }
                }));
            }
            catch { d.Complete(); }
        }

        /// <summary>
        /// The dialog title is the window option title, then the configuration title, then a fixed
        /// default. Alert is always accepted. Confirm, prompt and other kinds are accepted only on
        /// OK, and a prompt also hands back the typed text. A dialog that is not accepted resolves
        /// as cancelled.
        /// </summary>
        void ShowScriptDialog(CoreWebView2ScriptDialogOpeningEventArgs e)
        {
            string title = !string.IsNullOrEmpty(_opt.Title) ? _opt.Title : (_cfg == null ? "管理系统" : _cfg.Title);
            switch (e.Kind)
            {
                case CoreWebView2ScriptDialogKind.Alert:
                    MessageBox.Show(this, e.Message, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    e.Accept();
                    break;
                case CoreWebView2ScriptDialogKind.Confirm:
                    if (MessageBox.Show(this, e.Message, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question)
                        == DialogResult.OK) e.Accept();
                    break;
                case CoreWebView2ScriptDialogKind.Prompt:
                    using (var prompt = new PromptDialog(title, e.Message, e.DefaultText))
                        if (prompt.ShowDialog(this) == DialogResult.OK) { e.ResultText = prompt.Value; e.Accept(); }
                    break;
                default:
                    if (MessageBox.Show(this, e.Message, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question)
                        == DialogResult.OK) e.Accept();
                    break;
            }
        }

        /// <summary>
        /// Fixed, unscaled layout. Enter and Escape map to OK and Cancel through AcceptButton and
        /// CancelButton, and Value is read after ShowDialog returns.
        /// </summary>
        sealed class PromptDialog : Form
        {
            public string Value { get { return _box.Text; } }
            readonly TextBox _box = new TextBox();

            public PromptDialog(string title, string prompt, string def)
            {
                Text = title;
                Font = new Font("Microsoft YaHei", 9.5f);
                StartPosition = FormStartPosition.CenterScreen;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MinimizeBox = false; MaximizeBox = false; ShowInTaskbar = false;
                ClientSize = new Size(420, 150);
                var lb = new Label { Text = prompt ?? "", Left = 12, Top = 12, Width = 396, Height = 48 };
                _box.SetBounds(12, 66, 396, 24);
                _box.Text = def ?? "";
                var ok = new Button { Text = "确定", DialogResult = DialogResult.OK };
                ok.SetBounds(240, 104, 80, 28);
                var cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel };
                cancel.SetBounds(328, 104, 80, 28);
                AcceptButton = ok; CancelButton = cancel;
                Controls.Add(lb); Controls.Add(_box); Controls.Add(ok); Controls.Add(cancel);
            }
        }

        // Messages posted by the injected bridge script.
        void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Because the message is split on every '|', a payload that itself contains '|'
            // arrives in several parts. The alert case therefore rejoins everything after the
            // first separator.
            string msg = e.TryGetWebMessageAsString();
            if (string.IsNullOrEmpty(msg)) return;
            string[] p = msg.Split('|');
            switch (p[0])
            {
                case "setPos":
                    // setPos leaves any minimized or system-maximized state and applies the page's
                    // numbers directly. Missing or non-numeric parts keep the current value.
                    WindowState = FormWindowState.Normal;
                    StartPosition = FormStartPosition.Manual;
                    Location = new Point(Arg(p, 1, Location.X), Arg(p, 2, Location.Y));
                    ClientSize = new Size(Arg(p, 3, ClientSize.Width), Arg(p, 4, ClientSize.Height));
                    UpdateState();
                    break;
                case "hitCaption":
                    // Window-management calls are posted with BeginInvoke, so they run after this
                    // event handler has returned.
                    this.BeginInvoke((Action)HitCaption);
                    break;
                case "dragstart":
                    this.BeginInvoke((Action)(() => StartDrag(null)));
                    break;
                case "dragmove":
                    this.BeginInvoke((Action)(() => DragTo(Arg(p, 1, 0), Arg(p, 2, 0))));
                    break;
                case "dragend":
                    this.BeginInvoke((Action)EndDrag);
                    break;
                case "click":
                    this.BeginInvoke((Action)ScheduleOverlayDump);
                    break;
                case "veil":
                    Log("veil " + (msg.Length > 5 ? msg.Substring(5) : ""));
                    break;
                case "dim":
                    this.BeginInvoke((Action)(() => SetCaptionDim(Arg(p, 1, 0) == 1)));
                    break;
                case "captionin":
                    this.BeginInvoke((Action)ShowCaption);
                    break;
                case "menu":
                    this.BeginInvoke((Action)(() => ShowMenu(Arg(p, 1, 0), Arg(p, 2, 0))));
                    break;
                case "hitmax":
                    ToggleMaximize();
                    break;
                case "hitmin":
                    WindowState = FormWindowState.Minimized;
                    break;
                case "close":
                case "close2":
                    Close();
                    break;
                case "logout":
                    // Custom exit: clear the session and return to the login page.
                    DoLogout();
                    break;
                case "alert":
                {
                    int sep = msg.IndexOf('|');
                    MessageBox.Show(sep >= 0 ? msg.Substring(sep + 1) : "");
                    break;
                }
                case "alertweb":
                    OpenChild(p);
                    break;
                case "loginOk":
                    // loginOk may carry the target URL. Without one, the page's current address is
                    // used.
                    SwitchToMain(p.Length > 1 && p[1] != "undefined" ? p[1] : _web.CoreWebView2.Source);
                    break;
            }
        }

        /// <summary>
        /// Returns the fallback when the index is past the end, the part is empty or "undefined",
        /// or it is not an integer. For example, ["dragmove","120"] with index 2 gives the
        /// fallback, and "abc" gives the fallback too.
        /// </summary>
        static int Arg(string[] p, int index, int fallback)
        {
            if (p.Length <= index) return fallback;
            string s = p[index];
            if (string.IsNullOrEmpty(s) || s == "undefined") return fallback;
            int v;
            return int.TryParse(s, out v) ? v : fallback;
        }

        internal static string ResolveUrl(string u)
        {
            if (string.IsNullOrEmpty(u) || u == "undefined" || u == "about:blank") return "about:blank";
            if (u.StartsWith("http://") || u.StartsWith("https://") || u.StartsWith("file://")) return u;
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string full = Path.GetFullPath(Path.Combine(baseDir, u.Replace('/', '\\')));
            return new Uri(full).AbsoluteUri;
        }

        /// <summary>
        /// Skipped until the core exists. The JSON strings are stored in page globals that the
        /// bridge's getPos and getScreen return. While the emulated maximize is on, the origin is
        /// reported as (0, 0). The screen size is always the primary screen's. Globals are lost on
        /// each new document, which is why NavigationCompleted calls this again.
        /// </summary>
        void UpdateState()
        {
            if (_web == null || _web.CoreWebView2 == null) return;
            int x = Location.X, y = Location.Y;
            if (_maximized) { x = 0; y = 0; }
            string pos = string.Format(@"{{""x"":{0},""y"":{1},""width"":{2},""height"":{3}}}", x, y, ClientSize.Width, ClientSize.Height);
            string scr = string.Format(@"{{""width"":{0},""height"":{1}}}", Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height);
            _web.ExecuteScriptAsync("window.__wv2_pos='" + pos + "';window.__wv2_screen='" + scr + "';");
        }

        /// <summary>
        /// The x and y values are the page's client coordinates, used as a point relative to the
        /// web view control.
        /// </summary>
        void ShowMenu(int x, int y)
        {
            // Rebuild on every right-click so the navigation entries are enabled
            // against the current history.
            if (_menu != null) { _menu.Dispose(); _menu.Font.Dispose(); }
            _menu = null;
            BuildMenu();
            _menu.Show(_web, new Point(x, y));
        }

        /// <summary>
        /// Hotkey texts are appended to the entries that have a shortcut. Back and forward are
        /// enabled only when the core exists and its history allows the move.
        /// </summary>
        void BuildMenu()
        {
            _menu = new ContextMenuStrip();
            _menu.Renderer = new ModernMenuRenderer();
            _menu.Font = new Font("Microsoft YaHei", 9.5f);
            _menu.BackColor = Color.White;
            _menu.ShowImageMargin = false;
            _menu.Padding = new Padding(4);

            ToolStripItem itBack = AddMenuItem("后退" + HotkeySuffix(_cfg == null ? "" : _cfg.HotkeyBack), () => DoBack());
            ToolStripItem itFwd = AddMenuItem("前进" + HotkeySuffix(_cfg == null ? "" : _cfg.HotkeyForward), () => DoForward());
            AddMenuItem("刷新" + HotkeySuffix(_cfg == null ? "" : _cfg.HotkeyReload), () => DoReload());

            _menu.Items.Add(new ToolStripSeparator());
            AddMenuItem("版权信息", () => ShowAbout());
            _menu.Items.Add(new ToolStripSeparator());
            AddMenuItem("锁定屏幕" + HotkeySuffix(_cfg == null ? "" : _cfg.HotkeyLock), () => LockScreen());
            AddMenuItem("设置 / 修改锁屏密码", () => SetLockPassword());
            AddMenuItem("显示 / 隐藏窗口" + HotkeySuffix(_cfg == null ? "" : _cfg.HotkeyHide), () => ToggleHidden());
            AddMenuItem("设置快捷键", () => EditHotkeys());
            _menu.Items.Add(new ToolStripSeparator());
            AddMenuItem("退出程序", () => Close());

            bool wvReady = _web != null && _web.CoreWebView2 != null;
            itBack.Enabled = wvReady && _web.CoreWebView2.CanGoBack;
            itFwd.Enabled = wvReady && _web.CoreWebView2.CanGoForward;
        }

        /// <summary>
        /// Each entry gets wider padding, and its click simply runs the given action.
        /// </summary>
        ToolStripItem AddMenuItem(string text, Action onClick)
        {
            ToolStripItem it = _menu.Items.Add(text);
            it.Padding = new Padding(18, 7, 18, 7);
            it.Click += (s, e) => onClick();
            return it;
        }

        void DoReload()
        {
            if (_web == null || _web.CoreWebView2 == null) return;
            _web.CoreWebView2.Reload();
        }

        void DoBack()
        {
            if (_web == null || _web.CoreWebView2 == null) return;
            if (_web.CoreWebView2.CanGoBack) _web.CoreWebView2.GoBack();
        }

        void DoForward()
        {
            if (_web == null || _web.CoreWebView2 == null) return;
            if (_web.CoreWebView2.CanGoForward) _web.CoreWebView2.GoForward();
        }

        /// <summary>
        /// Adds the shortcut text after a run of spaces, or nothing when no shortcut is set.
        /// </summary>
        static string HotkeySuffix(string spec)
        {
            return string.IsNullOrEmpty(spec) ? "" : "      " + spec;
        }

        /// <summary>
        /// On OK it copies the new specs into the in-memory configuration, writes them with
        /// Config.SaveHotkeys to the application folder, and re-registers all hotkeys. A failed
        /// save is only logged, so the new keys still apply for this session.
        /// </summary>
        void EditHotkeys()
        {
            using (var dlg = new HotkeyForm(_cfg))
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                if (_cfg != null)
                {
                    _cfg.HotkeyHide = dlg.HideSpec;
                    _cfg.HotkeyLock = dlg.LockSpec;
                    _cfg.HotkeyReload = dlg.ReloadSpec;
                    _cfg.HotkeyBack = dlg.BackSpec;
                    _cfg.HotkeyForward = dlg.ForwardSpec;
                }
                var map = new Dictionary<string, string>();
                map["hide"] = dlg.HideSpec;
                map["lock"] = dlg.LockSpec;
                map["reload"] = dlg.ReloadSpec;
                map["back"] = dlg.BackSpec;
                map["forward"] = dlg.ForwardSpec;
                try { Config.SaveHotkeys(AppDomain.CurrentDomain.BaseDirectory, map); }
                catch (Exception ex) { Log("hotkey save failed " + ex.Message); }
                UnregisterAllHotkeys();
                RegisterHotkeys();
                Log("hotkeys hide=" + dlg.HideSpec + " lock=" + dlg.LockSpec + " reload=" + dlg.ReloadSpec + " back=" + dlg.BackSpec + " forward=" + dlg.ForwardSpec);
            }
        }

        void ShowAbout()
        {
            MessageBox.Show(this, AboutText(), "版权信息", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// A configured About text wins. Otherwise the text is built from the title, the product
        /// version and the current year.
        /// </summary>
        string AboutText()
        {
            if (_cfg != null && !string.IsNullOrEmpty(_cfg.About)) return _cfg.About;
            string title = _cfg == null ? "管理系统" : _cfg.Title;
            return title + "\r\n版本 " + Application.ProductVersion +
                   "\r\n\r\n版权所有 (C) " + DateTime.Now.Year + " pririvan\r\n联系电话：000-0000-0000";
        }

        /// <summary>
        /// The icon path is relative to the application folder and defaults to favicon.ico. A
        /// missing or unreadable file leaves the default icon.
        /// </summary>
        void LoadAppIcon(Config cfg)
        {
            try
            {
                string rel = (cfg != null && !string.IsNullOrEmpty(cfg.Icon)) ? cfg.Icon : "favicon.ico";
                string full = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, rel));
                if (File.Exists(full)) Icon = new Icon(full);
            }
            catch { }
        }

        /// <summary>
        /// If the window is already locked, this only refocuses the password box. With no stored
        /// password, the lock opens in setup mode.
        /// </summary>
        void LockScreen()
        {
            if (_lockPanel != null) { _lockPanel.FocusInput(); return; }
            ShowLock(!LockStore.HasPassword());
        }

        /// <summary>
        /// Ignored while a lock panel is showing.
        /// </summary>
        void SetLockPassword()
        {
            if (_lockPanel != null) return;
            ShowLock(true);
        }

        /// <summary>
        /// The panel covers the whole client area, follows resizes through its anchors and stays on
        /// top. On Unlocked it removes and disposes itself and clears _lockPanel, so the next lock
        /// creates a new panel.
        /// </summary>
        void ShowLock(bool setup)
        {
            var p = new LockPanel(setup);
            p.Unlocked += () =>
            {
                Controls.Remove(p);
                p.Dispose();
                _lockPanel = null;
            };
            p.Bounds = new Rectangle(0, 0, ClientSize.Width, ClientSize.Height);
            p.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.Add(p);
            p.BringToFront();
            p.FocusInput();
            _lockPanel = p;
        }

        void ToggleHidden()
        {
            if (Visible) { Hide(); return; }
            RevealFromHidden();
        }

        // Restores a hidden window. When its last position is no longer on any
        // screen (e.g. a second monitor was unplugged) it is brought back to the
        // active screen instead of landing off-screen.
        void RevealFromHidden()
        {
            bool wasHidden = !Visible;
            if (!Visible) Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            BringToFront();
            if (wasHidden)
            {
                Rectangle b = Bounds;
                bool onScreen = false;
                foreach (Screen sc in Screen.AllScreens)
                {
                    Rectangle wa = sc.WorkingArea;
                    if (wa.IntersectsWith(b)) { onScreen = true; break; }
                }
                if (!onScreen)
                {
                    WindowState = FormWindowState.Normal;
                    Rectangle wa = Screen.FromControl(this).WorkingArea;
                    if (_maximized) Bounds = wa;
                    else
                    {
                        int w = Math.Min(b.Width > 0 ? b.Width : 900, wa.Width);
                        int h = Math.Min(b.Height > 0 ? b.Height : 600, wa.Height);
                        Bounds = new Rectangle(wa.Left + (wa.Width - w) / 2, wa.Top + (wa.Height - h) / 2, w, h);
                    }
                }
                SyncShadow();
            }
            Log("reveal wasHidden=" + wasHidden + " bounds=" + Bounds);
        }

        /// <summary>
        /// Called by the watchdog, by every completed navigation and by the login paths. Only the
        /// first call after an off-screen probe centers the window; later calls just hide the
        /// status label and show the window if needed.
        /// </summary>
        void Reveal()
        {
            HideStatus();
            if (_offscreen)
            {
                _offscreen = false;
                CenterToScreen();
            }
            if (!Visible) Visible = true;
        }

        /// <summary>
        /// True only for the primary window before the switch, in login mode with remembered logins
        /// and a main URL configured.
        /// </summary>
        bool NeedSessionProbe()
        {
            return _primary && !_switched && _cfg != null && _cfg.Mode == "login"
                && _cfg.RememberLogin && !string.IsNullOrEmpty(_cfg.Main.Url);
        }

        /// <summary>
        /// By now the probe has loaded the main URL. If the page stayed there the session is alive;
        /// if it ended on a login page, the login page is shown.
        /// </summary>
        void HandleSessionProbe()
        {
            HideStatus();
            string href = _web.CoreWebView2.Source;
            if (IsLoggedIn(href))
            {
                Log("session alive -> main");
                SwitchToMain(href);
            }
            else
            {
                Log("no session -> login page");
                ShowLogin();
            }
        }

        /// <summary>
        /// SuccessUrlFlag takes priority: the address must contain it, ignoring case. Otherwise
        /// LoginUrlFlag must be set and absent from the address. With neither flag set, the answer
        /// is always false. For example, LoginUrlFlag "login" with ".../index" gives true.
        /// </summary>
        bool IsLoggedIn(string href)
        {
            // The blank page before the first load and an error page are no login.
            if (string.IsNullOrEmpty(href) || href.StartsWith("about:") || href.StartsWith("chrome-error:")) return false;
            if (!string.IsNullOrEmpty(_cfg.SuccessUrlFlag))
                return href.IndexOf(_cfg.SuccessUrlFlag, StringComparison.OrdinalIgnoreCase) >= 0;
            return !string.IsNullOrEmpty(_cfg.LoginUrlFlag)
                && href.IndexOf(_cfg.LoginUrlFlag, StringComparison.OrdinalIgnoreCase) < 0;
        }

        /// <summary>
        /// Applies the login size and border without maximizing, loads the login page, shows the
        /// window and starts polling for a login.
        /// </summary>
        void ShowLogin()
        {
            ApplyOptions(_cfg.Login, false);
            if (!string.IsNullOrEmpty(_cfg.Login.Url)) NavigateTo(_cfg.Login.Url);
            Reveal();
            StartWatch();
        }

        /// <summary>
        /// Runs once per login: _switched blocks re-entry and the poll stops. The target is the
        /// configured main URL, or else the given address. The border style is set before
        /// ComputeBounds because the outer size is measured from the current frame. The caption bar
        /// is built here if the login page had none. Navigation happens only when the page is not
        /// already at the target, and the animation starts last, from the current bounds.
        /// </summary>
        void SwitchToMain(string href)
        {
            if (_switched) return;
            _switched = true;
            StopWatch();
            string target = string.IsNullOrEmpty(_cfg.Main.Url) ? href : _cfg.Main.Url;

            // One bounds computation drives the window rect, the geometry sync
            // and the transition.
            SetTransparent(_cfg.Main.Transparent || _cfg.Main.Acrylic);
            if (_cfg.Main.Caption && _captionBar == null) BuildCaptionBar(string.IsNullOrEmpty(_cfg.Main.Title) ? _cfg.Title : _cfg.Main.Title);
            SetCaption(_cfg.Main.Caption);
            SetRound(_cfg.Main.Round);
            FormBorderStyle = _cfg.Main.Border ? FormBorderStyle.FixedSingle : FormBorderStyle.None;
            _maximized = _cfg.MainMaximized;
            Rectangle goal = ComputeBounds(_cfg.Main, _cfg.MainMaximized);
            _normalBounds = goal;
            Log("switched to main url=" + target + " goal=" + goal.Width + "x" + goal.Height + " maximized=" + _cfg.MainMaximized);

            if (!string.IsNullOrEmpty(target) && target != _web.CoreWebView2.Source) NavigateTo(target);
            Reveal();
            AnimateTo(goal);
        }

        /// <summary>
        /// Clears every cookie of the shared profile, so sessions in all windows of the app end,
        /// not just this one. It then reverses the switch: login transparency, caption, corners and
        /// border, the login page, an animation back to the login size, and polling again.
        /// </summary>
        void DoLogout()
        {
            Log("logout requested");
            try { if (_web.CoreWebView2 != null) _web.CoreWebView2.CookieManager.DeleteAllCookies(); }
            catch (Exception e) { Log("cookie clear failed " + e.Message); }
            _switched = false;
            _maximized = false;
            StopWatch();
            SetTransparent(_cfg.Login.Transparent || _cfg.Login.Acrylic);
            SetCaption(_cfg.Login.Caption);
            SetRound(_cfg.Login.Round);
            FormBorderStyle = _cfg.Login.Border ? FormBorderStyle.FixedSingle : FormBorderStyle.None;
            if (!string.IsNullOrEmpty(_cfg.Login.Url)) NavigateTo(_cfg.Login.Url);
            AnimateTo(ComputeBounds(_cfg.Login, false));
            StartWatch();
        }

        /// <summary>
        /// Centers the window on the working area of its current screen. Zero option sizes keep the
        /// current client size. The frame difference (Size - ClientSize) is added so the client
        /// area gets the requested size. Example: a borderless 1000×700 window on a 1920×1040 area
        /// gives (460, 170). A maximized request returns the whole working area.
        /// </summary>
        Rectangle ComputeBounds(WindowOptions opt, bool maximized)
        {
            Rectangle wa = Screen.FromControl(this).WorkingArea;
            if (maximized) return wa;
            int cw = opt.Width > 0 ? Scale(opt.Width) : ClientSize.Width;
            int ch = opt.Height > 0 ? Scale(opt.Height) : ClientSize.Height;
            Size outer = new Size(cw, ch) + (Size - ClientSize);
            return new Rectangle(
                wa.X + (wa.Width - outer.Width) / 2,
                wa.Y + (wa.Height - outer.Height) / 2,
                outer.Width, outer.Height);
        }

        // Ease the window between the two bounds (login card <-> main
        // workspace). The shadow is hidden while the animation runs.
        void AnimateTo(Rectangle target)
        {
            _animFrom = Bounds;
            _animTo = target;
            _animating = true;
            if (_shadowWin != null && _shadowWin.Visible) _shadowWin.Hide();
            if (_anim == null)
            {
                _anim = new Timer();
                _anim.Interval = 16;
                _anim.Tick += OnAnimTick;
            }
            _animStart = DateTime.Now;
            _anim.Start();
        }

        /// <summary>
        /// t is clamped to 1 on the last tick so the window lands exactly on the target, and only
        /// then are the page data and shadow refreshed. Example: at t = 0.5, a width going from 400
        /// to 1200 is 400 + 800 × 0.875 = 1100.
        /// </summary>
        void OnAnimTick(object sender, EventArgs e)
        {
            double t = (DateTime.Now - _animStart).TotalMilliseconds / AnimMs;
            if (t >= 1) { t = 1; _anim.Stop(); _animating = false; }
            double eased = 1 - Math.Pow(1 - t, 3);   // ease-out cubic
            Bounds = new Rectangle(
                (int)Math.Round(_animFrom.X + (_animTo.X - _animFrom.X) * eased),
                (int)Math.Round(_animFrom.Y + (_animTo.Y - _animFrom.Y) * eased),
                (int)Math.Round(_animFrom.Width + (_animTo.Width - _animFrom.Width) * eased),
                (int)Math.Round(_animFrom.Height + (_animTo.Height - _animFrom.Height) * eased));
            if (!_animating) { UpdateState(); SyncShadow(); }
        }

        /// <summary>
        /// Values of zero or less pass through unchanged so they keep their "not set" meaning.
        /// Math.Round rounds halves to even, so 38 at scale 1.25 (47.5) becomes 48.
        /// </summary>
        int Scale(int v)
        {
            if (v <= 0) return v;
            return (int)Math.Round(v * _dpiScale);
        }

        /// <summary>
        /// The maximized path uses the emulated maximize (Normal state with working-area bounds).
        /// The other path applies the option size only when both dimensions are set, and centers
        /// only when asked to.
        /// </summary>
        void ApplyOptions(WindowOptions opt, bool maximized)
        {
            FormBorderStyle = opt.Border ? FormBorderStyle.FixedSingle : FormBorderStyle.None;
            if (maximized)
            {
                WindowState = FormWindowState.Normal;
                Bounds = Screen.FromControl(this).WorkingArea;
                _maximized = true;
            }
            else
            {
                _maximized = false;
                WindowState = FormWindowState.Normal;
                if (opt.Width > 0 && opt.Height > 0)
                    ClientSize = new Size(Scale(opt.Width), Scale(opt.Height));
                if (opt.Center) CenterToScreen();
            }
            UpdateState();
        }

        /// <summary>
        /// The resolved URL is recorded even before the core exists, so InitCore navigates to it
        /// later.
        /// </summary>
        void NavigateTo(string url)
        {
            _currentUrl = ResolveUrl(url);
            if (_web.CoreWebView2 != null) _web.CoreWebView2.Navigate(_currentUrl);
        }

        /// <summary>
        /// Only one poll runs at a time, only for the primary window before the switch and only in
        /// login mode. Without either URL flag, IsLoggedIn can never succeed, so no poll is
        /// started.
        /// </summary>
        void StartWatch()
        {
            if (!_primary || _switched || _watch != null) return;
            if (_cfg == null || _cfg.Mode != "login") return;
            if (string.IsNullOrEmpty(_cfg.SuccessUrlFlag) && string.IsNullOrEmpty(_cfg.LoginUrlFlag)) return;
            _watch = new Timer();
            _watch.Interval = 1000;
            _watch.Tick += (s, e) => CheckLogin();
            _watch.Start();
        }

        void StopWatch()
        {
            if (_watch != null) { _watch.Stop(); _watch.Dispose(); _watch = null; }
        }

        /// <summary>
        /// location.href comes back JSON-encoded, so the surrounding quotes are trimmed. Exceptions
        /// are swallowed because this is async void and runs on every tick.
        /// </summary>
        async void CheckLogin()
        {
            if (_switched || _web.CoreWebView2 == null) return;
            try
            {
                string href = await _web.CoreWebView2.ExecuteScriptAsync("location.href");
                string url = href == null ? "" : href.Trim('"');
                if (IsLoggedIn(url))
                {
                    Log("login detected " + url);
                    SwitchToMain(url);
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns null when no style file is configured, the file is missing or reading it fails.
        /// The path is relative to the application folder.
        /// </summary>
        string LoadStyleFile()
        {
            if (_opt == null || string.IsNullOrEmpty(_opt.Style)) return null;
            try
            {
                string full = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _opt.Style);
                return File.Exists(full) ? File.ReadAllText(full) : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Same rules as LoadStyleFile. Every __TITLE__ in the script is replaced with the
        /// configuration title, or with nothing when there is no configuration.
        /// </summary>
        string LoadScriptFile()
        {
            if (_opt == null || string.IsNullOrEmpty(_opt.Script)) return null;
            try
            {
                string full = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, _opt.Script);
                if (!File.Exists(full)) return null;
                string js = File.ReadAllText(full);
                return js.Replace("__TITLE__", _cfg == null ? "" : _cfg.Title);
            }
            catch { return null; }
        }

        /// <summary>
        /// Falls back to documentElement because scripts registered for document creation can run
        /// before a head element exists.
        /// </summary>
        static string BuildCssInjectScript(string css)
        {
            return "(function(){var s=document.createElement('style');s.textContent=" + JsonString(css) +
                   ";(document.head||document.documentElement).appendChild(s);})();";
        }

        /// <summary>
        /// Escapes backslashes, double quotes, newlines and tabs, drops carriage returns and copies
        /// everything else as is. For example, a"b CR LF c becomes "a\"b\nc".
        /// </summary>
        static string JsonString(string s)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('"');
            foreach (char c in s)
            {
                if (c == '\\') sb.Append("\\\\");
                else if (c == '"') sb.Append("\\\"");
                else if (c == '\r') { }
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\t') sb.Append("\\t");
                else sb.Append(c);
            }
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// The shadow is hidden while animating or dragging, and while the window is invisible, not
        /// Normal or emulated-maximized. Otherwise it surrounds the window by its spread on every
        /// side: an 800×600 window with spread 20 gets an 840×640 shadow at (x-20, y-20). It is
        /// redrawn for the window size and kept directly below the window.
        /// </summary>
        void SyncShadow()
        {
            if (_shadowWin == null) return;
            if (_animating || _dragging) { if (_shadowWin.Visible) _shadowWin.Hide(); return; }
            if (!Visible || WindowState != FormWindowState.Normal || _maximized)
            {
                if (_shadowWin.Visible) _shadowWin.Hide();
                return;
            }
            int sp = _shadowWin.Spread;
            _shadowWin.Bounds = new Rectangle(Bounds.X - sp, Bounds.Y - sp, Bounds.Width + sp * 2, Bounds.Height + sp * 2);
            if (!_shadowWin.Visible) _shadowWin.Show();
            _shadowWin.UpdateShadow(Bounds.Width, Bounds.Height);
            PlaceShadowBelow();
        }

        // Keep the shadow window directly below this window in the z-order.
        void PlaceShadowBelow()
        {
            // Passing this window as the insert-after handle puts the shadow just beneath it in
            // the z-order. Position, size and activation stay unchanged.
            if (_shadowWin == null || !IsHandleCreated || !_shadowWin.IsHandleCreated) return;
            const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOACTIVATE = 0x10, SWP_NOSENDCHANGING = 0x400;
            Win32.SetWindowPos(_shadowWin.Handle, Handle, 0, 0, 0, 0,
                SWP_NOSIZE | SWP_NOMOVE | SWP_NOACTIVATE | SWP_NOSENDCHANGING);
        }

        /// <summary>
        /// Runs on FormClosed. Clearing the field makes every later shadow call a no-op.
        /// </summary>
        void CloseShadow()
        {
            if (_shadowWin == null) return;
            _shadowWin.Close();
            _shadowWin.Dispose();
            _shadowWin = null;
        }

        /// <summary>
        /// Keeps the form in the Normal state and sets the bounds to the working area, so
        /// ApplyRound still treats the window as restored while SyncShadow hides the shadow through
        /// _maximized. Leaving the maximize restores the bounds saved when it was entered.
        /// </summary>
        void ToggleMaximize()
        {
            if (_maximized)
            {
                _maximized = false;
                WindowState = FormWindowState.Normal;
                Bounds = _normalBounds;
            }
            else
            {
                _normalBounds = Bounds;
                WindowState = FormWindowState.Normal;
                Bounds = Screen.FromControl(this).WorkingArea;
                _maximized = true;
            }
            UpdateState();
        }

        /// <summary>
        /// Logs a JSON snapshot of the loaded page after each navigation: address, title, body
        /// size, bridge presence, several computed styles, a mask count, and up to six elements
        /// whose colours contain a fixed RGB triple. Failures are only logged.
        /// </summary>
        async void ProbeDom()
        {
            const string DomProbeJs = "JSON.stringify({href:location.href,title:document.title,bodyLen:(document.body?document.body.innerText.length:-1),scripts:document.scripts.length,external:(typeof window.external),bodyClass:(document.body?document.body.className:''),bgImg:(document.body?getComputedStyle(document.body).backgroundImage.slice(0,60):''),bgColor:(document.body?getComputedStyle(document.body).backgroundColor:''),cardBg:(function(){var c=document.querySelector('.pt-login');return c?getComputedStyle(c).backgroundColor:'no-card';})(),hd:(function(){var h=document.querySelector('.pt-login-hd');return h?getComputedStyle(h).display:'no-hd';})(),mask:(function(){var L=document.querySelectorAll('body > *, [class*=mask],[class*=Mask],[class*=overlay],[class*=Overlay]');var n=0,bg='';for(var i=0;i<L.length;i++){var e=L[i];var s=getComputedStyle(e);if(s.display==='none')continue;var c=(typeof e.className==='string')?e.className:'';var big=(s.position==='fixed'||s.position==='absolute')&&e.offsetWidth>=innerWidth*0.5&&e.offsetHeight>=innerHeight*0.5;if(c.indexOf('mask')>=0||c.indexOf('Mask')>=0||big){n++;if(!bg)bg=s.backgroundColor;}}return n+(n?(':'+bg):'');})(),slate:(function(){var out=[],L=document.querySelectorAll('body *');for(var i=0;i<L.length&&out.length<6;i++){var e=L[i],s=getComputedStyle(e);if(s.display==='none'||s.visibility==='hidden')continue;var t=(s.backgroundColor||'')+'|'+(s.boxShadow||'')+'|'+(s.borderColor||'')+'|'+(s.backgroundImage||'');if(t.indexOf('15, 23, 42')>=0||t.indexOf('15,23,42')>=0)out.push(e.tagName+'.'+(typeof e.className==='string'?e.className:''));}return out.join(' ; ');})()})";
            try
            {
                var res = await _web.CoreWebView2.ExecuteScriptAsync(DomProbeJs);
                Log("dom " + res);
            }
            catch (Exception e) { Log("probe failed " + e.Message); }
        }

        /// <summary>
        /// Appends a timestamped line to debug.log in the application folder. Any I/O failure is
        /// ignored so logging can never break the caller.
        /// </summary>
        static void Log(string s)
        {
            try
            {
                string f = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "debug.log");
                File.AppendAllText(f, DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + Environment.NewLine);
            }
            catch { }
        }

        /// <summary>
        /// Registered by name, so every instance of the app gets the same message number. Zero
        /// means registration failed, and WndProc then skips the check.
        /// </summary>
        static readonly uint WM_SHOWAPP = Win32.RegisterWindowMessage("EasyWinShell_ShowApp");

        /// <summary>
        /// A show request and the hotkeys are handled here and not passed on. Hotkey ids map one to
        /// one to the menu actions.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (WM_SHOWAPP != 0 && m.Msg == (int)WM_SHOWAPP)
            {
                // Show request from another instance: pull this window back into view.
                RevealFromHidden();
                return;
            }
            if (m.Msg == Win32.WM_HOTKEY)
            {
                int id = (int)m.WParam;
                if (id == HOTKEY_HIDE) ToggleHidden();
                else if (id == HOTKEY_LOCK) LockScreen();
                else if (id == HOTKEY_RELOAD) DoReload();
                else if (id == HOTKEY_BACK) DoBack();
                else if (id == HOTKEY_FORWARD) DoForward();
                return;
            }
            base.WndProc(ref m);
        }

        const int HOTKEY_HIDE = 1, HOTKEY_LOCK = 2, HOTKEY_RELOAD = 3, HOTKEY_BACK = 4, HOTKEY_FORWARD = 5;

        /// <summary>
        /// Unregisters first so that registering the same ids again does not fail. Empty or
        /// unparsable specs count as success. A spec already taken elsewhere leaves _hotkeysOk
        /// false, so activation retries.
        /// </summary>
        void RegisterHotkeys()
        {
            if (!IsHandleCreated) return;
            UnregisterAllHotkeys();
            bool allOk = true;
            allOk &= RegisterHotkey(HOTKEY_HIDE, _cfg == null ? "" : _cfg.HotkeyHide);
            allOk &= RegisterHotkey(HOTKEY_LOCK, _cfg == null ? "" : _cfg.HotkeyLock);
            allOk &= RegisterHotkey(HOTKEY_RELOAD, _cfg == null ? "" : _cfg.HotkeyReload);
            allOk &= RegisterHotkey(HOTKEY_BACK, _cfg == null ? "" : _cfg.HotkeyBack);
            allOk &= RegisterHotkey(HOTKEY_FORWARD, _cfg == null ? "" : _cfg.HotkeyForward);
            _hotkeysOk = allOk;
            Log("hotkeys registered ok=" + allOk);
        }

        void EnsureHotkeys()
        {
            if (!_hotkeysOk && IsHandleCreated) RegisterHotkeys();
        }

        /// <summary>
        /// MOD_NOREPEAT keeps a held key combination from firing repeatedly.
        /// </summary>
        bool RegisterHotkey(int id, string spec)
        {
            if (string.IsNullOrEmpty(spec)) return true;
            uint mods, key;
            if (!ParseHotkey(spec, out mods, out key)) return true;
            bool ok = Win32.RegisterHotKey(Handle, id, mods | Win32.MOD_NOREPEAT, key);
            if (!ok) Log("hotkey failed id=" + id + " spec=" + spec);
            return ok;
        }

        void UnregisterAllHotkeys()
        {
            Win32.UnregisterHotKey(Handle, HOTKEY_HIDE);
            Win32.UnregisterHotKey(Handle, HOTKEY_LOCK);
            Win32.UnregisterHotKey(Handle, HOTKEY_RELOAD);
            Win32.UnregisterHotKey(Handle, HOTKEY_BACK);
            Win32.UnregisterHotKey(Handle, HOTKEY_FORWARD);
        }

        /// <summary>
        /// Every part before the last is a modifier (ctrl or control, alt, shift, win, in any
        /// case); unknown names are ignored. A single-character key is upper-cased to its
        /// virtual-key code, so "Ctrl+Shift+l" gives 'L'. A longer name is parsed as a Keys value,
        /// with the modifier bits masked off, so "Alt+F5" gives F5. An unknown or empty key name
        /// returns false.
        /// </summary>
        static bool ParseHotkey(string spec, out uint mods, out uint vk)
        {
            mods = 0;
            vk = 0;
            if (string.IsNullOrEmpty(spec)) return false;
            string[] parts = spec.Split('+');
            string key = parts[parts.Length - 1].Trim();
            for (int i = 0; i < parts.Length - 1; i++)
            {
                string m = parts[i].Trim().ToLowerInvariant();
                if (m == "ctrl" || m == "control") mods |= 0x0002;
                else if (m == "alt") mods |= 0x0001;
                else if (m == "shift") mods |= 0x0004;
                else if (m == "win") mods |= 0x0008;
            }
            if (key.Length == 1) { vk = (uint)char.ToUpperInvariant(key[0]); return true; }
            try { vk = (uint)(Keys)Enum.Parse(typeof(Keys), key, true) & 0xFFFF; return true; }
            catch { return false; }
        }

        /// <summary>
        /// Grey cover for the caption bar, with the transparent extended style set on its window.
        /// </summary>
        sealed class DimPanel : Panel
        {
            protected override CreateParams CreateParams { get {
                CreateParams p = base.CreateParams; p.ExStyle |= 0x20 /*TRANSPARENT*/; return p; } }
        }

        /// <summary>
        /// Sees every message of the application thread before dispatch, including clicks in other
        /// windows, and always returns false so nothing is swallowed.
        /// </summary>
        class ClickFilter : IMessageFilter
        {
            readonly ShellWindow _w;
            public ClickFilter(ShellWindow w) { _w = w; }
            public bool PreFilterMessage(ref Message m)
            {
                // Dump overlays on every left press; end a caption drag on release.
                if (m.Msg == 0x201) _w.ScheduleOverlayDump();     // WM_LBUTTONDOWN
                else if (m.Msg == 0x202) _w.EndDrag();            // WM_LBUTTONUP
                return false;
            }
        }
    }
}
