/*
 * Prunes old installed builds under a product root and stale update packages in a download folder,
 * never following reparse points. PruneInstalled gathers build directories from "installed" (named
 * "0.1.<build>") and "releases" (named "<build>") that hold both executables, locates the running
 * one, and removes older builds except one kept previous build and any directory containing a
 * protected path. PruneDownloads deletes package files no newer than the installed build, and an
 * idle staging folder. Deletions go through TryRemove, so IO and access failures leave files in
 * place without throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelvaDor.Services;

internal static partial class ReleaseStorage
{
    internal static string Downloads => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BelvaDor", "updates");

    internal static void PruneInstalled(string productRoot, string current, string? previous,
        IEnumerable<string> protectedPaths)
    {
        DirectoryInfo root = new(Path.GetFullPath(productRoot));
        if (!IsPlainDirectory(root))
        {
            return;
        }

        List<(DirectoryInfo Directory, long Build)> installs = [];
        foreach (string kind in new[] { "installed", "releases" })
        {
            DirectoryInfo parent = new(Path.Combine(root.FullName, kind));
            if (!IsPlainDirectory(parent))
            {
                continue;
            }

            foreach (DirectoryInfo dir in parent.EnumerateDirectories())
            {
                // "installed/0.1.42" and "releases/42" both yield "42"; any other name yields "",
                // which fails the parse below.
                string value = kind == "installed" && dir.Name.StartsWith("0.1.", StringComparison.Ordinal)
                    ? dir.Name[4..]
                    : kind == "releases" ? dir.Name : "";
                // NumberStyles.None rejects signs and spaces, and the round-trip check rejects
                // leading zeros such as "042", so only canonical positive build numbers count.
                if (IsPlainDirectory(dir) && long.TryParse(value, NumberStyles.None,
                        CultureInfo.InvariantCulture, out long build) && build > 0 &&
                    value == build.ToString(CultureInfo.InvariantCulture) &&
                    File.Exists(Path.Combine(dir.FullName, "BelvaDor.exe")) &&
                    File.Exists(Path.Combine(dir.FullName, "moonrd-service.exe")))
                {
                    installs.Add((dir, build));
                }
            }
        }

        // If the current directory is not among the qualifying installs, nothing is removed.
        var active = installs.Find(v => SamePath(v.Directory.FullName, current));
        if (active.Directory is null)
        {
            return;
        }

        // Only strictly lower builds are candidates, newest first, so newer builds and other
        // directories with the active build number are left alone.
        List<(DirectoryInfo Directory, long Build)> older = installs.Where(v => v.Build < active.Build)
            .OrderByDescending(v => v.Build).ToList();
        // Example: active 10, older 9, 7, 3, previous pointing at 7 keeps 7 and removes 9 and 3;
        // with previous null or not found, 9 is kept.
        DirectoryInfo? keepPrevious = older.Find(v => SamePath(v.Directory.FullName, previous)).Directory
            ?? older.FirstOrDefault().Directory;
        string[] protectedFull = protectedPaths.Select(Path.GetFullPath).ToArray();
        foreach ((DirectoryInfo dir, _) in older)
        {
            // A directory is spared when a protected path lies beneath it.
            if (SamePath(dir.FullName, keepPrevious?.FullName) || protectedFull.Any(p =>
                    p.StartsWith(dir.FullName + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            TryRemoveTree(dir);
        }
    }

    internal static void PruneDownloads(string directory, long installedBuild, DateTime utcNow)
    {
        DirectoryInfo downloads = new(directory);
        if (!IsPlainDirectory(downloads))
        {
            return;
        }

        foreach (FileInfo file in downloads.EnumerateFiles())
        {
            Match match = PackageName().Match(file.Name);
            // Group 1 holds the build; an overflowing number fails TryParse and the file stays.
            // With utcNow 12:00, a file written at 11:50 is kept.
            if (match.Success && long.TryParse(match.Groups[1].Value, CultureInfo.InvariantCulture,
                    out long build) && build <= installedBuild &&
                file.LastWriteTimeUtc <= utcNow.AddMinutes(-15) &&
                !file.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                TryRemove(file.Delete);
            }
        }

        DirectoryInfo staging = new(Path.Combine(downloads.FullName, "staging"));
        // Staging is removed only after an hour without writes, and only when it holds
        // BelvaDor.exe.
        if (IsPlainDirectory(staging) && staging.LastWriteTimeUtc < utcNow.AddHours(-1) &&
            File.Exists(Path.Combine(staging.FullName, "BelvaDor.exe")))
        {
            TryRemoveTree(staging);
        }
    }

    /// <summary>
    /// Trailing separators are trimmed and case is ignored, so "C:\A\" equals "c:\a"; a null second
    /// path never matches.
    /// </summary>
    internal static bool SamePath(string first, string? second) => second is not null &&
        string.Equals(Path.TrimEndingDirectorySeparator(first), Path.TrimEndingDirectorySeparator(second),
            StringComparison.OrdinalIgnoreCase);

    private static bool IsPlainDirectory(DirectoryInfo dir) => dir.Exists && !dir.Attributes.HasFlag(FileAttributes.ReparsePoint);

    /// <summary>
    /// Walks the tree depth-first and stops at the first reparse point found at any level.
    /// </summary>
    private static bool ContainsLink(DirectoryInfo directory)
    {
        foreach (FileSystemInfo entry in directory.EnumerateFileSystemInfos())
        {
            if (entry.Attributes.HasFlag(FileAttributes.ReparsePoint) ||
                entry is DirectoryInfo child && ContainsLink(child))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The checks run inside TryRemove, so a failure while enumerating is swallowed as well.
    /// </summary>
    private static void TryRemoveTree(DirectoryInfo dir) => TryRemove(() =>
    {
        // Never recurse through junctions: a nested link must not delete its unrelated target.
        if (IsPlainDirectory(dir) && !ContainsLink(dir))
        {
            dir.Delete(true);
        }
    });

    /// <summary>
    /// Only IOException and UnauthorizedAccessException are swallowed; other exceptions still
    /// propagate.
    /// </summary>
    private static void TryRemove(Action remove)
    {
        try
        {
            remove();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Matches names such as "belvador-0.1.42-windows-x64.zip", "-patch.zip", "-setup.exe" or
    /// "-setup-2.exe", optionally followed by a 32-hex-digit suffix and ".part", ignoring case.
    /// </summary>
    [GeneratedRegex(@"^belvador-0\.1\.(\d+)-windows-x64(?:-setup(?:-\d+)?\.exe|(?:-patch)?\.zip)(?:\.[0-9a-f]{32})?(?:\.part)?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex PackageName();
}
