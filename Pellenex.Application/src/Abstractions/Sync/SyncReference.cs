namespace Pellenex.Application.Abstractions.Sync;

/// A foreign key out of an operation payload. `Kind` is what the target
/// table is allowed to be: branch-owned history or a tenant master.
public sealed record SyncReference(string Column, string Target, SyncReferenceKind Kind);
