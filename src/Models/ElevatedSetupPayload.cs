/*
 * Immutable record carrying five strings, among them an access token and PIN.
 */
namespace BelvaDor.Models;

public sealed record ElevatedSetupPayload(string ServerUrl, string AccessToken, string UserSub, string HostName, string Pin);
