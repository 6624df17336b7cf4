/*
 * Runs the client exe under Mono with --startup-probe and checks the JSON report and exit code it
 * leaves: success with a running local.cjs service, and failure against a listener that reports
 * another version. Also drives the activation dialog. It must show a device code, reject an
 * activation file it cannot verify, and close with no result and no data-path pointer.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class StartupTests {
    /// <summary>Runs the client's exe with --startup-probe, as a person or the setup would, and reads its report.</summary>
    static string Probe(string url, out int exitCode) {
        string report = Path.Combine(Ui.Temp(), "report.json");
        // The arguments are the exe path, the probe flag, the URL to probe and the file to write
        // the report to.
        var info = new ProcessStartInfo("mono", "\"" + Path.Combine(Ui.Root, "老班长单机联网版.exe") + "\" --startup-probe " + url + " \"" + report + "\"") { UseShellExecute = false };
        // Allows the probe up to 60 seconds to exit, then keeps its exit code for the caller.
        using (var client = Process.Start(info)) { Assert.True(client.WaitForExit(60000), "诊断未结束"); exitCode = client.ExitCode; }
        return File.ReadAllText(report);
    }

    [Fact]
    public void StartupProbeReportsTheLoadedPage() {
        int port = Ui.FreePort();
        using (var service = Ui.Node("local.cjs", "", "LBZ_DATA", Ui.Temp(), "PORT", port.ToString())) {
            try {
                Ui.Until(() => Ui.Answers("http://127.0.0.1:" + port + "/api/status"), "服务未启动");
                int exit; string report = Probe("http://127.0.0.1:" + port + "/", out exit);
                // A page served by the matching service gives exit code 0 and a report that names
                // the client surface and version 0.8.23.
                Assert.Equal(0, exit);
                Assert.Contains("\"success\":true", report);
                Assert.Contains("\"version\":\"0.8.23\"", report);
                Assert.Contains("\"surface\":\"client\"", report);
            } finally { service.Kill(); }
        }
    }

    [Fact]
    public void StartupProbeRefusesAServiceOfAnotherVersion() {
        int port = Ui.FreePort();
        using (var other = new HttpListener()) {
            other.Prefixes.Add("http://127.0.0.1:" + port + "/"); other.Start();
            // Answers every request with the same status JSON, which names version 0.8.22. The
            // loop ends with an exception when the listener is disposed, and that exception is
            // swallowed.
            new Thread(() => {
                try { while (true) { var c = other.GetContext(); byte[] b = Encoding.UTF8.GetBytes("{\"service\":\"lbz-agency\",\"audience\":\"agency\",\"edition\":\"local\",\"version\":\"0.8.22\"}"); c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close(); } } catch (Exception) { }
            }) { IsBackground = true }.Start();
            int exit; string report = Probe("http://127.0.0.1:" + port + "/", out exit);
            // The version mismatch gives exit code 1 and a report that names the service's
            // version.
            Assert.Equal(1, exit);
            Assert.Contains("\"success\":false", report);
            Assert.Contains("本机服务版本为 0.8.22", report);
        }
    }

    [Fact]
    public void ActivationShowsTheDeviceCodeAndRefusesTheActivationFile() {
        string pointer = Path.Combine(Ui.AppData, "LaoBanZhangLocal", "data-path.txt");
        // With no data-path pointer, Prepare opens the activation dialog.
        File.Delete(pointer);
        string activation = Path.Combine(Ui.Temp(), "activation.json");
        File.WriteAllText(activation, "{\"organization\":\"测试机构\",\"signature\":\"00\"}");
        // Prepare runs on the UI thread so the dialog it shows can be found and driven from this
        // thread.
        var prepared = Ui.Run(() => System.Threading.Tasks.Task.FromResult(LocalStartup.Prepare(Ui.Root)));
        Form dialog = Ui.Find("激活单机联网版");
        var code = Ui.On(dialog, () => Ui.Control<TextBox>(dialog, t => t.ReadOnly));
        // The device code is five groups of four uppercase hex digits joined by dashes, for
        // example 0A1B-2C3D-4E5F-6071-8293.
        Ui.Until(() => Ui.On(dialog, () => System.Text.RegularExpressions.Regex.IsMatch(code.Text, "^[0-9A-F]{4}(-[0-9A-F]{4}){4}$")), "设备码未显示");
        // Queued without waiting, so this thread is free to find the file picker the click opens.
        dialog.BeginInvoke((Action)delegate { Ui.Control<Button>(dialog, b => b.Text == "导入激活文件").PerformClick(); });
        Form picker = Ui.Find("Open");
        // The picker's editable combo box takes the file path. The ampersand is stripped because
        // Windows Forms uses it to mark a mnemonic in button text.
        picker.Invoke((Action)delegate { Ui.Control<ComboBox>(picker, c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = activation; Ui.Control<Button>(picker, b => b.Text.Replace("&", "") == "Open").PerformClick(); });
        Ui.Until(() => Ui.On(dialog, () => Ui.Control<Label>(dialog, l => l.Text.Contains("激活文件无法验证")) != null), "激活文件未被拒绝");
        dialog.Invoke((Action)dialog.Close);
        // Closing the dialog without activation makes Prepare return null, and no data-path
        // pointer is written.
        Assert.Null(prepared.Result);
        Assert.False(File.Exists(pointer));
    }
}
