/*
 * Sends chat-style JSON requests over one shared HttpClient and returns the model's text, read
 * either as a server-sent event stream or as a single JSON body. The static constructor builds
 * that client with a connect callback that tries IPv4 addresses before IPv6, and a separate
 * background loop can ping a health endpoint every minute through the same client. Each instance
 * holds the key, base address, model and optional headers. ChatStreamAsync builds a two-message
 * payload and passes it to RawStreamAsync, which attaches headers, sends the request, reports the
 * prompt-version header, turns failed responses into exceptions and then chooses the streamed or
 * whole-body reader. Text pieces reach the caller through onDelta while the full text is
 * accumulated and returned.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gardano.Ai;

public class AiClient
{
    /// <summary>
    /// Static and shared by every instance and by the keep-alive loop, so connections pooled by a
    /// ping can be reused by the next real request to the same host.
    /// </summary>
    private static readonly HttpClient Http;
    private readonly string _apiKey;
    private readonly string _baseUrl;
    private readonly string _model;
    private readonly string _chatPath;
    /// <summary>
    /// Sent as a header only when non-empty, in the same way as _apiKey.
    /// </summary>
    private readonly string? _fingerprint;
    private readonly IReadOnlyDictionary<string, string>? _extraHeaders;

    // 网关冷启动兜底：应用运行期间每 60s 轻量打一次 GET /healthz，让真正的查词命中保活态。
    // 失败静默——不影响正常使用；单次请求 8s 超时，不阻塞查词。
    // 打到调用方传入的基址：保活跟着真正用来查词的基址走。
    private static readonly object KeepAliveLock = new();

    /// <summary>
    /// Source for the most recently started keep-alive loop; it is replaced only under
    /// KeepAliveLock, so after each call only the newest loop is left uncancelled.
    /// </summary>
    private static CancellationTokenSource? _keepAliveCts;

    /// <summary>
    /// A null or blank base returns before the lock and leaves any running loop untouched; a new
    /// base cancels the previous loop and starts one for the new URL.
    /// </summary>
    public static void StartKeepAlive(string? baseUrl)
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return;
        }

        lock (KeepAliveLock)
        {
            _keepAliveCts?.Cancel();
            _keepAliveCts?.Dispose();
            var cts = _keepAliveCts = new CancellationTokenSource();
            var url = baseUrl.Trim().TrimEnd('/') + "/healthz";
            // The task is not awaited; its own catch blocks absorb ping failures so nothing
            // surfaces to the caller.
            _ = Task.Run(async () =>
            {
                using var timer = new PeriodicTimer(TimeSpan.FromSeconds(60));
                // The first ping is sent immediately; only later rounds wait for the 60-second
                // tick.
                var first = true;
                while (!cts.IsCancellationRequested)
                {
                    if (!first)
                    {
                        try
                        {
                            // Cancelling the loop's source while it waits throws
                            // OperationCanceledException, which ends the loop.
                            await timer.WaitForNextTickAsync(cts.Token).ConfigureAwait(false);
                        }
                        catch (OperationCanceledException)
                        {
                            return;
                        }
                    }

                    first = false;
                    try
                    {
                        using var req = new HttpRequestMessage(HttpMethod.Get, url);
                        // Linked to the loop's token, so either cancellation or the 8-second limit
                        // aborts this ping; the response is disposed without being read.
                        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cts.Token);
                        timeout.CancelAfter(TimeSpan.FromSeconds(8));
                        using var resp = await Http.SendAsync(req, timeout.Token).ConfigureAwait(false);
                    }
                    catch
                    {
                        // 静默：保活失败不影响使用，下一轮 60s 后再试。
                    }
                }
            });
        }
    }

    /// <summary>
    /// Runs once before the type is first used, so all instances and the keep-alive loop share this
    /// handler configuration.
    /// </summary>
    static AiClient()
    {
        // IPv4 优先建连（根因），而非「半死状态下的一条死路等 30s 或超时重试一次」。
        //
        // 背景（源于生产 issue #94）：部分 Windows 机器的 .NET 解析目标名时把 AAAA 排在 A 前面，
        // 于是走 IPv6 出口连接，而该路径丢包。正确修复是建连阶段就偏好 IPv4：
        //   - ConnectCallback：逐个地址建连，IPv4 全部失败才回退 IPv6（单地址 5s 超时，整体建连上限 12s）。
        Http = new HttpClient(new SocketsHttpHandler
        {
            ConnectCallback = ConnectPreferIpv4Async,
            ConnectTimeout = TimeSpan.FromSeconds(12),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(30),
        })
        {
            // Overall request limit of 60 seconds, well above the 12-second connect limit.
            Timeout = TimeSpan.FromSeconds(60),
        };
    }

    /// <summary>
    /// Resolves the host, or uses it directly when it is a literal IP, tries each address in turn
    /// with a 5-second limit, and returns a stream for the first socket that connects; if none
    /// connects it rethrows the last failure.
    /// </summary>
    private static async ValueTask<Stream> ConnectPreferIpv4Async(SocketsHttpConnectionContext context,
        CancellationToken cancellationToken)
    {
        var host = context.DnsEndPoint.Host;
        var port = context.DnsEndPoint.Port;
        IPAddress[] addresses;
        if (IPAddress.TryParse(host, out var literal))
        {
            addresses = [literal];
        }
        else
        {
            addresses = await Dns.GetHostAddressesAsync(host, cancellationToken);
        }

        // Ordering by a bool puts true (IPv4) first, and the sort is stable, so DNS order is kept
        // within each family. Example: [v6a, v4a, v6b, v4b] becomes [v4a, v4b, v6a, v6b].
        var orderedAddresses = addresses
            .OrderByDescending(a => a.AddressFamily == AddressFamily.InterNetwork)
            .ToArray();

        Exception? lastError = null;
        foreach (var address in orderedAddresses)
        {
            var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true,
            };
            try
            {
                // The per-address limit is linked to the handler's token, so the 12-second
                // ConnectTimeout still caps the whole loop. Example: with three unreachable IPv4
                // addresses, the first two use 10 seconds and the third is cut off at second 12.
                using var perAddress = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                perAddress.CancelAfter(TimeSpan.FromSeconds(5));
                await socket.ConnectAsync(new IPEndPoint(address, port), perAddress.Token);
                // ownsSocket means disposing the stream closes the socket; on failure the catch
                // disposes the socket instead.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch (Exception ex)
            {
                lastError = ex;
                socket.Dispose();
            }
        }

        // An empty address list leaves lastError null, so a HostUnreachable SocketException is
        // thrown instead.
        throw lastError ?? new SocketException((int)SocketError.HostUnreachable);
    }

    public AiClient(string apiKey, string baseUrl, string model,
                    string chatPath = "/chat/completions", string? fingerprint = null,
                    IReadOnlyDictionary<string, string>? extraHeaders = null)
    {
        _apiKey = apiKey;
        // Trailing slashes are removed so that _baseUrl + path has a single slash when path starts
        // with "/".
        _baseUrl = baseUrl.TrimEnd('/');
        _model = model;
        _chatPath = chatPath;
        _fingerprint = fingerprint;
        _extraHeaders = extraHeaders;
    }

    /// <summary>
    /// Sends a fixed payload of one system and one user message with temperature 0.3 and streaming
    /// on, and returns the concatenated reply text.
    /// </summary>
    public async Task<string> ChatStreamAsync(string systemPrompt, string userText,
                                              Action<string>? onDelta = null, CancellationToken ct = default)
    {
        var payload = new
        {
            model = _model,
            messages = new object[]
            {
                new { role = "system", content = systemPrompt },
                new { role = "user", content = userText },
            },
            temperature = 0.3,
            stream = true,
        };
        return await RawStreamAsync(_chatPath, payload, onDelta, ct: ct);
    }

    // 同一套传输（鉴权 / 指纹头 / SSE 解析）——查词补 words·sources 请求体同样走这条线。
    // 查词传 onSources（#92）：服务端在首个 token 之前下发的来源卡放在 `data:` 的专用字段
    // `gardano_sources` 里，正文 delta 不带该字段，所以不影响现有拼接与 [DONE]。
    public async Task<string> RawStreamAsync(string path, object payload,
                                             Action<string>? onDelta = null,
                                             Action<IReadOnlyList<SourceRef>>? onSources = null,
                                             // 网关经响应头 `X-Gardano-Prompt-Version` 下发的 prompt 指纹（issue #90-A）。
                                             Action<string>? onPromptVersion = null,
                                             CancellationToken ct = default)
    {
        // The payload is serialised with System.Text.Json defaults, so anonymous-object property
        // names are sent exactly as written.
        using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
        };
        if (!string.IsNullOrEmpty(_apiKey))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _apiKey);
        }

        if (!string.IsNullOrEmpty(_fingerprint))
        {
            // 机器指纹；TryAddWithoutValidation 跳过标头格式校验。
            request.Headers.TryAddWithoutValidation("X-Machine-Fingerprint", _fingerprint);
        }

        // 额外请求标头透传。
        if (_extraHeaders != null)
        {
            foreach (var (name, value) in _extraHeaders)
            {
                request.Headers.TryAddWithoutValidation(name, value);
            }
        }

        // ResponseHeadersRead returns as soon as headers arrive, so the event stream can be read
        // while it is still being sent.
        using var resp = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        // 网关经 X-Gardano-Prompt-Version 响应头下发本次所用 prompt 模板指纹（issue #90-A）。
        if (onPromptVersion != null && resp.Headers.TryGetValues("X-Gardano-Prompt-Version", out var promptVersions))
        {
            var promptVersion = promptVersions.FirstOrDefault();
            if (!string.IsNullOrEmpty(promptVersion))
            {
                onPromptVersion(promptVersion);
            }
        }

        if (!resp.IsSuccessStatusCode)
        {
            throw await ErrorForAsync(resp, ct);
        }

        // The branch is chosen by media type: an event stream is read line by line, and anything
        // else, including a missing content type, is read as one JSON body.
        if ((resp.Content.Headers.ContentType?.MediaType ?? "").Contains("text/event-stream"))
        {
            return await ReadSseAsync(resp, onDelta, onSources, ct);
        }

        // 非流式兜底
        return await ReadWholeAsync(resp, onDelta, ct);
    }

    /// <summary>从 HTTP 错误响应解析异常（#94）：网关的结构化错误（body = `{ error: { message, … } }`）
    /// 显示服务端自己的 message；`error` 为字符串时先交给网关错误解析，否则追加状态码回退；
    /// 非 JSON body 截取前 200 字符并附状态码。</summary>
    private static async Task<Exception> ErrorForAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        // Returns the exception for the caller to throw. A string error goes to
        // LicenseService.ParseGatewayError first, and if that returns null the text is reported
        // with the status code. An object error reports its message. Any other body, including
        // non-JSON, reports the status and a snippet. Example: a 502 HTML page becomes "502" plus
        // its first 200 characters.
        var body = await resp.Content.ReadAsStringAsync(ct);
        try
        {
            var root = JsonDocument.Parse(body).RootElement;
            if (root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("error", out var err))
            {
                if (err.ValueKind == JsonValueKind.String)
                {
                    // error 是字符串 → flat-fallback `{"error": "..."}`，不是网关的结构化
                    // 错误事件（结构化体是 `error` 对象）。回退追加状态码（issue #94-8）。
                    return (Exception?)LicenseService.ParseGatewayError(body)
                           ?? new InvalidOperationException($"AI 服务错误：{err.GetString()}（{(int)resp.StatusCode}）");
                }

                if (err.ValueKind == JsonValueKind.Object && err.TryGetProperty("message", out var msg))
                {
                    // 结构化网关事件：用服务端 message。
                    return new InvalidOperationException($"AI 服务请求失败（{(int)resp.StatusCode}）：{msg.GetString()}");
                }
            }
        }
        catch (JsonException)
        {
            // 非 JSON（HTML/纯文本）走下面的回退
        }

        // The cut counts UTF-16 characters, not bytes.
        var snippet = body.Length > 200 ? body[..200] : body;
        return new InvalidOperationException($"AI 服务请求失败（{(int)resp.StatusCode}）：{snippet}");
    }

    /// <summary>
    /// Skips blank lines and every line not starting with "data:", and stops at "[DONE]" or at the
    /// end of the stream.
    /// </summary>
    private static async Task<string> ReadSseAsync(HttpResponseMessage resp, Action<string>? onDelta,
                                                   Action<IReadOnlyList<SourceRef>>? onSources,
                                                   CancellationToken ct)
    {
        var sb = new StringBuilder();
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);
        string? line;
        while ((line = await reader.ReadLineAsync(ct)) != null)
        {
            if (line.Length == 0 || !line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }

            // Example: "data: {...}" becomes "{...}"; Trim handles the optional space after the
            // colon.
            var data = line[5..].Trim();
            if (data == "[DONE]")
            {
                break;
            }

            // #92：来源卡事件（服务端于首个 token 之前发出，专用字段 gardano_sources）。
            if (onSources != null)
            {
                // Checked only when onSources is given; an event with no usable rows falls through
                // to ReadDelta, which returns null for it because it has no choices.
                var sources = ReadSources(data);
                if (sources is { Count: > 0 })
                {
                    onSources(sources);
                    continue;
                }
            }

            // Malformed JSON and chunks without delta content give null or empty and are skipped.
            var delta = ReadDelta(data);
            if (!string.IsNullOrEmpty(delta))
            {
                sb.Append(delta);
                onDelta?.Invoke(delta);
            }
        }

        return sb.ToString();
    }

    /// <summary>解析查词流的来源卡事件（#92）：`data` 是 `{"gardano_sources":[{i,title,url,source?,published?,image?},…]}`。
    /// 非该事件 → null。</summary>
    internal static IReadOnlyList<SourceRef>? ReadSources(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("gardano_sources", out var arr)
                || arr.ValueKind != JsonValueKind.Array)
            {
                return null;
            }

            var list = new List<SourceRef>();
            foreach (var row in arr.EnumerateArray())
            {
                var url = Str(row, "url");
                if (url.Length == 0)
                {
                    continue;
                }

                var idx = row.TryGetProperty("i", out var iv) && iv.TryGetInt32(out var i) ? i : list.Count + 1;
                list.Add(new SourceRef(idx, Str(row, "title"), url, Str(row, "source"),
                    Str(row, "published"), Str(row, "image")));
            }

            list.Sort((a, b) => a.Index.CompareTo(b.Index));
            return list;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// A missing or non-string property yields ""; string values are trimmed.
    /// </summary>
    private static string Str(JsonElement row, string name) =>
        row.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? (v.GetString() ?? "").Trim()
            : "";

    /// <summary>
    /// The whole reply is delivered to onDelta as one piece, and an unparseable body returns "".
    /// </summary>
    private static async Task<string> ReadWholeAsync(HttpResponseMessage resp, Action<string>? onDelta,
                                                     CancellationToken ct)
    {
        var json = await resp.Content.ReadAsStringAsync(ct);
        var text = ReadMessage(json);
        if (!string.IsNullOrEmpty(text))
        {
            onDelta?.Invoke(text);
        }

        return text ?? "";
    }

    /// <summary>解析 SSE data 块里的增量文本。</summary>
    private static string? ReadDelta(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("choices", out var choices) || choices.GetArrayLength() == 0)
            {
                return null;
            }

            if (!choices[0].TryGetProperty("delta", out var delta))
            {
                return null;
            }

            return delta.TryGetProperty("content", out var c) ? c.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>解析非流式整包响应里的 content。</summary>
    private static string? ReadMessage(string json)
    {
        try
        {
            // The attributes map exact lowercase names, and all other response fields are ignored.
            var parsed = JsonSerializer.Deserialize<ChatResponse>(json);
            var choices = parsed?.Choices;
            return choices is { Count: > 0 } ? choices[0].Message?.Content : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed class ChatResponse
    {
        [JsonPropertyName("choices")]
        public List<Choice>? Choices { get; set; }
    }

    private sealed class Choice
    {
        [JsonPropertyName("message")]
        public Message? Message { get; set; }
    }

    private sealed class Message
    {
        [JsonPropertyName("content")]
        public string? Content { get; set; }
    }
}
