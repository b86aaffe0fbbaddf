// Stand-in for the WebView2 control (Microsoft.Web.WebView2), whose browser runtime is Windows-only.
// It starts Debian's headless chromium and drives it through the DevTools protocol over a WebSocket.
// Only the members that DispatchApp calls are here, under the real package's names and signatures.
// Headless chromium draws no window, so the control shows a picture of each loaded page instead.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2CapturePreviewImageFormat { Png, Jpeg }

    public sealed class CoreWebView2Environment
    {
        internal string Browser, UserDataFolder;
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            // No runtime check is made here, so a missing chromium shows only when
            // EnsureCoreWebView2Async starts it; WebView2 throws WebView2RuntimeNotFoundException
            // from CreateAsync when no runtime is installed.
            return Task.FromResult(new CoreWebView2Environment { Browser = browserExecutableFolder == null ? "chromium" : Path.Combine(browserExecutableFolder, "chromium"), UserDataFolder = userDataFolder });
        }
    }

    /// <summary>
    /// Of these settings only IsWebMessageEnabled is read in this stub; the rest are stored and
    /// ignored, whereas WebView2 applies each of them to the page.
    /// </summary>
    public sealed class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }
    public sealed class CoreWebView2ProcessFailedEventArgs : EventArgs { }

    /// <summary>
    /// One DevTools session on chromium's page. Replies complete the tasks of their commands; events
    /// are raised on the thread that created the session, and none once it is closed.
    /// </summary>
    public sealed class CoreWebView2
    {
        private const string Binding = "chromeWebviewPostMessage";
        private readonly ClientWebSocket socket = new ClientWebSocket();
        private readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        private readonly Dictionary<int, TaskCompletionSource<IDictionary<string, object>>> replies = new Dictionary<int, TaskCompletionSource<IDictionary<string, object>>>();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly SynchronizationContext context = SynchronizationContext.Current;
        private readonly string frame;
        private int next;
        private bool closed, failed;
        private string document, cancelled;

        private CoreWebView2(string frame) { this.frame = frame; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        /// <summary>
        /// The main frame's URL; for an error page, the URL that failed.
        /// </summary>
        public string Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        internal static async Task<CoreWebView2> ConnectAsync(string url, string frame)
        {
            var core = new CoreWebView2(frame);
            await core.socket.ConnectAsync(new Uri(url), CancellationToken.None);
            _ = Task.Run(core.Receive);
            foreach (string domain in new[] { "Page", "Network", "Runtime", "Inspector" }) await core.Send(domain + ".enable");
            await core.Send("Runtime.addBinding", new { name = Binding });
            await core.Send("Page.addScriptToEvaluateOnNewDocument", new { source = "window.chrome=window.chrome||{};window.chrome.webview={postMessage:function(m){" + Binding + "(JSON.stringify(m));}};" });
            // Every document request of the page pauses here, so NavigationStarting can cancel it.
            await core.Send("Fetch.enable", new { patterns = new[] { new { resourceType = "Document" } } });
            return core;
        }
        /// <summary>
        /// The URI is not checked, unlike WebView2, which throws ArgumentException for a malformed
        /// one.
        /// </summary>
        public void Navigate(string uri) { _ = Send("Page.navigate", new { url = uri }); }
        public void Reload() { _ = Send("Page.reload"); }
        /// <summary>
        /// The result as JSON text, as WebView2 gives it; null for undefined or a thrown exception.
        /// </summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var reply = await Send("Runtime.evaluate", new { expression = javaScript, returnByValue = true });
            object value = null;
            if (!reply.ContainsKey("exceptionDetails")) ((IDictionary<string, object>)reply["result"]).TryGetValue("value", out value);
            return json.Serialize(value);
        }
        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            var reply = await Send("Page.captureScreenshot", new { format = imageFormat == CoreWebView2CapturePreviewImageFormat.Png ? "png" : "jpeg" });
            byte[] image = Convert.FromBase64String((string)reply["data"]);
            await imageStream.WriteAsync(image, 0, image.Length);
        }
        internal void Close() { closed = true; socket.Abort(); }

        private async Task<IDictionary<string, object>> Send(string method, object parameters = null)
        {
            var reply = new TaskCompletionSource<IDictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            int id;
            lock (replies) { id = ++next; replies[id] = reply; }
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(new { id, method, @params = parameters ?? new object() }));
            // ClientWebSocket takes one send at a time.
            await sending.WaitAsync();
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { sending.Release(); }
            return await reply.Task;
        }
        private async Task Receive()
        {
            var buffer = new byte[65536]; var message = new MemoryStream();
            try
            {
                while (true)
                {
                    var part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (part.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, part.Count);
                    if (!part.EndOfMessage) continue;
                    var values = (IDictionary<string, object>)json.DeserializeObject(Encoding.UTF8.GetString(message.ToArray()));
                    message.SetLength(0);
                    if (!values.ContainsKey("id")) { Handle(Text(values, "method"), (IDictionary<string, object>)values["params"]); continue; }
                    TaskCompletionSource<IDictionary<string, object>> reply;
                    lock (replies) { int id = (int)values["id"]; replies.TryGetValue(id, out reply); replies.Remove(id); }
                    if (values.ContainsKey("error")) reply.TrySetException(new InvalidOperationException(Text(values, "error", "message")));
                    else reply.TrySetResult((IDictionary<string, object>)values["result"]);
                }
            }
            catch (Exception) { /* the socket was closed */ }
            lock (replies) { foreach (var reply in replies.Values) reply.TrySetException(new InvalidOperationException("The browser has closed.")); replies.Clear(); }
        }
        private void Handle(string method, IDictionary<string, object> values)
        {
            switch (method)
            {
                case "Fetch.requestPaused":
                    string request = Text(values, "requestId"), network = Text(values, "networkId");
                    if (Text(values, "frameId") != frame) { _ = Send("Fetch.continueRequest", new { requestId = request }); break; }
                    Raise(() =>
                    {
                        var e = new CoreWebView2NavigationStartingEventArgs { Uri = Text(values, "request", "url") };
                        NavigationStarting?.Invoke(this, e);
                        if (!e.Cancel) { _ = Send("Fetch.continueRequest", new { requestId = request }); return; }
                        cancelled = network;
                        _ = Send("Fetch.failRequest", new { requestId = request, errorReason = "Aborted" });
                    });
                    break;
                case "Network.requestWillBeSent":
                    if (Text(values, "type") == "Document" && Text(values, "frameId") == frame) { document = Text(values, "requestId"); failed = false; }
                    break;
                case "Network.responseReceived":
                    if (Text(values, "requestId") == document) failed = double.Parse(Text(values, "response", "status"), CultureInfo.InvariantCulture) >= 400;
                    break;
                case "Network.loadingFailed":
                    if (Text(values, "requestId") == document && document != cancelled) failed = true;
                    break;
                case "Page.frameNavigated":
                    if (Text(values, "frame", "id") == frame) Source = Text(values, "frame", "unreachableUrl") ?? Text(values, "frame", "url");
                    break;
                case "Page.navigatedWithinDocument":
                    if (Text(values, "frameId") == frame) Source = Text(values, "url");
                    break;
                case "Page.loadEventFired":
                    bool success = !failed;
                    Raise(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success }));
                    break;
                case "Page.windowOpen":
                    // Handled is never read afterwards, so setting it has no effect here, unlike
                    // WebView2, where a handled request opens no new window.
                    Raise(() => NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = Text(values, "url") }));
                    break;
                case "Runtime.bindingCalled":
                    var message = new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = Text(values, "payload") };
                    // chrome.webview.postMessage is installed on every page and only delivery
                    // checks IsWebMessageEnabled, so with it false messages are dropped; in
                    // WebView2 that setting makes postMessage unavailable to the page.
                    if (Text(values, "name") == Binding) Raise(() => { if (Settings.IsWebMessageEnabled) WebMessageReceived?.Invoke(this, message); });
                    break;
                // Only a crash of the page's renderer raises ProcessFailed here; chromium itself
                // exiting raises nothing, whereas WebView2 also reports its browser process
                // exiting.
                case "Inspector.targetCrashed":
                    Raise(() => ProcessFailed?.Invoke(this, new CoreWebView2ProcessFailedEventArgs()));
                    break;
            }
        }
        private void Raise(Action action) { context.Post(_ => { if (!closed) action(); }, null); }
        private static string Text(IDictionary<string, object> values, params string[] path)
        {
            object value = values;
            foreach (string key in path) if (!(value is IDictionary<string, object>) || !((IDictionary<string, object>)value).TryGetValue(key, out value)) return null;
            return value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Process browser;
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Starts chromium on the environment's profile and connects to its page.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            // A null environment throws NullReferenceException here, unlike WebView2, which then
            // uses a default environment.
            string folder = environment.UserDataFolder, portFile = Path.Combine(folder, "DevToolsActivePort");
            Directory.CreateDirectory(folder); File.Delete(portFile);
            // The window size is fixed from the control's size at start and never updated, unlike
            // WebView2, whose page follows the control's bounds.
            browser = Process.Start(new ProcessStartInfo(environment.Browser, "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync"
                + " --disable-auto-reload --remote-debugging-port=0 --user-data-dir=\"" + folder + "\" --window-size=" + ClientSize.Width + "," + ClientSize.Height + " about:blank") { UseShellExecute = false });
            // Chromium writes the port it listens on into the profile.
            for (int wait = 0; !File.Exists(portFile) || new FileInfo(portFile).Length == 0; wait++)
            {
                if (browser.HasExited || wait > 300) throw new InvalidOperationException("chromium did not start");
                await Task.Delay(100);
            }
            string targets = await new WebClient().DownloadStringTaskAsync("http://127.0.0.1:" + File.ReadAllLines(portFile)[0] + "/json/list");
            var page = ((object[])new JavaScriptSerializer().DeserializeObject(targets)).Cast<IDictionary<string, object>>().First(target => (string)target["type"] == "page");
            var core = await CoreWebView2.ConnectAsync((string)page["webSocketDebuggerUrl"], (string)page["id"]);
            // Mouse and keyboard input on the control never reaches the page, unlike WebView2's
            // live view; only the script and navigation calls drive it.
            core.NavigationCompleted += async (s, e) =>
            {
                var shot = new MemoryStream();
                try { await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, shot); BackgroundImage = Image.FromStream(shot); }
                catch (Exception) { /* the page went away before its picture was taken */ }
            };
            BackgroundImageLayout = ImageLayout.None; CoreWebView2 = core;
        }
        public void Reload() { CoreWebView2.Reload(); }
        protected override void Dispose(bool disposing)
        {
            if (CoreWebView2 != null) CoreWebView2.Close();
            try { if (browser != null && !browser.HasExited) browser.Kill(); } catch (InvalidOperationException) { /* it has just exited */ }
            base.Dispose(disposing);
        }
    }
}
