using System.Data.Common;
using System.Reflection;

namespace Pellenex.Application.Services.Idempotency;

/// <summary>
/// Backstop classification for a unique-key collision on the idempotency result store.
///
/// When two transactions race on the same request, the loser trips <c>idempotency_requests_pkey</c>, and
/// this boundary types that collision explicitly instead of leaking the raw constraint name.
///
/// This is classification, not retry. A collision that names any other constraint — or none — is not
/// classified, so a genuine unique violation never disappears behind it.
/// </summary>
public static class IdempotencyConstraint
{
    /// <summary>
    /// Compared ignoring case against the provider's reported name. A provider type without a
    /// public ConstraintName property, or a null value, yields false, so that collision stays
    /// unclassified.
    /// </summary>
    private const string ConstraintName = "idempotency_requests_pkey";

    // Reads the provider's public ConstraintName property so the classifier depends only on DbException.
    public static bool IsViolation(DbException exception) =>
        string.Equals(
            exception.GetType().GetProperty("ConstraintName", BindingFlags.Instance | BindingFlags.Public)?.GetValue(exception) as string,
            ConstraintName,
            StringComparison.OrdinalIgnoreCase);
}
