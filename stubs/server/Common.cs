// Stand-in for the real BelvaDor server and its sign-in provider, which can't be had here.
// Command line, the single signed-in account, the in-memory state and small HTTP helpers.
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BelvaDor.StubServer;

public sealed record Options(int Port, string UserName, int TokenLifetime, string ClientId,
    string? PackagePath, long PackageVersionCode, string PackagePlatform, string? StatePath)
{
    public const string Usage =
        "usage: --port N [--user-name NAME] [--token-lifetime SECONDS] [--client-id ID] " +
        "[--package PATH --package-version-code N] [--package-platform PLATFORM] [--state PATH]";

    static readonly string[] Known =
        ["port", "user-name", "token-lifetime", "client-id", "package", "package-version-code", "package-platform", "state"];

    public static Options? Parse(string[] args, out string error)
    {
        var values = new Dictionary<string, string>();
        for (var i = 0; i < args.Length; i += 2)
        {
            var key = args[i].StartsWith("--", StringComparison.Ordinal) ? args[i][2..] : "";
            if (!Known.Contains(key) || i + 1 >= args.Length)
                return Fail(out error, $"bad argument '{args[i]}'");
            values[key] = args[i + 1];
        }

        if (!values.TryGetValue("port", out var portText) || !int.TryParse(portText, out var port) || port is < 0 or > 65535)
            return Fail(out error, "--port N (0-65535) is required");
        var lifetime = 3600;
        if (values.TryGetValue("token-lifetime", out var lt) && (!int.TryParse(lt, out lifetime) || lifetime < 1))
            return Fail(out error, "--token-lifetime must be a positive number of seconds");
        var packagePath = values.GetValueOrDefault("package");
        long code = 0;
        var hasCode = values.TryGetValue("package-version-code", out var codeText);
        if (packagePath is null == hasCode)
            return Fail(out error, "--package and --package-version-code go together");
        if (hasCode && (!long.TryParse(codeText, NumberStyles.None, CultureInfo.InvariantCulture, out code) || code < 1))
            return Fail(out error, "--package-version-code must be a positive integer");
        var userName = values.GetValueOrDefault("user-name", "Test User");
        var clientId = values.GetValueOrDefault("client-id", "YOUR_DESKTOP_CLIENT_ID");
        var platform = values.GetValueOrDefault("package-platform", "windows-x64");
        if (userName.Trim().Length == 0 || clientId.Length == 0 || platform.Length == 0)
            return Fail(out error, "--user-name, --client-id and --package-platform must not be empty");

        error = "";
        return new Options(port, userName, lifetime, clientId, packagePath, code, platform, values.GetValueOrDefault("state"));
    }

    static Options? Fail(out string error, string message)
    {
        error = message;
        return null;
    }
}

/// <summary>The one account this stand-in signs everybody in as; sub is derived from the name.</summary>
public sealed record Account(string Sub, string Name, string Username)
{
    public static Account For(string name) => new(
        "usr_" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("belvador-stub-account:" + name)))[..24],
        name,
        string.Join('.', name.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)));
}

public sealed record AuthCode(string ClientId, string RedirectUri, string CodeChallenge, string DpopJkt,
    string Scope, string Sub, DateTimeOffset ExpiresAt);
public sealed record AccessGrant(string Sub, string DpopJkt, DateTimeOffset ExpiresAt);
public sealed record RefreshGrant(string Sub, string Scope, string DpopJkt, bool Used);
public sealed record Challenge(string Sub, DateTimeOffset ExpiresAt);
public sealed record Device(string Id, string Owner, string Name, string Kind, string PublicKey, string Token);
public sealed record RosterKey(string Key, string Id);
public sealed record SupportCode(string Session, string HostConn, string HostName, DateTimeOffset ExpiresAt);

/// <summary>All server state. Every access holds <see cref="Gate"/>.</summary>
public sealed class Store(Options options)
{
    public Options Options { get; } = options;
    public Account Account { get; } = Account.For(options.UserName);
    public Lock Gate { get; } = new();
    public Dictionary<string, AuthCode> Codes { get; } = new();
    public Dictionary<string, DateTimeOffset> DpopNonces { get; } = new();
    public Dictionary<string, DateTimeOffset> SeenProofIds { get; } = new();
    public Dictionary<string, AccessGrant> AccessTokens { get; } = new();
    public Dictionary<string, RefreshGrant> RefreshTokens { get; } = new();
    public Dictionary<string, Challenge> Challenges { get; } = new();
    public List<Device> Devices { get; } = new();
    public Dictionary<string, RosterKey> RosterKeys { get; } = new();
    public Dictionary<string, SupportCode> SupportCodes { get; } = new();

    /// <summary>What outlives a restart with --state: tokens, devices and roster keys.</summary>
    sealed record Durable(Dictionary<string, AccessGrant> AccessTokens, Dictionary<string, RefreshGrant> RefreshTokens,
        List<Device> Devices, Dictionary<string, RosterKey> RosterKeys);

    public void Load()
    {
        if (Options.StatePath is not { } path || !File.Exists(path)) return;
        var saved = JsonSerializer.Deserialize<Durable>(File.ReadAllText(path))!;
        lock (Gate)
        {
            foreach (var (k, v) in saved.AccessTokens) AccessTokens[k] = v;
            foreach (var (k, v) in saved.RefreshTokens) RefreshTokens[k] = v;
            Devices.AddRange(saved.Devices);
            foreach (var (k, v) in saved.RosterKeys) RosterKeys[k] = v;
        }
    }

    /// <summary>Writes the durable state atomically (temp file, then move).</summary>
    public void Save()
    {
        if (Options.StatePath is not { } path) return;
        string json;
        lock (Gate) json = JsonSerializer.Serialize(new Durable(AccessTokens, RefreshTokens, Devices, RosterKeys));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path + ".tmp", json);
        File.Move(path + ".tmp", path, overwrite: true);
    }

    /// <summary>Drops everything that has expired. Call with <see cref="Gate"/> held.</summary>
    public void Purge(DateTimeOffset now)
    {
        RemoveWhere(Codes, c => c.ExpiresAt <= now);
        RemoveWhere(DpopNonces, t => t <= now);
        RemoveWhere(SeenProofIds, t => t <= now);
        RemoveWhere(AccessTokens, g => g.ExpiresAt <= now);
        RemoveWhere(Challenges, c => c.ExpiresAt <= now);
        RemoveWhere(SupportCodes, s => s.ExpiresAt <= now);
    }

    static void RemoveWhere<T>(Dictionary<string, T> map, Func<T, bool> expired)
    {
        foreach (var key in map.Where(kv => expired(kv.Value)).Select(kv => kv.Key).ToList())
            map.Remove(key);
    }

    /// <summary>The account behind "Authorization: Bearer &lt;access token&gt;", or null.</summary>
    public Account? Authenticate(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        var token = header["Bearer ".Length..].Trim();
        lock (Gate)
        {
            return AccessTokens.TryGetValue(token, out var grant) && grant.ExpiresAt > DateTimeOffset.UtcNow &&
                   grant.Sub == Account.Sub
                ? Account
                : null;
        }
    }
}

public static class Http
{
    public static IResult Error(int status, string error, string? description = null) => description is null
        ? Results.Json(new { error }, statusCode: status)
        : Results.Json(new { error, error_description = description }, statusCode: status);

    public static IResult NotFound() => Error(404, "not_found");

    public static IResult Unauthorized(HttpContext ctx)
    {
        ctx.Response.Headers.WWWAuthenticate = "Bearer error=\"invalid_token\"";
        return Error(401, "invalid_token");
    }

    public static string RandomToken(int bytes = 32) => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(bytes));

    public static string Iso(DateTimeOffset t) =>
        t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>Adds an endpoint filter that answers 401 unless a valid access token is presented.</summary>
    public static RouteGroupBuilder RequireAccount(this RouteGroupBuilder group, Store store)
    {
        group.AddEndpointFilter(async (ctx, next) =>
        {
            if (store.Authenticate(ctx.HttpContext) is not { } account) return Unauthorized(ctx.HttpContext);
            ctx.HttpContext.Items[typeof(Account)] = account;
            return await next(ctx);
        });
        return group;
    }

    public static Account AccountOf(HttpContext ctx) => (Account)ctx.Items[typeof(Account)]!;
}
