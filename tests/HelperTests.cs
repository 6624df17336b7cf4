/*
 * Runs the client's helper scripts through LocalStartup.Command, as the client calls them, and
 * checks their files and refusals. Some tests first start a Node service with Ui.Node, wait for
 * it, and take what it serves: a backup from the data service, or an installer from the update
 * service. The helper then runs against that result. Each service process is killed in a finally
 * block, so a failed assertion does not leave it running. The provider test drives the setup
 * dialog on the shared UI thread from Ui.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

/// <summary>The jobs that run through the helper scripts, called as the client calls them.</summary>
public class HelperTests {
    /// <summary>
    /// Blocks on the task and returns the script's output text. The optional update URL is passed
    /// through only by the client-update tests.
    /// </summary>
    static string Run(string script, string[] arguments, string input, string updateUrl = null) {
        return LocalStartup.Command(Ui.Root, script, arguments, input, updateUrl).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Expects the run to throw and returns the exception message, so a test can look for the
    /// script's refusal text.
    /// </summary>
    static string Refused(string script, string[] arguments, string input, string updateUrl = null) {
        return Assert.ThrowsAny<Exception>(() => Run(script, arguments, input, updateUrl)).Message;
    }

    [Fact]
    public void BackupFromTheDataServiceRestoresIntoANewFolderAndAWrongPasswordIsRefused() {
        string data = Ui.Temp();
        File.WriteAllText(Path.Combine(data, "platform.sqlite"), "会员资料");
        Directory.CreateDirectory(Path.Combine(data, "attachments"));
        // The byte 250 is above the ASCII range, so the restore must copy the attachment as raw
        // bytes to pass.
        File.WriteAllBytes(Path.Combine(data, "attachments", "photo.png"), new byte[] { 1, 2, 3, 250 });
        int port = Ui.FreePort();
        string backup = Path.Combine(Ui.Temp(), "a.lbzbak");
        using (var service = Ui.Node("local.cjs", "", "LBZ_DATA", data, "PORT", port.ToString())) {
            try {
                Ui.Until(() => Ui.Answers("http://127.0.0.1:" + port + "/api/status"), "服务未启动");
                // The form body is URL-encoded, so the service receives the password "pass word1"
                // with a space. Setting Proxy to null keeps the request on the loopback address.
                using (var client = new WebClient()) { client.Proxy = null; client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded"; File.WriteAllBytes(backup, client.UploadData("http://127.0.0.1:" + port + "/api/backup", System.Text.Encoding.UTF8.GetBytes("password=pass%20word1"))); }
            } finally { service.Kill(); }
        }
        string target = Path.Combine(Ui.Temp(), "restored");
        // The backup password goes in as the script's input, and the target folder does not exist
        // yet.
        Run("backup-restore.cjs", new[] { backup, target }, "pass word1");
        Assert.Equal("会员资料", File.ReadAllText(Path.Combine(target, "platform.sqlite")));
        Assert.Equal(new byte[] { 1, 2, 3, 250 }, File.ReadAllBytes(Path.Combine(target, "attachments", "photo.png")));
        string wrong = Path.Combine(Ui.Temp(), "wrong");
        Assert.Contains("备份密码错误", Refused("backup-restore.cjs", new[] { backup, wrong }, "pass word2"));
        // A wrong password leaves no target folder behind.
        Assert.False(Directory.Exists(wrong));
        // Restoring into a folder that already exists is refused, even with the right password.
        Assert.Contains("已存在", Refused("backup-restore.cjs", new[] { backup, target }, "pass word1"));
    }

    [Fact]
    public void RecoveryResetsThePasswordWithTheKeptCodeOnly() {
        string data = Ui.Temp();
        // The request prints a number that must also appear in recovery-requests.json. The code is
        // read from that file, because the script does not print it.
        string number = Run("local-recovery.cjs", new[] { data }, "{\"action\":\"request\",\"username\":\"boss\"}").Trim();
        Assert.NotEqual("", number);
        string requests = File.ReadAllText(Path.Combine(data, "recovery-requests.json"));
        Assert.Contains(number, requests);
        string code = System.Text.RegularExpressions.Regex.Match(requests, "\"code\": ?\"(\\d+)\"").Groups[1].Value;
        Func<string, string, string, string> reset = (c, p, q) => "{\"username\":\"boss\",\"code\":\"" + c + "\",\"password\":\"" + p + "\",\"confirmPassword\":\"" + q + "\"}";
        // Picks a code that is sure to differ from the kept one. If the kept code is 111111 the
        // test sends 222222, and otherwise it sends 111111.
        Assert.Contains("恢复码不正确", Refused("local-recovery.cjs", new[] { data }, reset(code == "111111" ? "222222" : "111111", "newpass123", "newpass123")));
        // With the right code, an 11-digit password made only of digits is still refused.
        Assert.Contains("9位起", Refused("local-recovery.cjs", new[] { data }, reset(code, "12345678901", "12345678901")));
        Assert.Contains("不一致", Refused("local-recovery.cjs", new[] { data }, reset(code, "newpass123", "newpass124")));
        Run("local-recovery.cjs", new[] { data }, reset(code, "newpass123", "newpass123"));
        // The password file names the user but must not hold the new password as plain text.
        Assert.Contains("\"boss\"", File.ReadAllText(Path.Combine(data, "boss-passwords.json")));
        Assert.DoesNotContain("newpass123", File.ReadAllText(Path.Combine(data, "boss-passwords.json")));
        // A successful reset uses up the request, so the same code is refused afterwards.
        Assert.Contains("没有待处理的恢复申请", Refused("local-recovery.cjs", new[] { data }, reset(code, "newpass123", "newpass123")));
    }

    [Fact]
    public void ClientUpdateDownloadsTheSetupProgramAndRefusesAnotherHash() {
        // The installer is copied into a temporary folder, so the test can change it later without
        // touching the one next to the tests.
        string folder = Ui.Temp(), installer = Path.Combine(folder, "老班长单机联网版安装程序.exe"), certificate = Path.Combine(folder, "cert.pem");
        File.Copy(Path.Combine(Ui.Root, "老班长单机联网版安装程序.exe"), installer);
        int port = Ui.FreePort();
        using (var service = Ui.Node("update-service.cjs", "\"" + installer + "\" \"" + certificate + "\"", "LBZ_UPDATE_PORT", port.ToString())) {
            try {
                string url = service.StandardOutput.ReadLine();
                Assert.Equal("https://127.0.0.1:" + port + "/", url);
                // Processes started afterwards inherit this variable, and Node reads it to trust
                // extra CA certificates, here the service's certificate. It stays set for the rest
                // of this test process.
                Environment.SetEnvironmentVariable("NODE_EXTRA_CA_CERTS", certificate);
                string data = Ui.Temp();
                string package = Run("client-update.cjs", new[] { data, "local", "download" }, " ", url).Trim();
                Assert.Equal(Path.Combine(data, "updates", "老班长单机联网版安装程序.exe"), package);
                Assert.Equal(File.ReadAllBytes(installer), File.ReadAllBytes(package));
                // The installer's bytes change after the first download, so a second download into
                // a fresh folder must be refused at the check.
                File.AppendAllText(installer, "changed");
                string other = Ui.Temp();
                Assert.Contains("校验失败", Refused("client-update.cjs", new[] { other, "local", "download" }, " ", url));
                // Passes if the refused download left no updates folder, or left one that is
                // empty.
                Assert.False(Directory.Exists(Path.Combine(other, "updates")) && Directory.GetFiles(Path.Combine(other, "updates")).Length > 0);
            } finally { service.Kill(); }
        }
    }

    [Fact]
    public void RecognizeReadsTheTextOfACapture() {
        using (var image = new Bitmap(900, 120)) {
            // Black text in a 40-point sans-serif font on a white 900×120 bitmap. The result must
            // be JSON that begins with a text field holding this sentence.
            using (var g = Graphics.FromImage(image)) { g.Clear(Color.White); g.DrawString("Meeting at 10 tomorrow", new Font(FontFamily.GenericSansSerif, 40), Brushes.Black, 10, 20); }
            string result = NativeImport.Recognize(image, Ui.Root).GetAwaiter().GetResult();
            Assert.Contains("Meeting at 10 tomorrow", result);
            Assert.StartsWith("{\"text\":", result);
        }
    }

    [Fact]
    public void ProviderSetupWritesTheKeyOnceAndRefusesMismatchedPasswords() {
        string program = Ui.Root;
        Func<string, string, Task<string>> setup = (password, confirm) => {
            // Prepare runs on the shared UI thread, whose message loop serves the dialog it opens.
            // The test thread then finds that dialog and fills it through Invoke.
            var prepared = Ui.Run(() => ProviderStartup.Prepare(program, null));
            Form dialog = Ui.Find("设置服务商专属后台");
            dialog.Invoke((Action)delegate {
                // The three text boxes are told apart by their Top value: 68, 133 and 198, a step
                // of 65.
                var fields = new[] { 0, 1, 2 }.Select(i => Ui.Control<TextBox>(dialog, t => t.Top == 68 + i * 65)).ToArray();
                fields[0].Text = "admin01"; fields[1].Text = password; fields[2].Text = confirm;
                Ui.Control<Button>(dialog, b => b.Text == "设置并进入后台").PerformClick();
            });
            return prepared;
        };
        // Any key left by an earlier run is removed, so the first setup opens the dialog.
        string key = Path.Combine(ProviderStartup.DataPath(), "provider-access.key");
        if (File.Exists(key)) File.Delete(key);
        Assert.Equal("两次密码不一致", Assert.ThrowsAny<Exception>(() => setup("provider123", "provider124").GetAwaiter().GetResult()).Message);
        // A password mismatch throws that exact message and writes no key file.
        Assert.False(File.Exists(key));
        string data = setup("provider123", "provider123").GetAwaiter().GetResult();
        Assert.Contains("\"admin01\"", File.ReadAllText(key));
        Assert.DoesNotContain("provider123", File.ReadAllText(key));
        // With the key in place, a second Prepare must return the same data path. It has to finish
        // without the dialog, because nothing fills it this time.
        Assert.Equal(data, Ui.Run(() => ProviderStartup.Prepare(program, null)).GetAwaiter().GetResult());
    }
}
