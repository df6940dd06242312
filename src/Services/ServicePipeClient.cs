/*
 * Sends commands to a local host service over a named pipe, one JSON request line out and one JSON
 * response line back per connection. CallAsync tries each candidate pipe name in order and moves
 * to the next only on timeout or I/O failure. EnsureServiceRunningAsync probes with a "status"
 * call, launches the service and optional agent executables from the app directory when not
 * installed, then polls until the pipe answers. The static install helpers relaunch an executable
 * elevated and return its exit code.
 */
namespace BelvaDor.Services;

using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using BelvaDor.Models;

public sealed class ServicePipeClient
{
    public const string ProdPipeName = "moonrd-service";
    public const string DevPipeName = "moonrd-service-dev";

    /// <summary>
    /// Shared request counter, bumped atomically so concurrent calls get distinct ids; the first id
    /// issued is 1.
    /// </summary>
    private ulong _nextId;

    public Task<PipeResponse> CallAsync(string method, string? paramsJson = null, CancellationToken ct = default)
    {
        // When HostRelease.IsInstalled is false, the production pipe is tried first and the dev
        // pipe second.
        return CallAsync(
            HostRelease.IsInstalled ? [ProdPipeName] : [ProdPipeName, DevPipeName],
            method,
            paramsJson,
            ct);
    }

    internal Task<PipeResponse> CallSystemAsync(string method, string paramsJson)
    {
        // Targets only the production pipe and cannot be cancelled.
        return CallAsync(new[] { ProdPipeName }, method, paramsJson, CancellationToken.None);
    }

    private async Task<PipeResponse> CallAsync(
        string[] pipeNames,
        string method,
        string? paramsJson,
        CancellationToken ct)
    {
        // The id is taken once, so a retry on the second pipe resends the same id.
        var id = Interlocked.Increment(ref _nextId);
        var request = BuildRequestLine(id, method, paramsJson);

        Exception? lastError = null;
        foreach (var pipeName in pipeNames)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                // Waits up to 1500 ms per pipe; a TimeoutException falls through to the next name,
                // while cancellation is not caught and propagates.
                await pipe.ConnectAsync(1500, ct);

                // No BOM, "\n" line endings and AutoFlush make WriteLineAsync send one clean line
                // immediately; leaveOpen leaves closing to the pipe's own using.
                using var writer = new StreamWriter(pipe, new UTF8Encoding(false), bufferSize: -1, leaveOpen: true)
                {
                    NewLine = "\n",
                    AutoFlush = true,
                };
                using var reader = new StreamReader(pipe, Encoding.UTF8, detectEncodingFromByteOrderMarks: true, bufferSize: -1, leaveOpen: true);

                await writer.WriteLineAsync(request.AsMemory(), ct);
                // A null line means the server hung up, which is treated like any I/O failure and
                // tries the next pipe.
                var line = await reader.ReadLineAsync(ct) ?? throw new IOException("Service pipe closed without a response.");
                // A malformed response throws a JSON or InvalidDataException, neither of which is
                // caught above, so it is not retried on another pipe.
                return ParseResponseLine(line);
            }
            catch (Exception ex) when (ex is TimeoutException or IOException)
            {
                lastError = ex;
            }
        }

        // Reached only when every pipe failed; the last failure is kept as the inner exception.
        throw new IOException("Host service is not running.", lastError);
    }

    /// <summary>
    /// Utf8JsonWriter emits compact output, so the request stays on one line; for example id 7 and
    /// method "status" give {"id":7,"method":"status"}. Params are parsed and re-emitted, so
    /// invalid params JSON throws, and blank or whitespace params are omitted.
    /// </summary>
    public static string BuildRequestLine(ulong id, string method, string? paramsJson = null)
    {
        using var ms = new MemoryStream();
        using (var wr = new Utf8JsonWriter(ms))
        {
            wr.WriteStartObject();
            wr.WriteNumber("id", id);
            wr.WriteString("method", method);
            if (!string.IsNullOrWhiteSpace(paramsJson))
            {
                wr.WritePropertyName("params");
                using var doc = JsonDocument.Parse(paramsJson);
                doc.RootElement.WriteTo(wr);
            }
            wr.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    public static PipeResponse ParseResponseLine(string line)
    {
        // A JSON null body deserializes to null and is turned into InvalidDataException.
        return JsonSerializer.Deserialize(line, AppJsonContext.Default.PipeResponse)
               ?? throw new InvalidDataException("Invalid pipe JSON response.");
    }

    public async Task EnsureServiceRunningAsync(CancellationToken ct = default)
    {
        try
        {
            // CallAsync reports an unreachable service as IOException, which is the only failure
            // swallowed here.
            await CallAsync("status", null, ct);
            return;
        }
        catch (IOException)
        {
        }

        // An installed host is never launched from here; the user is told to start it.
        if (HostRelease.IsInstalled)
        {
            throw new IOException(OnboardingText.For(
                "Start the Windows host service from This PC, then retry.",
                "请在「本机被控」页启动已安装的被控服务，然后重试。"));
        }

        var serviceExe = Path.Combine(AppContext.BaseDirectory, "moonrd-service.exe");
        if (!File.Exists(serviceExe))
        {
            throw new IOException("moonrd-service.exe not found in " + AppContext.BaseDirectory);
        }

        // Started with "user" and not awaited; only the Process handle is released.
        Process.Start(new ProcessStartInfo(serviceExe, "user")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        })?.Dispose();

        // The agent is started only if its executable exists beside the app.
        var devAgent = Path.Combine(AppContext.BaseDirectory, "moonrd-agent.exe");
        if (File.Exists(devAgent))
        {
            Process.Start(new ProcessStartInfo(devAgent, "--dev")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
            })?.Dispose();
        }

        // Polls 20 times at 200 ms, about 4 seconds plus connect timeouts, before giving up.
        for (var i = 0; i < 20; i++)
        {
            await Task.Delay(200, ct);
            try
            {
                await CallAsync("status", null, ct);
                return;
            }
            catch (IOException)
            {
            }
        }

        throw new IOException("Started moonrd-service.exe but its named pipe did not become ready.");
    }

    /// <summary>
    /// Installed hosts rerun this app elevated with a flag; otherwise the service executable is run
    /// elevated with "install". Either way the child's exit code is returned.
    /// </summary>
    public static async Task<int> InstallSystemServiceAsync(CancellationToken ct = default)
    {
        if (HostRelease.IsInstalled)
        {
            return await RunElevatedAsync("--start-host-service", ct);
        }

        var serviceExe = Path.Combine(AppContext.BaseDirectory, "moonrd-service.exe");
        if (!File.Exists(serviceExe))
        {
            throw new IOException("moonrd-service.exe not found in " + AppContext.BaseDirectory);
        }

        var psi = new ProcessStartInfo(serviceExe, "install")
        {
            UseShellExecute = true,
            Verb = "runas",
        };
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start elevated service installer.");
        await proc.WaitForExitAsync(ct);
        return proc.ExitCode;
    }

    /// <summary>
    /// Relaunches the current executable through the shell's "runas" verb and waits for it to exit.
    /// </summary>
    public static async Task<int> RunElevatedAsync(string args, CancellationToken ct = default)
    {
        var exe = Environment.ProcessPath ?? throw new InvalidOperationException("Unknown executable path.");
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = true,
            Verb = "runas",
        };
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("Failed to start elevated helper.");
        await proc.WaitForExitAsync(ct);
        return proc.ExitCode;
    }
}
