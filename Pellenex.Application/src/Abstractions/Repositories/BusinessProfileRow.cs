namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Every descriptive field is nullable, so a row can exist before setup fills anything in. Readers
/// must handle a missing name, address, phone or tax detail.
/// </summary>
public sealed class BusinessProfileRow
{
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? Address { get; set; }
    public string? Phone { get; set; }
    public string? TaxOffice { get; set; }
    public string? TaxNumber { get; set; }

    // Null until the first-run setup wizard has been explicitly completed (skip and confirm
    // alike) - the launch gate routes to setup while this is null, per branch operator policy.
    public DateTime? SetupCompletedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public Guid? CreatedBy { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public Guid? UpdatedBy { get; set; }
    public long RowVersion { get; set; }
}
