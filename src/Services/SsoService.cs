/*
 * Signs a desktop user in through the system browser and keeps a persisted, sender-constrained
 * token session usable. SignInAsync builds PKCE and state values, opens the authorize URL, waits
 * on a loopback HttpListener for the matching callback, exchanges the code through
 * PostTokenWithDpopAsync, reads the user profile and persists the session.
 * GetValidAccessTokenAsync later returns the stored access token, re-reading the shared session
 * file and refreshing through the same DPoP-signed token POST when it is stale. Several app
 * instances can share one directory, so session writes run under an exclusive lock file and go
 * through an atomic rename, while the in-memory session is a volatile snapshot read without the
 * lock on the fast path.
 */
using BelvaDor.Models;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelvaDor.Services;

/// <summary>
/// Authorization Code + PKCE against Moon SSO, with the loopback redirect
/// pattern native apps use: open the system browser, catch the code on a
/// 127.0.0.1 listener, exchange it server-side. Redirect URIs are exact, so
/// the port is fresh per attempt (port 0 → OS-assigned).
/// </summary>
public sealed class SsoService
{
    private static string SsoServer => AppConfig.SsoIssuer;
    private const string ClientId = AppConfig.DesktopClientId;
    private const string RemoteResource = AppConfig.SsoResource;

    private readonly HttpClient _http;
    private readonly string _sessionPath;
    /// <summary>
    /// Only an exclusive open handle on this file acts as the cross-process lock; no code here
    /// writes content to it.
    /// </summary>
    private readonly string _sessionLockPath;
    // Sender-constrained tokens: every token POST carries a DPoP proof signed
    // with this key; CreatePkce's SHA-256 pattern gives the base64url JWK thumbprint
    // published as the authorize request's dpop_jkt.
    private readonly ECDsa _dpopKey;
    /// <summary>
    /// Volatile so the unlocked fast path sees the latest assigned session; code needing a
    /// consistent view copies it into a local once.
    /// </summary>
    private volatile SsoSession? _session;

    /// <summary>
    /// Raised after sign-in, sign-out and forced expiry; a successful renewal only swaps the
    /// session and does not raise it.
    /// </summary>
    public event Action? SessionChanged;

    public SsoSession? CurrentSession => _session;
    public bool IsSignedIn => _session is not null;
    /// <summary>
    /// Set to true only by a forced sign-out; sign-in and explicit sign-out reset it to false.
    /// </summary>
    public bool SessionExpired { get; private set; }

    /// <summary>
    /// The 40-second client timeout bounds each HTTP call, and RunSignInStepAsync reports hitting
    /// it as a timeout.
    /// </summary>
    public SsoService() : this(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaDor"),
        new HttpClient { Timeout = TimeSpan.FromSeconds(40) })
    {
    }

    /// <summary>
    /// Order matters: the directory must exist before the key file can be written, and the saved
    /// session loads last, leaving the service signed out if the file is missing, malformed or
    /// unreadable.
    /// </summary>
    internal SsoService(string dir, HttpClient http)
    {
        _http = http;
        Directory.CreateDirectory(dir);
        _sessionPath = Path.Combine(dir, "sso-session.json");
        _sessionLockPath = Path.Combine(dir, "sso-session.lock");
        _dpopKey = LoadOrCreateDpopKey(Path.Combine(dir, "dpop-p256.key"));
        LoadSaved();
    }

    // Persisted alongside sso-session.json so the refresh token stays bound to one
    // key across restarts. A corrupt/foreign-format key file is regenerated; the
    // worst case is one forced re-login.
    private static ECDsa LoadOrCreateDpopKey(string path)
    {
        // Any failure while reading or importing falls through to generating a new key, which no
        // longer matches tokens bound to the old one.
        try
        {
            if (File.Exists(path))
            {
                var der = File.ReadAllBytes(path);
                var imported = ECDsa.Create();
                imported.ImportPkcs8PrivateKey(der, out _);
                return imported;
            }
        }
        catch
        {
        }

        var fresh = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // If the write fails the fresh key is still used, but only for this process; the next
        // start generates another.
        try
        {
            File.WriteAllBytes(path, fresh.ExportPkcs8PrivateKey());
        }
        catch
        {
        }

        return fresh;
    }

    public static (string Verifier, string Challenge) CreatePkce()
    {
        // 32 random bytes encode to a 43-character verifier; the challenge is the base64url
        // SHA-256 of its ASCII bytes, matching code_challenge_method=S256 in the authorize URL.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return (verifier, challenge);
    }

    /// <summary>
    /// Example: bytes FB FF give standard Base64 "+/8=", which becomes "-_8" after trimming padding
    /// and swapping the two URL-unsafe characters.
    /// </summary>
    public static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>RFC 7638 JWK thumbprint of the desktop DPoP key — the authorize dpop_jkt.</summary>
    public string ComputeDpopThumbprint()
    {
        // Only the public point is used. The members stay in this order with no whitespace,
        // because the hash covers these exact bytes and a thumbprint is comparable only in this
        // canonical form.
        var q = _dpopKey.ExportParameters(false).Q;
        var (x, y) = (Base64Url(q.X!), Base64Url(q.Y!));
        var json = $$"""{"crv":"P-256","kty":"EC","x":"{{x}}","y":"{{y}}"}""";
        return Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
    }

    private string CreateDpopProof(string htm, string htu, string? nonce = null)
    {
        // Each proof carries the public half of the same key whose thumbprint
        // ComputeDpopThumbprint returns.
        var q = _dpopKey.ExportParameters(false).Q;
        var x = Base64Url(q.X!);
        var y = Base64Url(q.Y!);
        var header = $$$"""{"typ":"dpop+jwt","alg":"ES256","jwk":{"kty":"EC","crv":"P-256","x":"{{{x}}}","y":"{{{y}}}"}}""";
        // A fresh random jti and the current iat make every proof distinct, so the retry in
        // PostTokenWithDpopAsync never reuses one.
        var jti = Base64Url(RandomNumberGenerator.GetBytes(16));
        var iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The nonce claim appears only when replaying a server-issued nonce; a first attempt has
        // none.
        var nonceClaim = string.IsNullOrEmpty(nonce) ? "" : ",\"nonce\":\"" + nonce + "\"";
        var payload = $"{{\"jti\":\"{jti}\",\"htm\":\"{htm}\",\"htu\":\"{htu}\",\"iat\":{iat}{nonceClaim}}}";
        var signingInput = Base64Url(Encoding.UTF8.GetBytes(header)) + "." + Base64Url(Encoding.UTF8.GetBytes(payload));
        // Fixed-field format yields the raw 64-byte r||s concatenation that ES256 JWS signatures
        // use.
        var sig = _dpopKey.SignData(Encoding.ASCII.GetBytes(signingInput), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return signingInput + "." + Base64Url(sig);
    }

    // One token POST with RFC 9449 nonce handling.
    private async Task<HttpResponseMessage> PostTokenWithDpopAsync(Dictionary<string, string> form, CancellationToken ct)
    {
        var tokenUrl = $"{SsoServer}/oauth/token";
        string? nonce = null;
        // At most two sends: a first 400 carrying a non-empty DPoP-Nonce header is retried once
        // with a proof that includes it; any other response, including a second 400, goes back to
        // the caller unchanged.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, tokenUrl);
            // Request and content are rebuilt each attempt because an HttpRequestMessage cannot be
            // sent twice.
            req.Content = new FormUrlEncodedContent(form);
            req.Headers.Add("DPoP", CreateDpopProof("POST", tokenUrl, nonce));
            // Owned by the caller once returned; each caller disposes it (using).
            var resp = await _http.SendAsync(req, ct);
            if (resp.StatusCode == HttpStatusCode.BadRequest &&
                resp.Headers.TryGetValues("DPoP-Nonce", out var nonceHeaders) &&
                nonceHeaders.FirstOrDefault() is { Length: > 0 } fresh && attempt == 0)
            {
                nonce = fresh;
                // The discarded 400 is disposed here because the caller never receives it.
                resp.Dispose();
                continue;
            }

            return resp;
        }

        throw new InvalidOperationException("DPoP nonce negotiation failed.");
    }

    public Task<SsoSession> SignInAsync(CancellationToken ct = default, Action<string>? reportProgress = null) =>
        SignInAsync(
            url =>
            {
                // The shell opens the URL in the default browser; any returned Process is disposed
                // at once since nothing waits on it.
                using var _ = Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            },
            ct,
            reportProgress);

    internal async Task<SsoSession> SignInAsync(
        Action<string> openBrowser,
        CancellationToken ct,
        Action<string>? reportProgress = null)
    {
        // The verifier stays local until the token request; only the challenge travels in the
        // browser URL.
        var (verifier, challenge) = CreatePkce();
        // Random state ties the callback to this attempt.
        var state = Base64Url(RandomNumberGenerator.GetBytes(16));
        var dpopJkt = ComputeDpopThumbprint();

        using var listener = new HttpListener();
        var port = PickFreePort();
        // The same port appears in the listener prefix and redirect_uri, and the code exchange
        // repeats redirectUri exactly.
        var redirectUri = $"http://127.0.0.1:{port}/callback";
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();

        var authorize = $"{SsoServer}/oauth/authorize" +
            $"?response_type=code" +
            $"&client_id={Uri.EscapeDataString(ClientId)}&redirect_uri={Uri.EscapeDataString(redirectUri)}" +
            $"&scope={Uri.EscapeDataString(AppConfig.SsoScope)}" +
            $"&resource={Uri.EscapeDataString(RemoteResource)}" +
            $"&code_challenge={Uri.EscapeDataString(challenge)}&code_challenge_method=S256" +
            $"&dpop_jkt={Uri.EscapeDataString(dpopJkt)}&state={Uri.EscapeDataString(state)}";
        openBrowser(authorize);

        HttpListenerContext ctx;
        while (true)
        {
            // WaitAsync lets cancellation end the wait; the using on the listener then disposes
            // it.
            ctx = await listener.GetContextAsync().WaitAsync(ct);
            // Stray requests, such as a favicon fetch or a callback with a different state, get a
            // 400 page and do not end sign-in.
            if (ctx.Request.HttpMethod == "GET" &&
                ctx.Request.Url?.AbsolutePath == "/callback" &&
                ctx.Request.QueryString["state"] == state)
                break;
            await ReplyToBrowserAsync(ctx.Response, HttpStatusCode.BadRequest,
                "Invalid BelvaDor callback", "");
        }

        SsoSession session;
        try
        {
            var query = ctx.Request.QueryString;
            // A server error is checked before the code so its description reaches both the
            // browser page and the caller.
            if (!string.IsNullOrEmpty(query["error"]))
                throw new InvalidOperationException($"SSO returned error: {query["error"]} ({query["error_description"]})");
            var code = query["code"];
            if (string.IsNullOrEmpty(code))
                throw new InvalidOperationException("The Moon SSO callback did not contain an authorization code.");

            reportProgress?.Invoke(OnboardingText.For(
                "Browser authorized. Exchanging the sign-in code…",
                "浏览器已授权，正在换取登录令牌…"));
            // Sender-constrained (RFC 9449): the proof binds this code exchange to the
            // authorize request's dpop_jkt; only keyless /oauth/userinfo stays unbound.
            var form = new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["client_id"] = ClientId,
                ["code"] = code,
                ["redirect_uri"] = redirectUri,
                ["code_verifier"] = verifier,
                ["resource"] = RemoteResource
            };
            var tok = await RunSignInStepAsync(async () =>
            {
                using var tokenResp = await PostTokenWithDpopAsync(form, ct);
                tokenResp.EnsureSuccessStatusCode();
                return JsonSerializer.Deserialize(await tokenResp.Content.ReadAsStringAsync(ct), AppJsonContext.Default.TokenResponse);
            }, OnboardingText.For("exchanging the sign-in code", "换取登录令牌"), ct);
            // A zero or negative lifetime is rejected because RefreshAt would then give an expiry
            // at or before now.
            if (tok is null || string.IsNullOrEmpty(tok.AccessToken) || tok.ExpiresIn <= 0)
                throw new InvalidOperationException("Moon SSO returned an invalid token response.");

            reportProgress?.Invoke(OnboardingText.For(
                "Reading your Moon account…",
                "正在读取 Moon 账号资料…"));
            var (sub, name) = await RunSignInStepAsync(
                () => FetchSignInUserInfoAsync(tok.AccessToken, ct),
                OnboardingText.For("reading the Moon account profile", "读取账号资料"),
                ct);
            // The refresh token may be null; GetValidAccessTokenAsync then signs out at the first
            // expiry instead of renewing.
            session = new SsoSession(tok.AccessToken, tok.RefreshToken, RefreshAt(tok.ExpiresIn), sub, name);
            // A refresh from another window may be writing the session; persist under
            // the shared lock so the two writes do not interleave.
            using (await LockSessionAsync(ct))
            {
                // Persisting before assigning _session means a failed write leaves memory
                // unchanged and lands in the catch below.
                Persist(session);
                SessionExpired = false;
                _session = session;
            }
        }
        catch (Exception ex)
        {
            // The browser tab gets a 502 page with the exception message before the exception is
            // rethrown, so the tab is always answered.
            await ReplyToBrowserAsync(ctx.Response, HttpStatusCode.BadGateway,
                OnboardingText.For("BelvaDor sign-in failed", "BelvaDor 登录未完成"), ex.Message);
            throw;
        }

        // Raised after the lock is released and before the success page is sent.
        SessionChanged?.Invoke();
        await ReplyToBrowserAsync(ctx.Response, HttpStatusCode.OK,
            OnboardingText.For("Signed in to BelvaDor", "已登录 BelvaDor"),
            OnboardingText.For("Return to the app to continue.", "请返回应用继续操作。"));
        return session;
    }

    private async Task<(string Sub, string Name)> FetchSignInUserInfoAsync(string accessToken, CancellationToken ct)
    {
        return await FetchUserInfoAsync(accessToken, ct);
    }

    /// <summary>
    /// Only cancellation the caller did not request becomes a TimeoutException; caller cancellation
    /// and exceptions other than HttpRequestException pass through unchanged.
    /// </summary>
    private static async Task<T> RunSignInStepAsync<T>(
        Func<Task<T>> request,
        string step,
        CancellationToken ct)
    {
        try
        {
            return await request();
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException(
                OnboardingText.For(
                    $"Moon SSO timed out while {step}. Try signing in again.",
                    $"Moon SSO 在{step}时超时，请重试登录。"),
                ex);
        }
        catch (HttpRequestException ex)
        {
            throw new HttpRequestException(
                OnboardingText.For(
                    $"Could not reach Moon SSO while {step}. {ex.Message}",
                    $"在{step}时未能连接 Moon SSO。{ex.Message}"),
                ex);
        }
    }

    private static async Task ReplyToBrowserAsync(
        HttpListenerResponse response, HttpStatusCode status, string heading, string detail)
    {
        // Tab closed or slow network: still release the listener.
        using var replyTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            // Heading and detail are HTML-encoded because detail can carry exception messages
            // built from callback query values.
            var body = $"<!doctype html><meta charset=\"utf-8\"><body style='font-family:sans-serif;padding:2rem'>" +
                       $"<h2>{WebUtility.HtmlEncode(heading)}</h2>" +
                       $"<p>{WebUtility.HtmlEncode(detail)}</p></body>";
            var bodyBytes = Encoding.UTF8.GetBytes(body);
            response.StatusCode = (int)status;
            response.Headers["Cache-Control"] = "no-store";
            response.Headers["Referrer-Policy"] = "no-referrer";
            response.ContentType = "text/html; charset=utf-8";
            response.ContentLength64 = bodyBytes.Length;
            await response.OutputStream.WriteAsync(bodyBytes, replyTimeout.Token);
        }
        catch (Exception ex) when (ex is IOException or HttpListenerException or OperationCanceledException)
        {
            // Write failures are ignored; the finally block still closes the response.
            return;
        }
        finally
        {
            response.Close();
        }
    }

    public Task<string?> GetValidAccessTokenAsync(CancellationToken ct = default) =>
        GetValidAccessTokenAsync(null, ct);

    /// <summary>Never returns a known-expired access token. If another instance rotated the
    /// refresh token, adopt that newer file under the shared lock instead of overwriting it.</summary>
    internal async Task<string?> GetValidAccessTokenAsync(string? rejectedToken, CancellationToken ct)
    {
        // Fast path without the lock: the snapshot's token is returned when it is non-empty,
        // unexpired and not the one the caller just had rejected.
        var initial = _session;
        if (initial is null) return null;
        if (CanUse(initial, rejectedToken)) return initial.AccessToken;

        // The lock is held to the end of the method, including the refresh request, so another
        // instance waits rather than sending the same refresh token.
        using var sessionLock = await LockSessionAsync(ct);
        var session = _session;
        // Rechecked after waiting: if this instance signed out or switched user meanwhile, no
        // token is returned for the old user.
        if (session is null || session.UserSub != initial.UserSub) return null;
        if (CanUse(session, rejectedToken)) return session.AccessToken;

        // The file is the shared record: another window may already have renewed, and its newer
        // tokens are adopted and often usable without any request.
        var saved = ReadSaved();
        // A missing file, or one for another user, means the session ended elsewhere, so this
        // instance signs out without deleting anything.
        if (saved is null || saved.UserSub != session.UserSub)
        {
            SetSignedOut(expired: true);
            return null;
        }
        if (saved.RefreshToken != session.RefreshToken || saved.AccessToken != session.AccessToken)
            _session = session = saved;
        if (CanUse(session, rejectedToken)) return session.AccessToken;
        if (string.IsNullOrEmpty(session.RefreshToken))
        {
            DeleteSaved();
            SetSignedOut(expired: true);
            return null;
        }

        var form = new Dictionary<string, string>
        {
            ["grant_type"] = "refresh_token",
            ["client_id"] = ClientId,
            ["refresh_token"] = session.RefreshToken,
            ["resource"] = RemoteResource
        };
        // The 15-second cap covers the whole refresh, below both the 40-second client timeout and
        // the 35 seconds other instances wait for the lock.
        using var renewalTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        renewalTimeout.CancelAfter(TimeSpan.FromSeconds(15));
        using var resp = await PostTokenWithDpopAsync(form, renewalTimeout.Token);
        if (!resp.IsSuccessStatusCode)
        {
            // Only explicit invalid_grant means this client may clear its own session.
            // 429/5xx/network failure leaves the saved session intact so users are not
            // forced to sign in again for a temporary SSO outage or rate limit.
            if (resp.StatusCode == HttpStatusCode.BadRequest &&
                await IsInvalidGrantAsync(resp, ct))
            {
                DeleteSaved();
                SetSignedOut(expired: true);
                return null;
            }
            throw new HttpRequestException($"Moon SSO could not renew your session (HTTP {(int)resp.StatusCode}).",
                null, resp.StatusCode);
        }

        var tok = JsonSerializer.Deserialize(await resp.Content.ReadAsStringAsync(ct), AppJsonContext.Default.TokenResponse);
        if (tok is null || string.IsNullOrEmpty(tok.AccessToken) || tok.ExpiresIn <= 0)
            throw new InvalidOperationException("Moon SSO returned an invalid token response.");
        // If the response omits a refresh token the current one is kept; UserSub and name carry
        // over unchanged.
        var renewed = session with
        {
            AccessToken = tok.AccessToken,
            RefreshToken = string.IsNullOrEmpty(tok.RefreshToken) ? session.RefreshToken : tok.RefreshToken,
            ExpiresAtUtc = RefreshAt(tok.ExpiresIn)
        };
        // Persisted before publishing, still under the lock, so other instances read the rotated
        // refresh token from the file.
        Persist(renewed);
        _session = renewed;
        return renewed.AccessToken;
    }

    /// <summary>
    /// Passing the token a server just rejected forces a renewal even before local expiry.
    /// </summary>
    private static bool CanUse(SsoSession session, string? rejectedToken) =>
        !string.IsNullOrEmpty(session.AccessToken) &&
        session.AccessToken != rejectedToken && session.ExpiresAtUtc > DateTimeOffset.UtcNow;

    /// <summary>
    /// Expiry is moved earlier by 30 seconds, or by half the lifetime when shorter: 3600 gives 3570
    /// seconds, 40 gives 20, and 1 gives 1 because 1 / 2 is 0.
    /// </summary>
    private static DateTimeOffset RefreshAt(int expiresIn) =>
        DateTimeOffset.UtcNow.AddSeconds(expiresIn - Math.Min(30, expiresIn / 2));

    /// <summary>
    /// Any body that is not a JSON object whose error is the string invalid_grant yields false, so
    /// the caller keeps the session and throws.
    /// </summary>
    private static async Task<bool> IsInvalidGrantAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            return doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("error", out var error) &&
                error.ValueKind == JsonValueKind.String && error.GetString() == "invalid_grant";
        }
        catch (JsonException)
        {
            return false;
        }
    }

    public async Task SignOutAsync()
    {
        // The file is deleted only while it still belongs to this instance's user, so a newer
        // sign-in by another user in another window survives.
        using (await LockSessionAsync())
        {
            if (ReadSaved()?.UserSub == _session?.UserSub) File.Delete(_sessionPath);
            SessionExpired = false;
            _session = null;
        }
        SessionChanged?.Invoke();
    }
    /// <summary>
    /// Deletion errors are swallowed; the caller's in-memory sign-out happens regardless.
    /// </summary>
    private void DeleteSaved()
    {
        try { File.Delete(_sessionPath); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Every caller holds the session lock, so SessionChanged handlers run while it is held.
    /// </summary>
    private void SetSignedOut(bool expired)
    {
        SessionExpired = expired;
        _session = null;
        SessionChanged?.Invoke();
    }

    /// <summary>
    /// A plain bearer request with no DPoP proof. The display name falls back to the preferred
    /// username, then to the subject.
    /// </summary>
    private async Task<(string Sub, string Name)> FetchUserInfoAsync(string accessToken, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{SsoServer}/oauth/userinfo");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var resp = await _http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        var userInfo = JsonSerializer.Deserialize(await resp.Content.ReadAsStringAsync(ct), AppJsonContext.Default.UserInfoResponse)
                 ?? throw new InvalidOperationException("Empty userinfo response.");
        return (userInfo.Sub, userInfo.Name ?? userInfo.PreferredUsername ?? userInfo.Sub);
    }

    private void Persist(SsoSession session)
    {
        // Per-write temp file (Guid) keeps concurrent writers apart; the final move is
        // atomic, last writer wins, and a failed move leaves no temp file behind.
        var tempPath = $"{_sessionPath}.{Guid.NewGuid():N}.tmp";
        var json = JsonSerializer.Serialize(session, AppJsonContext.Default.SsoSession);
        try
        {
            File.WriteAllText(tempPath, json, Encoding.UTF8);
            File.Move(tempPath, _sessionPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temp path no longer exists, so this only removes
            // leftovers of a failed write or move.
            if (File.Exists(tempPath)) File.Delete(tempPath);
        }
    }

    private void LoadSaved()
    {
        // A missing session is a normal signed-out state. An unreadable/malformed file is
        // treated the same way: the user can sign in again, and a bad autostart must not crash.
        try { _session = ReadSaved(); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private SsoSession? ReadSaved()
    {
        // Read a fully materialized local file. Writers rename a temp file over this exact path,
        // so readers always see either the old or the new complete document.
        try
        {
            // FileShare.Delete lets a writer rename over the path while this handle is open. Only
            // a missing file or bad JSON yields null; other IO errors reach the caller.
            using var file = new FileStream(_sessionPath, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            using var reader = new StreamReader(file, Encoding.UTF8);
            return JsonSerializer.Deserialize(reader.ReadToEnd(), AppJsonContext.Default.SsoSession);
        }
        catch (FileNotFoundException) { return null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns the open exclusive handle; the lock lasts until the caller disposes it, and the file
    /// is created if missing and never deleted.
    /// </summary>
    private async Task<FileStream> LockSessionAsync(CancellationToken ct = default)
    {
        FileStream? stream = null;
        // Another instance is writing one small session file. Do not refresh with a
        // stale in-memory rotating refresh token while this lock is held.
        var elapsed = Stopwatch.StartNew();
        while (stream is null)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                stream = new FileStream(_sessionLockPath, FileMode.OpenOrCreate, FileAccess.Write,
                    FileShare.None);
            }
            catch (IOException exception) when ((exception.HResult & 0xFFFF) is 32 or 33)
            {
                if (elapsed.Elapsed >= TimeSpan.FromSeconds(35))
                {
                    throw new IOException("BelvaDor is still renewing this session in another window. " +
                        "Try again shortly.", exception);
                }
                await Task.Delay(75, ct);
            }
        }
        return stream;
    }

    private static int PickFreePort()
    {
        // Binding port 0 on loopback lets the OS choose a free port; disposing the probe releases
        // it so HttpListener can bind it.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
