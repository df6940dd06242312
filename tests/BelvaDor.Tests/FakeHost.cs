using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BelvaDor.Tests;

/// <summary>
/// A host in the test that the engine stand-in reaches: the line protocol at the top of
/// stubs/host-service/LanListener.cs, with two displays and the PIN 123456.
/// </summary>
internal sealed class FakeHost : IDisposable
{
    public const string Key = "host-public-key";
    public const string Pin = "123456";
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private TcpClient? _client;

    public FakeHost()
    {
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public string Address => ((IPEndPoint)_listener.LocalEndpoint).ToString();

    /// <summary>Every message the viewer sent, as parsed JSON.</summary>
    public List<JsonObject> Received { get; } = [];

    public IEnumerable<JsonObject> OfType(string type)
    {
        lock (Received)
            return Received.Where(m => (string?)m["type"] == type).ToList();
    }

    /// <summary>Drops the viewer's connection, as a host that goes away.</summary>
    public void Drop() => _client?.Close();

    private async Task AcceptAsync()
    {
        using var client = _client = await _listener.AcceptTcpClientAsync();
        var stream = client.GetStream();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        async Task Send(JsonNode message) => await stream.WriteAsync(Encoding.UTF8.GetBytes(message.ToJsonString() + "\n"));
        try
        {
            while (await reader.ReadLineAsync() is { } line)
            {
                var message = JsonNode.Parse(line)!.AsObject();
                lock (Received)
                    Received.Add(message);
                switch ((string?)message["type"])
                {
                    case "hello" when (string?)message["hostPublicKey"] != Key:
                        await Send(new JsonObject { ["type"] = "refused", ["reason"] = "host key mismatch" });
                        return;
                    case "hello":
                        await Send(new JsonObject { ["type"] = "need_pin" });
                        break;
                    case "pin" when (string?)message["pin"] != Pin:
                        await Send(new JsonObject { ["type"] = "auth_failed", ["reason"] = "wrong PIN" });
                        await Send(new JsonObject { ["type"] = "need_pin" });
                        break;
                    case "pin":
                        await Send(JsonNode.Parse("""{"type":"accepted","displays":[{"id":1,"name":"Display 1","width":1920,"height":1080},{"id":2,"name":"Display 2","width":1280,"height":1024}],"activeId":1}""")!);
                        break;
                    case "select_display":
                        var id = (int)message["displayId"]!;
                        await Send(new JsonObject { ["type"] = "display", ["id"] = id, ["width"] = id == 2 ? 1280 : 1920, ["height"] = id == 2 ? 1024 : 1080 });
                        break;
                    case "special":
                        await Send(new JsonObject { ["type"] = "notice", ["message"] = "Special: " + (string?)message["kind"] });
                        break;
                    case "bye":
                        return;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
        {
        }
    }

    public void Dispose()
    {
        _client?.Dispose();
        _listener.Stop();
    }
}
