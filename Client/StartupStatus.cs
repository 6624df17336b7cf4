/*
 * Parses a JSON status reply and checks that the local service is this product and matches the
 * client's audience, edition and version. Unparsable or foreign replies return false; an
 * identified but mismatched service throws with a user-facing message.
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
/// <summary>统一判断服务端身份，并校验服务对象、类型与版本是否一致。</summary>
internal static class StartupStatus
{
    public static bool Validate(string content, string version, string audience, string edition)
    {
        var serializer = new JavaScriptSerializer();
        Dictionary<string, object> d;
        // Any parse failure counts as a foreign service, not an error.
        try { d = serializer.Deserialize<Dictionary<string, object>>(content); }
        catch { return false; }
        if (d == null || Read(d, "service") != "lbz-agency") return false;
        // Once the service is identified, mismatches throw rather than return false.
        if (Read(d, "audience") != audience)
            throw new InvalidOperationException(audience == "provider"
                ? "此端口运行的不是服务商专用后台，已拒绝连接。请关闭占用端口的其他版本后重试。"
                : "此端口运行的不是机构专用服务，已拒绝连接。请关闭占用端口的其他版本后重试。");
        if (Read(d, "edition") != edition)
            throw new InvalidOperationException("此端口运行的服务与当前客户端类型不一致，请关闭其他版本后重试。");
        var serverVersion = Read(d, "version");
        // Comparison is exact, so "1.2" and "1.2.0" differ.
        if (serverVersion != version)
            throw new InvalidOperationException("客户端版本为 " + version + "，本机服务版本为 " + (String.IsNullOrEmpty(serverVersion) ? "未知" : serverVersion) + "，版本不一致。请关闭客户端和后台，再用 " + version + " 安装包覆盖同版本原目录；已有资料会保留。");
        return true;
    }
    private static string Read(Dictionary<string, object> status, string key)
    {
        object value;
        // Non-string values read as null.
        return status.TryGetValue(key, out value) ? value as string : null;
    }
}
