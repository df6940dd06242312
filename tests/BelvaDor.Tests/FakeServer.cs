/*
 * Answers HTTP on a free loopback port, started at most once per test process on the first read of
 * Instance, for OAuth authorize and token, a mirror download, and bearer-protected API routes.
 * Each request is handled under a lock on the instance, so the token sets, codes and the Devices
 * and Requests lists change one request at a time. Authorize stores the PKCE challenge, DPoP key
 * thumbprint and redirect under a one-use code. Token redeems that code, or a refresh token, only
 * with a proof carrying the fixed nonce and a matching thumbprint. The access tokens it issues are
 * what the API routes accept, and registering a device first needs a nonce from the challenge
 * route.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Web;
using BelvaDor.Services;

namespace BelvaDor.Tests;

/// <summary>
/// The server and sign-in provider in the test, on the loopback port that AppConfig is pointed at
/// (BELVADOR_SERVER_URL, BELVADOR_SSO_URL and the mirror's BELVADOR_MIRROR_URL, set before the
/// program's types load). It checks PKCE, the DPoP key thumbprint and a server nonce, keeps devices
/// and support codes, and serves the mirror's latest package.
/// </summary>
internal sealed class FakeServer
{
    /// <summary>
    /// Binding to port 0 lets the system pick an unused port, which is released at once and then
    /// read by Url for every request.
    /// </summary>
    public static readonly int Port = FreePort();
    public static string Url => $"http://127.0.0.1:{Port}";
    private static readonly Lazy<FakeServer> Started = new(() => new FakeServer());
    public static FakeServer Instance => Started.Value;

    public const string Nonce = "server-nonce";
    public static readonly byte[] Package = Encoding.UTF8.GetBytes("release package");
    private readonly Dictionary<string, (string Challenge, string Jkt, string Redirect)> _codes = new();
    private readonly HashSet<string> _accessTokens = [];
    private readonly HashSet<string> _refreshTokens = [];
    private readonly HashSet<string> _challenges = [];
    private readonly Dictionary<string, string> _supportCodes = new();
    /// <summary>
    /// One counter for every generated id, so codes, tokens, nonces and device ids are unique
    /// across all prefixes.
    /// </summary>
    private int _next;

    public List<JsonObject> Devices { get; } = [];
    public List<string> Requests { get; } = [];

    private FakeServer()
    {
        var listener = new HttpListener();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var ctx = await listener.GetContextAsync();
                // The tests also read Requests and Devices, which are plain lists, so handling is
                // serialized on this instance.
                lock (this)
                    Handle(ctx);
            }
        });
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    /// <summary>
    /// Base64url without padding: '+' becomes '-', '/' becomes '_', and trailing '=' is dropped.
    /// </summary>
    private static string B64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Decodes one dot-separated JWT segment (0 header, 1 payload) by undoing base64url and padding
    /// to a multiple of four. For example, a 10-character segment is padded to (10+3)/4*4 = 12. No
    /// signature is checked.
    /// </summary>
    private static JsonNode Jwt(string token, int part) =>
        JsonNode.Parse(Convert.FromBase64String(token.Split('.')[part].Replace('-', '+').Replace('_', '/').PadRight((token.Split('.')[part].Length + 3) / 4 * 4, '=')))!;

    private string NewId(string prefix) => prefix + Interlocked.Increment(ref _next);

    private void Handle(HttpListenerContext ctx)
    {
        var request = ctx.Request;
        var path = request.Url!.AbsolutePath;
        Requests.Add(request.HttpMethod + " " + path);
        var body = new StreamReader(request.InputStream).ReadToEnd();
        // "Bearer " is seven characters, so auth[7..] is the token. Any other scheme leaves bearer
        // null and the API routes answer 401.
        var bearer = request.Headers["Authorization"] is { } auth && auth.StartsWith("Bearer ") ? auth[7..] : null;
        (int Status, JsonNode? Body) reply;
        if (path == "/oauth/authorize")
        {
            var q = request.QueryString;
            if (q["client_id"] != AppConfig.DesktopClientId || q["code_challenge_method"] != "S256")
            {
                reply = (400, new JsonObject { ["error"] = "invalid_request" });
            }
            else
            {
                var code = NewId("code-");
                _codes[code] = (q["code_challenge"]!, q["dpop_jkt"]!, q["redirect_uri"]!);
                // The redirect carries the new code and the escaped state. The response is closed
                // here because no JSON body follows.
                ctx.Response.Redirect($"{q["redirect_uri"]}?code={code}&state={Uri.EscapeDataString(q["state"]!)}");
                ctx.Response.Close();
                return;
            }
        }
        else if (path == "/updates/v1/apps/belvador/windows-x64/latest/download")
        {
            ctx.Response.AddHeader("Content-Disposition", "attachment; filename=\"belvador-0.1.5-windows-x64.zip\"");
            ctx.Response.OutputStream.Write(Package);
            ctx.Response.Close();
            return;
        }
        else if (path == "/oauth/token")
        {
            reply = Token(HttpUtility.ParseQueryString(body), request.Headers["DPoP"], ctx.Response);
        }
        else if (bearer is null || !_accessTokens.Contains(bearer))
        {
            reply = (401, new JsonObject { ["error"] = "invalid_token" });
        }
        else
        {
            reply = Api(request.HttpMethod, path, body);
        }
        ctx.Response.StatusCode = reply.Status;
        if (reply.Body is not null)
        {
            ctx.Response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(reply.Body.ToJsonString());
            ctx.Response.OutputStream.Write(bytes);
        }
        ctx.Response.Close();
    }

    private (int, JsonNode?) Token(System.Collections.Specialized.NameValueCollection form, string? proof, HttpListenerResponse response)
    {
        // A missing proof, or one whose payload nonce differs, gets use_dpop_nonce and the nonce
        // in a DPoP-Nonce header for the client to retry with.
        if (proof is null || (string?)Jwt(proof, 1)["nonce"] != Nonce)
        {
            response.AddHeader("DPoP-Nonce", Nonce);
            return (400, new JsonObject { ["error"] = "use_dpop_nonce" });
        }
        var jwk = Jwt(proof, 0)["jwk"]!;
        // The key's thumbprint is SHA-256 of its crv, kty, x and y members in that order without
        // spaces, base64url-encoded, to compare with the dpop_jkt stored at authorize.
        var jkt = B64Url(SHA256.HashData(Encoding.UTF8.GetBytes($$"""{"crv":"P-256","kty":"EC","x":"{{jwk["x"]}}","y":"{{jwk["y"]}}"}""")));
        var grant = form["grant_type"];
        // A code is removed on its first use, even when the later checks fail, so it never works
        // twice. Its thumbprint and redirect must match, and the base64url SHA-256 of the verifier
        // must equal the challenge. A refresh token is likewise spent as it is used.
        var valid = grant == "authorization_code"
            ? _codes.Remove(form["code"] ?? "", out var issued) && issued.Jkt == jkt && issued.Redirect == form["redirect_uri"] &&
              issued.Challenge == B64Url(SHA256.HashData(Encoding.ASCII.GetBytes(form["code_verifier"] ?? "")))
            : grant == "refresh_token" && _refreshTokens.Remove(form["refresh_token"] ?? "");
        if (!valid)
            return (400, new JsonObject { ["error"] = "invalid_grant" });
        // Access tokens are never removed, so earlier ones keep working after a refresh.
        var access = NewId("access-");
        var refresh = NewId("refresh-");
        _accessTokens.Add(access);
        _refreshTokens.Add(refresh);
        return (200, new JsonObject { ["access_token"] = access, ["refresh_token"] = refresh, ["expires_in"] = 3600, ["token_type"] = "DPoP" });
    }

    private (int, JsonNode?) Api(string method, string path, string body)
    {
        var json = body.Length > 0 ? JsonNode.Parse(body) : null;
        switch (method, path)
        {
            case ("GET", "/oauth/userinfo"):
                return (200, new JsonObject { ["sub"] = "user-1", ["name"] = "Ada Lovelace" });
            case ("GET", "/v1/devices"):
                // Deep clones are needed because a JsonNode can have only one parent; adding the
                // stored nodes would tie them to this reply.
                return (200, new JsonObject { ["devices"] = new JsonArray(Devices.Select(d => d.DeepClone()).ToArray()) });
            case ("POST", "/v1/devices/challenge"):
                var nonce = NewId("nonce-");
                _challenges.Add(nonce);
                return (200, new JsonObject { ["nonce"] = nonce, ["expiresAt"] = DateTime.UtcNow.AddMinutes(5).ToString("O") });
            case ("POST", "/v1/devices"):
                // Registration must spend a nonce issued by the challenge route and carry a
                // non-empty signature; the signature itself is not verified.
                if (!_challenges.Remove((string?)json!["nonce"] ?? "") || string.IsNullOrEmpty((string?)json["signature"]))
                    return (400, new JsonObject { ["error"] = "invalid_challenge" });
                var device = new JsonObject
                {
                    ["id"] = NewId("dev-"), ["name"] = json["name"]!.DeepClone(), ["kind"] = json["kind"]!.DeepClone(),
                    ["publicKey"] = json["publicKey"]!.DeepClone(), ["online"] = false,
                };
                Devices.Add(device);
                return (200, new JsonObject { ["device"] = device.DeepClone(), ["deviceToken"] = "device-token", ["rosterKey"] = "roster-key", ["rosterKeyId"] = "rk-1" });
            case ("DELETE", _) when path.StartsWith("/v1/devices/"):
                // The id is the path after "/v1/devices/". The route answers 204 when some device
                // had that id, and 404 otherwise.
                return Devices.RemoveAll(d => (string?)d["id"] == path["/v1/devices/".Length..]) > 0 ? (204, null) : (404, new JsonObject { ["error"] = "not_found" });
            case ("POST", "/v1/support/codes"):
                // Twelve digits from two six-digit draws, each zero-padded: draws of 42 and 7 give
                // "000042000007".
                var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6") + RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
                _supportCodes[code] = NewId("session-");
                return (200, new JsonObject { ["code"] = code, ["session"] = _supportCodes[code], ["expiresAt"] = DateTime.UtcNow.AddMinutes(5).ToString("O") });
            case ("POST", "/v1/support/redeem"):
                // Redeeming looks the code up without removing it, so the same code can be
                // redeemed again.
                return _supportCodes.TryGetValue((string?)json!["code"] ?? "", out var session)
                    ? (200, new JsonObject { ["session"] = session, ["hostConn"] = "127.0.0.1", ["hostName"] = "Ada Lovelace" })
                    : (404, new JsonObject { ["error"] = "not_found" });
            default:
                return (404, new JsonObject { ["error"] = "not_found" });
        }
    }
}
