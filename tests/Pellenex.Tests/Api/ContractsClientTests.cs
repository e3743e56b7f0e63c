using System.Net.Http.Headers;
using Pellenex.Api.Contracts;
using Pellenex.Api.Contracts.Dto;
using Pellenex.Domain.Common;
using Refit;
using Xunit;

namespace Pellenex.Tests.Api;

/// <summary>Issue 8: the typed client IPellenexApi reaches the running API on an anonymous and an authenticated route,
/// and reads the kitchen board and a product by SKU (Kitchen is granted by no trial, so the class runs with <see cref="LicensedApp"/>).</summary>
public class ContractsClientTests(LicensedApp app) : IClassFixture<LicensedApp>
{
    [Fact]
    public async Task Typed_client_lists_users_logs_in_and_reads_user_management()
    {
        var http = app.CreateClient();
        var api = RestService.For<IPellenexApi>(http);
        var admin = (await api.AuthUsersAsync()).Single(u => u.Role == UserRole.Admin);
        var login = await api.PinVerifyAsync(admin.Id, new PinLoginRequest(PellenexApp.AdminPin, DeviceId: "till-client-01"));
        Assert.Equal(UserRole.Admin, login.User.Role);

        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login.Token);
        var users = await api.UsersManagementAsync();
        Assert.Contains(users, u => u.Id == admin.Id && u.Username == "admin" && u.HasPin);

        var (saleId, productId) = await OperationsKitchenTests.OrderAsync(http, "C1");
        Assert.Contains((await api.KitchenOpenTicketsAsync()).Tickets, t => t.SaleId == saleId);
        var sku = (await api.CatalogProductsAsync()).Single(p => p.Id == productId).Sku!;
        Assert.Equal(150m, (await api.CatalogProductBySkuAsync(sku)).Price);
    }
}
