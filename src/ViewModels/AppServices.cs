/*
 * Shares one instance of each service app-wide and initializes the native bridge once, on the
 * first call.
 */
using BelvaDor.Services;

namespace BelvaDor.ViewModels;

public static class AppServices
{
    private static bool _initialized;

    public static SsoService Sso { get; } = new();
    /// <summary>
    /// Static initializers run in declaration order, so Sso and Native must stay above the services
    /// built from them.
    /// </summary>
    public static ServerApiClient Api { get; } = new(Sso);
    public static ServicePipeClient Pipe { get; } = new();
    public static NativeBridge Native { get; } = new();
    public static UpdateService Updates { get; } = new(Native);

    public static void EnsureInitialized()
    {
        if (_initialized)
        {
            return;
        }
        _initialized = true;
        Native.Initialize();
    }
}
