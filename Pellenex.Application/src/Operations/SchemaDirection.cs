namespace Pellenex.Application.Operations;

/// <summary>
/// Whether a restore is a same-schema copy or a forward/backward migration.
/// </summary>
public enum SchemaDirection { Same, Upgrade, Downgrade }
