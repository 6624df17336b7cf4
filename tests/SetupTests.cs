/*
 * Installs the payload.zip resource embedded in the AgencyInstallEngine assembly, then checks each
 * file against package-manifest.sha256. Also checks that UpgradeSafety.Backup copies the data
 * folder with a completion marker, a restore map and a hash list before an install replaces a
 * changed file. Covers a data path that refuses the backup, and a damaged payload that leaves the
 * target folder untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>The setup program's install and upgrade, with the payload its build embeds.</summary>
public class SetupTests {
    static Stream Payload() { return typeof(AgencyInstallEngine).Assembly.GetManifestResourceStream("payload.zip"); }

    /// <summary>
    /// Lowercase hex with the dashes removed, 64 characters for SHA-256, which is the form the
    /// manifest is compared in.
    /// </summary>
    static string Hash(string file) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "").ToLowerInvariant(); }

    static Dictionary<string, string> Manifest(string folder) {
        var manifest = new Dictionary<string, string>();
        // Each manifest line is "hash<TAB>relative path", keyed here by path. A repeated path
        // keeps its last hash.
        foreach (string line in File.ReadAllLines(Path.Combine(folder, "package-manifest.sha256"))) { string[] parts = line.Split('\t'); manifest[parts[1]] = parts[0]; }
        return manifest;
    }

    [Fact]
    public void InstallPutsEveryManifestFileInAnEmptyFolder() {
        string dest = Path.Combine(Ui.Temp(), "老班长单机联网版");
        using (var payload = Payload()) AgencyInstallEngine.Install(payload, dest, n => { });
        var manifest = Manifest(dest);
        Assert.Contains("老班长单机联网版.exe", manifest.Keys);
        Assert.Contains("Microsoft.Web.WebView2.WinForms.dll", manifest.Keys);
        Assert.Contains("local.cjs", manifest.Keys);
        // Every file the manifest lists must exist in the folder with exactly the listed hash.
        foreach (var item in manifest) Assert.Equal(item.Value, Hash(Path.Combine(dest, item.Key)));
    }

    [Fact]
    public void UpgradeBacksUpTheDataFirstThenReplacesTheChangedFile() {
        string dest = Ui.Temp();
        using (var payload = Payload()) AgencyInstallEngine.Install(payload, dest, n => { });
        // Changes local.cjs after install, so the second install has one changed file to replace.
        File.WriteAllText(Path.Combine(dest, "local.cjs"), "// older version");
        string data = Path.Combine(Ui.AppData, "LaoBanZhangCloud", "data");
        Directory.CreateDirectory(data);
        File.WriteAllText(Path.Combine(data, "platform.sqlite"), "会员资料");
        string backup = UpgradeSafety.Backup(dest);
        Assert.True(File.Exists(Path.Combine(backup, "COMPLETE")));
        // Each restore-map line is "copy<TAB>original". The test takes the line whose original is
        // the LaoBanZhangCloud folder under local application data.
        string line = Array.Find(File.ReadAllLines(Path.Combine(backup, "restore-map.txt")), l => l.EndsWith("\t" + Path.Combine(Ui.AppData, "LaoBanZhangCloud")));
        string copy = Path.Combine(line.Split('\t')[0], "data", "platform.sqlite");
        Assert.Equal("会员资料", File.ReadAllText(copy));
        // The backup's hash list names the copied database by its full path.
        Assert.Contains(copy, File.ReadAllText(Path.Combine(backup, "files.sha256")));
        using (var payload = Payload()) AgencyInstallEngine.Install(payload, dest, n => { });
        // After the upgrade, local.cjs matches its manifest hash again.
        Assert.Equal(Manifest(dest)["local.cjs"], Hash(Path.Combine(dest, "local.cjs")));
    }

    [Fact]
    public void ADataPathThatHoldsTheBackupFolderStopsTheBackup() {
        string pointer = Path.Combine(Ui.AppData, "LaoBanZhangLocal", "data-path.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(pointer));
        // The data-path pointer names local application data itself, a folder that holds the
        // backup folder. The pointer is deleted afterwards so later tests do not read it.
        File.WriteAllText(pointer, Ui.AppData);
        try { Assert.Contains("资料路径无效", Assert.ThrowsAny<Exception>(() => UpgradeSafety.Backup(Ui.Temp())).Message); }
        finally { File.Delete(pointer); }
    }

    [Fact]
    public void APayloadWithAFileThatDoesNotMatchItsManifestLeavesTheFolderAsItWas() {
        string dest = Ui.Temp();
        File.WriteAllText(Path.Combine(dest, "local.cjs"), "earlier");
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true)) {
            using (var w = new StreamWriter(archive.CreateEntry("package-manifest.sha256").Open())) w.Write(new string('0', 64) + "\tlocal.cjs\n");
            // UTF8Encoding(false) writes no byte-order mark, so the entry holds exactly the seven
            // bytes of the word.
            using (var w = new StreamWriter(archive.CreateEntry("local.cjs").Open(), new UTF8Encoding(false))) w.Write("damaged");
        }
        zip.Position = 0;
        Assert.Contains("校验失败", Assert.ThrowsAny<Exception>(() => AgencyInstallEngine.Install(zip, dest, n => { })).Message);
        // After the failure the folder holds only the earlier local.cjs: no manifest and no other
        // new entries.
        Assert.Equal(new[] { Path.Combine(dest, "local.cjs") }, Directory.GetFileSystemEntries(dest));
        Assert.Equal("earlier", File.ReadAllText(Path.Combine(dest, "local.cjs")));
    }
}
