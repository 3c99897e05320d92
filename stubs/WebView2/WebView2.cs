// SHELL ONLY: stand-in for Microsoft.Web.WebView2 (see README); to be written.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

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
        public string BrowserVersionString { get; private set; }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            throw new WebView2RuntimeNotFoundException("not yet");
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
    }

    public class CoreWebView2CookieManager { public void DeleteAllCookies() { } }

    public enum CoreWebView2ScriptDialogKind { Alert, Confirm, Prompt, Beforeunload }
    public enum CoreWebView2WebErrorStatus { Unknown }

    public class CoreWebView2Deferral { public void Complete() { } }

    public class CoreWebView2ScriptDialogOpeningEventArgs : EventArgs
    {
        public CoreWebView2ScriptDialogKind Kind { get; set; }
        public string Message { get; set; }
        public string DefaultText { get; set; }
        public string ResultText { get; set; }
        public void Accept() { }
        public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(); }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string TryGetWebMessageAsString() { return null; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; set; }
    }

    public class CoreWebView2
    {
        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2CookieManager CookieManager { get; private set; }
        public string Source { get; private set; }
        public bool CanGoBack { get; private set; }
        public bool CanGoForward { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ScriptDialogOpeningEventArgs> ScriptDialogOpening;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string script) { return Task.FromResult(""); }
        public Task<string> ExecuteScriptAsync(string script) { return Task.FromResult("null"); }
        public void Navigate(string uri) { }
        public void Reload() { }
        public void GoBack() { }
        public void GoForward() { }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get; set; }
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) { return Task.FromResult(0); }
        public Task<string> ExecuteScriptAsync(string script) { return Task.FromResult("null"); }
    }
}
