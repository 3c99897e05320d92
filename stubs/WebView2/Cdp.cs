// Stands in for the Microsoft.Web.WebView2 package and the Edge WebView2 runtime,
// driving Debian's headless Chromium over the DevTools protocol.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    // The browser process and its DevTools socket; every page is a flattened session on it.
    sealed class Cdp
    {
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly ClientWebSocket _ws = new ClientWebSocket();
        readonly SemaphoreSlim _sending = new SemaphoreSlim(1);
        readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> _calls = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        internal readonly Dictionary<string, Action<string, Dictionary<string, object>>> Sessions = new Dictionary<string, Action<string, Dictionary<string, object>>>();
        internal Action<string, Dictionary<string, object>> BrowserEvent;
        Process _proc;
        int _id;

        internal static async Task<Cdp> Start(string exe, string userData, string args)
        {
            string portFile = Path.Combine(userData, "DevToolsActivePort");
            Directory.CreateDirectory(userData);
            File.Delete(portFile);
            if (!File.Exists(exe)) throw new WebView2RuntimeNotFoundException("browser not found: " + exe);
            // bash ends chromium when our stdin closes (however this process ends), and exits with it.
            var psi = new ProcessStartInfo("/bin/bash", "-c '\"$0\" \"$@\" >/dev/null 2>&1 & c=$!; " +
                "while kill -0 $c 2>/dev/null; do read -t 1 x; [ $? -gt 128 ] || break; done; kill $c 2>/dev/null; wait' " +
                Quote(exe) + " " + Quote("--user-data-dir=" + userData) + " --headless --remote-debugging-port=0 --no-sandbox" +
                " --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync" +
                " --disable-quic --disable-crash-reporter --disable-back-forward-cache " + args + " about:blank");
            psi.UseShellExecute = false;
            psi.RedirectStandardInput = true;
            var cdp = new Cdp();
            cdp._proc = Process.Start(psi);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => cdp.Stop();
            System.Windows.Forms.Application.ApplicationExit += (s, e) => cdp.Stop();
            string[] port = null;
            for (int i = 0; port == null || port.Length < 2; i++)
            {
                // A browser that exits, or that has not written both lines of its port file after
                // about 600 waits of 50 ms (some 30 seconds), also gives
                // WebView2RuntimeNotFoundException in this stub, whereas WebView2 raises that
                // exception when no installed runtime is found.
                if (cdp._proc.HasExited || i > 600) throw new WebView2RuntimeNotFoundException("browser did not start: " + exe);
                await Task.Delay(50).ConfigureAwait(false);
                try { port = File.ReadAllText(portFile).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries); }
                catch (IOException) { }
            }
            await cdp._ws.ConnectAsync(new Uri("ws://127.0.0.1:" + port[0].Trim() + port[1].Trim()), CancellationToken.None).ConfigureAwait(false);
            cdp.Receive();
            return cdp;
        }

        static string Quote(string s) { return "'" + s.Replace("'", "'\\''") + "'"; }

        internal void Stop()
        {
            try
            {
                if (_proc == null || _proc.HasExited) return;
                // A clean close first, so the profile (cookies) is written; the guard only kills a browser still running.
                Send("Browser.close").Wait(3000);
                _proc.WaitForExit(5000);
                _proc.StandardInput.Close();
            }
            catch { }
        }

        internal Task<Dictionary<string, object>> Send(string method, object args = null, string session = null)
        {
            var tcs = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            var m = new Dictionary<string, object>();
            lock (_calls) { m["id"] = ++_id; _calls[_id] = tcs; }
            m["method"] = method;
            m["params"] = args ?? new object();
            if (session != null) m["sessionId"] = session;
            Write(Encoding.UTF8.GetBytes(Json.Serialize(m)), tcs);
            return tcs.Task;
        }

        async void Write(byte[] b, TaskCompletionSource<Dictionary<string, object>> tcs)
        {
            try
            {
                await _sending.WaitAsync().ConfigureAwait(false);
                try { await _ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None).ConfigureAwait(false); }
                finally { _sending.Release(); }
            }
            catch (Exception e) { tcs.TrySetException(e); }
        }

        async void Receive()
        {
            var buf = new byte[1 << 16];
            var ms = new MemoryStream();
            try
            {
                while (true)
                {
                    var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None).ConfigureAwait(false);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    ms.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var m = (Dictionary<string, object>)Json.DeserializeObject(Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length));
                    ms.SetLength(0);
                    Dispatch(m);
                }
            }
            catch { }
            lock (_calls)
            {
                foreach (var c in _calls.Values) c.TrySetException(new InvalidOperationException("browser connection closed"));
                _calls.Clear();
            }
        }

        void Dispatch(Dictionary<string, object> m)
        {
            object v;
            if (m.TryGetValue("id", out v))
            {
                TaskCompletionSource<Dictionary<string, object>> tcs;
                lock (_calls)
                {
                    int id = Convert.ToInt32(v);
                    if (!_calls.TryGetValue(id, out tcs)) return;
                    _calls.Remove(id);
                }
                if (m.TryGetValue("error", out v)) tcs.TrySetException(new InvalidOperationException((string)((Dictionary<string, object>)v)["message"]));
                else tcs.TrySetResult((Dictionary<string, object>)m["result"]);
                return;
            }
            var p = (Dictionary<string, object>)m["params"];
            Action<string, Dictionary<string, object>> h = BrowserEvent;
            if (m.TryGetValue("sessionId", out v)) lock (Sessions) Sessions.TryGetValue((string)v, out h);
            try { if (h != null) h((string)m["method"], p); }
            catch { }
        }
    }
}
