// Wire types shared with the server.

using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace BelvaDor.Models;

/// <summary>
/// Server device entry with camelCase JSON names mapped to PascalCase properties; IsSelf reads the
/// "self" member and is false whenever the payload omits it.
/// </summary>
public sealed record DeviceItem(
    [property: JsonPropertyName("id")]        string Id,
    [property: JsonPropertyName("name")]      string Name,
    [property: JsonPropertyName("kind")]      string Kind,
    [property: JsonPropertyName("publicKey")] string PublicKey,
    [property: JsonPropertyName("online")]    bool Online,
    [property: JsonPropertyName("self")]      bool IsSelf = false);

/// <summary>
/// Envelope around the device list; if the "devices" member is absent, Devices deserializes as null
/// rather than as an empty list.
/// </summary>
public sealed record DevicesResponse(
    [property: JsonPropertyName("devices")] List<DeviceItem> Devices);

/// <summary>
/// ExpiresAt stays a raw string, so any date parsing or expiry check happens wherever this response
/// is consumed.
/// </summary>
public sealed record ChallengeResponse(
    [property: JsonPropertyName("nonce")]     string Nonce,
    [property: JsonPropertyName("expiresAt")] string ExpiresAt);

/// <summary>
/// Every member is a plain string, so the encoding of the key and signature is whatever the sender
/// produces; this record does not validate them.
/// </summary>
public sealed record RegisterDeviceRequest(
    [property: JsonPropertyName("name")]      string Name,
    [property: JsonPropertyName("kind")]      string Kind,
    [property: JsonPropertyName("publicKey")] string PublicKey,
    [property: JsonPropertyName("nonce")]     string Nonce,
    [property: JsonPropertyName("signature")] string Signature);

/// <summary>
/// Records are immutable, so changing a field means creating a copy with a with-expression.
/// </summary>
public sealed record RegisterDeviceResponse(
    [property: JsonPropertyName("device")]      DeviceItem Device,
    [property: JsonPropertyName("deviceToken")] string DeviceToken,
    [property: JsonPropertyName("rosterKey")]   string RosterKey,
    [property: JsonPropertyName("rosterKeyId")] string RosterKeyId);

public sealed record SupportCodeResponse(
    [property: JsonPropertyName("code")]      string Code,
    [property: JsonPropertyName("session")]   string Session,
    [property: JsonPropertyName("expiresAt")] string ExpiresAt);

public sealed record RedeemSupportRequest(
    [property: JsonPropertyName("code")] string Code);

public sealed record RedeemSupportResponse(
    [property: JsonPropertyName("session")]  string Session,
    [property: JsonPropertyName("hostConn")] string HostConn,
    [property: JsonPropertyName("hostName")] string HostName);
