/*
 * Handles saved logins one origin at a time: every call loads that origin's whole file, edits the
 * list in memory and writes it back whole, so the folder is the only state kept between calls. The
 * file holds the list as JSON, protected by DPAPI for the current user. A save replaces any login
 * with the same username, and Forget removes one by username.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// Keeps the page's saved logins, one file per origin, encrypted for the current user. Handle answers
/// the page's "credentials:" messages with JSON text for window.receiveCredentials.
/// </summary>
internal class CredentialVault {
    readonly string folder;
    readonly JavaScriptSerializer serializer = new JavaScriptSerializer();
    public CredentialVault(string folder) { this.folder = folder; }

    public string Handle(string message, string origin) {
        if (message == "credentials:load") return serializer.Serialize(Load(origin));
        if (!message.StartsWith("credentials:save:")) throw new Exception("无法识别的登录保存请求");
        // 17 is the length of "credentials:save:", so the rest of the message is the JSON object.
        var login = serializer.Deserialize<Dictionary<string, string>>(message.Substring(17));
        string username, password;
        // Both keys must be present; an empty password is accepted, but an empty or blank username
        // is not.
        if (login == null || !login.TryGetValue("username", out username) || !login.TryGetValue("password", out password) || string.IsNullOrWhiteSpace(username)) throw new Exception("请填写登录账号和密码");
        var logins = Load(origin);
        // Names compare exactly, so "Boss" and "boss" stay two logins; a saved name moves to the
        // end of the list.
        logins.RemoveAll(l => l["username"] == username);
        logins.Add(new Dictionary<string, string> { { "username", username }, { "password", password } });
        Store(origin, logins);
        return serializer.Serialize(new { saved = true, username = username });
    }

    public void Forget(string origin, string username) {
        var logins = Load(origin);
        // Writes only when something was removed, so forgetting an unknown name never creates a
        // file.
        if (logins.RemoveAll(l => l["username"] == username) > 0) Store(origin, logins);
    }

    // The file name is a hash of the origin, so the origin itself is not shown in the folder either.
    string File(string origin) {
        using (var sha = SHA256.Create()) return Path.Combine(folder, BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(origin))).Replace("-", "").ToLowerInvariant() + ".vault");
    }

    List<Dictionary<string, string>> Load(string origin) {
        string file = File(origin);
        if (!System.IO.File.Exists(file)) return new List<Dictionary<string, string>>();
        byte[] plain = ProtectedData.Unprotect(System.IO.File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
        return serializer.Deserialize<List<Dictionary<string, string>>>(Encoding.UTF8.GetString(plain));
    }

    void Store(string origin, List<Dictionary<string, string>> logins) {
        Directory.CreateDirectory(folder);
        System.IO.File.WriteAllBytes(File(origin), ProtectedData.Protect(Encoding.UTF8.GetBytes(serializer.Serialize(logins)), null, DataProtectionScope.CurrentUser));
    }
}
