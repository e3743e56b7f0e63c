/*
 * Explicit values keep each member's number fixed if the members are reordered.
 */
namespace Pellenex.Infrastructure.Licensing;

internal enum TrialState
{
    NotStarted = 0,
    Active = 1,
    Expired = 2,
}
