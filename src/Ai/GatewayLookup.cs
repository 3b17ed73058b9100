/*
 * Opens the two streaming lookup channels to the gateway. Both build an AiClient with the
 * settings' gateway URL and the machine fingerprint, then read the reply through RawStreamAsync,
 * forwarding the text, sources and prompt-version callbacks. The licensed channel first fetches an
 * access token from LicenseService and posts to /api/v1/ai/lookup. The trial channel sends an
 * empty token plus fingerprint-signature headers and posts to /api/v1/trial/lookup.
 */
namespace Gardano.Ai;

/// <summary>Gateway 解读流：授权通道与试用通道。</summary>
public static class GatewayLookup
{
    /// <summary>授权通道：access token + gateway 地址，经 RawStreamAsync 读流。</summary>
    public static async Task<string> StreamAsync(
        AppSettings settings, object payload,
        Action<string>? onDelta = null,
        Action<IReadOnlyList<SourceRef>>? onSources = null,
        Action<string>? onPromptVersion = null,
        CancellationToken ct = default)
    {
        // The token is awaited before the client exists, so a failure fetching it stops the lookup
        // before any request is sent.
        var client = new AiClient(
            await LicenseService.GetAccessTokenAsync(settings, ct),
            settings.GatewayUrl, "", "/chat/completions", LicenseService.MachineFingerprint, null);
        return await client.RawStreamAsync("/api/v1/ai/lookup", payload, onDelta, onSources, onPromptVersion, ct);
    }

    /// <summary>未激活 trial 的解读流：公开 gateway 端点 + 指纹签名头。</summary>
    public static async Task<string> TrialStreamAsync(
        AppSettings settings, object payload,
        Action<string>? onDelta = null,
        Action<IReadOnlyList<SourceRef>>? onSources = null,
        Action<string>? onPromptVersion = null,
        CancellationToken ct = default)
    {
        var fp = LicenseService.MachineFingerprint;
        // The signature headers are computed once here, so their timestamp is the moment the
        // client is built.
        var client = new AiClient("", settings.GatewayUrl, "", "/chat/completions", fp,
            FingerprintSigner.Headers(fp, settings.ProductCode));
        return await client.RawStreamAsync("/api/v1/trial/lookup", payload, onDelta, onSources, onPromptVersion, ct);
    }
}
