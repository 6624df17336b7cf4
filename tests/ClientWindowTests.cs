/*
 * Each test drives the client's page by running script in its window, then checks the result in
 * the page, the local service, the login vault or the clipboard. Every test but the first closes
 * the window in a finally block, so a failing step still ends it.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>The client's window started as Main does, used through its page.</summary>
public class ClientWindowTests {
    const string Service = "http://127.0.0.1:17941/";

    [Fact]
    public void NormalStartShowsThePageAndEndsTheServiceWithTheWindow() {
        Ui.Activated();
        var window = Ui.StartClient();
        Assert.Equal("true", Ui.Script(window, "Boolean(document.getElementById('login') && document.getElementById('allocation').textContent)"));
        Assert.Contains("0.8.23", new System.Net.WebClient().DownloadString(Service + "api/status"));
        Ui.Close(window);
        Assert.False(Ui.Answers(Service + "api/status"));
    }

    [Fact]
    public void SavedLoginComesBackOnTheNextLoadAndIsGoneAfterForget() {
        Ui.Activated();
        var window = Ui.StartClient();
        try {
            Ui.Script(window, "login.username.value='boss01'; login.password.value='secret123'; document.getElementById('remember').click()");
            Ui.Until(() => Ui.Script(window, "document.getElementById('received').textContent").Contains("boss01"), "未保存");
            Ui.Script(window, "location.reload()");
            Ui.Until(() => Ui.Script(window, "login.password.value") == "\"secret123\"", "登录未填回");
            // The vault file is named by a hash of the exact origin text, so this origin must
            // match the one the client passes, here with no trailing slash; otherwise Forget looks
            // in another file and removes nothing.
            new CredentialVault(Path.Combine(Ui.AppData, "LaoBanZhangAgencyDemo", "login-vault")).Forget("http://127.0.0.1:17941", "boss01");
            Ui.Script(window, "window.receiveCredentials = v => window.loaded = JSON.stringify(v); chrome.webview.postMessage('credentials:load')");
            // JSON.stringify of an empty list gives the text [], and that text comes back quoted
            // once more as a string, so it reads "\"[]\"".
            Ui.Until(() => Ui.Script(window, "window.loaded") == "\"[]\"", "登录未忘记");
        } finally { Ui.Close(window); }
    }

    [Fact]
    public void PasteWeChatTextBringsTheClipboardIntoThePage() {
        Ui.Activated();
        var window = Ui.StartClient();
        try {
            // Clipboard calls need an STA thread, so they are made on the window's thread through
            // Invoke.
            window.Invoke((Action)delegate { Clipboard.SetText("张三 13800001111 明天到店"); });
            Ui.Script(window, "document.querySelector('[data-message=pasteWeChat]').click()");
            Ui.Until(() => Ui.Script(window, "document.getElementById('received').textContent") == "\"张三 13800001111 明天到店\"", "文字未贴入");
        } finally { Ui.Close(window); }
    }

    [Fact]
    public void ShareToWeChatSavesTheDownloadOnTheDesktopAndTheClipboard() {
        Ui.Activated();
        var window = Ui.StartClient();
        try {
            Ui.Script(window, "document.querySelector('#backup [name=password]').value='backup123'; document.querySelector('[data-share=wechat]').click()");
            var box = Ui.Find("转发资料");
            string[] files = Ui.On(window, () => { var list = Clipboard.GetFileDropList(); var a = new string[list.Count]; list.CopyTo(a, 0); return a; });
            box.Invoke((Action)box.Close);
            string file = Assert.Single(files);
            Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), Path.GetDirectoryName(file));
            Assert.EndsWith(".lbzbak", file);
            Assert.True(new FileInfo(file).Length > 51);
        } finally { Ui.Close(window); }
    }
}
