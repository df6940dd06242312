/*
 * Immutable record wrapping one Enabled flag; instances compare equal by value.
 */
namespace BelvaDor.Models;

public sealed record SetLanDirectParams(bool Enabled);
