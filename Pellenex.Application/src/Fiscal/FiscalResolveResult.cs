/*
 * Outcomes of fiscal resolution and the kinds of fiscal section issues.
 */
namespace Pellenex.Application.Fiscal;

public enum FiscalResolveOutcome
{
    ReceiptIssued,
    NotIssued,
    Reviewed,
}

public enum FiscalSectionIssueKind
{
    NoSection,
    MultipleSections,
    AssignedInvalid,
}
