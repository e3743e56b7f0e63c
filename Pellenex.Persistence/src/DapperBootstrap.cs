using System.Data;
using Dapper;

namespace Pellenex.Persistence;

/// <summary>
/// Process-wide Dapper settings: snake_case columns map to PascalCase members, and DateOnly goes out
/// as a date parameter (Dapper refuses it otherwise). Enums are bound as text by the repositories.
/// </summary>
public static class DapperBootstrap
{
    public static void Configure()
    {
        DefaultTypeMap.MatchNamesWithUnderscores = true;
        SqlMapper.AddTypeHandler(new DateOnlyHandler());
    }

    private sealed class DateOnlyHandler : SqlMapper.TypeHandler<DateOnly>
    {
        public override void SetValue(IDbDataParameter parameter, DateOnly value)
        {
            parameter.DbType = DbType.Date;
            parameter.Value = value;
        }

        public override DateOnly Parse(object value) => value is DateTime d ? DateOnly.FromDateTime(d) : (DateOnly)value;
    }
}
