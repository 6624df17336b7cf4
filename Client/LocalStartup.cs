/*
 * Sets up and maintains a per-user local data directory by running helper scripts through the
 * runtime.exe found in the program folder. Prepare returns the recorded data path when its
 * database file exists; otherwise it shows an activation dialog that displays a device code and
 * either imports an activation JSON or restores a backup. Restore decrypts a chosen backup into a
 * fresh folder, and Recover resets the owner account password using a request number and a
 * staff-provided recovery code. Every script call goes through Command, which passes paths as
 * quoted arguments and the payload on standard input, and throws when the exit code is nonzero.
 * The config file under home is the shared state that records which data directory is current.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class LocalStartup {
    /// <summary>
    /// Per-user root under local application data; Prepare and Restore create it before anything is
    /// written inside.
    /// </summary>
    static readonly string home = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LaoBanZhangLocal");
    /// <summary>
    /// Holds the active data directory path as plain text; it is read trimmed and written only
    /// after a script exits successfully.
    /// </summary>
    static string config = Path.Combine(home, "data-path.txt");
    /// <summary>
    /// Returns the data directory to use, or null when the dialog closes without a successful
    /// import or restore. Without a config file, the default is a data subfolder of home.
    /// </summary>
    public static string Prepare(string program) {
        Directory.CreateDirectory(home);
        var data = File.Exists(config) ? File.ReadAllText(config).Trim() : Path.Combine(home, "data");
        // An existing platform.sqlite marks the directory as initialized, so the activation dialog
        // is skipped.
        if (File.Exists(Path.Combine(data, "platform.sqlite"))) return data;
        using (var f = new Form { Text = "激活单机联网版", ClientSize = new Size(650, 355), StartPosition = FormStartPosition.CenterScreen, Font = new Font("Microsoft YaHei", 10) }) {
            f.Controls.Add(new Label { Text = "导入本机构的激活文件。已有资料的电脑请从备份恢复。", Location = new Point(25, 22), Size = new Size(600, 28) });
            var code = new TextBox { Location = new Point(25, 70), Width = 595, ReadOnly = true };
            var notice = new Label { Text = "正在生成设备码…", Location = new Point(25, 120), Size = new Size(595, 75) };
            var copy = new Button { Text = "复制设备码", Location = new Point(25, 225), Size = new Size(135, 40) };
            var restore = new Button { Text = "从备份恢复", Location = new Point(180, 225), Size = new Size(140, 40) };
            var import = new Button { Text = "导入激活文件", Location = new Point(450, 225), Size = new Size(170, 40), Enabled = false };
            f.Controls.AddRange(new Control[] { code, notice, copy, restore, import });
            // Set only by a successful import or restore; it decides whether the closed dialog
            // yields data or null.
            bool done = false;
            f.Shown += async (s, e) => {
                // The device code is generated once the form is visible, with a single space as
                // stdin; on failure the error text replaces the notice and import stays disabled.
                try { code.Text = (await Command(program, "device-code.cjs", new[] { data }, " ")).Trim(); notice.Text = "资料保存在本机。联网仅校验授权，不上传会员资料。"; import.Enabled = true; } catch (Exception x) { notice.Text = x.Message; }
            };
            copy.Click += (s, e) => { if (code.Text.Length > 0) Clipboard.SetText(code.Text); };
            import.Click += async (s, e) => {
                using (var d = new OpenFileDialog { Filter = "机构激活文件|*.json" }) {
                    if (d.ShowDialog(f) != DialogResult.OK) return;
                    import.Enabled = false;
                    // Files over 200000 bytes are refused before reading; the text is embedded as
                    // the activation member of a JSON object for local-init.cjs, and config is
                    // written only after that script succeeds.
                    try { if (new FileInfo(d.FileName).Length > 200000) throw new Exception("激活文件过大"); var content = File.ReadAllText(d.FileName, Encoding.UTF8); await Command(program, "local-init.cjs", new[] { data }, "{\"activation\":" + content + "}"); File.WriteAllText(config, data); done = true; f.Close(); } catch (Exception x) { notice.Text = x.Message; } finally { import.Enabled = true; }
                }
            };
            // Restore returns null when either of its dialogs is cancelled, which leaves this form
            // open; otherwise its new directory replaces data.
            restore.Click += async (s, e) => { try { var r = await Restore(program, f); if (r != null) { data = r; done = true; f.Close(); } } catch (Exception x) { notice.Text = x.Message; } };
            // Modal loop: the Shown and click handlers run inside it and end it by closing the
            // form.
            f.ShowDialog();
            return done ? data : null;
        }
    }

    /// <summary>
    /// Builds the recovery dialog and returns its controls through out parameters; fields holds, in
    /// order, account, request number, recovery code, new password and its confirmation.
    /// </summary>
    static Form RecoveryForm(out TextBox[] fields, out Button request, out Button ok) {
        var f = new Form {
            Text = "联系工作人员恢复老板账号密码", ClientSize = new Size(800, 680),
            MinimumSize = new Size(760, 660), StartPosition = FormStartPosition.CenterParent,
            Font = new Font("Microsoft YaHei", 11), AutoScaleMode = AutoScaleMode.Font,
            MinimizeBox = false
        };
        var root = new TableLayoutPanel {
            Dock = DockStyle.Fill, Padding = new Padding(24), ColumnCount = 1, AutoScroll = true
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        f.Controls.Add(root);
        fields = new TextBox[5];
        string[] labels = { "老板登录账号", "本次恢复申请编号", "工作人员提供的恢复码",
            "新密码（9位起，包含字母和数字）", "再次输入新密码" };
        request = new Button { Text = "生成并复制", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(14, 5, 14, 5), Margin = new Padding(8, 0, 0, 0) };
        // Only row 1 places its label in a two-column panel with the request button beside it; the
        // other labels go straight into root.
        for (int i = 0; i < 5; i++) {
            var lbl = new Label { Text = labels[i], AutoSize = true, Anchor = AnchorStyles.Left,
                Margin = new Padding(0, i == 0 ? 0 : 18, 0, 7) };
            if (i == 1) {
                var row = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2,
                    Margin = new Padding(0, 16, 0, 7) };
                row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
                row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
                lbl.Margin = new Padding(0);
                row.Controls.Add(lbl, 0, 0);
                row.Controls.Add(request, 1, 0);
                root.Controls.Add(row);
            } else root.Controls.Add(lbl);
            fields[i] = new TextBox { Dock = DockStyle.Top, Margin = new Padding(0),
                UseSystemPasswordChar = i >= 3, ReadOnly = i == 1 };
            if (i == 1) {
                fields[i].Multiline = true; fields[i].WordWrap = true;
                fields[i].ScrollBars = ScrollBars.Vertical; fields[i].Height = 100;
                // Keeps the read-only box on the normal window colour rather than the greyed
                // read-only default.
                fields[i].BackColor = SystemColors.Window;
            }
            root.Controls.Add(fields[i]);
        }
        ok = new Button { Text = "恢复登录", AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(28, 7, 28, 7),
            Anchor = AnchorStyles.Right, Margin = new Padding(0, 24, 0, 0) };
        root.Controls.Add(ok);
        f.AcceptButton = ok;
        return f;
    }
    /// <summary>
    /// Needs config from an earlier activation or restore; returns the trimmed account name after a
    /// successful reset, or null if the dialog closes first.
    /// </summary>
    public static async Task<string> Recover(string program, IWin32Window owner) {
        if (!File.Exists(config)) throw new Exception("请先激活或恢复本地资料库");
        var data = File.ReadAllText(config).Trim();
        string recovered = null;
        TextBox[] fields; Button request, ok;
        using (var f = RecoveryForm(out fields, out request, out ok)) {
            request.Click += async (s, e) => {
                request.Enabled = false;
                // Sends JSON with action "request" and the trimmed username; the script's trimmed
                // stdout becomes the request number, and empty output counts as failure.
                try { if (string.IsNullOrWhiteSpace(fields[0].Text)) throw new Exception("请先填写老板登录账号"); fields[1].Text = (await Command(program, "local-recovery.cjs", new[] { data }, new JavaScriptSerializer().Serialize(new { action = "request", username = fields[0].Text.Trim() }))).Trim(); if (fields[1].Text.Length == 0) throw new Exception("申请编号生成失败，请重试");
                    Clipboard.SetText(fields[1].Text); MessageBox.Show(f, "已复制，请发给服务商工作人员核实身份并获取恢复码。", "恢复申请", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                catch (Exception x) { MessageBox.Show(f, x.Message, "恢复申请"); } finally { request.Enabled = true; }
            };
            ok.Click += async (s, e) => {
                ok.Enabled = false;
                try {
                    // This payload carries no action field; passwords are sent untrimmed, and a
                    // rejection from the script arrives as a nonzero exit whose stderr is shown.
                    await Command(program, "local-recovery.cjs", new[] { data }, new JavaScriptSerializer().Serialize(new {
                        username = fields[0].Text.Trim(), code = fields[2].Text.Trim(), password = fields[3].Text, confirmPassword = fields[4].Text }));
                    recovered = fields[0].Text.Trim();
                    MessageBox.Show(f, "密码已恢复，请使用新密码登录。资料和授权期限保持不变。", "恢复成功");
                    f.Close();
                } catch (Exception x) { MessageBox.Show(f, x.Message, "恢复登录"); } finally { ok.Enabled = true; }
            };
            f.ShowDialog(owner);
        }
        return recovered;
    }

    /// <summary>
    /// Returns the new directory path, or null if the file picker or the password dialog is
    /// cancelled.
    /// </summary>
    public static async Task<string> Restore(string program, IWin32Window owner) {
        Directory.CreateDirectory(home);
        using (var open = new OpenFileDialog { Filter = "加密资料备份|*.lbzbak", Title = "选择备份文件" })
        if (open.ShowDialog(owner) == DialogResult.OK) {
            using (var f = new Form()) {
            f.Text = "恢复到新的本地资料库"; f.ClientSize = new Size(530, 210); f.StartPosition = FormStartPosition.CenterParent; f.Font = new Font("Microsoft YaHei", 10);
            f.Controls.Add(new Label { Text = "请输入备份密码。原资料库会保留，不会被覆盖。", Location = new Point(20, 20), AutoSize = true });
            var password = new TextBox { Location = new Point(20, 65), Width = 485, UseSystemPasswordChar = true };
            var ok = new Button { Text = "恢复", Location = new Point(390, 125), Size = new Size(115, 35), DialogResult = DialogResult.OK };
            f.Controls.AddRange(new Control[] { password, ok }); f.AcceptButton = ok;
            if (f.ShowDialog(owner) != DialogResult.OK) return null;
            // The name joins "restored-", a local yyyyMMdd-HHmmss stamp and six hex characters of
            // a new GUID, so two restores in the same second still get distinct folders.
            var target = Path.Combine(home, "restored-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            // The backup password travels on stdin rather than as an argument.
            await Command(program, "backup-restore.cjs", new[] { open.FileName, target }, password.Text);
            // config is the application's only durable selection. Switching it after validation makes the
            // pick rollback-safe: the old database remains untouched if anything above fails.
            File.WriteAllText(config, target);
            return target;
            }
        }
        return null;
    }

    /// <summary>
    /// Runs runtime.exe from the program folder with the script path and each argument wrapped in
    /// double quotes; a non-null updateUrl is exposed to the child as LBZ_UPDATE_URL.
    /// </summary>
    public static async Task<string> Command(string program, string script, string[] arguments, string input, string updateUrl = null) {
        string argumentText = "\"" + Path.Combine(program, script) + "\"";
        foreach (var value in arguments) {
            // Quoting adds plain double quotes without escaping, so any value containing a quote
            // is refused before launch.
            if (value.Contains("\"")) throw new Exception("文件路径不能包含引号");
            argumentText += " \"" + value + "\"";
        }
        var info = new ProcessStartInfo(Path.Combine(program, "runtime.exe"), argumentText) {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = program,
            StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8
        };
        if (updateUrl != null) info.EnvironmentVariables["LBZ_UPDATE_URL"] = updateUrl;
        using (var p = Process.Start(info)) {
            // Both output streams start draining before stdin is written, so a child that fills a
            // pipe buffer cannot stall while this side waits.
            var output = p.StandardOutput.ReadToEndAsync(); var errors = p.StandardError.ReadToEndAsync();
            // Encoded as UTF-8 without a byte order mark and written to the base stream, so no
            // preamble precedes the payload; closing stdin marks end of input.
            byte[] bytes = new UTF8Encoding(false).GetBytes(input);
            await p.StandardInput.BaseStream.WriteAsync(bytes, 0, bytes.Length);
            await p.StandardInput.BaseStream.FlushAsync(); p.StandardInput.Close();
            // WaitForExit runs on a pool thread so the UI thread stays responsive.
            await Task.Run(() => p.WaitForExit()); var stdout = await output; var stderr = await errors;
            // Only the last 600 characters of stderr become the message; a 1000-character stderr
            // yields characters 400 through 999.
            if (p.ExitCode != 0) throw new Exception(stderr.Length > 600 ? stderr.Substring(stderr.Length - 600) : stderr);
            return stdout;
        }
    }
}
