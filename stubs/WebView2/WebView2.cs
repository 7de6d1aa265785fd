// Stand-in for the Microsoft.Web.WebView2 package (WinForms control and Core types) where there is no WebView2 runtime:
// only the members that src/Translator.cs uses. The browser's work is handed to Debian's Chromium, run headless and driven
// over the DevTools protocol; the control itself stays blank (no renderer is rebuilt). Built in place of the package off Windows.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    /// <summary>
    /// These flags are only stored in this stub and nothing reads them, whereas WebView2 applies
    /// them to the page.
    /// </summary>
    public class CoreWebView2Settings { public bool AreDevToolsEnabled { get; set; } = true; public bool AreHostObjectsAllowed { get; set; } = true; public bool IsWebMessageEnabled { get; set; } = true; }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public CoreWebView2PermissionKind PermissionKind { get; internal set; } public CoreWebView2PermissionState State { get; set; } }

    public class CoreWebView2Environment {
        internal string UserDataFolder;
        /// <summary>
        /// The browser folder argument is ignored here, unlike WebView2, which runs the runtime
        /// found in that folder; with no user data folder the stub uses a WebView2 folder under the
        /// temp path, where WebView2 defaults to one beside the executable.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null) {
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2") });
        }
    }

    public class CoreWebView2 : IDisposable {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly Process browser;
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> replies = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        int lastId;
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable 67 // a hidden headless page opens no windows and asks no permissions
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
#pragma warning restore 67

        CoreWebView2(Process browser) { this.browser = browser; }

        // Starts Chromium on the environment's profile, then attaches to its page over the DevTools protocol.
        internal static async Task<CoreWebView2> StartAsync(CoreWebView2Environment environment) {
            Directory.CreateDirectory(environment.UserDataFolder);
            string portFile = Path.Combine(environment.UserDataFolder, "DevToolsActivePort");
            File.Delete(portFile);
            var start = new ProcessStartInfo("/usr/bin/chromium", "--headless --no-sandbox --disable-gpu --no-first-run --remote-debugging-port=0 --user-data-dir=\"" + environment.UserDataFolder + "\" "
                + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS") + " about:blank") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            var view = new CoreWebView2(Process.Start(start));
            view.browser.BeginOutputReadLine(); view.browser.BeginErrorReadLine(); // the browser's own output, kept from the program's
            try {
                string port = null;
                for (int i = 0; i < 300 && port == null; i++) {
                    if (view.browser.HasExited) throw new InvalidOperationException("Chromium stopped");
                    if (File.Exists(portFile)) port = File.ReadAllLines(portFile).FirstOrDefault(l => l.Length > 0);
                    if (port == null) await Task.Delay(100);
                }
                if (port == null) throw new TimeoutException("Chromium did not open its DevTools port");
                string list = await new WebClient().DownloadStringTaskAsync("http://127.0.0.1:" + port + "/json/list");
                var page = Json.Deserialize<List<Dictionary<string, object>>>(list).First(t => (string)t["type"] == "page");
                await view.socket.ConnectAsync(new Uri((string)page["webSocketDebuggerUrl"]), CancellationToken.None);
                view.Receive();
                return view;
            } catch { view.Dispose(); throw; }
        }

        async void Receive() {
            var buffer = new byte[65536];
            try {
                while (socket.State == WebSocketState.Open) {
                    var message = new MemoryStream(); WebSocketReceiveResult got;
                    do { got = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).ConfigureAwait(false); message.Write(buffer, 0, got.Count); } while (!got.EndOfMessage);
                    var reply = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.ToArray()));
                    TaskCompletionSource<Dictionary<string, object>> waiting = null;
                    lock (replies) if (reply.ContainsKey("id") && replies.TryGetValue((int)reply["id"], out waiting)) replies.Remove((int)reply["id"]);
                    waiting?.TrySetResult(reply);
                }
            } catch (Exception) { }
            lock (replies) { foreach (var waiting in replies.Values) waiting.TrySetException(new WebSocketException("the browser connection closed")); replies.Clear(); }
        }

        async Task<Dictionary<string, object>> Send(string method, object parameters) {
            var reply = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            int id;
            lock (replies) { id = ++lastId; replies[id] = reply; }
            var bytes = Encoding.UTF8.GetBytes(Json.Serialize(new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters } }));
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
            var answer = await reply.Task;
            if (answer.ContainsKey("error")) throw new InvalidOperationException(Json.Serialize(answer["error"]));
            return (Dictionary<string, object>)answer["result"];
        }

        async Task<object> Evaluate(string expression) {
            var result = await Send("Runtime.evaluate", new { expression, returnByValue = true });
            var value = (Dictionary<string, object>)result["result"];
            return result.ContainsKey("exceptionDetails") || !value.ContainsKey("value") ? null : value["value"];
        }

        // Raises NavigationStarting, loads the page, then raises NavigationCompleted with whether it loaded.
        public async void Navigate(string uri) {
            // A malformed URI makes WebView2's Navigate throw, but in this stub any failure,
            // including a bad URI, only shows up as NavigationCompleted with IsSuccess false.
            NavigationStarting?.Invoke(this, new CoreWebView2NavigationStartingEventArgs { Uri = uri });
            bool loaded = false;
            try {
                var navigation = await Send("Page.navigate", new { url = uri });
                if (!navigation.ContainsKey("errorText")) {
                    for (int i = 0; i < 300 && !loaded; i++) { loaded = (await Evaluate("document.readyState")) as string == "complete"; if (!loaded) await Task.Delay(100); }
                    Source = (await Evaluate("location.href")) as string ?? uri;
                }
            } catch (Exception) { loaded = false; }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = loaded });
        }

        // The JSON of the script's result, "null" for undefined, as WebView2 gives it.
        public async Task<string> ExecuteScriptAsync(string javaScript) {
            return Json.Serialize(await Evaluate(javaScript));
        }

        public void Dispose() {
            try { socket.Dispose(); if (!browser.HasExited) { browser.Kill(); browser.WaitForExit(5000); } } catch (Exception) { }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms {
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            if (CoreWebView2 == null) CoreWebView2 = await CoreWebView2.StartAsync(environment ?? await CoreWebView2Environment.CreateAsync());
        }

        protected override void Dispose(bool disposing) {
            if (disposing) CoreWebView2?.Dispose();
            base.Dispose(disposing);
        }
    }
}
