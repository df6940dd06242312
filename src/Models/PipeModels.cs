using System.Text.Json;

namespace BelvaDor.Models;

/// <summary>One request line to the host service: {"id":N,"method":…,"params":{…}}.</summary>
public sealed record PipeRequest(ulong Id, string Method, JsonElement? Params = null);

/// <summary>One response line: {"id":N,"ok":true,"result":{…}} or {"id":N,"ok":false,"error":{"code":…,"message":…}}.</summary>
public sealed record PipeResponse(ulong Id, bool Ok, JsonElement? Result = null, PipeError? Error = null);

public sealed record PipeError(string Code, string Message);
