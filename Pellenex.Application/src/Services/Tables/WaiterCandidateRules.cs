/*
 * Picks users who can be assigned tables: active waiters or cashiers, sorted by full name with
 * case-insensitive Turkish ordering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Pellenex.Domain.Common;
using Pellenex.Domain.Identity;

namespace Pellenex.Application.Services.Tables;

/// <summary>
/// Masa atanabilecek aday rolleri merkezileştirir.
/// </summary>
public static class WaiterCandidateRules
{
    public static bool CanTakeTables(User user)
        => user.IsActive && (user.Role == UserRole.Waiter || user.Role == UserRole.Cashier);

    /// <summary>
    /// If includeUserId is given, that user stays in the list even when inactive or in another
    /// role.
    /// </summary>
    public static IReadOnlyList<User> Filter(
        IEnumerable<User> users,
        Guid? includeUserId = null)
        => users
            .Where(u => CanTakeTables(u) || (includeUserId.HasValue && u.Id == includeUserId.Value))
            .OrderBy(u => u.FullName, StringComparer.Create(new CultureInfo("tr-TR"), ignoreCase: true))
            .ToList();
}
