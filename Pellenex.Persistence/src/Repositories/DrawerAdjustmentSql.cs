using System.Transactions;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Pellenex.Persistence.Repositories;

/// <summary>SQL-фрагменты вычисляемого <c>drawer_adjustment</c> (compute-on-read, без миграции).
/// <see cref="Total"/> собирается из <see cref="CashTips"/> и <see cref="ForeignTendered"/>.</summary>
internal static class DrawerAdjustmentSql
{
    /// <summary>Сумма cash-чаевых (sale_tips, method=Cash) этой смены.</summary>
    public static string CashTips(string sessionIdExpr) =>
        "COALESCE((SELECT SUM(st.amount) FROM sale_tips st\r\n" +
        "      WHERE st.cash_session_id = " + sessionIdExpr + " AND st.method = 'Cash' AND st.is_deleted = false" +
        " AND st.tenant_id = @TenantId), 0)";

    /// <summary>Сумма card-чаевых (sale_tips, method=Card) этой смены.</summary>
    public static string CardTips(string sessionIdExpr) =>
        "COALESCE((SELECT SUM(st.amount) FROM sale_tips st\r\n" +
        "      WHERE st.cash_session_id = " + sessionIdExpr + " AND st.method = 'Card' AND st.is_deleted = false" +
        " AND st.tenant_id = @TenantId), 0)";

    /// <summary>Внесённая клиентом иностранная валюта (<em>эквивалент</em> в валюте компании).</summary>
    public static string ForeignTendered(string sessionIdExpr) =>
        "COALESCE((SELECT SUM(fp.foreign_equivalent) FROM payments fp\r\n" +
        "      WHERE fp.cash_session_id = " + sessionIdExpr + " AND fp.foreign_currency IS NOT NULL AND fp.is_deleted = false\r\n" +
        "        AND fp.tenant_id = @TenantId), 0)";

    /// <summary>Принятая сумма по оплатам в иностранной валюте (в валюте компании).</summary>
    public static string ForeignApplied(string sessionIdExpr) =>
        "COALESCE((SELECT SUM(fp.amount) FROM payments fp\r\n" +
        "      WHERE fp.cash_session_id = " + sessionIdExpr + " AND fp.foreign_currency IS NOT NULL AND fp.is_deleted = false\r\n" +
        "        AND fp.tenant_id = @TenantId), 0)";

    /// <summary>Склейка <c>Total = (CashTips − ForeignTendered)</c>.</summary>
    public static string Total(string sessionIdExpr) =>
        $"({CashTips(sessionIdExpr)} - {ForeignTendered(sessionIdExpr)})";
}
