using System.Data.Common;

namespace Pellenex.Application.Abstractions.Persistence;

/// <summary>Creates connections to the local and the remote database.</summary>
public interface INpgsqlConnectionFactory
{
    /// <summary>
    /// Each call returns a new connection that the caller must dispose.
    /// </summary>
    DbConnection CreateLocal();
    DbConnection CreateRemote();
}
