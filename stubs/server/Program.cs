// Stand-in for the real BelvaDor server and its sign-in provider, which can't be had here.
// One in-memory process: OAuth (PKCE + DPoP) sign-in, the device/support API and the release
// service, bound to 127.0.0.1 only. With --state PATH, tokens, devices and roster keys are kept in
// that file across restarts; everything else lives in memory.
using System.Net;
using System.Security.Cryptography;
using BelvaDor.StubServer;

if (Options.Parse(args, out var error) is not { } options)
{
    Console.Error.WriteLine($"server: {error}\n{Options.Usage}");
    return 2;
}

Package? package = null;
if (options.PackagePath is { } packagePath)
{
    try
    {
        package = Package.Load(packagePath, options.PackageVersionCode, options.PackagePlatform);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
        Console.Error.WriteLine($"server: cannot read package: {ex.Message}");
        return 2;
    }
}

var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = [] });
builder.Logging.ClearProviders();
builder.Logging.AddConsole(c => c.LogToStandardErrorThreshold = LogLevel.Trace);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, options.Port));

var web = builder.Build();
var store = new Store(options);
store.Load();
// Every request that may change state is followed by a save.
web.Use(async (ctx, next) =>
{
    await next();
    if (!HttpMethods.IsGet(ctx.Request.Method)) store.Save();
});
using var releaseKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);

SignIn.Map(web, store);
Api.Map(web, store);
Releases.Map(web, package, releaseKey);

await web.StartAsync();
Console.Error.WriteLine("server: release signing key (P-256 SubjectPublicKeyInfo, base64): " +
    Convert.ToBase64String(releaseKey.ExportSubjectPublicKeyInfo()));
Console.WriteLine($"server: listening on {web.Urls.First()}");
await web.WaitForShutdownAsync();
return 0;
