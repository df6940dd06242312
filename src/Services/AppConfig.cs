namespace BelvaDor.Services;

/// <summary>Central place for deployment-specific values.</summary>
public static class AppConfig
{
    /// <summary>Default server address.</summary>
    public const string DefaultServerUrl = "https://remote.service.example";

    /// <summary>SSO provider identity for this desktop product lane (BELVADOR_SSO_URL overrides it).</summary>
    public static readonly string SsoIssuer = Environment.GetEnvironmentVariable("BELVADOR_SSO_URL") ?? "https://sso.service.example";

    /// <summary>Stable desktop OAuth client id; no client secret.</summary>
    public const string DesktopClientId = "YOUR_DESKTOP_CLIENT_ID";

    /// <summary>Registered OIDC scopes for the desktop SSO client.</summary>
    public const string SsoScope = "openid profile offline_access";

    /// <summary>Resource indicator / relying-party identifier.</summary>
    public const string SsoResource = "https://remote.service.example";
    /// <summary>Self-hosted release service.</summary>
    public const string ReleaseBaseUrl = "https://release.service.example/v1/apps/remote-desktop/windows-x64";

    /// <summary>Overridable at runtime (e.g. set before <see cref="AppServices.EnsureInitialized"/>).</summary>
    public static string ServerUrl { get; set; } = Environment.GetEnvironmentVariable("BELVADOR_SERVER_URL") ?? DefaultServerUrl;
}
