// Stand-in for the real BelvaDor release service and its mirror, which can't be had here.
// Serves one package given on the command line, under /v1 and again under /updates/v1.
using System.Globalization;
using System.Security.Cryptography;

namespace BelvaDor.StubServer;

public sealed record Package(string Path, string Platform, long VersionCode, long Size, string Sha256)
{
    public string VersionName => string.Create(CultureInfo.InvariantCulture, $"0.1.{VersionCode}");
    public string FileName => $"belvador-{VersionName}-{Platform}.zip";

    public static Package Load(string path, long versionCode, string platform)
    {
        var full = System.IO.Path.GetFullPath(path);
        using var file = File.OpenRead(full);
        var sha = Convert.ToHexStringLower(SHA256.HashData(file));
        return new Package(full, platform, versionCode, file.Length, sha);
    }
}

public sealed record Manifest(string App, string Platform, string Channel, long VersionCode, string VersionName,
    long MinVersionCode, long Size, string Sha256, string File, string? Signature)
{
    /// <summary>The signed text: every field but the signature, one per line in declaration order,
    /// integers in invariant decimal, no trailing newline.</summary>
    public string Canonical() => string.Create(CultureInfo.InvariantCulture,
        $"{App}\n{Platform}\n{Channel}\n{VersionCode}\n{VersionName}\n{MinVersionCode}\n{Size}\n{Sha256}\n{File}");
}

public static class Releases
{
    const string AppId = "belvador";
    const string Channel = "stable";

    public static void Map(WebApplication web, Package? package, ECDsa signingKey)
    {
        foreach (var prefix in new[] { "", "/updates" })
        {
            var apps = web.MapGroup(prefix + "/v1/apps/{app}");
            apps.MapGet("/check", (string app, string? platform, string? channel, string? versionCode) =>
                Check(package, signingKey, app, platform, channel, versionCode));
            apps.MapGet("/{platform}/releases/{code}/download", (string app, string platform, string code) =>
                Download(package, app, platform, code));
            apps.MapGet("/{platform}/latest/download", (string app, string platform) =>
                Download(package, app, platform, null));
        }
    }

    static IResult Check(Package? package, ECDsa key, string app, string? platform, string? channel, string? versionCode)
    {
        if (!long.TryParse(versionCode, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            return Http.Error(400, "invalid_request", "versionCode must be a non-negative integer");
        if (package is null || app != AppId || channel != Channel || platform != package.Platform)
            return Http.NotFound();
        var manifest = new Manifest(AppId, package.Platform, Channel, package.VersionCode, package.VersionName,
            MinVersionCode: 1, package.Size, package.Sha256, package.FileName, Signature: null);
        var signature = key.SignData(System.Text.Encoding.UTF8.GetBytes(manifest.Canonical()),
            HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return Results.Json(new { manifest = manifest with { Signature = Convert.ToBase64String(signature) } });
    }

    static IResult Download(Package? package, string app, string platform, string? code)
    {
        if (package is null || app != AppId || platform != package.Platform)
            return Http.NotFound();
        if (code is not null && (!long.TryParse(code, NumberStyles.None, CultureInfo.InvariantCulture, out var n) || n != package.VersionCode))
            return Http.NotFound();
        return Results.File(package.Path, "application/octet-stream", package.FileName);
    }
}
