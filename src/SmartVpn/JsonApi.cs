/*
 * The JSON-over-HTTP call both API clients make: one request with an optional body and bearer
 * token; a non-success answer is handed to the caller's error mapping with its status code and
 * the server's error body ({"error": {"code", "message", "devices"}}).
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace SmartVpn;

internal sealed class JsonApi(string baseUrl, Func<int, ApiError, Exception> error)
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(baseUrl.TrimEnd('/') + "/"),
        Timeout = TimeSpan.FromSeconds(20),
    };

    public string? Token { get; set; }

    public async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(method, path);
        if (body != null) req.Content = JsonContent.Create(body, options: Json);
        if (Token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        using var res = await _http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);
        if (!res.IsSuccessStatusCode)
        {
            ApiError? err = null;
            try { err = JsonSerializer.Deserialize<ApiErrorBody>(text, Json)?.Error; } catch (JsonException) { }
            throw error((int)res.StatusCode, err ?? new ApiError { Message = $"HTTP {(int)res.StatusCode} {res.ReasonPhrase}" });
        }
        return JsonSerializer.Deserialize<T>(text, Json)!;
    }
}

internal sealed class ApiErrorBody
{
    public ApiError? Error { get; set; }
}

internal sealed class ApiError
{
    public string Code { get; set; } = "";
    public string Message { get; set; } = "";
    public List<CustomerDevice>? Devices { get; set; }
}
