/*
 * Checks CredentialVault through Handle, which takes a command string and the page origin and
 * returns JSON text. A second save for a username replaces the first, a new vault on the same
 * folder reads the login back, and another origin sees none. No file holds the name or password in
 * readable form, and export throws.
 */
using System.IO;
using Xunit;

/// <summary>The rules of the saved logins.</summary>
public class CredentialVaultTests {
    [Fact]
    public void LoginsStayWithTheirOriginAndNoFileHoldsThePassword() {
        string folder = Ui.Temp();
        var vault = new CredentialVault(folder);
        vault.Handle("credentials:save:{\"username\":\"boss\",\"password\":\"first-secret1\"}", "http://127.0.0.1:17941");
        Assert.Equal("{\"saved\":true,\"username\":\"boss\"}", vault.Handle("credentials:save:{\"username\":\"boss\",\"password\":\"second-secret2\"}", "http://127.0.0.1:17941"));
        Assert.Equal("[{\"username\":\"boss\",\"password\":\"second-secret2\"}]", new CredentialVault(folder).Handle("credentials:load", "http://127.0.0.1:17941"));
        // The two origins differ only in port, so the port alone keeps the logins apart.
        Assert.Equal("[]", vault.Handle("credentials:load", "http://127.0.0.1:18000"));
        // Every file under the folder, subfolders included, is searched for the plain username and
        // password text.
        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories)) {
            string text = File.ReadAllText(file);
            Assert.DoesNotContain("secret", text);
            Assert.DoesNotContain("boss", text);
        }
        Assert.ThrowsAny<System.Exception>(() => vault.Handle("credentials:export", "http://127.0.0.1:17941"));
    }
}
