// Stand-in for the real Windows host service, which can't be had here.
// It stands for the host that the viewer engine reaches while "LAN direct" is on.
//
// LAN host line protocol (TCP, 127.0.0.1:<port>, default 47000). Every message is one JSON
// object on a single line terminated by "\n", and every message has a "type".
//  1. viewer -> host: {"type":"hello","hostPublicKey":"<base64>","viewer":"<display name>"}
//  2. host -> viewer:
//       hostPublicKey differs from the service's own publicKey:
//         {"type":"refused","reason":"host key mismatch"}            then close
//       no PIN is set:
//         {"type":"refused","reason":"no PIN is set on this host"}   then close
//       otherwise:
//         {"type":"need_pin"}
//  3. viewer -> host: {"type":"pin","pin":"123456","remember":false,"label":"<viewer name>"}
//  4. host -> viewer:
//       wrong PIN: {"type":"auth_failed","reason":"wrong PIN"} followed by {"type":"need_pin"};
//         the 5th wrong PIN on one connection gets {"type":"auth_failed","reason":"wrong PIN"}
//         followed by {"type":"refused","reason":"too many attempts"}, then close.
//       right PIN:
//         {"type":"accepted","displays":[{"id":1,"name":"Display 1","width":1920,"height":1080},
//           {"id":2,"name":"Display 2","width":1280,"height":1024}],"activeId":1}
//         and when "remember" was true the accepted message also carries
//         "pairing":{"id":"<base64 of 16 random bytes>","key":"<base64 of 32 random bytes>"}
//  5. after accepted, viewer -> host:
//       {"type":"pointer","displayId":1,"x":0..65535,"y":0..65535,"button":0-3,"pressed":bool,
//        "wheelX":int,"wheelY":int}                                   (no answer)
//       {"type":"key","scancode":N,"pressed":bool,"text":"..."}       (no answer)
//       {"type":"special","kind":"ctrl_alt_del"|"lock"}
//         -> {"type":"notice","message":"Sent Ctrl+Alt+Del."} / {"type":"notice","message":"Locked the host."}
//       {"type":"select_display","displayId":N}
//         -> {"type":"display","id":N,"width":W,"height":H}
//            or {"type":"notice","message":"No display N on this host."}
//       {"type":"bye"}                                                -> host closes
//     Unknown or malformed messages -> {"type":"notice","message":"..."}.
//  Before acceptance, any message other than the expected hello / pin (or a line that is not a
//  JSON object) gets {"type":"refused","reason":"..."} and the connection is closed.
//  The host writes one line per received message to stderr (never the PIN). Turning LAN direct
//  off closes the listener and every open connection.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace HostService;

public sealed class LanListener(StateStore store, int port)
{
    private sealed record Display(int Id, string Name, int Width, int Height);

    private static readonly Display[] Displays =
        [new(1, "Display 1", 1920, 1080), new(2, "Display 2", 1280, 1024)];
    private const int MaxPinAttempts = 5;

    private readonly Lock _gate = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _stop;

    public bool IsOpen { get { lock (_gate) return _listener is not null; } }

    /// <summary>Opens the listener; a no-op when it is already open. Throws SocketException when
    /// the port cannot be bound.</summary>
    public void Start()
    {
        lock (_gate)
        {
            if (_listener is not null) return;
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            _listener = listener;
            _stop = new CancellationTokenSource();
            _ = AcceptLoopAsync(listener, _stop.Token);
        }
        Console.Error.WriteLine($"host: listening on 127.0.0.1:{port}");
    }

    /// <summary>Closes the listener and all of its connections.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            if (_listener is null) return;
            _stop!.Cancel();
            _listener.Stop();
            _listener = null;
            _stop = null;
        }
        Console.Error.WriteLine("host: listener closed");
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch (Exception) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex) { Console.Error.WriteLine($"host: accept failed: {ex.Message}"); return; }
            _ = Task.Run(() => ServeAsync(client, ct));
        }
    }

    private async Task ServeAsync(TcpClient client, CancellationToken ct)
    {
        using var _ = client;
        using var closeOnStop = ct.Register(client.Close);
        Console.Error.WriteLine($"host: connection from {client.Client.RemoteEndPoint}");
        try
        {
            var stream = client.GetStream();
            await new Session(store, new LineReader(stream), stream, ct).RunAsync();
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or SocketException
                                       or ObjectDisposedException or OperationCanceledException) { }
        Console.Error.WriteLine("host: connection closed");
    }

    private sealed class Session(StateStore store, LineReader reader, Stream stream, CancellationToken ct)
    {
        private Task Send(JsonObject message) => Wire.WriteLineAsync(stream, message, ct);
        private static JsonObject Message(string type, string key, string value) => new() { ["type"] = type, [key] = value };
        private Task Refuse(string reason) => Send(Message("refused", "reason", reason));
        private static JsonObject Notice(string text) => Message("notice", "message", text);
        private static string Lower(bool value) => value ? "true" : "false";

        /// <summary>The next message (null object when malformed), or end of stream.</summary>
        private async Task<(bool Eof, JsonObject? Message, string? Type)> NextAsync()
        {
            var line = await reader.ReadLineAsync(ct);
            if (line is null) return (true, null, null);
            var message = Wire.ParseObject(line);
            return (false, message, Wire.Str(message, "type"));
        }

        public async Task RunAsync()
        {
            var (eof, hello, type) = await NextAsync();
            if (eof) return;
            Console.Error.WriteLine(type == "hello" ? $"host: hello viewer=\"{Wire.Str(hello, "viewer")}\"" : $"host: {type ?? "malformed"} before hello");
            if (type != "hello") { await Refuse("expected hello"); return; }
            if (Wire.Str(hello, "hostPublicKey") != store.PublicKey) { await Refuse("host key mismatch"); return; }
            if (!store.PinSet) { await Refuse("no PIN is set on this host"); return; }
            await Send(new JsonObject { ["type"] = "need_pin" });

            for (var failures = 0; ;)
            {
                (eof, var message, type) = await NextAsync();
                if (eof) return;
                var remember = Wire.Bool(message, "remember") == true;
                Console.Error.WriteLine(type == "pin"
                    ? $"host: pin attempt label=\"{Wire.Str(message, "label")}\" remember={Lower(remember)}"
                    : $"host: {type ?? "malformed"} before acceptance");
                if (type != "pin") { await Refuse("expected pin"); return; }
                if (Wire.Str(message, "pin") is { } pin && store.VerifyPin(pin))
                {
                    await Send(Accepted(remember));
                    break;
                }
                await Send(Message("auth_failed", "reason", "wrong PIN"));
                if (++failures >= MaxPinAttempts) { await Refuse("too many attempts"); return; }
                await Send(new JsonObject { ["type"] = "need_pin" });
            }
            Console.Error.WriteLine("host: accepted");

            while (await NextAsync() is (false, var m, var t))
            {
                if (t == "bye") { Console.Error.WriteLine("host: bye"); return; }
                var (log, reply) = Handle(m, t);
                Console.Error.WriteLine("host: " + log);
                if (reply is not null) await Send(reply);
            }
        }

        private static JsonObject Accepted(bool remember)
        {
            var displays = new JsonArray();
            foreach (var d in Displays)
                displays.Add(new JsonObject { ["id"] = d.Id, ["name"] = d.Name, ["width"] = d.Width, ["height"] = d.Height });
            var accepted = new JsonObject { ["type"] = "accepted", ["displays"] = displays, ["activeId"] = Displays[0].Id };
            if (remember)
            {
                accepted["pairing"] = new JsonObject
                {
                    ["id"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)),
                    ["key"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
                };
            }
            return accepted;
        }

        /// <summary>One message after acceptance: the stderr log text and the reply, if any.</summary>
        private static (string Log, JsonObject? Reply) Handle(JsonObject? m, string? type)
        {
            switch (type)
            {
                case "pointer":
                    int? display = Wire.Int(m, "displayId"), x = Wire.Int(m, "x"), y = Wire.Int(m, "y");
                    var button = Wire.Int(m, "button") ?? 0;
                    if (display is null || x is not (>= 0 and <= 65535) || y is not (>= 0 and <= 65535) || button is < 0 or > 3)
                        return ("malformed pointer", Notice("Malformed pointer message."));
                    return ($"pointer display={display} x={x} y={y} button={button} pressed={Lower(Wire.Bool(m, "pressed") == true)} " +
                            $"wheelX={Wire.Int(m, "wheelX") ?? 0} wheelY={Wire.Int(m, "wheelY") ?? 0}", null);
                case "key":
                    return Wire.Int(m, "scancode") is { } scancode
                        ? ($"key scancode={scancode} pressed={Lower(Wire.Bool(m, "pressed") == true)} text={Wire.Str(m, "text")?.Length ?? 0} chars", null)
                        : ("malformed key", Notice("Malformed key message."));
                case "special":
                    var kind = Wire.Str(m, "kind");
                    return ($"special kind={kind}", Notice(kind switch
                    {
                        "ctrl_alt_del" => "Sent Ctrl+Alt+Del.",
                        "lock" => "Locked the host.",
                        _ => $"Unknown special key: {kind}.",
                    }));
                case "select_display":
                    var id = Wire.Int(m, "displayId");
                    var found = Displays.FirstOrDefault(d => d.Id == id);
                    return ($"select_display id={id}",
                        id is null ? Notice("Malformed select_display message.")
                        : found is null ? Notice($"No display {id} on this host.")
                        : new JsonObject { ["type"] = "display", ["id"] = found.Id, ["width"] = found.Width, ["height"] = found.Height });
                case null:
                    return ("malformed message", Notice("Malformed message."));
                default:
                    return ($"unknown message type {type}", Notice($"Unknown message type: {type}."));
            }
        }
    }
}
