/*
 * Reads and changes the fiscal settings of the terminal tied to the current POS session. Reads go
 * through FiscalHelpers.ReadAsync and writes through FiscalHelpers.WriteAsync, both given the unit
 * of work; writes also get a label and the logger. The terminal is found by ResolveTerminalAsync
 * from the session, cash sessions and the optional terminal repository. Mode reads and writes fail
 * with a validation error when no terminal is found. LoadAsync builds the status returned by both
 * the read and a successful mode change.
 */
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Fiscal;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Fiscal;

/// <summary>
/// Kasanın ÖKC (yazar kasa) ayarlarına erişen servis: kasanın kanalı (<c>Off</c>/<c>Agent</c>/<c>Tsm</c>)
/// ve ürünün ÖKC kısım numarası. Cihaz kaydı ve anahtar durumu salt-okunur döner.
/// </summary>
public sealed class FiscalSettingsService
{
    private readonly IUnitOfWork _uow;
    private readonly IFiscalDeviceRepository _devices;
    private readonly IFiscalCatalogRepository _catalog;
    private readonly ICashSessionRepository _cashSessions;
    private readonly IPosSession _session;
    private readonly ILogger<FiscalSettingsService> _logger;
    /// <summary>
    /// Optional dependency: it is null when the constructor gets no terminal repository, and it is
    /// handed to ResolveTerminalAsync as is.
    /// </summary>
    private readonly ITerminalRepository? _terminals;

    public FiscalSettingsService(
        IUnitOfWork uow,
        IFiscalDeviceRepository devices,
        IFiscalCatalogRepository catalog,
        ICashSessionRepository cashSessions,
        IPosSession session,
        ILogger<FiscalSettingsService> logger,
        ITerminalRepository? terminals = null)
    {
        _uow = uow;
        _devices = devices;
        _catalog = catalog;
        _cashSessions = cashSessions;
        _session = session;
        _logger = logger;
        _terminals = terminals;
    }

    /// <summary>Oturumun kasasının güncel ÖKC durumu (kanal + cihaz kaydı).</summary>
    public Task<Result<FiscalDeviceStatus>> GetCurrentAsync(CancellationToken ct = default)
        => FiscalHelpers.ReadAsync(_uow, () => LoadAsync(ct), ct);

    /// <summary>Kasa ÖKC kanalını ayarlar.</summary>
    public Task<Result<FiscalDeviceStatus>> SetModeAsync(string mode, CancellationToken ct = default)
    {
        // The mode is checked before WriteAsync runs, so an unknown value returns a failed task at
        // once and storage is never touched.
        if (!TerminalFiscalModes.IsKnown(mode))
        {
            return Task.FromResult(Result.Failure<FiscalDeviceStatus>(
                Error.Validation("ÖKC modu Off, Agent veya Tsm olmalı.")));
        }

        return FiscalHelpers.WriteAsync(_uow, _logger, "ÖKC modu", async () =>
        {
            if (await FiscalHelpers.ResolveTerminalAsync(_session, _cashSessions, _terminals, ct).ConfigureAwait(false) is not { } terminal)
            {
                return Result.Failure<FiscalDeviceStatus>(
                    Error.Validation("Bu oturum bir kasaya bağlı değil; önce vardiya açın."));
            }

            // A false result from the catalog is reported as the terminal not being found; the
            // session's user id is passed along with the new mode.
            if (!await _catalog.SetTerminalFiscalModeAsync(terminal, mode, _session.UserId, ct).ConfigureAwait(false))
            {
                return Result.Failure<FiscalDeviceStatus>(Error.NotFound("Kasa"));
            }

            _logger.LogInformation("Kasa {TerminalId} ÖKC modu: {Mode}", terminal, mode);
            // The status is reloaded inside the write callback, so the caller receives the mode as
            // stored rather than the value it sent.
            return await LoadAsync(ct).ConfigureAwait(false);
        }, ct);
    }

    /// <summary>Ürünün ÖKC kısım numarasını yazar (boş = otomatik).</summary>
    public Task<Result<Unit>> SetProductSectionAsync(Guid productId, int? sectionNo, CancellationToken ct = default)
    {
        // The pattern does not match null, so null passes and means automatic; 0 or -3 is
        // rejected, while 5 is written.
        if (sectionNo is <= 0)
        {
            return Task.FromResult(Result.Failure<Unit>(
                Error.Validation("Kısım numarası sıfırdan büyük olmalı (otomatik için boş bırakın).")));
        }

        return FiscalHelpers.WriteAsync(_uow, _logger, "Ürün ÖKC kısmı", async () =>
            await _catalog.SetProductSectionAsync(productId, sectionNo, _session.UserId, ct).ConfigureAwait(false)
                ? Result.Success(Unit.Value)
                : Result.Failure<Unit>(Error.NotFound("Ürün")), ct);
    }

    /// <summary>Oturumun kasasının ÖKC durumu: mod + cihaz kaydı + anahtar durumu.</summary>
    private async Task<Result<FiscalDeviceStatus>> LoadAsync(CancellationToken ct)
    {
        if (await FiscalHelpers.ResolveTerminalAsync(_session, _cashSessions, _terminals, ct).ConfigureAwait(false) is not { } terminal)
        {
            return Result.Failure<FiscalDeviceStatus>(
                Error.Validation("Bu oturum bir kasaya bağlı değil; önce vardiya açın."));
        }

        // A null mode means the terminal record itself is missing, which is reported as NotFound
        // rather than as an unbound session.
        var mode = await _catalog.GetTerminalFiscalModeAsync(terminal, ct).ConfigureAwait(false);
        if (mode is null)
        {
            return Result.Failure<FiscalDeviceStatus>(Error.NotFound("Kasa"));
        }

        // A terminal without a registered device still succeeds; device info and key status are
        // then both null.
        var device = await _devices.GetByTerminalAsync(terminal, ct).ConfigureAwait(false);
        return Result.Success(new FiscalDeviceStatus(
            terminal,
            mode,
            device is null ? null : SyncFiscalDeviceService.ToInfo(device),
            device is null ? null : FiscalAgentKeyStatus.From(device)));
    }
}
