/*
 * Immutable record grouping seven strings, including server URL, device token and roster key.
 */
namespace BelvaDor.Models;

public sealed record CompleteRegistrationParams(
    string ServerUrl,
    string DeviceId,
    string UserSub,
    string Name,
    string DeviceToken,
    string RosterKey,
    string RosterKeyId);
