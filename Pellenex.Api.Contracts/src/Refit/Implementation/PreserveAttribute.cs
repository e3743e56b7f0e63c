namespace Pellenex.Api.ContractsRefitInternalGenerated;

/// <summary>
/// Marks the committed Refit implementation so trimming tools keep it; Refit's generator, which would write this, is off.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
internal sealed class PreserveAttribute : Attribute
{
}
