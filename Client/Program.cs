/*
 * Hosts a local web application in a WebView2 window and bridges it to desktop features. At
 * startup it either accepts a loopback probe URL or prepares a data folder and launches
 * runtime.exe with local.cjs on port 17941, then polls api/status until the service validates
 * against this build's version. Once ready, it builds a private-mode WebView2 confined to that
 * address and tags its requests with the client version. Page messages drive credential storage,
 * clipboard and screen capture, client updates, backup recovery and sharing of downloaded files. A
 * startup-probe mode runs hidden, writes a JSON report and exits with code 0 or 1.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

class AgencyWindow : Form
{
    const bool DemoEdition = false;
    const bool Provider = false;
    const bool LocalEdition = true;
    /// <summary>
    /// Loading panel shown until the first successful navigation, and shown again with the retry
    /// button when startup or page loading fails.
    /// </summary>
    Panel loading; Label loadingText; ProgressBar loadingBar; Button retry;
    string providerKey = "";
    CredentialVault credentials;
    string probeUrl;
    string probeReport;
    bool probeDone;
    /// <summary>
    /// Set by a queueShare message and consumed by the next download that starts, then reset to
    /// empty.
    /// </summary>
    string shareChannel = "";
    WebView2 web;
    /// <summary>
    /// Service process launched by Start; killed when a retry relaunches it and when the window
    /// closes.
    /// </summary>
    Process demoService;
    /// <summary>
    /// Base URL ending in a slash; used as the prefix for request filtering, navigation limits and
    /// message source checks.
    /// </summary>
    string address;
    /// <summary>
    /// Chooses "test" or "agency" as the edition passed to status validation; Main always passes
    /// false.
    /// </summary>
    bool demo;
    readonly string root = AppDomain.CurrentDomain.BaseDirectory;

    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    /// <summary>
    /// A non-null testUrl turns on probe mode, in which the window is transparent and absent from
    /// the taskbar while Start runs from the Shown event.
    /// </summary>
    public AgencyWindow(bool testing, string testUrl, string reportFile)
    {
        probeUrl = testUrl; probeReport = reportFile;
        if (probeUrl != null) { Opacity = 0; ShowInTaskbar = false; }
        demo = testing;
        Text = "老班长单机联网版"; Size = new Size(1440, 950); MinimumSize = new Size(850, 650);
        StartPosition = FormStartPosition.CenterScreen; Font = new Font("Microsoft YaHei", 10);
        BackColor = Color.FromArgb(248, 245, 243);
        if (File.Exists(Path.Combine(root, "app.ico"))) Icon = new Icon(Path.Combine(root, "app.ico"));
        loading = new Panel { Dock = DockStyle.Fill, BackColor = BackColor };
        loadingText = new Label { Text = "老班长 · 正在启动…", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Top, Height = 160, Font = new Font("Microsoft YaHei", 18) };
        loadingBar = new ProgressBar { Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 30, Dock = DockStyle.Top, Height = 6 };
        retry = new Button { Text = "重新尝试", Dock = DockStyle.Top, Height = 45, Visible = false };
        // Controls docked Top are placed starting from the last one added, so the label sits on
        // top, the bar below it, then the button.
        loading.Controls.Add(retry); loading.Controls.Add(loadingBar); loading.Controls.Add(loadingText); Controls.Add(loading);
        // Retry reruns all of Start, which replaces any earlier WebView and kills any earlier
        // service process.
        retry.Click += async delegate { retry.Visible = false; loadingBar.Visible = true; try { await Start(); } catch (Exception e) { loadingText.Text = e.Message; retry.Visible = true; loadingBar.Visible = false; } };
        // In probe mode a startup failure becomes a failed report and closes the window instead of
        // offering a retry.
        Shown += async delegate { try { await Start(); } catch (Exception e) { if (probeUrl != null) { CompleteProbe(false, e.ToString()); return; } loadingText.Text = "启动未完成：" + e.Message; loadingBar.Visible = false; retry.Visible = true; } };
        FormClosed += delegate { if (web != null) web.Dispose(); if (demoService != null) { try { if (!demoService.HasExited) { demoService.Kill(); demoService.WaitForExit(5000); } } catch { } } };
    }

    /// <summary>
    /// The probeDone guard lets only the first outcome write the report: navigation result, script
    /// error or the 20-second timeout.
    /// </summary>
    void CompleteProbe(bool success, string detail) {
        if (probeDone) return;
        probeDone = true;
        File.WriteAllText(probeReport, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new { success = success, detail = detail, version = AppBuild.Version, surface = "client" }));
        Environment.ExitCode = success ? 0 : 1;
        Close();
    }

    async Task Start()
    {
        if (probeUrl != null) {
            Uri probe;
            if (!Uri.TryCreate(probeUrl, UriKind.Absolute, out probe) || !probe.IsLoopback || probe.Scheme != "http") {
                throw new Exception("启动诊断仅允许本机隔离测试服务");
            }
            address = probeUrl.TrimEnd('/') + "/";
            if (!await DemoReady()) throw new Exception("隔离测试服务未就绪");
        } else {
            string dataPath = LocalStartup.Prepare(root);
            // A null data path closes the window, and Start returns without raising an error.
            if (dataPath == null) { Close(); return; }
            address = "http://127.0.0.1:17941/";
            // An already running service that passes validation is reused; only otherwise is a new
            // process launched.
            if (!await DemoReady())
            {
                ProcessStartInfo info = new ProcessStartInfo(Path.Combine(root, "runtime.exe"), "\"" + Path.Combine(root, "local.cjs") + "\"");
                info.UseShellExecute = false; info.CreateNoWindow = true; info.WorkingDirectory = root;
                info.EnvironmentVariables["LBZ_DATA"] = dataPath;
                info.EnvironmentVariables["PORT"] = "17941";
                if (demoService != null) { try { if (!demoService.HasExited) { demoService.Kill(); demoService.WaitForExit(5000); } } catch { } }
                demoService = Process.Start(info); bool ready = false;
                // Polls up to 80 times with 200 ms pauses, which is about 16 seconds plus request
                // time, before giving up.
                for (int i = 0; i < 80; i++) { if (await DemoReady()) { ready = true; break; } await Task.Delay(200); }
                if (!ready) throw new Exception("本地资料服务未启动，请检查17941端口和资料目录。");
            }
        }
        // Probe runs keep their vault and WebView data beside the report file, so the user's own
        // folders are left untouched.
        credentials = new CredentialVault(probeUrl != null ? Path.Combine(Path.GetDirectoryName(probeReport), "probe-credentials") : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LaoBanZhangAgencyDemo", "login-vault"));
        loadingText.Text = "正在加载登录界面…";
        // On retry the previous WebView is removed and disposed before a fresh one is created.
        if (web != null) { Controls.Remove(web); web.Dispose(); }
        web = new WebView2 { Dock = DockStyle.Fill, Visible = false }; Controls.Add(web);
        string webFolder = probeUrl != null ? Path.Combine(Path.GetDirectoryName(probeReport), "probe-client-webview") : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LaoBanZhangAgencyDemo", "client-webview");
        var environment = await CoreWebView2Environment.CreateAsync(null, webFolder, null);
        var options = environment.CreateCoreWebView2ControllerOptions();
        options.IsInPrivateModeEnabled = true;
        await web.EnsureCoreWebView2Async(environment, options);
        // The filter and the handler together add the version header only to requests under the
        // service address.
        web.CoreWebView2.AddWebResourceRequestedFilter(address + "*", CoreWebView2WebResourceContext.All);
        web.CoreWebView2.WebResourceRequested += new EventHandler<CoreWebView2WebResourceRequestedEventArgs>(delegate (object sender, CoreWebView2WebResourceRequestedEventArgs e) {
            if (e.Request.Uri.StartsWith(address, StringComparison.Ordinal)) e.Request.Headers.SetHeader("X-LBZ-Client-Version", AppBuild.Version);
        });
        // Success swaps the loading panel for the page; failure brings the panel back with the
        // retry button.
        web.CoreWebView2.NavigationCompleted += new EventHandler<CoreWebView2NavigationCompletedEventArgs>(delegate (object sender, CoreWebView2NavigationCompletedEventArgs e) {
            if (e.IsSuccess) { web.Visible = true; web.BringToFront(); loading.Visible = false; return; }
            loading.Visible = true; loadingText.Text = "页面加载未完成，请重试。"; retry.Visible = true; loadingBar.Visible = false;
        });
        web.CoreWebView2.Settings.AreDevToolsEnabled = false; web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false; web.CoreWebView2.Settings.IsGeneralAutofillEnabled = false;
        web.CoreWebView2.NewWindowRequested += new EventHandler<CoreWebView2NewWindowRequestedEventArgs>(delegate (object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; });
        // Navigation is cancelled unless the URL starts with the service address or is
        // about:blank.
        web.CoreWebView2.NavigationStarting += new EventHandler<CoreWebView2NavigationStartingEventArgs>(delegate (object s, CoreWebView2NavigationStartingEventArgs e) {
            if (!e.Uri.StartsWith(address, StringComparison.Ordinal) && e.Uri != "about:blank") e.Cancel = true;
        });
        web.CoreWebView2.DownloadStarting += new EventHandler<CoreWebView2DownloadStartingEventArgs>(delegate (object s, CoreWebView2DownloadStartingEventArgs e) {
            // Every download is redirected to the desktop, keeping the file name the browser
            // chose.
            e.ResultFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetFileName(e.ResultFilePath));
            CoreWebView2DownloadOperation operation = e.DownloadOperation;
            // Capturing and clearing the queued channel ties one share request to exactly one
            // download.
            string channel = shareChannel; shareChannel = "";
            string file = e.ResultFilePath;
            operation.StateChanged += delegate {
                // The channel is cleared before sharing, so repeated state-change events cannot
                // share the same file twice.
                if (operation.State == CoreWebView2DownloadState.Completed && channel != "") {
                    string c = channel; channel = "";
                    try { ShareBridge.Share(this, c, file); } catch (Exception x) { MessageBox.Show(x.Message, "转发资料"); }
                }
            };
        });
        web.CoreWebView2.WebMessageReceived += new EventHandler<CoreWebView2WebMessageReceivedEventArgs>(async delegate (object sender, CoreWebView2WebMessageReceivedEventArgs e) {
            // Messages from pages outside the service address are ignored.
            if (!e.Source.StartsWith(address, StringComparison.Ordinal)) return;
            // Any failure below restores the window, in case a capture hid it, and reports the
            // message in a box.
            try {
                string message = e.TryGetWebMessageAsString(); var serializer = new System.Web.Script.Serialization.JavaScriptSerializer(); serializer.MaxJsonLength = 40000000;
                if (message.StartsWith("credentials:")) {
                    string payload = credentials.Handle(message, new Uri(address).GetLeftPart(UriPartial.Authority));
                    await web.ExecuteScriptAsync("window.receiveCredentials(" + payload + ")");
                    return;
                }
                if (message.StartsWith("installClientUpdate:")) {
                    // 20 is the length of "installClientUpdate:", leaving only the manifest URL.
                    string manifestUrl = message.Substring(20);
                    Uri update;
                    if (!Uri.TryCreate(manifestUrl, UriKind.Absolute, out update) || update.Scheme != "https" || update.UserInfo != "" || update.AbsolutePath != "/") throw new Exception("更新服务地址无效");
                    string dataFolder = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LaoBanZhangLocal", "data-path.txt")).Trim();
                    Directory.CreateDirectory(dataFolder);
                    // The script's output is treated as the installer path and is trimmed before
                    // the existence check.
                    string installer = await LocalStartup.Command(root, "client-update.cjs", new[] { dataFolder, "local", "download" }, " ", manifestUrl);
                    if (!File.Exists(installer.Trim())) throw new Exception("更新包未准备好");
                    // The installer receives the install folder without its trailing backslash,
                    // and this window closes so the files can be replaced.
                    ProcessStartInfo startInfo = new ProcessStartInfo(installer.Trim(), "--upgrade \"" + root.TrimEnd('\\') + "\"");
                    startInfo.UseShellExecute = true; Process.Start(startInfo); this.Close();
                    return;
                }
                // After a recovery returns a data path, stored credentials for this address and
                // that path are forgotten.
                if (message == "recoverLocal") { string path = await LocalStartup.Recover(root, this); if (path != null) credentials.Forget(new Uri(address).GetLeftPart(UriPartial.Authority), path); return; }
                if (message == "restoreLocal") { if (await LocalStartup.Restore(root, this) != null) { MessageBox.Show("恢复完成。请重新打开本地版，使用恢复资料中的账号登录。原资料库保留在原目录。", "备份恢复"); Close(); } return; }
                // 11 is the length of "queueShare:"; channels other than wechat, qq and email are
                // ignored.
                if (message.StartsWith("queueShare:")) { string channel = message.Substring(11); if (channel == "wechat" || channel == "qq" || channel == "email") shareChannel = channel; return; }
                if (message == "pasteWeChat") {
                    if (!Clipboard.ContainsText()) throw new Exception("请先复制微信文字。");
                    // Serialize turns the clipboard text into a quoted JavaScript string literal.
                    await web.ExecuteScriptAsync("window.handleWeChatText(" + serializer.Serialize(Clipboard.GetText()) + ")"); return;
                }
                if (message == "pasteWeChatPhoto") {
                    if (!Clipboard.ContainsImage()) throw new Exception("请先在微信中复制照片。");
                    using (Image image = Clipboard.GetImage())
                    using (MemoryStream stream = new MemoryStream()) {
                        image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                        await web.ExecuteScriptAsync("window.handleWeChatPhoto(" + serializer.Serialize(Convert.ToBase64String(stream.ToArray())) + ")");
                    }
                    return;
                }
                if (message == "captureWeChat") {
                    // Hiding the window and waiting 300 ms keeps it out of the screen capture.
                    Hide(); await Task.Delay(300);
                    using (Bitmap screen = NativeImport.Capture()) {
                        Show(); Activate();
                        // A null capture ends the handler quietly; the window has already been
                        // shown again.
                        if (screen == null) return;
                        string result = await NativeImport.Recognize(screen, root);
                        using (MemoryStream stream = new MemoryStream()) { screen.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                            // The recognition result is inserted as a raw expression, so it must
                            // be valid JavaScript; the image follows as base64 PNG text.
                            await web.ExecuteScriptAsync("window.handleChatOCR(" + result + "," + serializer.Serialize(Convert.ToBase64String(stream.ToArray())) + ")");
                    } }
                }
                return;
            } catch (Exception ex) { Show(); MessageBox.Show(ex.Message, "资料识别"); }
        });
        // In probe mode a second handler checks that the login element and the two render
        // functions exist after navigation.
        if (probeUrl != null) {
            web.CoreWebView2.NavigationCompleted += new EventHandler<CoreWebView2NavigationCompletedEventArgs>(async delegate (object sender, CoreWebView2NavigationCompletedEventArgs e) {
                try {
                    string scriptsReady = await web.ExecuteScriptAsync("Boolean(document.getElementById('login') && typeof renderAllocation === 'function' && typeof renderTeamReport === 'function')");
                    CompleteProbe(e.IsSuccess && scriptsReady == "true",
                        "WebView2 " + web.CoreWebView2.Environment.BrowserVersionString + "; navigation=" + e.IsSuccess + "; scripts=" + scriptsReady);
                } catch (Exception err) { CompleteProbe(false, err.ToString()); }
            });
            // Timeout after 20 seconds; BeginInvoke moves the report onto the UI thread and is
            // skipped if the probe finished or the form is gone.
            Task.Delay(20000).ContinueWith(delegate (Task t) { if (!probeDone && !IsDisposed) BeginInvoke((Action)delegate { CompleteProbe(false, "启动诊断超时"); }); });
        }
        web.Source = new Uri(address + "?surface=client");
    }

    async Task<bool> DemoReady() {
        using (WebClient client = new WebClient()) {
            client.Proxy = null; client.Encoding = Encoding.UTF8;
            // The filter returns false for any error except an InvalidOperationException that is
            // not a WebException, which propagates.
            try { string status = await client.DownloadStringTaskAsync(address + "api/status"); return StartupStatus.Validate(status, AppBuild.Version, demo ? "test" : "agency", "local"); }
            catch (Exception e) when (e is WebException || !(e is InvalidOperationException)) { return false; }
        }
    }

    [STAThread]
    static void Main(string[] args)
    {
        SetProcessDPIAware(); Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
        string probeUrl = null, probeReport = null;
        // Probe mode requires exactly three arguments; the report path is made absolute so the
        // folder lookups in Start work.
        if (args.Length == 3 && args[0] == "--startup-probe") { probeUrl = args[1]; probeReport = Path.GetFullPath(args[2]); }
        // A session-local named mutex allows one running instance; a second launch shows a notice
        // and exits.
        using (Mutex mutex = new Mutex(false, "Local\\LaoBanZhangLocalEdition")) {
            if (!mutex.WaitOne(0, false)) { MessageBox.Show("此版本已经打开，请切换到已有窗口。"); return; }
            try { Application.Run(new AgencyWindow(false, probeUrl, probeReport)); }
            finally { mutex.ReleaseMutex(); }
        }
    }
}
