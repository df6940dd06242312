/*
 * Immutable record holding Seed, PublicKey, Id and Token strings, compared by value.
 */
namespace BelvaDor.Models;

public sealed record ViewerIdentity(string Seed, string PublicKey, string Id, string Token);
