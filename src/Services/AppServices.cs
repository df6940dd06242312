/*
 * Prepares remote connections and upgrades the Windows host service. DeviceConnection turns a
 * chosen host into connection parameters in three steps. It loads or registers a viewer identity,
 * invites the host over a WebSocket signalling channel, and then picks one of three routes:
 * loopback, the local service's virtual-network RPC port, or a newly issued network credential.
 * HostRelease reads the service's registry image path to find the active release, stages and
 * unpacks new releases, and switches the service with a PowerShell script that rolls back on
 * failure. NativeBridge wraps the native library, which both classes reach, and forwards its
 * events as parsed JSON. OnboardingText picks English or Chinese UI strings from the current UI
 * culture.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using BelvaDor.Models;
using BelvaDor.ViewModels;

namespace BelvaDor.Services;

/// <summary>
/// Builds everything a viewer needs to open a session with one of the account's hosts, using the
/// signed-in session, the configured server and the local host service's pipe.
/// </summary>
internal static class DeviceConnection
{
    /// <summary>
    /// Order matters. The identity comes first because its token authenticates every later HTTP
    /// call. The invite comes before the local probe so the endpoint port is always known. A
    /// credential is requested only when neither local shortcut applies.
    /// </summary>
    internal static async Task<FfiConnectParams> PrepareAsync(DeviceItem target, CancellationToken ct)
    {
        if (target.Kind != "host") throw new InvalidOperationException("This device is a controller, not a host.");
        SsoSession session = AppServices.Sso.CurrentSession ?? throw new InvalidOperationException("Sign in to connect.");
        // Trailing slashes are trimmed so the same server always hashes to the same identity file
        // and compares equal to the service's reported server URL.
        string server = AppConfig.ServerUrl.TrimEnd('/');
        ViewerIdentity viewer = await GetIdentityAsync(server, session.UserSub, ct);
        using HttpClient http = new() { BaseAddress = new Uri(server + "/"), Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.Authorization = new("Device", viewer.Token);
        IPEndPoint endpoint = await InviteAsync(http, target.Id, ct);
        // local means the target is this machine's own host. rpc holds the port of a virtual
        // network the local service already runs for the same user and server.
        bool local = false; ushort? rpc = null;
        try
        {
            // If the pipe is unreachable, the IOException is swallowed below and both local and
            // rpc keep their defaults. The connection then falls back to requesting its own
            // credential.
            PipeResponse status = await AppServices.Pipe.CallAsync("status", null, ct);
            JsonElement rpcPort;
            // The target counts as this PC only when the service reports both the same device id
            // and the same public key as the listed host.
            if (status.Ok && status.Result is { } result && result.GetProperty("deviceId").GetString() == target.Id && result.GetProperty("publicKey").GetString() == target.PublicKey) local = true;
            // Reuse of the service's network requires a matching user subject, the same server URL
            // ignoring trailing slashes, and a non-zero RPC port that fits in a ushort. If any
            // property in the chain is missing, GetProperty throws rather than returning false.
            if (!local && status.Result is { } info && info.GetProperty("userSub").GetString() == session.UserSub && info.GetProperty("serverUrl").GetString()?.TrimEnd('/') == server && info.GetProperty("live").GetProperty("network").GetProperty("et").TryGetProperty("rpcPort", out rpcPort) && rpcPort.TryGetUInt16(out ushort port) && port > 0) rpc = port;
        }
        catch (IOException) { }
        ViewerOverlay? credential = null;
        // A credential is needed only when no existing network can be reused. The request body
        // declares an empty occupied list.
        if (!local && rpc is null)
        {
            using StringContent req = new("{\"occupied\":[]}", System.Text.Encoding.UTF8, "application/json");
            using HttpResponseMessage resp = await http.PostAsync("v1/et/credential", req, ct);
            resp.EnsureSuccessStatusCode();
            credential = JsonSerializer.Deserialize(await resp.Content.ReadAsStringAsync(ct), AppJsonContext.Default.ViewerOverlay) ?? throw new IOException("Empty viewer network credential.");
        }
        return new(new IPEndPoint(local ? IPAddress.Loopback : endpoint.Address, endpoint.Port).ToString(), target.PublicKey, viewer.Seed, viewer.Id, Environment.MachineName, 0, credential, rpc);
    }

    /// <summary>
    /// Returns one persistent viewer device per server and user on this Windows account. It reuses
    /// the cached identity when the server still lists it and registers a new one otherwise.
    /// </summary>
    private static async Task<ViewerIdentity> GetIdentityAsync(string server, string subject, CancellationToken ct)
    {
        // The identity file is encrypted with DPAPI (ProtectedData), which exists only on Windows.
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelvaDor");
        Directory.CreateDirectory(dir);
        // The file name comes from a SHA-256 of server and subject joined by a newline, so each
        // server/user pair gets its own file. The separator keeps pairs such as "ab"+"c" and
        // "a"+"bc" distinct.
        string hash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(server + "\n" + subject)));
        string path = Path.Combine(dir, "viewer-" + hash + ".bin");
        using FileStream guard = new(path + ".lock", FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
        // The exclusive .lock stream opened above stays open until the method returns, so another
        // process cannot read or rewrite the identity at the same time.
        if (File.Exists(path))
        {
            // Unprotect uses the CurrentUser scope, so a file copied from another Windows user
            // cannot be decrypted and this call throws.
            byte[] plain = ProtectedData.Unprotect(await File.ReadAllBytesAsync(path, ct), null, DataProtectionScope.CurrentUser);
            ViewerIdentity cached = JsonSerializer.Deserialize(plain, AppJsonContext.Default.ViewerIdentity) ?? throw new IOException("Invalid viewer identity.");
            // Validate the token without minting another live device identity every time the page opens.
            if ((await AppServices.Api.ListDevicesAsync(ct)).Any(d => d.Id == cached.Id && d.PublicKey == cached.PublicKey && d.Kind == "viewer")) return cached;
        }
        // The native library generates the device key and returns its seed. The public key is
        // learned only from the signing step that follows.
        JsonElement generated = NativeResult("{\"method\":\"generate_device_key\"}");
        string seed = generated.GetProperty("seed").GetString()!;
        ChallengeResponse challenge = await AppServices.Api.RequestChallengeAsync(ct);
        // The signature covers the server's challenge nonce, the user subject and the kind
        // "viewer", tying this registration to one challenge and one account.
        JsonElement signed = NativeResult(JsonSerializer.Serialize(new FfiRequest<SignViewerRegistration>("sign_registration", new(seed, challenge.Nonce, subject, "viewer")), AppJsonContext.Default.FfiRequestSignViewerRegistration));
        string publicKey = signed.GetProperty("publicKey").GetString()!;
        RegisterDeviceResponse registered = await AppServices.Api.RegisterDeviceAsync(new(Environment.MachineName + " (controller)", "viewer", publicKey, challenge.Nonce, signed.GetProperty("signature").GetString()!), ct);
        ViewerIdentity identity = new(seed, publicKey, registered.Device.Id, registered.DeviceToken);
        // Seed, public key, device id and token are stored together, so a later run can both
        // authenticate and sign without registering again.
        byte[] encrypted = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(identity, AppJsonContext.Default.ViewerIdentity), null, DataProtectionScope.CurrentUser);
        // Another controller process may have won the registration race; one stable identity prevents
        // each device listing from accumulating orphan devices.
        await File.WriteAllBytesAsync(path + ".tmp", encrypted, ct);
        // Writing to .tmp and then moving with overwrite replaces the file in one step, so a
        // reader never sees a half-written identity.
        File.Move(path + ".tmp", path, true);
        return identity;
    }

    /// <summary>
    /// Unwraps the native call envelope. If ok is false, the error text becomes an IOException;
    /// otherwise the result element is returned. When the library is not loaded, Call's ok:false
    /// reply makes this throw.
    /// </summary>
    internal static JsonElement NativeResult(string request)
    {
        using JsonDocument doc = JsonDocument.Parse(AppServices.Native.Call(request));
        JsonElement root = doc.RootElement;
        if (!root.GetProperty("ok").GetBoolean()) throw new IOException(root.GetProperty("error").GetString());
        // Clone is required because the JsonDocument is disposed on return, and a non-cloned
        // element would point into released memory.
        return root.GetProperty("result").Clone();
    }

    /// <summary>
    /// Invites a host through the signalling WebSocket and waits until that host answers with a
    /// usable IPv4 endpoint, rejects, or the server reports an error.
    /// </summary>
    private static async Task<IPEndPoint> InviteAsync(HttpClient http, string hostId, CancellationToken ct)
    {
        using HttpResponseMessage ticketResponse = await http.PostAsync("v1/signal/ticket", null, ct);
        ticketResponse.EnsureSuccessStatusCode();
        using JsonDocument ticket = JsonDocument.Parse(await ticketResponse.Content.ReadAsStringAsync(ct));
        UriBuilder builder = new(new Uri(http.BaseAddress!, "v1/signal"))
        {
            Scheme = http.BaseAddress!.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Query = "ticket=" + Uri.EscapeDataString(ticket.RootElement.GetProperty("ticket").GetString()!)
        };
        using ClientWebSocket ws = new();
        await ws.ConnectAsync(builder.Uri, ct);
        // A fresh session id per invite lets the loop ignore replies that belong to other sessions
        // on the same socket.
        string id = Guid.NewGuid().ToString("N");
        ArrayBufferWriter<byte> writer = new();
        using (Utf8JsonWriter w = new(writer))
        {
            w.WriteStartObject(); w.WriteString("type", "invite"); w.WriteString("session", id); w.WriteString("to", hostId); w.WriteEndObject();
        }
        // The invite is sent as a single complete text frame (endOfMessage true).
        await ws.SendAsync(writer.WrittenMemory, WebSocketMessageType.Text, true, ct);
        byte[] buffer = new byte[4096];
        while (true)
        {
            using MemoryStream message = new(); ValueWebSocketReceiveResult result;
            // Fragments are accumulated until EndOfMessage. A close frame, or more than 64 KiB of
            // total reply, aborts the wait with an IOException.
            do { result = await ws.ReceiveAsync(buffer.AsMemory(), ct); if (result.MessageType == WebSocketMessageType.Close) throw new IOException("Signalling closed before the host replied."); if (message.Length + result.Count > 64 * 1024) throw new IOException("Oversized signalling reply."); message.Write(buffer, 0, result.Count); } while (!result.EndOfMessage);
            using JsonDocument reply = JsonDocument.Parse(message.ToArray());
            JsonElement json = reply.RootElement;
            // Replies for other sessions are skipped. The error check comes before the sender
            // check because server errors do not carry the host's id in "from".
            if (!json.TryGetProperty("session", out JsonElement session) || session.GetString() != id) continue;
            string type = json.GetProperty("type").GetString()!;
            if (type == "error") throw new IOException("Signalling: " + json.GetProperty("code").GetString());
            // A reply for this session from any device other than the invited host is ignored.
            if (!json.TryGetProperty("from", out JsonElement from) || from.GetString() != hostId) continue;
            JsonElement data = json.GetProperty("data");
            if (type == "reject") throw new IOException("Host: " + data.GetProperty("reason").GetString());
            // Only an IPv4 address with a non-zero port ends the loop. Any other message type, or
            // a quic-endpoint reply with bad data, keeps waiting until the token cancels.
            if (type == "quic-endpoint" && IPAddress.TryParse(data.GetProperty("ipv4").GetString(), out IPAddress? address) && address.AddressFamily == AddressFamily.InterNetwork && data.GetProperty("port").TryGetUInt16(out ushort port) && port > 0) return new IPEndPoint(address, port);
        }
    }
}
/// <summary>
/// Locates host releases under Program Files and compares them with the Windows service's
/// registered image path. It installs new releases and moves the service onto them.
/// </summary>
internal static class HostRelease
{
    /// <summary>
    /// Computed once per process from the ProgramFiles folder. Versioned releases live under
    /// releases\&lt;code&gt; and setup installs live under installed\0.1.&lt;code&gt;.
    /// </summary>
    private static readonly string ProductRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "BelvaDor");
    private static readonly string Root = Path.Combine(ProductRoot, "releases");
    private static string DirectoryFor(long code) => Path.Combine(Root, code.ToString(CultureInfo.InvariantCulture));
    internal static string AppFor(long code) => Path.Combine(DirectoryFor(code), "BelvaDor.exe");
    /// <summary>
    /// The raw ImagePath of the host service from the registry, or null off Windows or when the
    /// service is not registered. IsInstalled depends on this being null.
    /// </summary>
    private static string? ServiceCommand
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return null;
            return Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\BelvaDorHost", "ImagePath", null) as string;
        }
    }
    internal static bool IsInstalled => ServiceCommand is not null;
    /// <summary>
    /// Matches only the exact quoted command with the " run" suffix, ignoring case. A service
    /// pointed at the same executable with other arguments does not count as current.
    /// </summary>
    internal static bool IsCurrent(long code) => string.Equals(ServiceCommand, "\"" + Path.Combine(DirectoryFor(code), "moonrd-service.exe") + "\" run", StringComparison.OrdinalIgnoreCase);
    internal static string SetupDirectory(long code) => Path.Combine(ProductRoot, "installed", $"0.1.{code}");
    // Inno Setup owns the uninstaller at the platform version, not this manifest's wire build.
    internal static bool IsSetupCurrent(long code) => string.Equals(ServiceCommand, "\"" + Path.Combine(SetupDirectory(code), "moonrd-service.exe") + "\" run", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True only when this app runs from the setup directory for the given code and the uninstall
    /// registry entry reports the same 0.1.&lt;code&gt; version.
    /// </summary>
    internal static bool IsSetupApp(long code) => OperatingSystem.IsWindows() && string.Equals(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory), SetupDirectory(code), StringComparison.OrdinalIgnoreCase) && Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\{7E4B6C9A-2F51-4B8E-9C3A-8D1A2B5E4F01}_is1", "DisplayVersion", null) as string == $"0.1.{code}";
    /// <summary>
    /// True when the running app sits in either managed layout for the given code: the setup
    /// directory or the versioned release directory.
    /// </summary>
    internal static bool IsManagedApp(long code) => ReleaseStorage.SamePath(AppContext.BaseDirectory, SetupDirectory(code)) || ReleaseStorage.SamePath(AppContext.BaseDirectory, DirectoryFor(code));
    /// <summary>
    /// True when the service's executable lives in the same folder as this running app.
    /// </summary>
    internal static bool OwnsPortableService => ReleaseStorage.SamePath(AppContext.BaseDirectory, ServiceDirectory(ServiceCommand));
    /// <summary>
    /// Takes everything up to the first ".exe", strips quotes and returns the folder. For example,
    /// "\"X\\releases\\42\\moonrd-service.exe\" run" gives X\releases\42. A command without ".exe"
    /// gives null.
    /// </summary>
    private static string? ServiceDirectory(string? command) { if (string.IsNullOrEmpty(command)) return null; int exe = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase); return exe < 0 ? null : Path.GetDirectoryName(command[..(exe + 4)].Trim('"')); }
    /// <summary>
    /// Downloads the newest platform release unless it is already unpacked, then activates it.
    /// expectedCode, when given, pins the exact version the user agreed to install.
    /// </summary>
    internal static async Task InstallAsync(long? expectedCode)
    {
        // Upgrading assumes an existing service registration. First-time creation is handled only
        // inside the activation script.
        if (!IsInstalled) throw new InvalidOperationException("The Windows host service is not installed.");
        Directory.CreateDirectory(Root);
        using FileStream installLock = OpenInstallLock();
        using NativeBridge native = new();
        // A separate native bridge is created because the update check and verification run
        // through it. The using declaration disposes it when installation ends.
        native.Initialize();
        UpdateService updates = new(native);
        UpdateCheckResult? latest = await updates.CheckPlatformAsync(UpdateService.FullPlatform, default);
        // && binds tighter than ||, so this rejects a missing manifest, a version older than the
        // running one, or a version other than expectedCode when that is supplied.
        if (latest?.Manifest is null || latest.Manifest.VersionCode < UpdateService.CurrentVersionCode || expectedCode is not null && latest.Manifest.VersionCode != expectedCode) throw new InvalidOperationException("The stable release changed. Check for updates again.");
        RelhubManifest manifest = latest.Manifest; string dest = DirectoryFor(manifest.VersionCode);
        // An existing release folder is trusted as complete, because it only appears after the
        // required-file check and the move below.
        if (!Directory.Exists(dest))
        {
            // A unique staging folder beside the releases keeps concurrent or failed attempts
            // apart and keeps the final Directory.Move on one volume.
            string staging = Directory.CreateDirectory(Path.Combine(Root, $"staging-{Guid.NewGuid():N}")).FullName;
            try
            {
                string archive = await updates.DownloadAndVerifyAsync(manifest, staging, default);
                // The host service executable is part of the release; an incomplete unpack must not
                // replace the running service.
                System.IO.Compression.ZipFile.ExtractToDirectory(archive, staging);
                File.Delete(archive);
                // Each listed executable must be present after unpacking; any missing one stops
                // the install before the folder becomes a release.
                foreach (string required in new[] { "BelvaDor.exe", "moonrd-service.exe", "moonrd-agent.exe", "easytier\\easytier-core.exe" })
                    if (!File.Exists(Path.Combine(staging, required))) throw new InvalidDataException("Incomplete host release: " + required);
                // After the move, the finally block finds no staging folder. On any earlier
                // failure it deletes the partial unpack.
                Directory.Move(staging, dest);
            }
            finally { if (Directory.Exists(staging)) Directory.Delete(staging, true); }
        }
        await ActivateAndPruneAsync(dest);
    }
    /// <summary>
    /// Activates an already unpacked release while holding the same install lock that InstallAsync
    /// holds.
    /// </summary>
    internal static async Task ActivateAsync(string dest) { using FileStream installLock = OpenInstallLock(); await ActivateAndPruneAsync(dest); }
    /// <summary>
    /// FileShare.None makes the lock exclusive between processes for as long as the stream stays
    /// open.
    /// </summary>
    private static FileStream OpenInstallLock() => new(Path.Combine(ProductRoot, "install.lock"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
    private static async Task ActivateAndPruneAsync(string dest)
    {
        // The previous service folder is captured before the switch so pruning can keep it as a
        // fallback.
        string? previous = ServiceDirectory(ServiceCommand);
        // Standard error is redirected so the script's failure message can be reported in the
        // thrown exception.
        ProcessStartInfo psi = new(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
        psi.ArgumentList.Add("-NoProfile"); psi.ArgumentList.Add("-NonInteractive"); psi.ArgumentList.Add("-EncodedCommand");
        // The script creates the service if it is absent, or stops it, repoints it to the new
        // image as Automatic and starts it. It then checks over the service pipe that status is ok
        // and callerIsAdmin is true. On any failure it restores the old path, start mode and
        // running state, or uninstalls a service it just created. -EncodedCommand expects Base64
        // of UTF-16LE text, which is what Encoding.Unicode produces.
        psi.ArgumentList.Add(Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes("$ErrorActionPreference = 'Stop'\n$svc = Get-CimInstance Win32_Service -Filter \"Name='BelvaDorHost'\"\nif (!$svc) {\n    & $env:MOONRD_NEW_SERVICE install\n    if ($LASTEXITCODE -ne 0) {\n        $code = $LASTEXITCODE\n        $created = Get-CimInstance Win32_Service -Filter \"Name='BelvaDorHost'\"\n        if ($created.PathName -eq ('\"' + $env:MOONRD_NEW_SERVICE + '\" run')) {\n            & $env:MOONRD_NEW_SERVICE uninstall\n        }\n        throw \"Creating the host service failed ($code).\"\n    }\n}\n$old = $svc.PathName\n$wasRunning = $svc.State -eq 'Running'\n$target = '\"' + $env:MOONRD_NEW_SERVICE + '\" run'\n$oldMode = @{ Auto = 'Automatic'; Manual = 'Manual'; Disabled = 'Disabled' }[[string]$svc.StartMode]\nfunction Set-Image($path, $mode) {\n    $r = Invoke-CimMethod -InputObject $svc -MethodName Change -Arguments @{ PathName = $path; StartMode = $mode }\n    if ($r.ReturnValue -ne 0) { throw \"Changing the host service path failed ($($r.ReturnValue)).\" }\n}\ntry {\n    if ($svc) {\n        Stop-Service BelvaDorHost\n        Set-Image $target 'Automatic'\n        Start-Service BelvaDorHost\n    }\n    $p = [IO.Pipes.NamedPipeClientStream]::new('.', 'moonrd-service', [IO.Pipes.PipeDirection]::InOut)\n    try {\n        $p.Connect(10000)\n        $b = [Text.Encoding]::UTF8.GetBytes('{\"id\":1,\"method\":\"status\"}' + [char]10)\n        $p.Write($b,0,$b.Length)\n        $read = [IO.StreamReader]::new($p).ReadLineAsync()\n        if (!$read.Wait(10000)) { throw 'Host service timed out.' }\n        $status = $read.Result | ConvertFrom-Json\n        if (!$status.ok -or !$status.result.callerIsAdmin) { throw 'Host administrator check failed.' }\n    } finally { $p.Dispose() }\n} catch {\n    $cause = $_\n    if ($svc) {\n        Stop-Service BelvaDorHost\n        Set-Image $old $oldMode\n        if ($wasRunning) { Start-Service BelvaDorHost }\n    } else {\n        & $env:MOONRD_NEW_SERVICE uninstall\n    }\n    throw $cause\n}")));
        // The new executable path is passed through the environment, so the script never has to
        // quote it inside its own source.
        psi.Environment["MOONRD_NEW_SERVICE"] = Path.Combine(dest, "moonrd-service.exe");
        using Process proc = Process.Start(psi) ?? throw new IOException("Cannot start Windows service configuration.");
        // Standard error is read to the end before waiting for exit, so a full pipe buffer cannot
        // block the child process.
        string error = await proc.StandardError.ReadToEndAsync(); await proc.WaitForExitAsync();
        if (proc.ExitCode != 0) throw new IOException("Windows service upgrade failed. " + error);
        // Pruning runs only when the registry confirms the service now points at the new release.
        if (!ReleaseStorage.SamePath(dest, ServiceDirectory(ServiceCommand))) return;
        try
        {
            // Executables of running product processes are collected so pruning leaves the folders
            // of anything still in use.
            List<string> protectedExecutables = new();
            foreach (string name in new[] { "BelvaDor", "moonrd-service", "moonrd-agent", "moonrd-host", "easytier-core", "easytier-cli" })
                foreach (Process process in Process.GetProcessesByName(name)) using (process) { if (process.MainModule?.FileName is { } executable) protectedExecutables.Add(executable); }
            ReleaseStorage.PruneInstalled(ProductRoot, dest, previous, protectedExecutables);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception or InvalidOperationException) { /* New service is activated; stale releases are retried at next startup. */ }
    }
}

public sealed partial class NativeBridge : IDisposable
{
    /// <summary>
    /// Every import below binds to this native library. A missing library surfaces as
    /// DllNotFoundException on the first call, in Initialize.
    /// </summary>
    private const string DllName = "moonrd_ffi";
    /// <summary>
    /// Stops the event pump when the bridge is disposed.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set only by Initialize. Until it is true, Call returns an error envelope instead of reaching
    /// native code.
    /// </summary>
    private bool _available;

    [DllImport(DllName)] private static extern int moonrd_init();
    [DllImport(DllName)] private static extern IntPtr moonrd_call([MarshalAs(UnmanagedType.LPUTF8Str)] string requestJson);
    [DllImport(DllName)] private static extern IntPtr moonrd_next_event(uint timeoutMs);
    [DllImport(DllName)] private static extern void moonrd_free_str(IntPtr ptr);
    [DllImport(DllName)] private static extern void moonrd_shutdown();

    /// <summary>
    /// Raised on a background thread. The document is disposed as soon as handlers return, so
    /// handlers must copy anything they keep.
    /// </summary>
    public event Action<JsonDocument>? EventReceived;
    public bool IsAvailable => _available;

    /// <summary>
    /// Must run before Call or events work. Native init must return 0 to mark the bridge available
    /// and start the event pump.
    /// </summary>
    public void Initialize()
    {
        try
        {
            _available = moonrd_init() == 0;
            // The pump is not awaited; it runs until Dispose cancels _cts.
            if (_available) _ = Task.Run(PumpEventsAsync, _cts.Token);
        }
        catch (DllNotFoundException)
        {
            _available = false;
        }
    }

    /// <summary>
    /// Returns the native JSON reply, or a synthetic ok:false envelope when the library is
    /// unavailable or returns a null pointer.
    /// </summary>
    public string Call(string requestJson)
    {
        if (!_available) return "{\"ok\":false,\"error\":\"moonrd_ffi.dll not loaded\"}";
        IntPtr ptr = moonrd_call(requestJson);
        if (ptr == IntPtr.Zero) return "{\"ok\":false,\"error\":\"null response\"}";
        try
        {
            // The string is copied into managed memory before the native buffer is released below.
            return Marshal.PtrToStringUTF8(ptr) ?? "{}";
        }
        finally
        {
            // The native library owns the returned buffer, which must go back through
            // moonrd_free_str and not a managed free.
            moonrd_free_str(ptr);
        }
    }

    /// <summary>
    /// Polls the native event queue with a 200 ms native timeout and a 10 ms pause after empty
    /// polls, until cancellation.
    /// </summary>
    private async Task PumpEventsAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            IntPtr ptr = moonrd_next_event(200);
            if (ptr == IntPtr.Zero)
            {
                await Task.Delay(10, _cts.Token);
                continue;
            }

            string json;
            try
            {
                // As in Call, the text is copied before the pointer is freed in the finally block.
                json = Marshal.PtrToStringUTF8(ptr)!;
            }
            finally
            {
                moonrd_free_str(ptr);
            }

            if (string.IsNullOrEmpty(json)) continue;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json);
                // Parse failures and handler exceptions are both swallowed, so one bad event or
                // handler cannot stop the pump.
                EventReceived?.Invoke(doc);
            }
            catch { }
        }
    }

    /// <summary>
    /// Cancels the pump first, then shuts the native side down only if init succeeded, and finally
    /// releases the token source.
    /// </summary>
    public void Dispose()
    {
        _cts.Cancel();
        if (_available)
        {
            try
            {
                moonrd_shutdown();
            }
            catch { }
        }
        _cts.Dispose();
    }
}

/// <summary>
/// Each property re-reads the current UI culture, so strings follow a culture change made after
/// startup.
/// </summary>
public static class OnboardingText
{
    /// <summary>
    /// Any Chinese culture (zh-CN, zh-TW and so on) selects the Chinese text, because only the
    /// two-letter language code is compared.
    /// </summary>
    public static bool IsChinese => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh";
    public static string For(string english, string chinese) => IsChinese ? chinese : english;
    public static string Devices => For("Devices", "设备");
    public static string ThisPc => For("This PC", "本机被控");
    public static string Account => For("Account", "账号");
    public static string YourDevices => For("Your Devices", "我的设备");
    public static string DeviceSummary => For("Connect to an online host on your account.", "可连接此账号下的在线被控电脑。");
    public static string SignIn => For("Sign in with Moon SSO", "登录 Moon 账号");
    public static string SignOut => For("Sign out", "退出登录");
    public static string Refresh => For("Refresh", "刷新");
    public static string RemoteAccess => For("Enable Remote Access", "启用远程控制");
    public static string HostSetupHint => For("Register this PC and set its connection PIN. Windows may ask for administrator approval.", "注册这台电脑并设置连接 PIN。Windows 可能要求管理员确认。");
    public static string VirtualNetwork => For("virtual network", "虚拟网络");
    public static string Presence => For("presence & invites", "在线状态与连接邀请");
    public static string Capture => For("capture & input", "画面与输入");
    public static string SignInFirst => For("Sign in with your Moon account before enabling remote access.", "请先登录 Moon 账号，再启用远程控制。");
    public static string HostName => For("Host Name", "被控电脑名称");
    public static string ConnectionPin => For("Connection PIN", "连接 PIN");
    public static string PinLength => For("6–12 digits", "6–12 位数字");
    public static string LanAccess => For("Allow direct LAN connections (private networks only)", "允许局域网直连（仅专用网络）");
    public static string InstallService => For("Install System Service", "安装被控服务");
    public static string Unregister => For("Unregister", "解除注册");
    public static string Signalling => For("Signalling", "信令连接");
    public static string SessionAgent => For("Session Agent", "会话代理");
    /// <summary>
    /// Translates known service state words into Chinese. Unknown states, and all states in English
    /// mode, are shown unchanged.
    /// </summary>
    public static string State(string state) => IsChinese ? state switch
    { "running" => "运行中", "connected" => "已连接", "unavailable" => "不可用", "connecting" or "starting" => "正在连接", "stopped" or "not running" => "未启动", "disconnected" => "未连接", "unknown" => "未知", _ => state }
        : state;
}
