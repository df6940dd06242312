/*
 * Sends authenticated JSON requests to the device server at AppConfig.ServerUrl. Each call obtains
 * a bearer token from SsoService, throwing "Sign in required." if none is available, builds the
 * request against the base URL, and fails on non-success status through EnsureSuccessStatusCode.
 * Responses are deserialized with the source-generated AppJsonContext, and a null result becomes
 * an InvalidOperationException. Only ListDevicesAsync retries, once, after a 401, handing the
 * rejected token back to SsoService to obtain another.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using BelvaDor.Models;

namespace BelvaDor.Services;

public sealed class ServerApiClient
{
    private readonly HttpClient _http;
    private readonly SsoService _sso;

    /// <summary>
    /// Requests time out after 15 seconds with the default client.
    /// </summary>
    public ServerApiClient(SsoService sso) : this(sso, new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
    {
    }

    /// <summary>
    /// Accepts an existing HttpClient, leaving its timeout and handler to the caller.
    /// </summary>
    internal ServerApiClient(SsoService sso, HttpClient http)
    {
        _sso = sso;
        _http = http;
    }

    /// <summary>
    /// Read on each request, so paths beginning with "/" join with a single slash and changes to
    /// AppConfig.ServerUrl apply to the next call.
    /// </summary>
    private string BaseUrl => AppConfig.ServerUrl.TrimEnd('/');

    private async Task<HttpRequestMessage> AuthedAsync(HttpMethod method, string path, CancellationToken ct)
    {
        var token = await _sso.GetValidAccessTokenAsync(ct)
            ?? throw new InvalidOperationException("Sign in required.");
        return Authed(method, path, token);
    }

    private HttpRequestMessage Authed(HttpMethod method, string path, string token)
    {
        var req = new HttpRequestMessage(method, BaseUrl + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return req;
    }

    public async Task<List<DeviceItem>> ListDevicesAsync(CancellationToken ct = default)
    {
        using var req = await AuthedAsync(HttpMethod.Get, "/v1/devices", ct);
        using var resp = await _http.SendAsync(req, ct);
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            // The token that was just rejected is passed to SsoService; a second 401 reaches
            // ReadDevicesAsync and throws there.
            var token = await _sso.GetValidAccessTokenAsync(req.Headers.Authorization!.Parameter, ct)
                ?? throw new InvalidOperationException("Sign in required.");
            using var retry = Authed(HttpMethod.Get, "/v1/devices", token);
            using var retryResp = await _http.SendAsync(retry, ct);
            return await ReadDevicesAsync(retryResp, ct);
        }

        return await ReadDevicesAsync(resp, ct);
    }

    private static async Task<List<DeviceItem>> ReadDevicesAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct);
        var payload = JsonSerializer.Deserialize(json, AppJsonContext.Default.DevicesResponse);
        // A missing body or null Devices throws, while an empty list is returned as is.
        return payload?.Devices ?? throw new InvalidOperationException(
            "The device server returned an invalid list.");
    }

    public async Task<ChallengeResponse> RequestChallengeAsync(CancellationToken ct = default)
    {
        using var req = await AuthedAsync(HttpMethod.Post, "/v1/devices/challenge", ct);
        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize(json, AppJsonContext.Default.ChallengeResponse)
            ?? throw new InvalidOperationException("Empty challenge response.");
    }

    public async Task<RegisterDeviceResponse> RegisterDeviceAsync(RegisterDeviceRequest payload,
        CancellationToken ct = default)
    {
        using var req = await AuthedAsync(HttpMethod.Post, "/v1/devices", ct);
        req.Content = new StringContent(
            JsonSerializer.Serialize(payload, AppJsonContext.Default.RegisterDeviceRequest),
            Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize(json, AppJsonContext.Default.RegisterDeviceResponse)
            ?? throw new InvalidOperationException("Empty register response.");
    }

    public async Task DeleteDeviceAsync(string id, CancellationToken ct = default)
    {
        // Escaping turns an id such as "a/b" into "a%2Fb", so it stays one path segment.
        using var req = await AuthedAsync(HttpMethod.Delete, "/v1/devices/" + Uri.EscapeDataString(id), ct);
        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
    }

    public async Task<SupportCodeResponse> CreateSupportCodeAsync(CancellationToken ct = default)
    {
        using var req = await AuthedAsync(HttpMethod.Post, "/v1/support/codes", ct);
        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize(json, AppJsonContext.Default.SupportCodeResponse)
            ?? throw new InvalidOperationException("Empty support code response.");
    }

    public async Task<RedeemSupportResponse> RedeemSupportCodeAsync(string code, CancellationToken ct = default)
    {
        // The code goes in a JSON body as RedeemSupportRequest rather than in the URL.
        using var req = await AuthedAsync(HttpMethod.Post, "/v1/support/redeem", ct);
        req.Content = new StringContent(
            JsonSerializer.Serialize(new RedeemSupportRequest(code), AppJsonContext.Default.RedeemSupportRequest),
            Encoding.UTF8, "application/json");
        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize(json, AppJsonContext.Default.RedeemSupportResponse)
            ?? throw new InvalidOperationException("Empty redeem response.");
    }
}
