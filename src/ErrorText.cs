/*
 * Turns exceptions into user-facing text that never shows gateway hosts or addresses. ForDisplay
 * checks in order: license exceptions pass their message through unchanged, then TLS
 * authentication failures anywhere in the inner chain, then network-type exceptions judged only by
 * the outer type. Anything else has its message stripped of URLs, host names and IPv4 addresses.
 * What remains has its spacing collapsed and its edge punctuation trimmed, and falls back to the
 * unreachable text when fewer than two characters are left.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Gardano;

/// 面向用户的错误文案：联网失败时绝不外露网关域名或 IP（版权与基础设施保密）。
internal static partial class ErrorText
{
    /// 异常本身是不是网络层故障（含超时、连接失败）。
    public static bool IsNetwork(Exception ex)
        => ex is HttpRequestException or HttpIOException or IOException or SocketException
               or WebException or TaskCanceledException or TimeoutException;

    // 异常链上有没有认证握手失败。
    public static bool IsCertificate(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
            if (e is AuthenticationException) return true;
        return false;
    }

    public static string ForDisplay(Exception ex)
    {
        if (ex is Gardano.Ai.LicenseException) return ex.Message; // 后端授权文案：写给用户的，原样显示
        // Checked before IsNetwork, because an HttpRequestException wrapping an
        // AuthenticationException would otherwise read as unreachable.
        if (IsCertificate(ex)) return Loc.T("Error_ServerCert");
        if (IsNetwork(ex)) return Loc.T("Error_ServerUnreachable");
        return Sanitize(ex.Message);
    }

    // 其它错误文本里若混入地址，去掉；极短残渣退化成通用提示。
    private static string Sanitize(string message)
    {
        if (string.IsNullOrWhiteSpace(message)) return Loc.T("Error_ServerUnreachable");
        // Whole URLs go first so the host pattern cannot leave a scheme or path behind. For
        // example, "Connect to host.example:443 failed" becomes "Connect to failed".
        var s = UrlPattern().Replace(message, "");
        s = HostPattern().Replace(s, "");
        s = IpPattern().Replace(s, "");
        s = Regex.Replace(s, @"\s{2,}", " ").Trim(' ', ':', '-', '(', ')', '.', '，', ',');
        return s.Length < 2 ? Loc.T("Error_ServerUnreachable") : s;
    }

    [GeneratedRegex(@"https?://[^\s""'<>]+")]
    private static partial Regex UrlPattern();

    // 裸域名（含可带端口的主机名），TLD 至少 2 位、纯字母。
    [GeneratedRegex(@"\b(?:[a-zA-Z0-9-]+\.)+[a-zA-Z]{2,}\b(?::\d+)?")]
    private static partial Regex HostPattern();

    /// <summary>
    /// Dotted numbers never match HostPattern, whose last label must be letters, so they are
    /// removed here.
    /// </summary>
    [GeneratedRegex(@"\b(?:\d{1,3}\.){3}\d{1,3}\b(?::\d+)?")]
    private static partial Regex IpPattern();
}
