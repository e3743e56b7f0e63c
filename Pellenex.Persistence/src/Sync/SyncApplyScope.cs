using System.Data.Common;

namespace Pellenex.Persistence.Sync;

/// <summary>
/// 인바운드 활성화의 apply 범위 — 한 연결과 그 연결 위의 트랜잭션을 하나로 넘긴다.
/// </summary>
internal sealed record SyncApplyScope(DbConnection Connection, DbTransaction Transaction);
