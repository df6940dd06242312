/*
 * Immutable record holding Nonce, UserSub and Kind strings as one value.
 */
namespace BelvaDor.Models;

public sealed record SignRegistrationParams(string Nonce, string UserSub, string Kind);
