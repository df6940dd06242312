/*
 * Each test builds its services on an HttpClient over Handler. Handler records every request and
 * its body, and answers from a delegate the test supplies, so a test scripts the replies and then
 * checks what was sent. SavedSession writes sso-session.json into a new temp folder, which
 * SsoService is given at construction. ProofNonce decodes the DPoP proof to read the nonce it
 * carried. Manifest builds the JSON an update check returns, and Updates creates an UpdateService
 * after AppServices is initialized. Token renewal, one retry after a 401, update checks,
 * primary-and-mirror fallback and package checks are all driven this way.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using BelvaDor.Models;
using BelvaDor.Services;
using BelvaDor.ViewModels;
using Xunit;

namespace BelvaDor.Tests;

/// <summary>SsoService, ServerApiClient and UpdateService with an HTTP handler of the test's own.</summary>
public class ServiceRulesTests
{
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = [];
        public List<string> Bodies { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request);
            // Requests and Bodies are filled together, so Bodies[i] belongs to Requests[i]. A
            // request with no content is recorded as an empty string.
            Bodies.Add(request.Content?.ReadAsStringAsync(ct).Result ?? "");
            return Task.FromResult(respond(request));
        }
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Takes the middle part of the compact JWT in the DPoP header and turns base64url into base64
    /// by swapping '-' and '_'. It pads to a multiple of four: a 10-character payload gives
    /// (13/4)*4 = 12, so two '=' are added. It returns null when there is no nonce claim, and
    /// Single throws unless there is exactly one DPoP header.
    /// </summary>
    private static string? ProofNonce(HttpRequestMessage request)
    {
        var payload = request.Headers.GetValues("DPoP").Single().Split('.')[1].Replace('-', '+').Replace('_', '/');
        return (string?)JsonNode.Parse(Convert.FromBase64String(payload.PadRight((payload.Length + 3) / 4 * 4, '=')))!["nonce"];
    }

    /// <summary>A folder holding a saved session whose access token is expired or still good.</summary>
    private static string SavedSession(bool expired)
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // The access token expires an hour before or after now; a1 and r1 are the tokens the
        // renewal tests expect to be replaced or sent.
        var session = new SsoSession("a1", "r1", DateTimeOffset.UtcNow.AddHours(expired ? -1 : 1), "user-1", "Ada");
        File.WriteAllText(Path.Combine(dir, "sso-session.json"), JsonSerializer.Serialize(session, AppJsonContext.Default.SsoSession));
        return dir;
    }

    /// <summary>
    /// A token reply with new access and refresh tokens, a2 and r2, lasting 3600 seconds.
    /// </summary>
    private const string Renewed = """{"access_token":"a2","refresh_token":"r2","expires_in":3600}""";

    [Fact]
    public async Task ExpiredToken_IsRenewedWithTheRefreshToken_AfterTheDpopNonceRetry()
    {
        var dir = SavedSession(expired: true);
        // The first proof carries no nonce, so the reply is 400 with DPoP-Nonce n-1. The retry
        // carries n-1 and gets Renewed, so exactly two requests are expected.
        var handler = new Handler(request => ProofNonce(request) is null
            ? new HttpResponseMessage(HttpStatusCode.BadRequest) { Headers = { { "DPoP-Nonce", "n-1" } } }
            : Json(HttpStatusCode.OK, Renewed));
        var sso = new SsoService(dir, new HttpClient(handler));
        Assert.True(sso.IsSignedIn);

        Assert.Equal("a2", await sso.GetValidAccessTokenAsync());
        Assert.Equal(2, handler.Requests.Count);
        Assert.Equal("n-1", ProofNonce(handler.Requests[1]));
        Assert.Contains("grant_type=refresh_token", handler.Bodies[1]);
        Assert.Contains("refresh_token=r1", handler.Bodies[1]);
        // A new SsoService reading the same folder sees r2, which shows the renewed session was
        // written to disk.
        Assert.Equal("r2", new SsoService(dir, new HttpClient(handler)).CurrentSession!.RefreshToken);
    }

    [Fact]
    public async Task Renewal_InvalidGrantSignsOut_WhileAServerErrorKeepsTheSession()
    {
        var dir = SavedSession(expired: true);
        // A 503 throws but leaves both the session and its file in place, so a server outage does
        // not sign the user out.
        var outage = new SsoService(dir, new HttpClient(new Handler(_ => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable))));
        await Assert.ThrowsAsync<HttpRequestException>(() => outage.GetValidAccessTokenAsync());
        Assert.True(outage.IsSignedIn);
        Assert.True(File.Exists(Path.Combine(dir, "sso-session.json")));

        // The same folder still holds the expired session, because the outage kept it.
        // invalid_grant instead returns null, raises SessionChanged, marks SessionExpired and
        // deletes the file.
        var revoked = new SsoService(dir, new HttpClient(new Handler(_ => Json(HttpStatusCode.BadRequest, """{"error":"invalid_grant"}"""))));
        var changed = false;
        revoked.SessionChanged += () => changed = true;
        Assert.Null(await revoked.GetValidAccessTokenAsync());
        Assert.True(changed);
        Assert.False(revoked.IsSignedIn);
        Assert.True(revoked.SessionExpired);
        Assert.False(File.Exists(Path.Combine(dir, "sso-session.json")));
    }

    [Fact]
    public async Task ListDevices_RetriesOnceOn401_WithARenewedToken()
    {
        // The replies come in order. The first list call gets 401. The token still looks valid, so
        // the refresh call happens only then and gets Renewed. The retry gets one device. The
        // Authorization headers a1 then a2 show the retry used the new token.
        var answers = new Queue<HttpResponseMessage>([
            new(HttpStatusCode.Unauthorized),
            Json(HttpStatusCode.OK, Renewed),
            Json(HttpStatusCode.OK, """{"devices":[{"id":"d1","name":"PC","kind":"host","publicKey":"k","online":true}]}"""),
        ]);
        // Once the queue is empty, every request gets 401.
        var handler = new Handler(_ => answers.TryDequeue(out var next) ? next : new HttpResponseMessage(HttpStatusCode.Unauthorized));
        var sso = new SsoService(SavedSession(expired: false), new HttpClient(handler));
        var api = new ServerApiClient(sso, new HttpClient(handler));

        Assert.Equal("d1", Assert.Single(await api.ListDevicesAsync()).Id);
        var lists = handler.Requests.Where(r => r.RequestUri!.AbsolutePath == "/v1/devices").ToList();
        Assert.Equal(["a1", "a2"], lists.Select(r => r.Headers.Authorization!.Parameter));

        // A second 401 is not retried again.
        answers.Enqueue(new(HttpStatusCode.Unauthorized));
        // The second round gets 401, then token a3, then the empty queue's 401 on the retry. Since
        // only one retry is made, the call throws and the total of /v1/devices requests is four.
        answers.Enqueue(Json(HttpStatusCode.OK, """{"access_token":"a3","refresh_token":"r3","expires_in":3600}"""));
        await Assert.ThrowsAsync<HttpRequestException>(() => api.ListDevicesAsync());
        Assert.Equal(4, handler.Requests.Count(r => r.RequestUri!.AbsolutePath == "/v1/devices"));
    }

    /// <summary>
    /// The build code sets both the version "0.1.{code}" and the file name. The default size of
    /// 1048576 bytes is shown in the check message as "1.0 MB". The hash is 64 'a' characters,
    /// which has the right form, and the signature is non-null unless a test passes null.
    /// </summary>
    private static string Manifest(long code, long size = 1048576, string app = "belvador", string? signature = "c2ln") =>
        JsonSerializer.Serialize(new RelhubCheckResponse(new RelhubManifest(app, "windows-x64", "stable", code, $"0.1.{code}", 1, size,
            new string('a', 64), $"belvador-0.1.{code}-windows-x64.zip", signature)), AppJsonContext.Default.RelhubCheckResponse);

    private static UpdateService Updates(Handler handler)
    {
        // Native is read from AppServices, so it must be initialized first.
        AppServices.EnsureInitialized();
        return new UpdateService(AppServices.Native, new HttpClient(handler));
    }

    [Fact]
    public async Task Check_ReportsANewerBuild_OrUpToDate()
    {
        // The handler lambda captures code, so changing it later changes what the same
        // UpdateService receives. Build 5 is newer than the current build, which the query sends
        // as versionCode=1.
        var code = 5L;
        var handler = new Handler(request => Json(HttpStatusCode.OK, Manifest(code)));
        var updates = Updates(handler);

        var newer = await updates.CheckAsync();
        Assert.True(newer.UpdateAvailable);
        Assert.Equal("Update available: v0.1.5 (build 5, 1.0 MB full package)", newer.Message);
        Assert.Equal("/v1/apps/belvador/check?platform=windows-x64&channel=stable&versionCode=1", handler.Requests[0].RequestUri!.PathAndQuery);

        code = UpdateService.CurrentVersionCode;
        var same = await updates.CheckAsync();
        Assert.False(same.UpdateAvailable);
        Assert.Equal("Up to date (v0.1.1, build 1).", same.Message);
    }

    [Fact]
    public async Task Check_StructuredNotFoundMeansNoRelease_APlainOneIsAFault()
    {
        // The lambda captures body. A JSON not_found reply means there is no release, and the
        // result is null; the same 404 with an HTML body is treated as a fault.
        var body = """{"error":"not_found"}""";
        var updates = Updates(new Handler(_ => Json(HttpStatusCode.NotFound, body)));
        Assert.Null(await updates.CheckPlatformAsync("windows-x64", default));
        body = "<html>no such route</html>";
        var fault = await Assert.ThrowsAsync<InvalidOperationException>(() => updates.CheckPlatformAsync("windows-x64", default));
        Assert.Equal("Update server returned unexpected 404.", fault.Message);
    }

    [Fact]
    public async Task Check_RefusesAManifestForAnotherTarget_OutOfBoundsOrUnsigned()
    {
        // Each manifest breaks one rule: wrong app, size 0, size one above MaxPackageBytes, or no
        // signature. Each must throw with its exact message, so size is rejected at both ends.
        foreach (var (manifest, message) in new[]
        {
            (Manifest(5, app: "other"), "Manifest target mismatch: other/windows-x64/stable"),
            (Manifest(5, size: 0), "Manifest package size out of bounds: 0"),
            (Manifest(5, size: UpdateService.MaxPackageBytes + 1), $"Manifest package size out of bounds: {UpdateService.MaxPackageBytes + 1}"),
            (Manifest(5, signature: null), "Update signature rejected: manifest has no signature"),
        })
        {
            var updates = Updates(new Handler(_ => Json(HttpStatusCode.OK, manifest)));
            Assert.Equal(message, (await Assert.ThrowsAsync<InvalidOperationException>(() => updates.CheckPlatformAsync("windows-x64", default))).Message);
        }
    }

    [Fact]
    public async Task Check_FallsBackToTheMirror_On503AndOnATimeout_AndSaysWhenBothFail()
    {
        var primary = new Uri(UpdateService.RelhubBaseUrl).Host;
        var mirror = new Uri(UpdateService.MirrorBaseUrl).Host;
        var primaryAnswer = (Func<HttpResponseMessage>)(() => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable));
        var mirrorUp = true;
        // primaryAnswer can be replaced between calls. The mirror either answers with build 5 or
        // throws TaskCanceledException, which the service reports as "request timed out".
        var handler = new Handler(request => request.RequestUri!.Host == primary ? primaryAnswer()
            : mirrorUp ? Json(HttpStatusCode.OK, Manifest(5)) : throw new TaskCanceledException("attempt timed out"));
        var updates = Updates(handler);

        // The primary's 503 sends the first check on to the mirror, which answers.
        Assert.True((await updates.CheckPlatformAsync("windows-x64", default))!.UpdateAvailable);
        Assert.Equal([primary, mirror], handler.Requests.Select(r => r.RequestUri!.Host));
        Assert.StartsWith(UpdateService.MirrorBaseUrl + "/v1/apps/", handler.Requests[1].RequestUri!.ToString());

        // The mirror answered last, so it is tried first; a timed-out mirror falls back to the primary.
        mirrorUp = false;
        primaryAnswer = () => Json(HttpStatusCode.OK, Manifest(5));
        Assert.NotNull(await updates.CheckPlatformAsync("windows-x64", default));
        Assert.Equal([mirror, primary], handler.Requests.Skip(2).Select(r => r.RequestUri!.Host));

        // The primary answered the previous call, so it is tried first here. The error lists each
        // host with its reason: HTTP 503 for the primary and a timeout for the mirror.
        primaryAnswer = () => new HttpResponseMessage(HttpStatusCode.ServiceUnavailable);
        var failure = await Assert.ThrowsAsync<HttpRequestException>(() => updates.CheckPlatformAsync("windows-x64", default));
        Assert.Equal($"Both update addresses failed. {primary} · HTTP 503. {mirror} · request timed out", failure.Message);
    }

    [Fact]
    public async Task Download_VerifiesSizeAndSha256_AndLeavesNoPartFiles()
    {
        var package = Encoding.UTF8.GetBytes("release five");
        // The lambda captures served, so each download attempt can be given different bytes.
        byte[] served = package;
        var updates = Updates(new Handler(_ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(served) }));
        var manifest = new RelhubManifest("belvador", "windows-x64", "stable", 5, "0.1.5", 1, package.Length,
            Convert.ToHexStringLower(SHA256.HashData(package)), "belvador-0.1.5-windows-x64.zip", "c2ln");
        var dir = Directory.CreateTempSubdirectory().FullName;

        var path = await updates.DownloadAndVerifyAsync(manifest, dir, default);
        Assert.Equal(Path.Combine(dir, manifest.File), path);
        Assert.Equal(package, await File.ReadAllBytesAsync(path));
        File.Delete(path);

        // Thirteen bytes against a manifest size of 12 fail the size check while downloading.
        served = [.. package, (byte)'!'];
        Assert.Equal("Downloaded file exceeded manifest size.",
            (await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAndVerifyAsync(manifest, dir, default))).Message);
        // "release six!" is also 12 bytes, so the size check passes and only the SHA-256 check
        // fails.
        served = Encoding.UTF8.GetBytes("release six!");
        Assert.Equal("SHA-256 mismatch on downloaded update package.",
            (await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAndVerifyAsync(manifest, dir, default))).Message);
        // Both failures leave no partial file behind, and the good file was deleted earlier, so
        // the folder must be empty.
        Assert.Empty(Directory.GetFiles(dir));
    }
}
