/*
 * Immutable value record pairing a migration outcome with file count, byte total and optional
 * error text.
 */
namespace Quarario.Core;

public sealed record MigrationResult(MigrationOutcome Outcome, int Files, long Bytes, string? Error);
