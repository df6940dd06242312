/*
 * Immutable record pairing a Seed string with Nonce, UserSub and Kind values.
 */
namespace BelvaDor.Models;

public sealed record SignViewerRegistration(string Seed, string Nonce, string UserSub, string Kind);
