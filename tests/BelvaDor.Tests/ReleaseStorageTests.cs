/*
 * Tests pruning of download and install folders in temporary directories, with a fixed current
 * time passed in so file ages are exact. Downloads are pruned by build number, age and app name,
 * and a staging folder by age and by whether it holds the app. Install folders are pruned around a
 * current build, with newer, previous, in-use, incomplete and irregularly named folders kept.
 */
using BelvaDor.Services;
using Xunit;

namespace BelvaDor.Tests;

public class ReleaseStorageTests
{
    /// <summary>
    /// A fixed clock handed to pruning; every file time is set relative to it.
    /// </summary>
    private static readonly DateTime Now = new(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// Creates the folder if needed, writes the file's name as its content, and sets its write
    /// time.
    /// </summary>
    private static string File(string dir, string name, DateTime written)
    {
        var path = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, name);
        System.IO.File.SetLastWriteTimeUtc(path, written);
        return path;
    }

    [Fact]
    public void PruneDownloads_RemovesOldPackagesUpToTheInstalledBuild_AndAStaleStaging()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var old = Now.AddMinutes(-20);
        // With installed build 10 and files 20 minutes old, packages of builds up to 10 go, the
        // partial .part download included.
        var gone = new[]
        {
            File(dir, "belvador-0.1.9-windows-x64.zip", old),
            File(dir, "belvador-0.1.10-windows-x64-setup.exe", old),
            File(dir, "belvador-0.1.8-windows-x64-patch.zip.0123456789abcdef0123456789abcdef.part", old),
        };
        // Kept for different reasons: build 11 is newer, the setup is only five minutes old, and
        // notes is not this app's package.
        var kept = new[]
        {
            File(dir, "belvador-0.1.11-windows-x64.zip", old),
            File(dir, "belvador-0.1.9-windows-x64-setup.exe", Now.AddMinutes(-5)),
            File(dir, "notes-0.1.1.zip", old),
        };
        var staging = Path.Combine(dir, "staging");
        File(staging, "BelvaDor.exe", old);
        Directory.SetLastWriteTimeUtc(staging, Now.AddHours(-2));

        ReleaseStorage.PruneDownloads(dir, 10, Now);

        Assert.All(gone, path => Assert.False(System.IO.File.Exists(path), path));
        Assert.All(kept, path => Assert.True(System.IO.File.Exists(path), path));
        Assert.False(Directory.Exists(staging));
    }

    [Fact]
    public void PruneDownloads_KeepsARecentStagingOrOneWithoutTheApp()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var staging = Path.Combine(dir, "staging");
        // Two hours old but without BelvaDor.exe, so it stays.
        File(staging, "other.txt", Now);
        Directory.SetLastWriteTimeUtc(staging, Now.AddHours(-2));
        ReleaseStorage.PruneDownloads(dir, 10, Now);
        Assert.True(Directory.Exists(staging));

        File(staging, "BelvaDor.exe", Now);
        // Now it holds the app, but it is only 30 minutes old, so it still stays.
        Directory.SetLastWriteTimeUtc(staging, Now.AddMinutes(-30));
        ReleaseStorage.PruneDownloads(dir, 10, Now);
        Assert.True(Directory.Exists(staging));
    }

    /// <summary>
    /// A complete install has both executables; complete false leaves moonrd-service.exe out.
    /// </summary>
    private static string Install(string root, string relative, bool complete = true)
    {
        var dir = Path.Combine(root, relative);
        File(dir, "BelvaDor.exe", Now);
        if (complete)
            File(dir, "moonrd-service.exe", Now);
        return dir;
    }

    [Fact]
    public void PruneInstalled_KeepsCurrentNewerPreviousAndProtected_RemovesOtherOlderBuilds()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // Folders under releases are named by build number and folders under installed by version
        // 0.1.N, so 52 is newer than the current 50 and 48 is the newest older build.
        var current = Install(root, "releases/50");
        var newer = Install(root, "installed/0.1.52");
        var newestOlder = Install(root, "releases/48");
        var older = Install(root, "installed/0.1.45");
        var inUse = Install(root, "installed/0.1.40");
        var oldest = Install(root, "releases/30");
        // "045" and the half-copied 44 are kept, alongside the build in use.
        var leadingZero = Install(root, "releases/045");
        var halfCopied = Install(root, "releases/44", complete: false);

        ReleaseStorage.PruneInstalled(root, current, null, [Path.Combine(inUse, "BelvaDor.exe")]);

        Assert.All([current, newer, newestOlder, inUse, leadingZero, halfCopied], d => Assert.True(Directory.Exists(d), d));
        Assert.All([older, oldest], d => Assert.False(Directory.Exists(d), d));
    }

    [Fact]
    public void PruneInstalled_KeepsTheGivenPreviousBuild_AndNothingWhenCurrentIsUnknown()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var current = Install(root, "releases/50");
        var newestOlder = Install(root, "releases/48");
        var previous = Install(root, "installed/0.1.45");

        // Build 99 has no folder, so with the current build unknown nothing is removed.
        ReleaseStorage.PruneInstalled(root, Path.Combine(root, "releases", "99"), previous, []);
        Assert.True(Directory.Exists(newestOlder));

        // With an explicit previous, that build is kept instead of the newest older one, which is
        // then removed.
        ReleaseStorage.PruneInstalled(root, current, previous, []);
        Assert.True(Directory.Exists(previous));
        Assert.False(Directory.Exists(newestOlder));
    }
}
