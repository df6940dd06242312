// Stand-in for the real Windows host service, which can't be had here.
// Serves the client's named pipe (a Unix domain socket /tmp/CoreFxPipe_<name> off Windows): one
// JSON request line in, one JSON response line out, many connections at once.
//   dotnet run --project stubs/host-service -- [--pipe NAME] [--port N] [--state PATH]
using System.IO.Pipes;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;

namespace HostService;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        var pipeName = "moonrd-service";
        var port = 47000;
        string? statePath = null;
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--pipe" when !string.IsNullOrEmpty(value): pipeName = value; i++; break;
                case "--port" when int.TryParse(value, out port) && port is > 0 and <= 65535: i++; break;
                case "--state" when !string.IsNullOrEmpty(value): statePath = value; i++; break;
                default:
                    Console.Error.WriteLine("usage: host-service [--pipe NAME] [--port N] [--state PATH]");
                    return 2;
            }
        }
        var home = Environment.GetEnvironmentVariable("HOME") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        statePath ??= Path.Combine(home, ".local", "share", "belvador-host-service", "state.json");

        StateStore store;
        try { store = new StateStore(statePath); }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"host-service: cannot read state {statePath}: {ex.Message}");
            return 1;
        }
        var lan = new LanListener(store, port);
        if (store.LanDirect)
        {
            try { lan.Start(); }
            catch (SocketException ex) { Console.Error.WriteLine($"host-service: LAN listener not opened: {ex.Message}"); }
        }

        using var stop = new CancellationTokenSource();
        using var onTerm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Cancel(); });
        using var onInt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Cancel(); });
        try
        {
            await ServePipeAsync(pipeName, new PipeMethods(store, lan), stop.Token);
        }
        catch (IOException ex)
        {
            Console.Error.WriteLine($"host-service: cannot serve pipe {pipeName}: {ex.Message}");
            return 1;
        }
        finally
        {
            lan.Stop();
        }
        Console.Error.WriteLine("host-service: stopped");
        return 0;
    }

    private static async Task ServePipeAsync(string name, PipeMethods methods, CancellationToken ct)
    {
        var ready = false;
        while (!ct.IsCancellationRequested)
        {
            // Each instance takes one connection; a fresh one is made as soon as it is taken.
            var server = new NamedPipeServerStream(name, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            if (!ready)
            {
                Console.WriteLine($"host-service: pipe {name} ready");
                ready = true;
            }
            try { await server.WaitForConnectionAsync(ct); }
            catch (Exception ex) when (ex is OperationCanceledException or IOException)
            {
                await server.DisposeAsync();
                if (ct.IsCancellationRequested) return;
                Console.Error.WriteLine($"host-service: pipe accept failed: {ex.Message}");
                await Task.Delay(100, CancellationToken.None);
                continue;
            }
            _ = Task.Run(() => ServeConnectionAsync(server, methods, ct));
        }
    }

    private static async Task ServeConnectionAsync(NamedPipeServerStream server, PipeMethods methods, CancellationToken ct)
    {
        await using var _ = server;
        var reader = new LineReader(server);
        try
        {
            while (true)
            {
                string? line;
                try { line = await reader.ReadLineAsync(ct); }
                catch (InvalidDataException)
                {
                    await Wire.WriteLineAsync(server, PipeMethods.Error(0, "bad_request", "Request line is too long."), ct);
                    return;
                }
                if (line is null) return;
                await Wire.WriteLineAsync(server, await methods.HandleAsync(line), ct);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException) { }
    }
}
