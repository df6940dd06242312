namespace BelvaDor.Models;

/// <summary>A display of the remote host. A class, so list selection compares references.</summary>
public sealed class DisplayInfo
{
    public uint Id { get; init; }
    public string Name { get; init; } = string.Empty;
}

/// <summary>A request to the native engine: {"method":…,"params":…}.</summary>
public sealed record FfiRequest<T>(string Method, T Params);

public sealed record FfiSelectDisplayParams(uint DisplayId);

/// <summary>A signed release document from the release service.</summary>
public sealed record RelhubManifest(
    string App,
    string Platform,
    string Channel,
    long VersionCode,
    string VersionName,
    long MinVersionCode,
    long Size,
    string Sha256,
    string File,
    string? Signature);

public sealed record RelhubCheckResponse(RelhubManifest Manifest);
