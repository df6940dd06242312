/*
 * Immutable record wrapping a single Pin string, compared by value equality.
 */
namespace BelvaDor.Models;

public sealed record SetPinParams(string Pin);
