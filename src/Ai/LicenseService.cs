/*
 * Gets a bearer token from a licence gateway. GetAccessTokenAsync holds a one-permit semaphore
 * while it tries four sources in turn: the token in memory, the token saved in a JSON file under
 * the roaming application-data folder, a refresh call using the saved refresh token, and a full
 * activation with the licence key. Activation and refresh both post JSON through PostTokensAsync,
 * which sends the fingerprint header and turns non-success responses into LicenseException through
 * the gateway error mapping. Each token pair that succeeds goes to SaveTokens, which updates the
 * static fields and rewrites the file; SignOut clears both.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Gardano.Ai;

/// <summary>
/// Licence-gateway client. Keeps one refresh token for this device in a local store and re-derives the
/// short-lived access token on demand, caching it in memory and on disk.
/// </summary>
public static class LicenseService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly SemaphoreSlim Gate = new(1, 1); // serialise store r/w + token refresh

    /// <summary>
    /// The access token held in memory and its absolute UTC expiry. SaveTokens or the stored file
    /// sets them, and SignOut resets them. Null means nothing has been loaded in this process yet.
    /// </summary>
    private static string? _accessToken;
    private static DateTime _accessExpiresAtUtc;

    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Gardano", "license.json");

    /// <summary>Stable identifier for seat binding, derived from the HKLM MachineGuid. Hashed so the
    /// raw identifier never leaves the device. Output is 32 lowercase hex.</summary>
    public static string MachineFingerprint
    {
        get
        {
            // Registry.GetValue returns null when the key or value is missing. The fallback joins
            // the machine name and the user name, so the fingerprint then differs from one Windows
            // user to another.
            var raw = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string;
            if (string.IsNullOrWhiteSpace(raw)) raw = Environment.MachineName + "|" + Environment.UserName;
            // The fixed prefix and the trimmed raw value give a 32-byte SHA-256 hash, which is 64
            // uppercase hex characters. Only the first 32 characters, which are the first 16
            // bytes, are kept.
            var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("Gardano\0" + raw.Trim()));
            return Convert.ToHexString(bytes)[..32].ToLowerInvariant(); // 64 -> 32 (idx 0..31), HttpClient Header-safe
        }
    }

    /// <summary>Returns a valid Bearer token, refreshing/activating as needed. Internally always reuses the stored
    /// refresh token when present.</summary>
    public static async Task<string> GetAccessTokenAsync(AppSettings settings, CancellationToken ct = default)
    {
        // If the wait is cancelled, the exception is thrown before the try block, so no Release
        // runs for a permit that was never taken.
        await Gate.WaitAsync(ct);
        try
        {
            // A 60-second margin applies: a token that expires at 12:00:00 is reused only until
            // 11:59:00 and is treated as stale after that.
            if (_accessToken is not null && DateTime.UtcNow < _accessExpiresAtUtc.AddSeconds(-60))
                return _accessToken;

            var store = LoadStore();
            // The file is read only when memory is empty, which happens on the first call in a
            // process or after SignOut. An empty Store has an expiry of 0, which is 1970, so it
            // fails the check.
            if (_accessToken is null && !string.IsNullOrEmpty(store.access_token) &&
                DateTime.UtcNow < DateTimeOffset.FromUnixTimeSeconds(store.access_expires_at_unix).UtcDateTime.AddSeconds(-60))
            {
                _accessToken = store.access_token;
                _accessExpiresAtUtc = DateTimeOffset.FromUnixTimeSeconds(store.access_expires_at_unix).UtcDateTime;
                return _accessToken;
            }

            // Refresh errors with any other code, such as throttled, and any non-LicenseException
            // failures, reach the caller and do not fall back to activation.
            if (!string.IsNullOrEmpty(store.refresh_token))
            {
                try { return await RefreshAsync(settings, store.refresh_token, ct); }
                catch (LicenseException e) when (e.Code == "invalid_refresh_token") { /* fall through to re-activate */ }
            }

            return await ActivateAsync(settings, ct);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Explicit "Activate" button path — same as GetAccessTokenAsync's activation branch. Surfaces the
    /// gateway's human-readable error instead of a generic failure message.</summary>
    public static async Task<ActivationResult> ActivateNowAsync(AppSettings settings, CancellationToken ct = default)
    {
        // This sends the same request as ActivateAsync but keeps the parsed root. Str returns null
        // for licence expiry or product when the field is absent or not a string.
        var (tokens, root) = await PostTokensAsync(settings, "/api/v1/auth/token",
            new { license_key = settings.LicenseKey.Trim(), fingerprint = MachineFingerprint, hostname = Environment.MachineName, product_code = settings.ProductCode },
            ct);
        SaveTokens(tokens);
        return new ActivationResult(
            Str(root, "license_expires_at"),
            Str(root, "license_product"));
    }

    /// <summary>Forgets this device's tokens locally.</summary>
    public static void SignOut()
    {
        // Memory state is cleared first, and file errors are swallowed, so sign-out always leaves
        // this process with no token.
        _accessToken = null;
        _accessExpiresAtUtc = default;
        try { if (File.Exists(StorePath)) File.Delete(StorePath); } catch { }
    }

    private static async Task<string> ActivateAsync(AppSettings settings, CancellationToken ct)
    {
        var (tokens, _) = await PostTokensAsync(settings, "/api/v1/auth/token",
            new { license_key = settings.LicenseKey.Trim(), fingerprint = MachineFingerprint, hostname = Environment.MachineName, product_code = settings.ProductCode },
            ct);
        SaveTokens(tokens);
        return tokens.AccessToken;
    }

    private static async Task<string> RefreshAsync(AppSettings settings, string refreshToken, CancellationToken ct)
    {
        // SaveTokens replaces the stored refresh token with the one the gateway returns.
        var (tokens, _) = await PostTokensAsync(settings, "/api/v1/auth/refresh", new { refresh_token = refreshToken }, ct);
        SaveTokens(tokens);
        return tokens.AccessToken;
    }

    private static async Task<(TokenPair tokens, JsonElement root)> PostTokensAsync(AppSettings settings, string path, object payload, CancellationToken ct)
    {
        var baseUrl = settings.GatewayUrl.Trim().TrimEnd('/');
        using var req = new HttpRequestMessage(HttpMethod.Post, baseUrl + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        req.Headers.TryAddWithoutValidation("X-Machine-Fingerprint", MachineFingerprint);

        using var resp = await Http.SendAsync(req, ct);
        // The body is read before the status check so that an error envelope can be mapped by
        // ParseError.
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw ParseError(resp.StatusCode, body);

        try
        {
            // A missing property raises KeyNotFoundException, a wrong value kind raises
            // InvalidOperationException, and malformed JSON raises JsonException. All three become
            // one localized message. Clone gives an element that does not depend on the parsed
            // document.
            var root = JsonDocument.Parse(body).RootElement;
            var access = root.GetProperty("access_token").GetString()!;
            var expiresIn = root.GetProperty("access_token_expires_in").GetInt32();
            var refresh = root.GetProperty("refresh_token").GetString()!;
            return (new TokenPair(access, expiresIn, refresh), root.Clone());
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or KeyNotFoundException)
        {
            throw new InvalidOperationException(Loc.T("Error_LicenseBadResponse"));
        }
    }

    /// <summary>Maps the gateway's known `error` codes to localized messages. Internal so non-license gateway calls
    /// can reuse the same handling; returns null for unknown codes or a body that is not a JSON error envelope.</summary>
    internal static LicenseException? ParseGatewayError(string body)
    {
        string? code = null;
        string? resetsAt = null;
        int? quota = null;
        try
        {
            // A body that is not JSON returns null. A JSON object without a string "error" leaves
            // code null, which also returns null.
            var doc = JsonDocument.Parse(body).RootElement;
            if (doc.ValueKind == JsonValueKind.Object && doc.TryGetProperty("error", out var errEl) && errEl.ValueKind == JsonValueKind.String)
            {
                code = errEl.GetString();
                if (doc.TryGetProperty("resets_at", out var r)) resetsAt = r.GetString();
                if (doc.TryGetProperty("quota", out var q) && q.ValueKind == JsonValueKind.Number) quota = q.GetInt32();
            }
        }
        catch (JsonException) { return null; }

        if (code is null) return null;
        // For example, {"error":"quota_exceeded","quota":50} formats the message with "50" and an
        // empty reset time. If quota is missing, "?" is shown instead.
        return code switch
        {
            "license_invalid" or "invalid_key" or "expired" or "suspended" => new LicenseException(code, Loc.T("Error_LicenseInvalid")),
            "max_activations" => new LicenseException(code, Loc.T("Error_LicenseInvalid")),
            "throttled" => new LicenseException(code, Loc.T("Error_RateLimited")),
            "invalid_token" or "invalid_refresh_token" => new LicenseException(code, Loc.T("Error_LicenseToken")),
            "quota_exceeded" => new LicenseException(code, string.Format(Loc.T("Error_QuotaExceeded"), quota?.ToString() ?? "?", resetsAt ?? "")),
            "license_service_unavailable" => new LicenseException(code, Loc.T("Error_LicenseUnavailable")),
            "product_mismatch" => new LicenseException(code, Loc.T("Error_LicenseProductMismatch")),
            "trial_expired" => new LicenseException(code, Loc.T("Error_TrialExpired")),
            "trial_quota_exceeded" => new LicenseException(code, Loc.T("Error_TrialDailyExceeded")),
            "invalid_signature" or "signature_expired" or "missing_signature" => new LicenseException(code, Loc.T("Error_ClientOutdated")),
            _ => null,
        };
    }

    /// <summary>
    /// An unmapped failure, such as a 502 with an HTML body, produces the code "http_502" and the
    /// generic message formatted with 502.
    /// </summary>
    private static LicenseException ParseError(System.Net.HttpStatusCode status, string body)
        => ParseGatewayError(body) is { } mapped ? mapped : new LicenseException($"http_{(int)status}", string.Format(Loc.T("Error_LicenseGeneric"), (int)status));

    /// <summary>
    /// Any read or parse failure yields an empty Store, so a corrupt file sends callers down the
    /// refresh-or-activate path.
    /// </summary>
    private static Store LoadStore()
    {
        try
        {
            if (File.Exists(StorePath))
                return JsonSerializer.Deserialize<Store>(File.ReadAllText(StorePath)) ?? new Store();
        }
        catch { }
        return new Store();
    }

    private static void SaveTokens(TokenPair tokens)
    {
        _accessToken = tokens.AccessToken;
        // Expiry is counted from the local clock when the response arrives. For example,
        // expires_in 3600 received at 10:00 UTC gives 11:00 UTC, which is then stored as Unix
        // seconds.
        _accessExpiresAtUtc = DateTime.UtcNow.AddSeconds(tokens.ExpiresIn);
        try
        {
            // Write failures are swallowed. The token still works from memory for this process,
            // but the next start has to authenticate again.
            Directory.CreateDirectory(Path.GetDirectoryName(StorePath)!);
            File.WriteAllText(StorePath, JsonSerializer.Serialize(new Store
            {
                refresh_token = tokens.RefreshToken,
                access_token = tokens.AccessToken,
                access_expires_at_unix = new DateTimeOffset(_accessExpiresAtUtc).ToUnixTimeSeconds(),
            }));
        }
        catch { }
    }

    private static string? Str(JsonElement root, string name)
        => root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    public sealed record ActivationResult(string? ExpiresAt, string? Product);
    private sealed record TokenPair(string AccessToken, int ExpiresIn, string RefreshToken);
    /// <summary>
    /// The snake_case property names are written as-is as the keys in the JSON file, because the
    /// serializer uses property names by default.
    /// </summary>
    private sealed class Store
    {
        public string? refresh_token { get; set; }
        public string? access_token { get; set; }
        public long access_expires_at_unix { get; set; }
    }
}
