// Stand-in for the real BelvaDor server API, which can't be had here: device registry and
// support codes for the signed-in account. No presence or signalling: devices never show online.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace BelvaDor.StubServer;

public static class Api
{
    static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(5);
    static readonly TimeSpan SupportCodeLifetime = TimeSpan.FromMinutes(5);

    sealed record RegisterBody(string? Name, string? Kind, string? PublicKey, string? Nonce, string? Signature);
    sealed record RedeemBody(string? Code);

    public static void Map(WebApplication web, Store store)
    {
        var devices = web.MapGroup("/v1/devices").RequireAccount(store);
        devices.MapGet("", (HttpContext ctx) => ListDevices(store, Http.AccountOf(ctx)));
        devices.MapPost("/challenge", (HttpContext ctx) => NewChallenge(store, Http.AccountOf(ctx)));
        devices.MapPost("", async (HttpContext ctx) =>
            await ReadBodyAsync<RegisterBody>(ctx) is { } body
                ? Register(store, Http.AccountOf(ctx), body)
                : Http.Error(400, "invalid_json"));
        devices.MapDelete("/{id}", (string id, HttpContext ctx) => Delete(store, Http.AccountOf(ctx), id));

        var support = web.MapGroup("/v1/support").RequireAccount(store);
        support.MapPost("/codes", (HttpContext ctx) => NewSupportCode(store, Http.AccountOf(ctx), ctx.Connection.RemoteIpAddress));
        support.MapPost("/redeem", async (HttpContext ctx) =>
            await ReadBodyAsync<RedeemBody>(ctx) is { } body
                ? Redeem(store, body.Code)
                : Http.Error(400, "invalid_json"));
    }

    static async Task<T?> ReadBodyAsync<T>(HttpContext ctx) where T : class
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<T>(ctx.Request.Body, JsonSerializerOptions.Web);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    static object View(Device d) => new { id = d.Id, name = d.Name, kind = d.Kind, publicKey = d.PublicKey, online = false };

    static IResult ListDevices(Store store, Account account)
    {
        lock (store.Gate)
            return Results.Json(new { devices = store.Devices.Where(d => d.Owner == account.Sub).Select(View).ToList() });
    }

    static IResult NewChallenge(Store store, Account account)
    {
        var nonce = Http.RandomToken();
        var expires = DateTimeOffset.UtcNow + ChallengeLifetime;
        lock (store.Gate)
        {
            store.Purge(DateTimeOffset.UtcNow);
            store.Challenges[nonce] = new Challenge(account.Sub, expires);
        }
        return Results.Json(new { nonce, expiresAt = Http.Iso(expires) });
    }

    static IResult Register(Store store, Account account, RegisterBody body)
    {
        if (string.IsNullOrWhiteSpace(body.Name)) return Http.Error(400, "invalid_name");
        if (body.Kind is not ("host" or "viewer")) return Http.Error(400, "invalid_kind");
        if (string.IsNullOrWhiteSpace(body.PublicKey)) return Http.Error(400, "invalid_public_key");
        if (string.IsNullOrWhiteSpace(body.Signature)) return Http.Error(400, "invalid_signature");
        if (string.IsNullOrEmpty(body.Nonce)) return Http.Error(400, "invalid_nonce");

        lock (store.Gate)
        {
            var now = DateTimeOffset.UtcNow;
            store.Purge(now);
            if (!store.Challenges.TryGetValue(body.Nonce, out var challenge) || challenge.Sub != account.Sub)
                return Http.Error(400, "invalid_nonce");
            store.Challenges.Remove(body.Nonce);

            // A key registered again (say, a reinstalled host) replaces its old entry.
            store.Devices.RemoveAll(d => d.Owner == account.Sub && d.PublicKey == body.PublicKey);
            var device = new Device("dev_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8)),
                account.Sub, body.Name.Trim(), body.Kind, body.PublicKey, Http.RandomToken());
            store.Devices.Add(device);
            if (!store.RosterKeys.TryGetValue(account.Sub, out var roster))
                store.RosterKeys[account.Sub] = roster = new(Http.RandomToken(), "rk_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(6)));
            return Results.Json(new
            {
                device = View(device), deviceToken = device.Token, rosterKey = roster.Key, rosterKeyId = roster.Id,
            });
        }
    }

    static IResult Delete(Store store, Account account, string id)
    {
        lock (store.Gate)
            return store.Devices.RemoveAll(d => d.Owner == account.Sub && d.Id == id) > 0
                ? Results.NoContent()
                : Http.NotFound();
    }

    static IResult NewSupportCode(Store store, Account account, IPAddress? remote)
    {
        var hostConn = remote is null ? "" : (remote.IsIPv4MappedToIPv6 ? remote.MapToIPv4() : remote).ToString();
        var session = Http.RandomToken(16);
        var expires = DateTimeOffset.UtcNow + SupportCodeLifetime;
        lock (store.Gate)
        {
            store.Purge(DateTimeOffset.UtcNow);
            string code;
            do code = string.Concat(Enumerable.Range(0, 12).Select(_ => (char)('0' + RandomNumberGenerator.GetInt32(10))));
            while (store.SupportCodes.ContainsKey(code));
            store.SupportCodes[code] = new SupportCode(session, hostConn, account.Name, expires);
            return Results.Json(new { code, session, expiresAt = Http.Iso(expires) });
        }
    }

    static IResult Redeem(Store store, string? code)
    {
        if (code is not { Length: 12 } || !code.All(char.IsAsciiDigit))
            return Http.Error(400, "invalid_code", "code must be 12 digits");
        lock (store.Gate)
        {
            store.Purge(DateTimeOffset.UtcNow);
            return store.SupportCodes.TryGetValue(code, out var s)
                ? Results.Json(new { session = s.Session, hostConn = s.HostConn, hostName = s.HostName })
                : Http.NotFound();
        }
    }
}
