using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BelvaDor;

namespace BelvaDor.Tests;

/// <summary>One headless Avalonia session for the test run; UI work is dispatched onto its thread.</summary>
internal static class Ui
{
    private static readonly HeadlessUnitTestSession Session = HeadlessUnitTestSession.StartNew(typeof(Ui), AvaloniaTestIsolationLevel.PerAssembly);

    /// <summary>The program's own App, on the headless platform.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false }).UseLumen();

    public static Task Run(Func<Task> body) => Session.Dispatch(async () => { await body(); return true; }, CancellationToken.None);

    public static Task Run(Action body) => Session.Dispatch(() => { body(); return true; }, CancellationToken.None);

    /// <summary>Runs the dispatcher until the condition holds (or the time is up).</summary>
    public static async Task<bool> WaitFor(Func<bool> condition, int milliseconds = 5000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                return false;
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        return true;
    }

    /// <summary>Waits, off the UI thread, until the condition holds; fails after the time is up.</summary>
    public static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Xunit.Assert.True(DateTime.UtcNow < deadline, "timed out");
            await Task.Delay(25);
        }
    }

    public static IEnumerable<T> Find<T>(Visual root) where T : Visual => root.GetVisualDescendants().OfType<T>();
}

internal static class TestEnvironment
{
    /// <summary>Keeps the program's saved session, keys and downloads out of the real home folder.</summary>
    [ModuleInitializer]
    internal static void Isolate()
    {
        // GetFolderPath answers "" for a folder that does not exist, so it is made first.
        var home = Directory.CreateTempSubdirectory("belvador-tests-").FullName;
        Environment.SetEnvironmentVariable("HOME", home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, "data")).FullName);
        // The program reaches the test's server, and opens URLs with the system browser's stand-in.
        Environment.SetEnvironmentVariable("BELVADOR_SERVER_URL", FakeServer.Url);
        Environment.SetEnvironmentVariable("BELVADOR_SSO_URL", FakeServer.Url);
        Environment.SetEnvironmentVariable("BELVADOR_MIRROR_URL", FakeServer.Url + "/updates");
        var stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/bin"));
        Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }
}
