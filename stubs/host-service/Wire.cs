// Stand-in for the real Windows host service, which can't be had here.
// Line framing and small JSON helpers shared by the pipe server and the LAN listener: every
// message on either channel is one UTF-8 JSON object terminated by "\n".
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace HostService;

/// <summary>Reads "\n"-terminated UTF-8 lines from a stream, keeping any bytes that arrived after
/// the line for the next call. A line longer than <see cref="MaxLine"/> bytes throws
/// <see cref="InvalidDataException"/>.</summary>
public sealed class LineReader(Stream stream)
{
    public const int MaxLine = 64 * 1024;

    private readonly byte[] _buffer = new byte[4096];
    private int _start, _end;

    /// <summary>The next line without its "\n" (and a trailing "\r"), or null at end of stream.</summary>
    public async Task<string?> ReadLineAsync(CancellationToken ct)
    {
        var line = new MemoryStream();
        while (true)
        {
            if (_start == _end)
            {
                _start = 0;
                _end = await stream.ReadAsync(_buffer, ct);
                if (_end == 0) return line.Length == 0 ? null : Decode(line);
            }
            var newline = Array.IndexOf(_buffer, (byte)'\n', _start, _end - _start);
            var stop = newline < 0 ? _end : newline;
            line.Write(_buffer, _start, stop - _start);
            _start = newline < 0 ? _end : newline + 1;
            if (line.Length > MaxLine) throw new InvalidDataException("Line too long.");
            if (newline >= 0) return Decode(line);
        }
    }

    private static string Decode(MemoryStream line) =>
        Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length).TrimEnd('\r');
}

public static class Wire
{
    // Escapes only what JSON requires (quotes, backslash, control characters), so simple peers
    // such as the C engine stand-in see "+" and non-ASCII text as plain UTF-8.
    private static readonly JsonSerializerOptions Plain = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public static async Task WriteLineAsync(Stream stream, JsonObject message, CancellationToken ct)
    {
        await stream.WriteAsync(Encoding.UTF8.GetBytes(message.ToJsonString(Plain) + "\n"), ct);
        await stream.FlushAsync(ct);
    }

    /// <summary>Parses a line as a JSON object; null when it is not one.</summary>
    public static JsonObject? ParseObject(string line)
    {
        try { return JsonNode.Parse(line) as JsonObject; }
        catch (Exception) { return null; }
    }

    public static string? Str(JsonObject? o, string name) =>
        o?[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    public static int? Int(JsonObject? o, string name) =>
        o?[name] is JsonValue v && v.TryGetValue<int>(out var i) ? i : null;

    public static bool? Bool(JsonObject? o, string name) =>
        o?[name] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : null;
}
