// Stand-in for Microsoft.Web.WebView2.Core (Windows' Edge WebView2): only the members the client calls.
// It hands the page to Debian's headless Chromium, driven over the DevTools protocol's WebSocket.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2DownloadState { InProgress, Interrupted, Completed }
    public class CoreWebView2EnvironmentOptions { }
    public class CoreWebView2ControllerOptions { public bool IsInPrivateModeEnabled { get; set; } }
    public class CoreWebView2Settings {
        /// <summary>
        /// These settings are only stored here and nothing reads them, whereas in WebView2 they
        /// turn DevTools, password saving and autofill on or off.
        /// </summary>
        public bool AreDevToolsEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2Environment {
        internal string UserDataFolder;
        public string BrowserVersionString { get; internal set; }
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
            // browserExecutableFolder and options are ignored here, while WebView2 uses that
            // folder to pick a fixed-version runtime; a null data folder becomes a new temporary
            // folder for each environment.
            return Task.FromResult(new CoreWebView2Environment { UserDataFolder = userDataFolder ?? Path.Combine(Path.GetTempPath(), "webview2-" + Guid.NewGuid().ToString("N")) });
        }
        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions() { return new CoreWebView2ControllerOptions(); }
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        internal string Message;
        public string Source { get; internal set; }
        public string TryGetWebMessageAsString() { return Message; }
    }
    public class CoreWebView2HttpRequestHeaders {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public void SetHeader(string name, string value) { Values[name] = value; }
    }
    public class CoreWebView2WebResourceRequest {
        public string Uri { get; internal set; }
        public CoreWebView2HttpRequestHeaders Headers { get; internal set; }
    }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs { public CoreWebView2WebResourceRequest Request { get; internal set; } }
    public class CoreWebView2DownloadOperation {
        internal string Temporary;
        internal string Target;
        public CoreWebView2DownloadState State { get; internal set; }
        public event EventHandler<object> StateChanged;
        internal void Change(CoreWebView2DownloadState state) { State = state; if (StateChanged != null) StateChanged(this, null); }
    }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs {
        public string ResultFilePath { get; set; }
        public CoreWebView2DownloadOperation DownloadOperation { get; internal set; }
    }

    public class CoreWebView2 {
        const string Binding = "__webview2Post";
        static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        Process browser;
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        readonly Dictionary<int, TaskCompletionSource<Dictionary<string, object>>> pending = new Dictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        readonly Dictionary<string, CoreWebView2DownloadOperation> downloads = new Dictionary<string, CoreWebView2DownloadOperation>();
        readonly List<string> filters = new List<string>();
        SynchronizationContext context;
        int nextId;
        string session, target, downloadFolder, url = "about:blank";

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        internal event Action<byte[]> Frame;

        /// <summary>Starts Chromium on the profile folder, attaches to its page and sets up every event. Call on the UI thread.</summary>
        internal static async Task<CoreWebView2> Start(CoreWebView2Environment environment, CoreWebView2ControllerOptions options) {
            var view = new CoreWebView2 { Environment = environment, Settings = new CoreWebView2Settings(), context = SynchronizationContext.Current ?? new SynchronizationContext() };
            var info = new ProcessStartInfo("chromium", "--headless --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync --remote-debugging-port=0 \"--user-data-dir=" + environment.UserDataFolder + "\" about:blank");
            if (System.Environment.UserName == "root") info.Arguments = "--no-sandbox " + info.Arguments;
            info.UseShellExecute = false; info.RedirectStandardError = true; info.RedirectStandardOutput = true;
            var listening = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            view.browser = new Process { StartInfo = info, EnableRaisingEvents = true };
            view.browser.ErrorDataReceived += (s, e) => { var m = e.Data == null ? null : Regex.Match(e.Data, "DevTools listening on (ws://\\S+)"); if (m != null && m.Success) listening.TrySetResult(m.Groups[1].Value); };
            view.browser.Exited += (s, e) => listening.TrySetException(new Exception("Chromium 已退出"));
            view.browser.Start(); view.browser.BeginErrorReadLine(); view.browser.BeginOutputReadLine();
            if (await Task.WhenAny(listening.Task, Task.Delay(30000)) != listening.Task) throw new Exception("Chromium 未启动");
            await view.socket.ConnectAsync(new Uri(await listening.Task), CancellationToken.None);
            var loop = Task.Run(view.Receive);
            string contextId = null;
            if (options != null && options.IsInPrivateModeEnabled) {
                contextId = (string)(await view.Send("Target.createBrowserContext", new { }, null))["browserContextId"];
                view.target = (string)(await view.Send("Target.createTarget", new { url = "about:blank", browserContextId = contextId }, null))["targetId"];
            } else {
                foreach (Dictionary<string, object> t in (IEnumerable)(await view.Send("Target.getTargets", new { }, null))["targetInfos"])
                    if ((string)t["type"] == "page") { view.target = (string)t["targetId"]; break; }
            }
            view.session = (string)(await view.Send("Target.attachToTarget", new { targetId = view.target, flatten = true }, null))["sessionId"];
            string product = (string)(await view.Send("Browser.getVersion", new { }, null))["product"];
            // BrowserVersionString is set only once Start has run and gives Chromium's version,
            // whereas WebView2 has the runtime's version as soon as CreateAsync completes.
            environment.BrowserVersionString = product.Substring(product.IndexOf('/') + 1);
            view.downloadFolder = Path.Combine(Path.GetTempPath(), "webview2-downloads-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(view.downloadFolder);
            var behavior = new Dictionary<string, object> { { "behavior", "allowAndName" }, { "downloadPath", view.downloadFolder }, { "eventsEnabled", true } };
            if (contextId != null) behavior["browserContextId"] = contextId;
            await view.Send("Browser.setDownloadBehavior", behavior, null);
            await view.Send("Target.setDiscoverTargets", new { discover = true }, null);
            await view.Send("Page.enable", new { });
            await view.Send("Runtime.enable", new { });
            await view.Send("Runtime.addBinding", new { name = Binding });
            // postMessage turns its argument into text with String(), so an object arrives as
            // "[object Object]"; WebView2 sends objects as JSON, and its TryGetWebMessageAsString
            // throws for them.
            await view.Send("Page.addScriptToEvaluateOnNewDocument", new { source = "window.chrome=window.chrome||{};window.chrome.webview={postMessage:function(m){window." + Binding + "(String(m));}};" });
            await view.Intercept();
            return view;
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) {
            filters.Add("^" + Regex.Escape(uri).Replace("\\*", ".*").Replace("\\?", ".") + "$");
            var ignored = Intercept();
        }

        // Every top-level document request pauses for NavigationStarting, and every filtered one for WebResourceRequested.
        Task Intercept() {
            var patterns = new List<object> { new { urlPattern = "*", resourceType = "Document" } };
            if (filters.Count > 0) patterns.Add(new { urlPattern = "*" });
            return Send("Fetch.enable", new { patterns = patterns });
        }

        internal Task Navigate(string address) { return Send("Page.navigate", new { url = address }); }

        internal async Task<string> ExecuteScriptAsync(string script) {
            // awaitPromise makes a returned promise resolve before the reply comes back, whereas
            // WebView2's ExecuteScriptAsync gives "{}" for a promise.
            var reply = await Send("Runtime.evaluate", new { expression = script, returnByValue = true, awaitPromise = true });
            var result = (Dictionary<string, object>)reply["result"];
            if (reply.ContainsKey("exceptionDetails") || !result.ContainsKey("value")) return "null";
            return json.Serialize(result["value"]);
        }

        internal Task<Dictionary<string, object>> Send(string method, object parameters) { return Send(method, parameters, session); }

        internal async Task<Dictionary<string, object>> Send(string method, object parameters, string sessionId) {
            var done = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            int id;
            lock (pending) { id = ++nextId; pending[id] = done; }
            var message = new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters } };
            if (sessionId != null) message["sessionId"] = sessionId;
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(message));
            await sending.WaitAsync();
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { sending.Release(); }
            return await done.Task;
        }

        async Task Receive() {
            var buffer = new byte[65536];
            try {
                while (socket.State == WebSocketState.Open) {
                    using (var text = new MemoryStream()) {
                        WebSocketReceiveResult part;
                        do { part = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None); text.Write(buffer, 0, part.Count); } while (!part.EndOfMessage);
                        if (part.MessageType == WebSocketMessageType.Close) break;
                        var message = (Dictionary<string, object>)json.DeserializeObject(Encoding.UTF8.GetString(text.ToArray()));
                        if (message.ContainsKey("id")) {
                            TaskCompletionSource<Dictionary<string, object>> done;
                            lock (pending) { done = pending[(int)message["id"]]; pending.Remove((int)message["id"]); }
                            if (message.ContainsKey("error")) done.TrySetException(new Exception((string)((Dictionary<string, object>)message["error"])["message"]));
                            else done.TrySetResult((Dictionary<string, object>)message["result"]);
                        } else context.Post(delegate { Dispatch((string)message["method"], (Dictionary<string, object>)message["params"]); }, null);
                    }
                }
            } catch (Exception) { }
            lock (pending) { foreach (var done in pending.Values) done.TrySetException(new Exception("Chromium 连接已断开")); pending.Clear(); }
        }

        // Runs on the UI thread, so every event reaches its handlers there.
        void Dispatch(string method, Dictionary<string, object> p) {
            switch (method) {
                case "Fetch.requestPaused": Paused(p); break;
                case "Page.frameNavigated": {
                    var frame = (Dictionary<string, object>)p["frame"];
                    if (!frame.ContainsKey("parentId")) url = (string)frame["url"];
                    break;
                }
                case "Page.loadEventFired":
                    if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = !url.StartsWith("chrome-error:") });
                    break;
                case "Runtime.bindingCalled":
                    if ((string)p["name"] == Binding && WebMessageReceived != null) WebMessageReceived(this, new CoreWebView2WebMessageReceivedEventArgs { Source = url, Message = (string)p["payload"] });
                    break;
                case "Page.screencastFrame":
                    var ignored = Send("Page.screencastFrameAck", new { sessionId = p["sessionId"] });
                    if (Frame != null) Frame(Convert.FromBase64String((string)p["data"]));
                    break;
                case "Target.targetCreated": {
                    var created = (Dictionary<string, object>)p["targetInfo"];
                    object opener;
                    if (!created.TryGetValue("openerId", out opener) || (string)opener != target) break;
                    var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = (string)created["url"] };
                    if (NewWindowRequested != null) NewWindowRequested(this, e);
                    // The popup already exists as a target when this runs, and Handled closes it
                    // afterwards; in WebView2, Handled keeps the window from opening at all.
                    if (e.Handled) { var closing = Send("Target.closeTarget", new { targetId = created["targetId"] }, null); }
                    break;
                }
                case "Browser.downloadWillBegin": {
                    var operation = new CoreWebView2DownloadOperation { Temporary = Path.Combine(downloadFolder, (string)p["guid"]) };
                    var e = new CoreWebView2DownloadStartingEventArgs { DownloadOperation = operation, ResultFilePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Downloads", (string)p["suggestedFilename"]) };
                    if (DownloadStarting != null) DownloadStarting(this, e);
                    operation.Target = e.ResultFilePath;
                    downloads[(string)p["guid"]] = operation;
                    break;
                }
                case "Browser.downloadProgress": {
                    CoreWebView2DownloadOperation operation;
                    if (!downloads.TryGetValue((string)p["guid"], out operation) || (string)p["state"] == "inProgress") break;
                    downloads.Remove((string)p["guid"]);
                    if ((string)p["state"] != "completed") { operation.Change(CoreWebView2DownloadState.Interrupted); break; }
                    Directory.CreateDirectory(Path.GetDirectoryName(operation.Target));
                    if (File.Exists(operation.Target)) File.Delete(operation.Target);
                    File.Move(operation.Temporary, operation.Target);
                    operation.Change(CoreWebView2DownloadState.Completed);
                    break;
                }
            }
        }

        void Paused(Dictionary<string, object> p) {
            var request = (Dictionary<string, object>)p["request"];
            string address = (string)request["url"];
            if ((string)p["resourceType"] == "Document" && (string)p["frameId"] == target && NavigationStarting != null) {
                var starting = new CoreWebView2NavigationStartingEventArgs { Uri = address };
                NavigationStarting(this, starting);
                if (starting.Cancel) { var failed = Send("Fetch.failRequest", new { requestId = p["requestId"], errorReason = "Aborted" }); return; }
            }
            var headers = new CoreWebView2HttpRequestHeaders();
            foreach (var pair in (Dictionary<string, object>)request["headers"]) headers.Values[pair.Key] = (string)pair.Value;
            if (WebResourceRequested != null && filters.Exists(f => Regex.IsMatch(address, f)))
                WebResourceRequested(this, new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = address, Headers = headers } });
            var list = new List<object>();
            foreach (var pair in headers.Values) list.Add(new { name = pair.Key, value = pair.Value });
            var continued = Send("Fetch.continueRequest", new { requestId = p["requestId"], headers = list });
        }

        internal void Close() {
            try { var closing = Send("Browser.close", new { }, null); if (!browser.WaitForExit(3000)) browser.Kill(); socket.Abort(); } catch (Exception) { }
        }
    }
}
