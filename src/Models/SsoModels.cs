using System.Text.Json.Serialization;

namespace BelvaDor.Models;

/// <summary>The saved sign-in; ExpiresAtUtc is when the access token is renewed.</summary>
public sealed record SsoSession(string AccessToken, string? RefreshToken, DateTimeOffset ExpiresAtUtc, string UserSub, string DisplayName);

/// <summary>OAuth token endpoint reply.</summary>
public sealed record TokenResponse(
    [property: JsonPropertyName("access_token")] string AccessToken,
    [property: JsonPropertyName("refresh_token")] string? RefreshToken,
    [property: JsonPropertyName("expires_in")] int ExpiresIn);

/// <summary>OIDC userinfo reply.</summary>
public sealed record UserInfoResponse(
    [property: JsonPropertyName("sub")] string Sub,
    [property: JsonPropertyName("name")] string? Name,
    [property: JsonPropertyName("preferred_username")] string? PreferredUsername);
