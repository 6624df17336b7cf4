using System;
using System.Collections.Specialized;
using System.IO;
using System.Windows.Forms;

/// <summary>
/// Hands a downloaded file to WeChat, QQ or email: the file goes on the clipboard as a file, ready to
/// paste into a chat or a mail of that program.
/// </summary>
internal static class ShareBridge {
    public static void Share(IWin32Window owner, string channel, string file) {
        string name = channel == "wechat" ? "微信" : channel == "qq" ? "QQ" : channel == "email" ? "邮件" : null;
        if (name == null) throw new Exception("不支持的转发方式：" + channel);
        if (!File.Exists(file)) throw new Exception("文件未保存：" + file);
        Clipboard.SetFileDropList(new StringCollection { file });
        MessageBox.Show(owner, "已保存到桌面并复制文件：" + Path.GetFileName(file) + "\n请打开" + name + "，在聊天或邮件中粘贴发送。", "转发资料");
    }
}
