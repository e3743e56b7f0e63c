namespace Pellenex.Application.Services.Tables;

/// <summary>
/// What saving a table draft resolved to.
/// </summary>
public enum TableDraftSaveKind { Saved, Deleted, Conflict }
