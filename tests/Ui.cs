using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs the programs' windows as they run, on their own UI threads, and acts on them as a person would.</summary>
static class Ui {
    public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static string Temp() { string dir = Path.Combine(Path.GetTempPath(), "lbz-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

    /// <summary>Where a successful activation leaves the machine: a data folder with platform.sqlite, named by data-path.txt.</summary>
    public static string Activated() {
        string data = Temp();
        File.WriteAllText(Path.Combine(data, "platform.sqlite"), "");
        Directory.CreateDirectory(Path.Combine(AppData, "LaoBanZhangLocal"));
        File.WriteAllText(Path.Combine(AppData, "LaoBanZhangLocal", "data-path.txt"), data);
        return data;
    }

    public static void Until(Func<bool> done, string what, int seconds = 30) {
        var watch = Stopwatch.StartNew();
        while (!done()) { if (watch.Elapsed.TotalSeconds > seconds) throw new TimeoutException(what); Thread.Sleep(100); }
    }

    static Control host;

    /// <summary>The tests' one UI thread: a message loop on an STA thread, as a program's UI thread runs (Mono's
    /// Windows Forms keeps to one).</summary>
    static Control Host() {
        lock (typeof(Ui)) {
            if (host != null) return host;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() => { host = new Control(); host.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.Wait();
            return host;
        }
    }

    /// <summary>Runs work on the UI thread, inside its message loop.</summary>
    public static Task<T> Run<T>(Func<Task<T>> work) {
        var result = new TaskCompletionSource<T>();
        Host().BeginInvoke((Action)async delegate { try { result.SetResult(await work()); } catch (Exception e) { result.SetException(e); } });
        return result.Task;
    }

    /// <summary>Opens the client's window as Main does, and waits for its page.</summary>
    public static AgencyWindow StartClient() {
        AgencyWindow window = Run(() => { var w = new AgencyWindow(false, null, null); w.Show(); return Task.FromResult(w); }).Result;
        Until(() => On(window, () => Web(window) != null && Web(window).Visible), "页面未显示", 60);
        return window;
    }

    public static void Close(Form window) {
        var closed = new ManualResetEventSlim();
        window.BeginInvoke((Action)delegate { window.FormClosed += delegate { closed.Set(); }; window.Close(); });
        Assert.True(closed.Wait(20000), "窗口未关闭");
    }

    public static WebView2 Web(AgencyWindow window) { return (WebView2)typeof(AgencyWindow).GetField("web", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(window); }

    public static T On<T>(Control control, Func<T> action) { return (T)control.Invoke(action); }

    /// <summary>Runs a script in the client's page, as the page's own buttons and fields would be used.</summary>
    public static string Script(AgencyWindow window, string script) {
        Task<string> run = On(window, () => Web(window).ExecuteScriptAsync(script));
        Assert.True(run.Wait(30000), "脚本超时：" + script);
        return run.Result;
    }

    public static Form Find(string title, int seconds = 30) {
        Form found = null;
        Until(() => { foreach (Form f in Application.OpenForms.Cast()) if (f.Text == title && f.Visible) { found = f; return true; } return false; }, "未出现窗口：" + title, seconds);
        return found;
    }

    static Form[] Cast(this FormCollection forms) { var list = new Form[forms.Count]; for (int i = 0; i < list.Length; i++) list[i] = forms[i]; return list; }

    public static T Control<T>(Control root, Func<T, bool> match) where T : Control {
        foreach (Control c in root.Controls) {
            var hit = c as T;
            if (hit != null && match(hit)) return hit;
            var inner = Control(c, match);
            if (inner != null) return inner;
        }
        return null;
    }

    public static int FreePort() { var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return port; }

    /// <summary>Starts one of the stand-in scripts with the machine's node, as runtime.exe would.</summary>
    public static Process Node(string script, string arguments, params string[] environment) {
        var info = new ProcessStartInfo("node", "\"" + Path.Combine(Root, script) + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
        for (int i = 0; i < environment.Length; i += 2) info.EnvironmentVariables[environment[i]] = environment[i + 1];
        return Process.Start(info);
    }

    public static bool Answers(string url) {
        try { using (var client = new WebClient()) { client.Proxy = null; client.DownloadString(url); return true; } } catch (WebException) { return false; }
    }
}
