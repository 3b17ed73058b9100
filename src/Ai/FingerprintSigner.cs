/*
 * Produces HMAC-SHA256 signatures that the trial channel attaches to gateway requests. Headers
 * stamps the current Unix time in seconds and passes it to Sign, which joins fingerprint,
 * timestamp and product with newlines, keys the hash with the UTF-8 bytes of Secret, and returns
 * lowercase hex.
 */
using System.Security.Cryptography;
using System.Text;

namespace Gardano.Ai;

/// <summary>AI 后端公开指纹签名：HMAC-SHA256(fp \n ts \n product) 小写 hex。必须与后端 signFingerprint 逐字节一致。
/// 密钥 = <see cref="Secret"/>。</summary>
public static class FingerprintSigner
{
    internal const string Secret = "YOUR_FINGERPRINT_SIGNING_SECRET";

    public static string Sign(string fingerprint, long timestamp, string product)
    {
        var message = $"{fingerprint}\n{timestamp}\n{product}";
        var hash = HMACSHA256.HashData(Encoding.UTF8.GetBytes(Secret), Encoding.UTF8.GetBytes(message));
        // The 32-byte hash becomes 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>可直接附到 gateway 公开 AI 请求上的签名头（X-Fingerprint-Timestamp / X-Fingerprint-Signature）。</summary>
    public static IReadOnlyDictionary<string, string> Headers(string fingerprint, string product)
    {
        // Seconds, not milliseconds, written with the invariant culture so the header digits match
        // the signed message.
        var ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return new Dictionary<string, string>
        {
            ["X-Fingerprint-Timestamp"] = ts.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["X-Fingerprint-Signature"] = Sign(fingerprint, ts, product)
        };
    }
}
