/*
 * A two-valued result: a migration either succeeded or failed.
 */
namespace Quarario.Core;

public enum MigrationOutcome
{
    Succeeded,
    Failed,
}
