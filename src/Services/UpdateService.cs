/*
 * Checks for, downloads, verifies and applies application updates from two release origins.
 * CheckAsync decides which release platforms to query from how the app is installed.
 * CheckPlatformAsync fetches one check document through FetchReleaseAsync, validates its target
 * and size, has the native core verify its signature, and reports whether the release is newer.
 * FetchReleaseAsync keeps one piece of mutable per-instance state, the preferred origin, so later
 * checks and downloads start at whichever origin last answered. Installer downloads are streamed,
 * size-capped, hashed and moved into place, then re-hashed through a held handle before launch,
 * while portable zips are staged beside the app and applied by an embedded PowerShell script.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BelvaDor.Models;

namespace BelvaDor.Services;

/// <summary>
/// Result of one check. FullInstallerFallback is set only by ChooseInstaller when it prefers an
/// incremental installer, and then holds the full installer's manifest for the same version.
/// </summary>
public sealed record UpdateCheckResult(
    bool UpdateAvailable, bool Mandatory, RelhubManifest? Manifest, string Message,
    RelhubManifest? FullInstallerFallback = null);

public sealed class UpdateService
{
    // Primary release origin (BELVADOR_RELEASE_URL overrides it).
    public static readonly string RelhubBaseUrl = Environment.GetEnvironmentVariable("BELVADOR_RELEASE_URL") ?? "https://release.updates.example";
    // Independent origin for the same signed release documents and
    // package bytes. It is also the manual-download origin (BELVADOR_MIRROR_URL overrides it).
    public static readonly string MirrorBaseUrl = Environment.GetEnvironmentVariable("BELVADOR_MIRROR_URL") ?? "https://mirror.updates.example/updates";
    public const string AppId = "belvador";
    public const string PatchPlatform = "windows-x64-patch";
    public const string FullPlatform = "windows-x64";
    public const string SetupPlatform = "windows-x64-setup";
    /// <summary>
    /// Every check path carries this channel, and CheckPlatformAsync rejects any manifest whose
    /// Channel differs from it.
    /// </summary>
    public const string Channel = "stable";

    // Upper bound for a manifest's declared package size.
    public const long MaxPackageBytes = 512L * 1024 * 1024;

    readonly HttpClient _http;
    readonly NativeBridge _native;

    /// <summary>
    /// Computed once, when the type is first used, and shared by every instance and static helper.
    /// </summary>
    public static long CurrentVersionCode { get; } = ParseVersionCode();

    static long ParseVersionCode()
    {
        var v = typeof(UpdateService).Assembly.GetName().Version;
        return v is null ? 1 : Math.Max(1, v.Build > 0 ? v.Build : 1);
    }

    /// <summary>
    /// Creates its own HttpClient with the default elapsed-time Timeout. DownloadAndVerifyAsync
    /// relies on that Timeout as the overall limit for package bodies.
    /// </summary>
    public UpdateService(NativeBridge native) : this(native, new HttpClient())
    {
    }

    internal UpdateService(NativeBridge native, HttpClient http)
    {
        _native = native;
        _http = http;
        // The user agent carries the numeric build code rather than the display version.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"belvador/{CurrentVersionCode}");
    }

    // Origin tried first; follows whichever origin last answered.
    string _preferredOrigin = RelhubBaseUrl;

    /// <summary>
    /// For example, CheckPath(SetupPlatform, 57) gives
    /// "/v1/apps/belvador/check?platform=windows-x64-setup&amp;channel=stable&amp;versionCode=57".
    /// It is a relative path, so FetchReleaseAsync can prefix either origin.
    /// </summary>
    static string CheckPath(string platform, long code) =>
        $"/v1/apps/{AppId}/check?platform={platform}&channel={Channel}&versionCode={code}";

    /// <summary>
    /// Built only from the manifest's own platform and version code, so the same path works on both
    /// origins.
    /// </summary>
    static string DownloadPath(RelhubManifest manifest) =>
        $"/v1/apps/{AppId}/{manifest.Platform}/releases/{manifest.VersionCode}/download";

    /// <summary>
    /// Both Build*Url helpers always use the primary origin, not the preferred origin tracked by
    /// FetchReleaseAsync.
    /// </summary>
    public static string BuildCheckUrl(string platform, long currentCode) =>
        RelhubBaseUrl + CheckPath(platform, currentCode);

    public static string BuildDownloadUrl(RelhubManifest manifest) =>
        RelhubBaseUrl + DownloadPath(manifest);

    /// <summary>
    /// With no manifest, it points at the latest download for the platform. With a manifest, it
    /// points at that exact release on the mirror.
    /// </summary>
    internal static string BrowserDownloadUrl(string platform, RelhubManifest? manifest) =>
        // Manual downloads intentionally skip the primary endpoint. This avoids
        // spending the shared 15-second first-origin timeout before switching
        // an interactive browser handoff to the configured mirror.
        MirrorBaseUrl + (manifest is null
            ? $"/v1/apps/{AppId}/{platform}/latest/download"
            : DownloadPath(manifest));

    /// <summary>
    /// Returns the first response whose status is not gateway-like, and the caller must dispose it.
    /// Statuses such as 403 or 500 come back as-is without trying the other origin. A cancellation
    /// from the caller's own token is not caught, so it propagates at once.
    /// </summary>
    internal async Task<HttpResponseMessage> FetchReleaseAsync(
        string path, HttpCompletionOption completion, CancellationToken ct)
    {
        // Try the origin that last answered, then the other one. Only a
        // connection, timeout, or gateway failure moves on to the
        // alternate origin.
        var preferred = _preferredOrigin;
        // If both origins are configured to the same value, both attempts go to that one address.
        var alternate = preferred == RelhubBaseUrl
            ? MirrorBaseUrl
            : RelhubBaseUrl;
        // Holds the first origin's "host · reason" label. When it is already set, a second failure
        // throws the combined error.
        string? firstFailure = null;
        foreach (var origin in new[] { preferred, alternate })
        {
            // This budget only bounds connect + headers.
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // With ResponseContentRead, GetAsync also reads the whole body before returning, so
            // that read falls inside the same 15 seconds. With ResponseHeadersRead it does not.
            attempt.CancelAfter(TimeSpan.FromSeconds(15));
            string failure;
            try
            {
                var response = await _http.GetAsync(
                    origin + path, completion, attempt.Token);
                // These four statuses count like a connection failure. For example, a 503 from the
                // preferred origin is disposed and the alternate origin is tried.
                if (response.StatusCode is System.Net.HttpStatusCode.RequestTimeout
                    or System.Net.HttpStatusCode.BadGateway
                    or System.Net.HttpStatusCode.ServiceUnavailable
                    or System.Net.HttpStatusCode.GatewayTimeout)
                {
                    failure = $"HTTP {(int)response.StatusCode}";
                    response.Dispose();
                }
                else
                {
                    // A 404 still means this origin answered; it simply
                    // has no such artifact.
                    if (response.IsSuccessStatusCode ||
                        response.StatusCode == System.Net.HttpStatusCode.NotFound)
                        _preferredOrigin = origin;
                    // The preference changes only on success or 404. A 500 is returned without
                    // changing which origin is tried first next time.
                    return response;
                }
            }
            catch (OperationCanceledException)
                when (!ct.IsCancellationRequested)
            {
                // Reached when this attempt's 15-second token fired while the caller's token did
                // not. It passes English and Chinese text to OnboardingText.For.
                failure = OnboardingText.For(
                    "request timed out", "请求超时");
            }
            catch (HttpRequestException requestFailure)
                when (!ct.IsCancellationRequested)
            {
                // TLS handshake failures get a "TLS · " prefix so they can be told apart from
                // plain connection errors. The innermost exception's message is used in both
                // cases.
                failure = requestFailure.HttpRequestError ==
                    HttpRequestError.SecureConnectionError
                    ? "TLS · " + requestFailure.GetBaseException().Message
                    : requestFailure.GetBaseException().Message;
            }

            // For example, "mirror-host · HTTP 503". Only the host is shown, not the full path.
            var label = new Uri(origin).Host + " · " + failure;
            if (firstFailure is not null)
            {
                // The message lists the first origin's failure before the second one's.
                throw new HttpRequestException(
                    OnboardingText.For(
                        "Both update addresses failed. " + firstFailure +
                        ". " + label,
                        "两个更新地址均无法连接。" + firstFailure +
                        "。" + label));
            }
            firstFailure = label;
        }
        throw new InvalidOperationException(
            "No update address is configured.");
    }

    /// <summary>
    /// For example, base code 57 gives "windows-x64-setup-57". Incremental installers are published
    /// per base version, so only the build that matches the base can apply them.
    /// </summary>
    internal static string SetupDeltaPlatform(long baseCode) =>
        SetupPlatform + "-" + baseCode.ToString(
            System.Globalization.CultureInfo.InvariantCulture);

    // Prefer the incremental installer only when it targets the same
    // version as the full installer and is smaller; the full installer
    // stays as the fallback.
    internal static UpdateCheckResult ChooseInstaller(
        UpdateCheckResult full, UpdateCheckResult? delta)
    {
        // For example, with a full installer for version 60 at 90 MB and a delta for 60 at 12 MB,
        // the delta is returned, carrying the full result's Mandatory flag and the full manifest
        // as fallback. A delta for version 59, or one that is not smaller, leaves the full result
        // unchanged.
        if (full.UpdateAvailable && full.Manifest is { } fullManifest &&
            delta is { UpdateAvailable: true,
                       Manifest.VersionCode: var targetCode } target &&
            targetCode == fullManifest.VersionCode &&
            target.Manifest.Size < fullManifest.Size)
            return target with
            {
                Mandatory = full.Mandatory,
                FullInstallerFallback = fullManifest
            };
        return full;
    }

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken ct = default)
    {
        // Builds that are not a managed app are treated as portable copies.
        if (!HostRelease.IsManagedApp(CurrentVersionCode))
        {
            // A managed host service must not be replaced with a loose
            // copy of the GUI executable. Explain the safe path instead
            // of reporting a false "up to date" result.
            if (HostRelease.OwnsPortableService)
                return new(false, false, null,
                    "This folder runs the Windows host service. " +
                    "Use the Windows installer to move it to a " +
                    "managed installation.");
            // A null result means the server has no portable release, which is reported as a
            // message rather than an exception.
            return await CheckPlatformAsync(FullPlatform, ct) ??
                   new(false, false, null,
                       "No portable Windows release is available.");
        }

        // Managed builds ask for the setup installer first. A null result means the server
        // reported no setup artifact.
        var setup = await CheckPlatformAsync(SetupPlatform, ct);
        if (setup?.Manifest is not { } setupRelease)
        {
            // Without a setup release, an installed host is checked only against the full
            // platform, and a missing full release is an error.
            if (HostRelease.IsInstalled)
            {
                var full = await CheckPlatformAsync(FullPlatform, ct)
                    ?? throw new InvalidOperationException(
                        "No Windows host release is available.");
                // For example, current build 57 with full release 57 whose host is not current
                // becomes an "update" so the user can reinstall the same build.
                if (!full.UpdateAvailable &&
                    full.Manifest?.VersionCode == CurrentVersionCode &&
                    !HostRelease.IsCurrent(CurrentVersionCode))
                    return full with
                    {
                        UpdateAvailable = true,
                        Message = "Install this build for the Windows host service " +
                                  "(administrator approval required)."
                    };
                return full;
            }
            // A managed app without an installed host falls back from patch to full package to a
            // plain "nothing published" message.
            var patch = await CheckPlatformAsync(PatchPlatform, ct);
            return patch ?? (await CheckPlatformAsync(FullPlatform, ct) ??
                             new UpdateCheckResult(false, false, null,
                                 "No release published yet."));
        }

        // Only setup-managed apps look for an incremental installer keyed to their own build code.
        if (setup.UpdateAvailable && HostRelease.IsSetupApp(CurrentVersionCode))
        {
            var delta = await CheckPlatformAsync(
                SetupDeltaPlatform(CurrentVersionCode), ct);
            return ChooseInstaller(setup, delta);
        }

        // The same version number does not mean the setup-managed
        // installation is current. Ask for one explicit reinstall instead.
        if (setupRelease.VersionCode == CurrentVersionCode &&
            !HostRelease.IsSetupCurrent(CurrentVersionCode))
            return setup with
            {
                UpdateAvailable = true,
                Message = $"Windows installer v{setupRelease.VersionName} " +
                          "is available for this PC."
            };
        // Either a newer setup release that is not an incremental candidate, or an up-to-date
        // result.
        return setup;
    }

    /// <summary>
    /// Returns null only for the server's structured not-found answer. Every other problem throws:
    /// HTTP errors, an empty body, a mismatched target, a bad size, or a rejected signature.
    /// </summary>
    internal async Task<UpdateCheckResult?> CheckPlatformAsync(
        string platform, CancellationToken ct)
    {
        using var resp = await FetchReleaseAsync(
            CheckPath(platform, CurrentVersionCode),
            HttpCompletionOption.ResponseContentRead, ct);

        if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            // A 404 is only the "no artifact for this target" signal
            // when the body is Relhub's structured not-found JSON. A
            // plain 404 (wrong route, proxy error page) must NOT be
            // reported as "no release published" — treat it as a
            // server defect instead.
            var notFoundBody = await resp.Content.ReadAsStringAsync(ct);
            // Matched as an ordinal substring of the body, not by parsing the JSON.
            if (notFoundBody.Contains(
                    "\"not_found\"", StringComparison.Ordinal))
                return null; // no artifact for this platform
            throw new InvalidOperationException(
                "Update server returned unexpected 404.");
        }
        // Any remaining non-success status, such as 500, throws HttpRequestException here.
        resp.EnsureSuccessStatusCode();

        var json = await resp.Content.ReadAsStringAsync(ct);
        // Deserialized through the source-generated AppJsonContext. A JSON null body throws
        // instead of returning null.
        var checkResp = JsonSerializer.Deserialize(json, AppJsonContext.Default.RelhubCheckResponse)
            ?? throw new InvalidDataException("Empty update check response.");
        var manifest = checkResp.Manifest;

        // Security invariants BEFORE acting on anything: the manifest must
        // address exactly what BelvaDor is, then its signature is
        // verified by the native core.
        if (manifest.App != AppId || manifest.Platform != platform || manifest.Channel != Channel)
            throw new InvalidOperationException(
                $"Manifest target mismatch: {manifest.App}/{manifest.Platform}/{manifest.Channel}");
        // For example, a size of 0 or 600 MiB is rejected. Exactly 512 MiB is accepted.
        if (manifest.Size <= 0 || manifest.Size > MaxPackageBytes)
            throw new InvalidOperationException($"Manifest package size out of bounds: {manifest.Size}");

        // The native core receives a JSON request naming the "verify_relhub_manifest" operation
        // with the manifest as its payload. It answers with JSON that holds a boolean "ok" and, on
        // failure, an "error" string.
        var requestJson = JsonSerializer.Serialize(
            new FfiRequest<RelhubManifest>("verify_relhub_manifest", manifest),
            AppJsonContext.Default.FfiRequestRelhubManifest);
        using var coreResp = JsonDocument.Parse(_native.Call(requestJson));
        // A missing "ok" or a false value rejects the manifest. A non-boolean "ok" makes
        // GetBoolean throw.
        if (!coreResp.RootElement.TryGetProperty("ok", out var okEl) || !okEl.GetBoolean())
        {
            var error = coreResp.RootElement.TryGetProperty("error", out var errEl)
                ? errEl.GetString() : "verification failed";
            throw new InvalidOperationException("Update signature rejected: " + error);
        }

        var isNewer = manifest.VersionCode > CurrentVersionCode;
        // Mandatory only when this installed build is below the
        // release's declared minimum version.
        var mandatory = isNewer && manifest.MinVersionCode > CurrentVersionCode;
        // Size in MiB for display. For example, 12582912 bytes shows as 12.0 MB.
        var sizeMb = manifest.Size / (1024.0 * 1024.0);
        var kind = platform switch
        {
            SetupPlatform => "Windows installer",
            PatchPlatform => "portable patch",
            _ when platform == SetupDeltaPlatform(CurrentVersionCode) => "incremental installer",
            _ => "full package"
        };
        var message = isNewer
            ? $"Update available: v{manifest.VersionName} (build {manifest.VersionCode}, {sizeMb:0.0} MB {kind})"
            : $"Up to date (v{manifest.VersionName}, build {CurrentVersionCode}).";

        return new UpdateCheckResult(isNewer, mandatory, manifest, message);
    }
    /// <summary>
    /// Extracts a portable zip into a staging folder inside the app folder, then starts PowerShell
    /// with the apply script and returns without waiting. The script waits up to 30 seconds for
    /// this process to exit before it moves any files.
    /// </summary>
    public static void StageAndLaunchUpdater(string zipPath)
    {
        if (HostRelease.IsManagedApp(CurrentVersionCode) ||
            HostRelease.OwnsPortableService)
            throw new InvalidOperationException(
                "Use the Windows installer to update this installation.");

        // Trimming the trailing separator makes the staging folder's parent compare equal to this
        // path in the script's GetDirectoryName check.
        var app = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(AppContext.BaseDirectory));
        if (File.GetAttributes(app).HasFlag(FileAttributes.ReparsePoint))
            // A linked app folder could redirect either the script's
            // ownership/protected-path decision or its file writes.
            // Ask the user to make the normal extracted copy first.
            throw new IOException(
                "Extract the portable app into a regular directory " +
                "before updating.");
        // The name must match the script's '^[.]belvador-update-[0-9a-f]{32}$' check. Guid "N"
        // gives exactly 32 lowercase hex digits. Staging inside the app folder also keeps the
        // script's moves on the same volume as their destinations.
        var staging = Path.Combine(
            app, $".belvador-update-{Guid.NewGuid():N}");
        // The script treats this folder as the tree to copy and derives each destination from the
        // path relative to it.
        var payload = Path.Combine(staging, "payload");
        // A fresh GUID folder means extraction never meets leftover files from an earlier attempt.
        Directory.CreateDirectory(staging);
        try
        {
            ZipFile.ExtractToDirectory(zipPath, payload);
            // Only the main executable is required. Every other file in the payload is moved over
            // the app folder as-is.
            if (!File.Exists(Path.Combine(payload, "BelvaDor.exe")))
                throw new InvalidDataException(
                    "The portable release did not contain BelvaDor.exe.");

            // Keep the script in the process environment, not on the command line:
            // paths may contain PowerShell metacharacters. Encoded UTF-16LE avoids
            // changing the user's execution policy while preserving those strings verbatim.
            var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe")) {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = app,
                ArgumentList = { "-NoProfile", "-NonInteractive", "-EncodedCommand",
                    Convert.ToBase64String(Encoding.Unicode.GetBytes(PortableApplyScript)) },
                Environment = { ["MOONRD_PORTABLE_APP"] = app, ["MOONRD_PORTABLE_STAGE"] = staging }
            };
            // The script waits on this PID only when that process's path is the BelvaDor.exe in
            // the app folder.
            psi.Environment["MOONRD_PORTABLE_PID"] = Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // The updater must not be the process being replaced.
            psi.Environment["MOONRD_PORTABLE_LOG"] = Path.Combine(
                ReleaseStorage.Downloads, "apply-update.log");
            // Disposing the Process object releases only the handle, and the updater keeps
            // running.
            using var started = Process.Start(psi) ??
                throw new IOException("Could not start the portable updater.");
        }
        catch
        {
            // Any failure before the updater starts removes the staging folder. Once it has
            // started, the script owns cleanup.
            Directory.Delete(staging, recursive: true);
            throw;
        }
    }

    // Verified download into the user's Downloads folder: hard size
    // ceiling, incremental SHA-256 against the manifest, then publish.
    // Returns the final artifact path.
    public async Task<string> DownloadAndVerifyAsync(
        RelhubManifest manifest, CancellationToken ct = default) =>
        await DownloadAndVerifyAsync(manifest, ReleaseStorage.Downloads, ct);

    /// <summary>
    /// Accepts only the setup or matching incremental platform with an .exe file name. It downloads
    /// the installer, or reuses a verified cached copy, and then starts it.
    /// </summary>
    internal async Task LaunchInstallerAsync(RelhubManifest manifest)
    {
        if ((manifest.Platform != SetupPlatform &&
             manifest.Platform != SetupDeltaPlatform(CurrentVersionCode)) ||
            !manifest.File.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Expected a Windows installer release.");
        var path = await DownloadAndVerifyAsync(manifest);
        // Hold one read-only handle until process launch. Re-opening the
        // verified path would leave a check-then-launch window that is not
        // bound to the package bytes we inspected.
        using var locked = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // FileShare.Read keeps other writers out while this handle is open, so the bytes hashed
        // here are the bytes present when the shell starts the file.
        var digest = await SHA256.HashDataAsync(locked);
        if (!Convert.ToHexString(digest).Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The installer changed after download.");
        // UseShellExecute starts the installer through the Windows shell, the same way as opening
        // it from Explorer.
        var psi = new ProcessStartInfo(path) { UseShellExecute = true };
        using var process = Process.Start(psi)
            ?? throw new IOException("Could not launch the Windows installer.");
    }

    /// <summary>
    /// Returns an existing file at the final path if its length and hash already match. Otherwise
    /// it streams a new copy through a part file and replaces the final file only after every check
    /// passes.
    /// </summary>
    internal async Task<string> DownloadAndVerifyAsync(
        RelhubManifest manifest, string dir, CancellationToken ct)
    {
        Directory.CreateDirectory(dir);
        // GetFileName drops any directory parts of manifest.File, so the artifact always lands
        // directly in dir.
        var name = Path.GetFileName(manifest.File);
        // For example, "setup.exe.<32 hex>.part". Each call gets its own part file, so overlapping
        // downloads never write into the same file.
        var partPath = Path.Combine(dir, name + "." + Guid.NewGuid().ToString("N") + ".part");
        var finalPath = Path.Combine(dir, name);

        // A stale or mismatched cached file is ignored here and overwritten later by the Move.
        if (File.Exists(finalPath))
        {
            await using FileStream cached = File.OpenRead(finalPath);
            if (cached.Length == manifest.Size &&
                Convert.ToHexString(await SHA256.HashDataAsync(cached, ct))
                    .Equals(manifest.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                return finalPath;
            }
        }

        // FetchReleaseAsync owns both origin probes and the 15-second
        // connect/header budget. The inherited HttpClient.Timeout remains a
        // hard elapsed-time guard for chunked package bodies.
        using var resp = await FetchReleaseAsync(
            DownloadPath(manifest), HttpCompletionOption.ResponseHeadersRead, ct);
        // A 404 or other error status from the origin that answered throws before any file is
        // created.
        resp.EnsureSuccessStatusCode();

        try
        {
            // The package is hashed while it streams, so it never needs to be read back from disk.
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

            long total = 0;
            await using (Stream source = await resp.Content.ReadAsStreamAsync(ct))
            await using (FileStream output = File.Create(partPath))
            {
                var buf = new byte[64 * 1024];
                int n;
                while ((n = await source.ReadAsync(buf, ct)) > 0)
                {
                    total += n;
                    // A body longer than the manifest stops on the chunk that crosses the limit.
                    // For example, with a 100000-byte manifest, the second 64 KiB chunk brings the
                    // total to 131072 bytes and throws.
                    if (total > manifest.Size)
                        throw new InvalidDataException("Downloaded file exceeded manifest size.");
                    sha.AppendData(buf, 0, n);
                    await output.WriteAsync(buf.AsMemory(0, n), ct);
                }
            }

            // Catches a body that ends early, which the running ceiling cannot detect.
            if (total != manifest.Size)
                throw new InvalidDataException($"Downloaded {total} bytes, expected {manifest.Size}.");

            // The hash is produced as lowercase hex, and the comparison ignores case, so an
            // uppercase manifest digest also matches.
            var actual = Convert.ToHexStringLower(sha.GetHashAndReset());
            if (!string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("SHA-256 mismatch on downloaded update package.");

            // Publishing happens only after size and hash both pass, replacing any older file of
            // the same name.
            File.Move(partPath, finalPath, overwrite: true);
            return finalPath;
        }
        finally
        {
            // On failure this removes the partial file. After success the Move has already taken
            // it away.
            if (File.Exists(partPath)) File.Delete(partPath);
        }
    }

    /// <summary>
    /// The script first checks that the staging folder sits directly in the app folder, has the
    /// expected name and is not a link. It then waits for this process, refuses to continue if the
    /// host service runs from this folder or another copy is open, and moves each payload file into
    /// place after backing up any existing file. On failure it restores in reverse order. It keeps
    /// the staging folder only when a restore failed, and restarts the app when the parent had
    /// exited and nothing was kept.
    /// </summary>
    const string PortableApplyScript = """
        $ErrorActionPreference = 'Stop'
        $appDir = $env:MOONRD_PORTABLE_APP
        $work = $env:MOONRD_PORTABLE_STAGE
        if ([IO.Path]::GetDirectoryName($work) -ne $appDir -or
            [IO.Path]::GetFileName($work) -notmatch '^[.]belvador-update-[0-9a-f]{32}$' -or
            (Get-Item -LiteralPath $work -Force).Attributes -band [IO.FileAttributes]::ReparsePoint) {
            throw 'Invalid portable update staging directory.'
        }

        $exe = Join-Path $appDir 'BelvaDor.exe'
        $payload = Join-Path $work 'payload'
        $backups = Join-Path $work 'backup'
        $processed = [Collections.Generic.List[object]]::new()
        $keepBackups = $false
        $parentExited = $false
        function Log($message) {
            try { Add-Content -LiteralPath $env:MOONRD_PORTABLE_LOG -Value "$(Get-Date -Format o) $message" } catch {}
        }
        function Assert-RegularPath($path) {
            if (![IO.Path]::GetFullPath($path).StartsWith($appDir + '\', [StringComparison]::OrdinalIgnoreCase)) {
                throw "Invalid portable destination: $path"
            }
            while ($path -ne $appDir) {
                if (!(Test-Path -LiteralPath $path)) {
                    $path = Split-Path -Parent $path
                    continue
                }
                if ((Get-Item -LiteralPath $path -Force).Attributes -band [IO.FileAttributes]::ReparsePoint) {
                    throw "Cannot update linked path: $path"
                }
                $path = Split-Path -Parent $path
            }
        }

        try {
            $parentProcess = Get-Process -Id ([int]$env:MOONRD_PORTABLE_PID) -ErrorAction SilentlyContinue
            if ($parentProcess -and $parentProcess.Path -eq $exe) {
                Wait-Process -InputObject $parentProcess -Timeout 30
            }
            $parentExited = $true
            $service = Get-CimInstance Win32_Service -Filter "Name='BelvaDorHost'"
            $image = $service.PathName
            if ($image -and $image.TrimStart('"').StartsWith($appDir + '\', [StringComparison]::OrdinalIgnoreCase)) {
                throw 'This folder runs the Windows host service. Update it with the Windows installer.'
            }
            $other = Get-Process BelvaDor -ErrorAction SilentlyContinue |
                Where-Object { $_.Path -eq $exe } | Select-Object -First 1
            if ($other) {
                $parentExited = $false
                throw 'Close all BelvaDor windows running from this folder before retrying.'
            }

            foreach ($file in Get-ChildItem -LiteralPath $payload -Recurse -File) {
                $relative = $file.FullName.Substring($payload.Length + 1)
                $dest = Join-Path $appDir $relative
                Assert-RegularPath $dest
                $backup = $null
                if (Test-Path -LiteralPath $dest) {
                    $backup = Join-Path $backups $relative
                    [IO.Directory]::CreateDirectory((Split-Path -Parent $backup)) | Out-Null
                    [IO.File]::Move($dest, $backup)
                } else {
                    [IO.Directory]::CreateDirectory((Split-Path -Parent $dest)) | Out-Null
                }
                $processed.Add(@{ Dest = $dest; Backup = $backup })
                [IO.File]::Move($file.FullName, $dest)
            }
            Log 'Portable update applied.'
        } catch {
            Log "Portable update failed: $_"
            for ($i = $processed.Count - 1; $i -ge 0; $i--) {
                $item = $processed[$i]
                try {
                    [IO.File]::Delete($item.Dest)
                    if ($item.Backup) { [IO.File]::Move($item.Backup, $item.Dest) }
                } catch {
                    $keepBackups = $true
                    Log "Could not restore $($item.Dest): $_"
                }
            }
        } finally {
            if (!$keepBackups) {
                try { Remove-Item -LiteralPath $work -Recurse -Force } catch { Log "Cleanup failed: $_" }
            }
        }
        if ($parentExited -and !$keepBackups -and (Test-Path -LiteralPath $exe)) {
            Start-Process -FilePath $exe -WorkingDirectory $appDir
        }
        """;
}
