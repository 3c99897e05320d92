/*
 * Starts one STA thread that runs a Windows Forms message loop and keeps its synchronization
 * context, so every scenario passed to Run executes on that same UI thread. It also serves the
 * stubs site folder over a loopback HttpListener. The static constructor runs once, before any
 * member is used, so Site and Context are set before Cfg or Run need them. Scenarios wait with
 * Until and inspect the shell form's WebView2 through Web, Eval, Url and Get.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EasyWin.Tests
{
    // One UI thread for the whole run, and the stub site served on a free port.
    static class Ui
    {
        static readonly SynchronizationContext Context;
        public static readonly string Site;
        public static string Dir { get { return AppDomain.CurrentDomain.BaseDirectory; } }

        static Ui()
        {
            // A browser profile of this run's own: no cookies from other runs.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "easywin-" + Path.GetRandomFileName()));
            // The worker sets ready only after installing its context, so after WaitOne returns,
            // ctx is non-null when it is copied to Context.
            var ready = new ManualResetEvent(false);
            SynchronizationContext ctx = null;
            var t = new Thread(() =>
            {
                ctx = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(ctx);
                ready.Set();
                Application.Run();
            });
            // WinForms and WebView2 controls need a single-threaded apartment, and IsBackground
            // stops the loop from keeping the process alive.
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            ready.WaitOne();
            Context = ctx;

            Site = "http://127.0.0.1:" + FreePort();
            string root = Path.GetFullPath(Path.Combine(Dir, "../../../../stubs/site"));
            var http = new HttpListener();
            http.Prefixes.Add(Site + "/");
            http.Start();
            // Mono cannot unload the test domain while these threads wait in native code: end them first.
            AppDomain.CurrentDomain.DomainUnload += (s, e) =>
            {
                // Exit is posted so that it runs on the UI thread, and Join waits at most 10 s for
                // the loop to end.
                Context.Post(_ => Application.Exit(), null);
                t.Join(10000);
                http.Close();
            };
            new Thread(() =>
            {
                while (http.IsListening)
                {
                    HttpListenerContext c;
                    try { c = http.GetContext(); }
                    catch (Exception) { return; }
                    // GetFileName keeps only the last path segment, so "/x/login.html" is served
                    // from root/login.html, and a missing file gets a 404 with an empty body.
                    string file = Path.Combine(root, Path.GetFileName(c.Request.Url.AbsolutePath));
                    c.Response.StatusCode = File.Exists(file) ? 200 : 404;
                    c.Response.ContentType = "text/html; charset=utf-8";
                    if (File.Exists(file)) { byte[] b = File.ReadAllBytes(file); c.Response.OutputStream.Write(b, 0, b.Length); }
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        // A loopback port that nobody listens on.
        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused port, and the listener is stopped at once so the
            // number can be bound again.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        // Runs an async scenario on the UI thread and waits for it; open shell windows are closed after.
        public static void Run(Func<Task> body)
        {
            var done = new TaskCompletionSource<bool>();
            // Posting an async lambda makes each await resume on the UI thread, and the open forms
            // are copied to an array first because closing a form changes OpenForms.
            Context.Post(async _ =>
            {
                try { await body(); done.SetResult(true); }
                catch (Exception e) { done.SetException(e); }
                finally { foreach (Form f in Application.OpenForms.Cast<Form>().ToArray()) f.Close(); }
            }, null);
            // Waits at most 120 s, then GetResult rethrows the scenario's own exception rather
            // than an AggregateException.
            if (!((IAsyncResult)done.Task).AsyncWaitHandle.WaitOne(120000)) throw new TimeoutException("scenario did not finish");
            done.Task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Polls every 50 ms, so the default 20000 ms allows about 400 checks before the
        /// TimeoutException naming what.
        /// </summary>
        public static async Task Until(Func<bool> cond, string what, int ms = 20000)
        {
            var sw = Stopwatch.StartNew();
            while (!cond())
            {
                if (sw.ElapsedMilliseconds > ms) throw new TimeoutException("waited for " + what);
                await Task.Delay(50);
            }
        }

        public static Config Cfg()
        {
            return new Config
            {
                Mode = "login",
                SuccessUrlFlag = "main.html",
                LoginUrlFlag = "login.html",
                Login = new WindowOptions { Url = Site + "/login.html", Width = 420, Height = 520, Round = 12 },
                Main = new WindowOptions { Url = Site + "/main.html", Width = 900, Height = 600, Caption = true }
            };
        }

        public static WebView2 Web(Form w) { return w.Controls.OfType<WebView2>().First(); }

        /// <summary>
        /// ExecuteScriptAsync returns the result as JSON, so a string result comes back with its
        /// quotes.
        /// </summary>
        public static async Task<string> Eval(Form w, string js) { return await Web(w).CoreWebView2.ExecuteScriptAsync(js); }

        /// <summary>
        /// Returns "" before CoreWebView2 exists or while Source is null.
        /// </summary>
        public static string Url(Form w) { return Web(w).CoreWebView2 == null ? "" : Web(w).CoreWebView2.Source ?? ""; }

        /// <summary>
        /// A field name that is not found gives a null FieldInfo, so GetValue then throws.
        /// </summary>
        public static T Get<T>(object o, string field)
        {
            return (T)o.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }
    }
}
