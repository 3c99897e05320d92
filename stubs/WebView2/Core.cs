// Stands in for the Microsoft.Web.WebView2 package and the Edge WebView2 runtime,
// driving Debian's headless Chromium over the DevTools protocol.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using WebViewControl = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null) { AdditionalBrowserArguments = additionalBrowserArguments; }
        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal Cdp Cdp;
        public string BrowserVersionString { get; private set; }

        // One headless Chromium per environment: $WEBVIEW2_BROWSER_EXECUTABLE_FOLDER, the given folder or /usr/bin.
        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            string dir = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (string.IsNullOrEmpty(dir)) dir = browserExecutableFolder ?? "/usr/bin";
            // Without a userDataFolder, the profile goes to a WebView2 folder under the temp path,
            // shared by every caller. WebView2 instead defaults to an "<executable name>.WebView2"
            // folder beside the host executable.
            var cdp = await Cdp.Start(Path.Combine(dir, "chromium"), userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2"),
                options == null ? "" : options.AdditionalBrowserArguments);
            await cdp.Send("Target.setDiscoverTargets", new { discover = true });
            string product = (string)(await cdp.Send("Browser.getVersion"))["product"];
            return new CoreWebView2Environment { Cdp = cdp, BrowserVersionString = product.Substring(product.IndexOf('/') + 1) };
        }
    }

    /// <summary>
    /// Both flags start false here, and nothing in this stub reads them. In WebView2 both default
    /// to true, and ScriptDialogOpening is raised only when AreDefaultScriptDialogsEnabled is
    /// false, whereas this stub raises it for every dialog.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
    }

    public class CoreWebView2CookieManager
    {
        readonly Cdp _cdp;
        internal CoreWebView2CookieManager(Cdp cdp) { _cdp = cdp; }
        public void DeleteAllCookies() { _cdp.Send("Storage.clearCookies"); }
    }

    public enum CoreWebView2ScriptDialogKind { Alert, Confirm, Prompt, Beforeunload }
    public enum CoreWebView2WebErrorStatus { Unknown, CertificateIsInvalid, Timeout, ConnectionAborted, ConnectionReset, Disconnected, CannotConnect, HostNameNotResolved, UnexpectedError }

    public class CoreWebView2Deferral
    {
        Action _done;
        internal CoreWebView2Deferral(Action done) { _done = done; }
        public void Complete() { Action d = Interlocked.Exchange(ref _done, null); if (d != null) d(); }
    }

    public class CoreWebView2ScriptDialogOpeningEventArgs : EventArgs
    {
        internal bool Accepted;
        internal CoreWebView2Deferral Deferral;
        internal Action Answer;
        public CoreWebView2ScriptDialogKind Kind { get; internal set; }
        public string Message { get; internal set; }
        public string DefaultText { get; internal set; }
        public string ResultText { get; set; }
        public void Accept() { Accepted = true; }
        public CoreWebView2Deferral GetDeferral() { return Deferral ?? (Deferral = new CoreWebView2Deferral(Answer)); }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string _message;
        internal CoreWebView2WebMessageReceivedEventArgs(string message) { _message = message; }
        public string TryGetWebMessageAsString() { return _message; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    // One page target, attached as a flattened session; its events are raised on the UI thread.
    public class CoreWebView2
    {
        /// <summary>
        /// postMessage passes every value through String() before it reaches the binding, so
        /// TryGetWebMessageAsString always returns text here. WebView2 posts the value as JSON, and
        /// TryGetWebMessageAsString throws for a message that is not a string.
        /// </summary>
        const string Shim = "window.chrome=window.chrome||{};window.chrome.webview={postMessage:function(m){__wv2post(String(m));}};";
        readonly Cdp _cdp;
        readonly WebViewControl _view;
        readonly Queue<bool> _asks = new Queue<bool>();
        readonly Queue<string> _popups = new Queue<string>();
        SynchronizationContext _ui;
        string _target, _session;
        object _window;
        int _bar, _index;
        object[] _history;
        bool _failed;
        Size _size;
        Point _pos = new Point(int.MinValue, 0);

        internal CoreWebView2(CoreWebView2Environment env, WebViewControl view)
        {
            Environment = env;
            _cdp = env.Cdp;
            _view = view;
            Settings = new CoreWebView2Settings();
            CookieManager = new CoreWebView2CookieManager(_cdp);
        }

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2CookieManager CookieManager { get; private set; }
        public string Source { get; private set; }
        public bool CanGoBack { get; private set; }
        public bool CanGoForward { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs> ScriptDialogOpening;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        internal async Task Init()
        {
            _ui = SynchronizationContext.Current ?? new SynchronizationContext();
            _target = (string)(await _cdp.Send("Target.createTarget", new { url = "about:blank" }))["targetId"];
            _session = (string)(await _cdp.Send("Target.attachToTarget", new { targetId = _target, flatten = true }))["sessionId"];
            lock (_cdp.Sessions) _cdp.Sessions[_session] = OnEvent;
            _cdp.BrowserEvent += OnBrowserEvent;
            _window = (await _cdp.Send("Browser.getWindowForTarget", new { targetId = _target }))["windowId"];
            // Height of headless Chromium's (invisible) toolbar: the page's screen origin lies below it.
            _bar = int.Parse(await ExecuteScriptAsync("outerHeight-innerHeight"));
            await Call("Page.enable");
            await Call("Runtime.enable");
            await Call("Runtime.addBinding", new { name = "__wv2post" });
            await Call("Page.addScriptToEvaluateOnNewDocument", new { source = Shim });
            await Call("Emulation.setFocusEmulationEnabled", new { enabled = true });
            SetBackground(_view.DefaultBackgroundColor);
            await Call("Page.startScreencast", new { format = "png" });
        }

        internal Task<Dictionary<string, object>> Call(string method, object args = null)
        {
            return _cdp.Send(method, args, _session);
        }

        internal void SetBackground(Color c)
        {
            Call("Emulation.setDefaultBackgroundColorOverride", new { color = new { r = c.R, g = c.G, b = c.B, a = c.A / 255.0 } });
        }

        // Viewport = control size; the headless window is moved so that MouseEvent.screenX/Y match the real screen.
        internal void SyncView(Point pos, Size size, Rectangle screen)
        {
            if (size != _size && size.Width > 0 && size.Height > 0)
            {
                _size = size;
                Call("Emulation.setDeviceMetricsOverride", new { width = size.Width, height = size.Height, deviceScaleFactor = 1,
                    mobile = false, screenWidth = screen.Width, screenHeight = screen.Height });
                Repaint(size);
            }
            if (pos != _pos)
            {
                _pos = pos;
                _cdp.Send("Browser.setWindowBounds", new { windowId = _window, bounds = new { left = pos.X, top = pos.Y - _bar } });
            }
        }

        // The screencast may drop the frames of a quick series of resizes: take one picture once the size settles.
        async void Repaint(Size size)
        {
            await Task.Delay(200);
            if (size != _size) return;
            try { _view.SetFrame(new Bitmap(new MemoryStream(Convert.FromBase64String((string)(await Call("Page.captureScreenshot"))["data"])))); }
            catch { }
        }

        internal void Close()
        {
            _cdp.BrowserEvent -= OnBrowserEvent;
            lock (_cdp.Sessions) _cdp.Sessions.Remove(_session);
            _cdp.Send("Target.closeTarget", new { targetId = _target });
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script)
        {
            return (string)(await Call("Page.addScriptToEvaluateOnNewDocument", new { source = script }))["identifier"];
        }

        // The result as JSON, as WebView2 gives it ("null" for undefined).
        public async Task<string> ExecuteScriptAsync(string script)
        {
            var r = await Call("Runtime.evaluate", new { expression = script, returnByValue = true });
            var v = (Dictionary<string, object>)r["result"];
            if (r.ContainsKey("exceptionDetails") || !v.ContainsKey("value") || v["value"] == null) return "null";
            return Cdp.Json.Serialize(v["value"]).Replace("\\u003c", "<").Replace("\\u003e", ">").Replace("\\u0027", "'");
        }

        public void Navigate(string uri)
        {
            // As the runtime: a relative or malformed URI is refused.
            Uri u;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out u)) throw new ArgumentException("Value does not fall within the expected range.", "uri");
            Call("Page.navigate", new { url = uri });
        }
        public void Reload() { Call("Page.reload"); }
        public void GoBack() { Go(-1); }
        public void GoForward() { Go(1); }

        void Go(int step)
        {
            int i = _index + step;
            if (_history != null && i >= 0 && i < _history.Length)
                Call("Page.navigateToHistoryEntry", new { entryId = ((Dictionary<string, object>)_history[i])["id"] });
        }

        // Reader thread: frames are decoded here, everything else goes to the UI thread.
        void OnEvent(string method, Dictionary<string, object> p)
        {
            if (method == "Page.screencastFrame")
            {
                Call("Page.screencastFrameAck", new { sessionId = p["sessionId"] });
                var frame = new Bitmap(new MemoryStream(Convert.FromBase64String((string)p["data"])));
                _ui.Post(s => _view.SetFrame(frame), null);
            }
            else if (method.StartsWith("Page.") || method == "Runtime.bindingCalled")
                _ui.Post(s => { if (!_view.IsDisposed) OnUiEvent(method, p); }, null);
        }

        void OnBrowserEvent(string method, Dictionary<string, object> p)
        {
            if (method != "Target.targetCreated") return;
            var t = (Dictionary<string, object>)p["targetInfo"];
            object opener;
            if (t.TryGetValue("openerId", out opener) && (string)opener == _target)
                _ui.Post(s => { _popups.Enqueue((string)t["targetId"]); ClosePopups(); }, null);
        }

        // Pairs each window.open with the target it created; a handled one is closed.
        void ClosePopups()
        {
            while (_asks.Count > 0 && _popups.Count > 0)
            {
                string id = _popups.Dequeue();
                if (_asks.Dequeue()) _cdp.Send("Target.closeTarget", new { targetId = id });
            }
        }

        void OnUiEvent(string method, Dictionary<string, object> p)
        {
            switch (method)
            {
                case "Page.frameNavigated":
                    var f = (Dictionary<string, object>)p["frame"];
                    if (f.ContainsKey("parentId")) break;
                    _failed = f.ContainsKey("unreachableUrl");
                    Source = (string)f[_failed ? "unreachableUrl" : "url"];
                    break;
                case "Page.navigatedWithinDocument":
                    if ((string)p["frameId"] != _target) break;
                    Source = (string)p["url"];
                    UpdateHistory(null);
                    break;
                case "Page.loadEventFired":
                    OnLoaded();
                    break;
                case "Runtime.bindingCalled":
                    if (WebMessageReceived != null && (string)p["name"] == "__wv2post")
                        WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs((string)p["payload"]));
                    break;
                case "Page.windowOpen":
                    var w = new CoreWebView2NewWindowRequestedEventArgs { Uri = (string)p["url"] };
                    if (NewWindowRequested != null) NewWindowRequested(this, w);
                    _asks.Enqueue(w.Handled);
                    ClosePopups();
                    break;
                case "Page.javascriptDialogOpening":
                    var d = new CoreWebView2ScriptDialogOpeningEventArgs
                    {
                        Kind = (CoreWebView2ScriptDialogKind)Enum.Parse(typeof(CoreWebView2ScriptDialogKind), (string)p["type"], true),
                        Message = (string)p["message"],
                        DefaultText = p.ContainsKey("defaultPrompt") ? (string)p["defaultPrompt"] : ""
                    };
                    d.Answer = () => Call("Page.handleJavaScriptDialog", new { accept = d.Accepted, promptText = d.ResultText ?? "" });
                    if (ScriptDialogOpening != null) ScriptDialogOpening(this, d);
                    if (d.Deferral == null) d.Answer();
                    break;
            }
        }

        async void OnLoaded()
        {
            var e = new CoreWebView2NavigationCompletedEventArgs { IsSuccess = !_failed };
            try { if (!e.IsSuccess) e.WebErrorStatus = ErrorStatus(await ExecuteScriptAsync("(document.querySelector('.error-code')||{}).textContent")); }
            catch { }
            UpdateHistory(e);
        }

        // Refreshes CanGoBack/CanGoForward, then raises NavigationCompleted (done) if given.
        async void UpdateHistory(CoreWebView2NavigationCompletedEventArgs done)
        {
            try
            {
                var h = await Call("Page.getNavigationHistory");
                _history = (object[])h["entries"];
                _index = Convert.ToInt32(h["currentIndex"]);
                // The blank page a new target starts on is not history.
                int first = _history.Length > 1 && (string)((Dictionary<string, object>)_history[0])["url"] == "about:blank" ? 1 : 0;
                CanGoBack = _index > first;
                CanGoForward = _index < _history.Length - 1;
            }
            catch { }
            if (done != null) _view.OnNavigationCompleted(done);
        }

        static CoreWebView2WebErrorStatus ErrorStatus(string code)
        {
            if (code.Contains("NAME_")) return CoreWebView2WebErrorStatus.HostNameNotResolved;
            if (code.Contains("REFUSED") || code.Contains("UNREACHABLE") || code.Contains("FAILED")) return CoreWebView2WebErrorStatus.CannotConnect;
            if (code.Contains("TIMED_OUT")) return CoreWebView2WebErrorStatus.Timeout;
            if (code.Contains("RESET")) return CoreWebView2WebErrorStatus.ConnectionReset;
            if (code.Contains("ABORTED") || code.Contains("CLOSED")) return CoreWebView2WebErrorStatus.ConnectionAborted;
            if (code.Contains("DISCONNECTED")) return CoreWebView2WebErrorStatus.Disconnected;
            if (code.Contains("CERT")) return CoreWebView2WebErrorStatus.CertificateIsInvalid;
            return CoreWebView2WebErrorStatus.UnexpectedError;
        }
    }
}
