// Stand-in for the update server (UpdateService, 002 Updates; Licensing:ServerUrl): there is never an update.
namespace Pellenex.Stubs;

public static class UpdateServerStub
{
    public static void MapUpdateServer(this WebApplication app) =>
        app.MapGet("/api/guncelleme/pellenex/{**file}", () => Results.NotFound());
}
