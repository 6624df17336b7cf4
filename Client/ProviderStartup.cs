/*
 * Finds the directory that holds provider state and, on first run, collects an administrator
 * account before the caller continues. DataPath keeps a pointer file under local application data,
 * so the chosen directory stays fixed across runs; it prefers an older state folder when that
 * folder already contains a database. Prepare calls DataPath and returns at once when an access
 * key file exists there. Otherwise it shows a modal dialog and passes the username and password as
 * JSON to a setup script through LocalStartup.Command.
 */
using System;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static class ProviderStartup {
    public static string DataPath() {
        // The root is created on every call so that the pointer file can always be written beside
        // it.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LaoBanZhangProvider"); Directory.CreateDirectory(root);
        string pointer = Path.Combine(root, "data-path.txt");
        // Once written, the pointer wins: its trimmed text is returned as is, without checking
        // that the directory exists.
        if (File.Exists(pointer)) return File.ReadAllText(pointer).Trim();
        string old = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LaoBanZhangAgencyDemo", "server-state");
        // The older folder is reused only if its platform.sqlite exists; otherwise a data
        // subfolder under root is chosen but not created here.
        string chosen = File.Exists(Path.Combine(old, "platform.sqlite")) ? old : Path.Combine(root, "data");
        File.WriteAllText(pointer, chosen);
        return chosen;
    }
    public static async System.Threading.Tasks.Task<string> Prepare(string program, IWin32Window owner) {
        string data = DataPath();
        // An existing key file marks setup as done, so the dialog is skipped.
        if (File.Exists(Path.Combine(data, "provider-access.key"))) return data;
        using (var dialog = new Form()) {
            dialog.Text = "设置服务商专属后台"; dialog.ClientSize = new System.Drawing.Size(550, 350); dialog.StartPosition = FormStartPosition.CenterParent; dialog.Font = new System.Drawing.Font("Microsoft YaHei", 10f);
            dialog.Controls.Add(new Label { Text = "为服务商后台设置独立账号。旧演示后台账号将停用。", Location = new System.Drawing.Point(24, 20), Size = new System.Drawing.Size(500, 38) });
            string[] labels = new[] { "管理员账号（字母或数字）", "密码（9位起，含字母和数字）", "再次输入密码" };
            TextBox[] fields = new TextBox[3];
            for (int i=0; i<3; i++) { dialog.Controls.Add(new Label { Text = labels[i], Location = new System.Drawing.Point(24, 70+i*65), Size = new System.Drawing.Size(245,24) }); fields[i] = new TextBox { Location = new System.Drawing.Point(270, 68+i*65), Width = 250, UseSystemPasswordChar = i > 0 }; dialog.Controls.Add(fields[i]); }
            Button ok = new Button { Text="设置并进入后台", Location = new System.Drawing.Point(345, 280), Size = new System.Drawing.Size(175,40), DialogResult = DialogResult.OK }; dialog.Controls.Add(ok); dialog.AcceptButton = ok;
            // Cancelling or closing the dialog returns null and writes nothing.
            if (dialog.ShowDialog(owner) != DialogResult.OK) return null;
            // Mismatched passwords throw before the setup script runs.
            if (fields[1].Text != fields[2].Text) throw new Exception("两次密码不一致");
            // The username is trimmed but the password is sent exactly as typed, and the data path
            // is the script's only argument.
            await LocalStartup.Command(program, "provider-init.cjs", new[] { data }, new JavaScriptSerializer().Serialize(new { username = fields[0].Text.Trim(), password = fields[1].Text }), null);
        }
        return data;
    }
}
