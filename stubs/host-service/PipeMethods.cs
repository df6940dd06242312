// Stand-in for the real Windows host service, which can't be had here.
// The pipe methods: status, sign_registration, complete_registration, set_pin, set_lan_direct,
// unregister. Request {"id":N,"method":"...","params":{...}}; reply
// {"id":N,"ok":true,"result":{...}} or {"id":N,"ok":false,"error":{"code":"...","message":"..."}}.
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace HostService;

public sealed class PipeMethods(StateStore store, LanListener lan)
{
    private sealed class RpcException(string code, string message) : Exception(message)
    {
        public string Code { get; } = code;
    }

    private readonly Lock _lanGate = new();

    public static JsonObject Error(ulong id, string code, string message) => new()
    {
        ["id"] = id,
        ["ok"] = false,
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
    };

    public async Task<JsonObject> HandleAsync(string line)
    {
        var request = Wire.ParseObject(line);
        if (request is null) return Error(0, "bad_request", "Request is not a JSON object.");
        var id = request["id"] is JsonValue v && v.TryGetValue<ulong>(out var n) ? n : 0;
        var p = request["params"] as JsonObject;
        try
        {
            var result = Wire.Str(request, "method") switch
            {
                "status" => await StatusAsync(),
                "sign_registration" => SignRegistration(p),
                "complete_registration" => CompleteRegistration(p),
                "set_pin" => SetPin(p),
                "set_lan_direct" => SetLanDirect(p),
                "unregister" => Unregister(),
                null => throw new RpcException("bad_request", "Request has no method."),
                var other => throw new RpcException("unknown_method", $"Unknown method: {other}."),
            };
            return new JsonObject { ["id"] = id, ["ok"] = true, ["result"] = result };
        }
        catch (RpcException ex)
        {
            return Error(id, ex.Code, ex.Message);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"host-service: request failed: {ex}");
            return Error(id, "internal", ex.Message);
        }
    }

    private async Task<JsonObject> StatusAsync()
    {
        var (deviceId, name, userSub, serverUrl) = store.Registration;
        var registered = deviceId is not null;
        var signal = registered && await CanReachAsync(serverUrl) ? "connected" : "disconnected";
        return new JsonObject
        {
            ["registered"] = registered,
            ["pinSet"] = store.PinSet,
            ["lanDirect"] = store.LanDirect,
            ["callerIsAdmin"] = false, // this stand-in cannot tell who is calling
            ["deviceId"] = deviceId,
            ["name"] = name,
            ["publicKey"] = store.PublicKey,
            ["userSub"] = userSub,
            ["serverUrl"] = serverUrl,
            ["live"] = new JsonObject
            {
                ["agent"] = lan.IsOpen ? "running" : "stopped",
                ["network"] = new JsonObject
                {
                    ["et"] = new JsonObject { ["state"] = EasyTierRunning() ? "running" : "stopped" },
                    ["signal"] = new JsonObject { ["state"] = signal },
                },
            },
        };
    }

    private JsonObject SignRegistration(JsonObject? p)
    {
        var nonce = Required(p, "nonce");
        Required(p, "userSub");
        Required(p, "kind");
        var (publicKey, signature) = store.Sign(nonce);
        return new JsonObject { ["publicKey"] = publicKey, ["signature"] = signature };
    }

    private JsonObject CompleteRegistration(JsonObject? p)
    {
        store.CompleteRegistration(Required(p, "serverUrl"), Required(p, "deviceId"), Required(p, "userSub"),
            Required(p, "name"), Required(p, "deviceToken"), Required(p, "rosterKey"), Required(p, "rosterKeyId"));
        return [];
    }

    private JsonObject SetPin(JsonObject? p)
    {
        var pin = Wire.Str(p, "pin");
        if (!StateStore.IsValidPin(pin)) throw new RpcException("invalid_pin", "PIN must be 6 to 12 digits.");
        store.SetPin(pin!);
        return [];
    }

    private JsonObject SetLanDirect(JsonObject? p)
    {
        var enabled = Wire.Bool(p, "enabled") ?? throw new RpcException("bad_params", "'enabled' must be a boolean.");
        lock (_lanGate)
        {
            if (enabled)
            {
                try { lan.Start(); }
                catch (SocketException ex) { throw new RpcException("listen_failed", $"Cannot open the LAN listener: {ex.Message}"); }
            }
            else
            {
                lan.Stop();
            }
            store.SetLanDirect(enabled);
        }
        return [];
    }

    private JsonObject Unregister() { store.Unregister(); return []; }

    private static string Required(JsonObject? p, string name) =>
        Wire.Str(p, name) is { Length: > 0 } value
            ? value
            : throw new RpcException("bad_params", $"'{name}' must be a non-empty string.");

    /// <summary>True when a process named easytier-core is running (Linux /proc scan).</summary>
    private static bool EasyTierRunning()
    {
        if (!Directory.Exists("/proc")) return false;
        return Directory.EnumerateDirectories("/proc").Any(dir =>
        {
            try { return File.ReadAllText(Path.Combine(dir, "comm")).TrimEnd('\n') == "easytier-core"; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
        });
    }

    /// <summary>True when a TCP connection to the server URL's host and port opens within 500 ms.</summary>
    private static async Task<bool> CanReachAsync(string? serverUrl)
    {
        if (!Uri.TryCreate(serverUrl, UriKind.Absolute, out var uri) || uri.Port <= 0) return false;
        using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(500));
        using var tcp = new TcpClient();
        try { await tcp.ConnectAsync(uri.IdnHost, uri.Port, timeout.Token); return true; }
        catch (Exception) { return false; }
    }
}
