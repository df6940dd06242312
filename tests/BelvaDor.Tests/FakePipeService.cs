/*
 * Serves a named pipe for tests: each connection sends one JSON request line, whose method is
 * recorded and passed with its params to the handler, and the handler's object goes back as one
 * line carrying the request's id. The constructor starts the accept loop at once, each client is
 * served on its own task, and DisposeAsync cancels the pending wait and awaits only the loop, not
 * the clients being served.
 */
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelvaDor.Tests;

/// <summary>A named-pipe server in the test: answers each request line through the test's handler.</summary>
internal sealed class FakePipeService : IAsyncDisposable
{
    private readonly string _name;
    private readonly Func<string, JsonElement?, JsonNode> _handler;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _loop;

    /// <param name="handler">method and params to a response object without its id.</param>
    public FakePipeService(string name, Func<string, JsonElement?, JsonNode> handler)
    {
        _name = name;
        _handler = handler;
        _loop = Task.Run(AcceptAsync);
    }

    /// <summary>
    /// Filled from concurrent serving tasks, so additions take a lock on the list itself.
    /// </summary>
    public List<string> Methods { get; } = [];

    public static JsonNode Ok(JsonNode? result = null) => new JsonObject { ["ok"] = true, ["result"] = result ?? new JsonObject() };

    public static JsonNode Error(string code, string message) =>
        new JsonObject { ["ok"] = false, ["error"] = new JsonObject { ["code"] = code, ["message"] = message } };

    private async Task AcceptAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            // The instance limit lets a new server under the same name listen while earlier
            // clients are still being served.
            var server = new NamedPipeServerStream(_name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            try
            {
                await server.WaitForConnectionAsync(_stop.Token);
            }
            catch (OperationCanceledException)
            {
                await server.DisposeAsync();
                return;
            }
            _ = ServeAsync(server);
        }
    }

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using (pipe)
        {
            using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
            // No BOM and a bare "\n", so the client reads exactly one JSON line, and AutoFlush
            // sends it without an explicit flush.
            await using var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { NewLine = "\n", AutoFlush = true };
            var line = await reader.ReadLineAsync();
            if (line is null)
                return;
            using var request = JsonDocument.Parse(line);
            var method = request.RootElement.GetProperty("method").GetString()!;
            // Cloned so it outlives the request document, which is disposed when this block ends.
            JsonElement? parameters = request.RootElement.TryGetProperty("params", out var p) ? p.Clone() : null;
            lock (Methods)
                Methods.Add(method);
            var response = _handler(method, parameters);
            // Added after the handler runs, so handlers return responses without an id and the
            // reply always echoes the request's.
            response["id"] = request.RootElement.GetProperty("id").GetUInt64();
            await writer.WriteLineAsync(response.ToJsonString());
        }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        await _loop;
    }
}
