using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Xunit;

namespace Pellenex.Tests;

public class ResultTests
{
    [Fact]
    public void Failure_carries_the_error_and_no_value()
    {
        var r = Result.Failure<int>(Error.NotFound("Ürün"));
        Assert.True(r.IsFailure);
        Assert.Equal("not_found", r.Error!.Code);
        Assert.Equal("Ürün bulunamadı.", r.Error.Message);
    }
}
