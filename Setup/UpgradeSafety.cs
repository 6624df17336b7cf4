using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;

static class AppBuild
{
    public const string Version = "0.8.23";
}

/// <summary>
/// Protects user data before replacing application files, then verifies that copies succeeded.
/// </summary>
public static class UpgradeSafety
{
    static string Hash(string f)
    {
        using (FileStream s = File.OpenRead(f))
        using (SHA256 h = SHA256.Create())
            return BitConverter.ToString(h.ComputeHash(s)).Replace("-", "");
    }

    /// <summary>
    /// Holds read locks on database files while they are copied. If any database file is still open for
    /// writing, the backup stops before replacement instead of copying a mixed snapshot.
    /// </summary>
    static void LockDatabases(string dir, List<FileStream> locks)
    {
        if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0)
            throw new Exception("资料目录包含链接，无法安全备份");
        foreach (string f in Directory.GetFiles(dir))
        {
            string n = Path.GetFileName(f);
            if (n.EndsWith(".sqlite") || n.Contains(".sqlite-"))
                locks.Add(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.Read));
        }
        foreach (string d in Directory.GetDirectories(dir)) LockDatabases(d, locks);
    }

    static void Copy(string from, string to, List<string> manifest)
    {
        if ((File.GetAttributes(from) & FileAttributes.ReparsePoint) != 0)
            throw new Exception("资料目录包含链接，请先核对备份位置：" + from);
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from))
        {
            if ((File.GetAttributes(f) & FileAttributes.ReparsePoint) != 0)
                throw new Exception("资料文件包含链接，备份已停止");
            string t = Path.Combine(to, Path.GetFileName(f));
            // Overwrite is false, so a name that already exists in the target throws instead of
            // being replaced.
            File.Copy(f, t, false);
            string h = Hash(f);
            // Compares the source hash with the hash of the copy; any difference throws and the
            // backup stops.
            if (h != Hash(t)) throw new Exception("升级前备份校验失败：" + f);
            manifest.Add(h + "\t" + t);
        }
        foreach (string d in Directory.GetDirectories(from))
            Copy(d, Path.Combine(to, Path.GetFileName(d)), manifest);
    }

    /// <summary>
    /// Backs up every known local data folder plus legacy folders inside the installation directory.
    /// Throws before replacement if any copy or hash verification fails.
    /// </summary>
    public static string Backup(string destination)
    {
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string backupRoot = Path.Combine(appData, "LaoBanZhangUpgradeBackups");
        // The random suffix keeps two backups started in the same second from sharing a folder.
        string target = Path.Combine(backupRoot, DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0,8));
        List<string> sources = new List<string>();
        foreach (string folder in new string[] { "LaoBanZhangLocal", "LaoBanZhangAgencyDemo", "LaoBanZhangProvider", "LaoBanZhangCloud" })
        {
            string p = Path.Combine(appData, folder);
            if (Directory.Exists(p)) sources.Add(p);
        }
        // These data folders may store the real data path in data-path.txt.
        foreach (string f in new string[] { "LaoBanZhangLocal", "LaoBanZhangProvider" })
        {
            string pointer = Path.Combine(appData, f, "data-path.txt");
            if (File.Exists(pointer))
            {
                string configured = Path.GetFullPath(File.ReadAllText(pointer).Trim());
                bool covered = sources.Exists(delegate (string root)
                {
                    // Counts a configured path as covered when it equals a known root or sits
                    // below one; the separator stops a sibling such as LaoBanZhangLocal2 from
                    // matching.
                    return configured.Equals(root, StringComparison.OrdinalIgnoreCase) || configured.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
                });
                if (Directory.Exists(configured) && !covered) sources.Add(configured);
            }
        }
        // Legacy folders inside the installation directory.
        foreach (string legacy in new string[] { "state", "demo-state", "data" })
        {
            string p = Path.Combine(destination, legacy);
            if (Directory.Exists(p) && !sources.Contains(p)) sources.Add(p);
        }
        // With no sources found, this returns a message instead of a folder path, and nothing is
        // created.
        if (sources.Count == 0) return "首次安装，无已有资料";
        Directory.CreateDirectory(target);
        List<string> manifest = new List<string>();
        List<string> restorePlan = new List<string>();
        int index = 0;
        foreach (string raw in sources)
        {
            string source = Path.GetFullPath(raw);
            // Never recursively enumerate a filesystem root or the backup folder itself.
            string trimmed = source.TrimEnd('\\');
            // Catches a pointer file that names a drive root, any source inside the backup folder,
            // and any source that holds the backup folder, which would otherwise copy into itself.
            if (trimmed == Path.GetPathRoot(source).TrimEnd('\\') || source.StartsWith(backupRoot, StringComparison.OrdinalIgnoreCase)
                || backupRoot.StartsWith(trimmed.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new Exception("资料路径无效，不能安全备份");
            // Each source goes to a numbered subfolder, so two sources with the same last folder
            // name cannot overwrite each other.
            string useTarget = Path.Combine(target, (++index).ToString());
            List<FileStream> locks = new List<FileStream>();
            try { LockDatabases(source, locks); Copy(source, useTarget, manifest); }
            finally { foreach (FileStream l in locks) l.Dispose(); }
            restorePlan.Add(useTarget + "\t" + source);
        }
        // The marker file is written last, after both lists, so a folder without it was never
        // completed.
        File.WriteAllLines(Path.Combine(target, "files.sha256"), manifest);
        File.WriteAllLines(Path.Combine(target, "restore-map.txt"), restorePlan);
        File.WriteAllText(Path.Combine(target, "COMPLETE"), "所有已有资料、附件、密钥、账号配置和偏好已复制并逐文件核验。请勿将此目录发给其他人。");
        return target;
    }
}
