using Pellenex.Domain.Printing;
using Xunit;

namespace Pellenex.Tests.Domain;

/// <summary>PrintJobAlerts as the health check, the alert count and the bulk resolve read it.</summary>
public class PrintingRulesTests
{
    [Fact]
    public void Only_jobs_that_need_an_operator_count_as_alerts_over_one_day()
    {
        string[] jobStatuses = ["Queued", "Sending", "Sent", "Failed", "Uncertain", "NoPrinter", "Resolved"];
        Assert.Equal(["Failed", "Uncertain", "NoPrinter"], jobStatuses.Where(PrintJobAlerts.Statuses.Contains));
        Assert.Equal(24, (int)PrintJobAlerts.Window.TotalHours);
    }
}
