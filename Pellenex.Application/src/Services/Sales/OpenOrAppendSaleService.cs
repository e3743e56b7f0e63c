/*
 * Adds cart lines to a restaurant sale. The sale can be a table's open check, an existing takeaway
 * or delivery order, or a new order, and all writes happen inside one unit-of-work transaction.
 * Each public entry point validates the request, trims the note, builds an idempotency payload
 * hash and then calls ExecuteCoreAsync. ExecuteCoreAsync opens a ReadCommitted transaction, runs
 * ExecuteInnerAsync, and commits or rolls back according to the flag that ExecuteInnerAsync
 * returns. ExecuteInnerAsync resolves the table and sale, replays recorded requests, expands
 * combos, checks the catalog, prices modifiers, writes items and stock, recomputes totals and
 * issues kitchen tickets. Idempotency records store the first kitchen ticket id, or the sale id
 * for held appends, and BuildReplayResultAsync turns that id back into a result.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Fiscal;
using Pellenex.Application.Services.Idempotency;
using Pellenex.Application.Services.Kitchen;
using Pellenex.Application.Services.Tables;
using Pellenex.Domain.Common;
using Pellenex.Domain.Kitchen;
using Pellenex.Domain.Sales;
using Microsoft.Extensions.Logging;
using Pellenex.Shared;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Sales;

/// <summary>Tek masa (satış) açıkken tüm akışın toplandığı servis (POS bunu kullanır).</summary>
public sealed class OpenOrAppendSaleService
{
    /// <summary>
    /// ExecuteCoreAsync and ResolveRaceAsync begin, commit and roll back on this unit of work.
    /// AppendInTransactionAsync never touches it, so the caller's transaction stays in charge
    /// there.
    /// </summary>
    private readonly IUnitOfWork _uow;
    private readonly ISaleRepository _sales;
    private readonly ISaleItemRepository _items;
    private readonly ITaxRepository _taxes;
    private readonly ITableRepository _tables;
    private readonly KitchenTicketIssuer _issuer;
    private readonly IPosSession _session;
    private readonly ICashSessionRepository _cashSessions;
    private readonly ISaleNumberGenerator _numbers;
    private readonly IClock _clock;
    private readonly IStockMovementRepository _movements;
    private readonly IStockLevelRepository _stockLevels;
    private readonly ILogger<OpenOrAppendSaleService> _logger;
    /// <summary>
    /// The optional dependencies from here down switch features on or off. When one is null, its
    /// step is skipped, or a request that needs it is rejected.
    /// </summary>
    private readonly IFiscalTransactionRepository? _fiscalTransactions;
    /// <summary>
    /// When null, no payload hash is computed, no request is replayed and no record is written, so
    /// retries with the same request id run again.
    /// </summary>
    private readonly IIdempotencyStore? _idempotency;
    private readonly IKitchenTicketRepository? _tickets;
    /// <summary>
    /// Modifier options are resolved only when both this resolver and _itemModifiers are present.
    /// Otherwise any line that carries option ids is rejected.
    /// </summary>
    private readonly ModifierResolver? _modifiers;
    private readonly ISaleItemModifierRepository? _itemModifiers;
    private readonly IKitchenTicketItemRepository? _ticketItems;
    private readonly IMenuCatalogRepository? _menuCatalog;
    private readonly ITableVisitRepository? _visits;
    /// <summary>
    /// Required for creating orders, because ExecuteInnerAsync asserts it non-null to draw the next
    /// order number. It also enables moving a Ready order back to Preparing.
    /// </summary>
    private readonly ISaleOrderRepository? _orders;
    private readonly IRecipeRepository? _recipes;
    private readonly ISaleItemConsumptionRepository? _consumptions;
    private readonly ServiceChargeSync? _serviceCharges;
    /// <summary>
    /// When null, or for platform orders, combo expansion is skipped, and lines carrying combo
    /// option ids are rejected.
    /// </summary>
    private readonly ComboExpander? _combos;

    /// <summary>
    /// Platform orders keep the platform's price, so the catalog check does not compare prices.
    /// </summary>
    private static readonly CatalogLineValidationOptions PlatformOptions =
        new(PlatformPricing: true);

    /// <summary>
    /// ValidateRequest returns this as an Unprocessable error when any new line has a non-zero
    /// LineDiscount, whether positive or negative.
    /// </summary>
    public const string LineDiscountNotAllowedMessage =
        "Adisyona eklenen kalemde iskonto gönderilemez; ikram veya indirim için ilgili komutu kullanın.";

    /// <summary>
    /// Returned when SystemProducts.IsSystem matches any line's ProductId, so those products cannot
    /// be added through this service.
    /// </summary>
    public const string SystemProductNotAllowedMessage =
        "Servis ücreti ve kuver adisyona elle eklenemez; ayarlara göre otomatik hesaplanır.";

    /// <summary>
    /// Idempotency records are looked up by operation plus request id. Order creation therefore
    /// keeps its records apart from appends, which use "sale.append".
    /// </summary>
    public const string OrderCreateOperation = "sale.order_create";
    /// <summary>
    /// Returned from the expectedVisitId checks in ExecuteInnerAsync. Only AppendInTransactionAsync
    /// passes an expected visit.
    /// </summary>
    public const string VisitChangedMessage =
        "Masanın ziyareti kapanmış veya masa değişmiş; bu istek onaylanamaz.";

    /// <summary>
    /// Thirteen dependencies are required. The rest default to null and turn off the features that
    /// depend on them.
    /// </summary>
    public OpenOrAppendSaleService(
        IUnitOfWork uow,
        ISaleRepository sales,
        ISaleItemRepository items,
        ITaxRepository taxes,
        KitchenTicketIssuer issuer,
        IPosSession session,
        ICashSessionRepository cashSessions,
        ISaleNumberGenerator numbers,
        IClock clock,
        IStockMovementRepository movements,
        IStockLevelRepository stockLevels,
        ILogger<OpenOrAppendSaleService> logger,
        ITableRepository tables,
        IIdempotencyStore? idempotency = null,
        IKitchenTicketRepository? tickets = null,
        ModifierResolver? modifiers = null,
        ISaleItemModifierRepository? itemModifiers = null,
        IKitchenTicketItemRepository? ticketItems = null,
        IMenuCatalogRepository? menuCatalog = null,
        ITableVisitRepository? visits = null,
        ISaleOrderRepository? orders = null,
        IRecipeRepository? recipes = null,
        ISaleItemConsumptionRepository? consumptions = null,
        IFiscalTransactionRepository? fiscalTransactions = null,
        ServiceChargeSync? serviceCharges = null,
        ComboExpander? combos = null)
    {
        _combos = combos;
        _serviceCharges = serviceCharges;
        _uow = uow;
        _sales = sales;
        _items = items;
        _taxes = taxes;
        _issuer = issuer;
        _session = session;
        _cashSessions = cashSessions;
        _numbers = numbers;
        _clock = clock;
        _movements = movements;
        _stockLevels = stockLevels;
        _logger = logger;
        _tables = tables;
        _idempotency = idempotency;
        _tickets = tickets;
        _fiscalTransactions = fiscalTransactions;
        _modifiers = modifiers;
        _itemModifiers = itemModifiers;
        _ticketItems = ticketItems;
        _menuCatalog = menuCatalog;
        _visits = visits;
        _orders = orders;
        _recipes = recipes;
        _consumptions = consumptions;
    }

    /// <summary>
    /// Entry point for a table append. existingSaleId may be null, in which case the table's open
    /// sale is looked up, or a new sale is created when there is none.
    /// </summary>
    public async Task<Result<SaleAppendResult>> ExecuteAsync(
        Guid? existingSaleId, Guid tableId,
        IReadOnlyList<CartLineDto> newLines,
        string station = "main", string? note = null, CancellationToken ct = default,
        Guid? requestId = null, string? menuHash = null, bool hold = false)
    {
        var validationError = ValidateRequest(requestId, newLines);
        if (validationError is not null) return Result.Failure<SaleAppendResult>(validationError);

        // A whitespace-only note becomes null and other notes are trimmed before hashing. A retry
        // sending " x " therefore hashes the same as one sending "x".
        var normalizedNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        // A held request adds suspendOnly = true to the hashed object. Reusing a request id across
        // held and fired sends therefore gives different hashes, and the replay check reports a
        // conflict.
        var payloadHash = requestId is not null && _idempotency is not null
            ? hold
                ? IdempotencyHasher.Compute(new { existingSaleId, tableId, newLines, station, note = normalizedNote, menuHash, suspendOnly = true })
                : IdempotencyHasher.Compute(new { existingSaleId, tableId, newLines, station, note = normalizedNote, menuHash })
            : null;
        // Passing a null order spec and a false retry flag lets ExecuteCoreAsync make one retry of
        // its own if the table is opened concurrently.
        return await ExecuteCoreAsync(existingSaleId, tableId, null, newLines, station, normalizedNote,
            requestId, payloadHash, menuHash, hold, false, "sale.append", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Appends to a known order with no table. ExecuteInnerAsync then requires the sale to have no
    /// table and to be an order-type sale of the session's branch.
    /// </summary>
    public async Task<Result<SaleAppendResult>> AppendToOrderAsync(
        Guid saleId,
        IReadOnlyList<CartLineDto> newLines,
        string station = "main",
        string? note = null,
        CancellationToken ct = default,
        Guid? requestId = null,
        string? menuHash = null,
        bool hold = false)
    {
        var validationError = ValidateRequest(requestId, newLines);
        if (validationError is not null) return Result.Failure<SaleAppendResult>(validationError);
        // Only this entry rejects Guid.Empty as a sale id. ValidateRequest checks the request id,
        // not the sale id.
        if (saleId == Guid.Empty)
            return Result.Failure<SaleAppendResult>(Error.Validation("Masa veya sipariş seçilmelidir."));

        var normalizedNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        var payloadHash = requestId is not null && _idempotency is not null
            ? hold
                ? IdempotencyHasher.Compute(new { saleId, newLines, station, note = normalizedNote, menuHash, suspendOnly = true })
                : IdempotencyHasher.Compute(new { saleId, newLines, station, note = normalizedNote, menuHash })
            : null;
        // A null tableId skips the table lookup, so existingSaleId comes only from the caller.
        return await ExecuteCoreAsync(saleId, null, null, newLines, station, normalizedNote,
            requestId, payloadHash, menuHash, hold, false, "sale.append", ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Creates a new takeaway or delivery sale from the order spec. Unlike the append entries, hold
    /// is hashed as a plain property here, not as suspendOnly.
    /// </summary>
    public async Task<Result<SaleAppendResult>> CreateOrderAsync(
        SaleOrderSpec order,
        IReadOnlyList<CartLineDto> newLines,
        string station = "main",
        string? note = null,
        CancellationToken ct = default,
        Guid? requestId = null,
        string? menuHash = null,
        bool hold = false)
    {
        var validationError = ValidateRequest(requestId, newLines);
        if (validationError is not null) return Result.Failure<SaleAppendResult>(validationError);
        // Checked before any transaction starts, because ExecuteInnerAsync uses _orders! when it
        // draws the order number.
        if (_orders is null)
            return Result.Failure<SaleAppendResult>(Error.Unexpected("Sipariş deposu hazır değil."));

        var normalizedNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        var payloadHash = requestId is not null && _idempotency is not null
            ? IdempotencyHasher.Compute(new { order, newLines, station, note = normalizedNote, menuHash, hold })
            : null;
        return await ExecuteCoreAsync(null, null, order, newLines, station, normalizedNote,
            requestId, payloadHash, menuHash, hold, false, OrderCreateOperation, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Platform entry: the request id is mandatory and the idempotency store must be present, so
    /// retries of a platform order are always deduplicated.
    /// </summary>
    public async Task<Result<SaleAppendResult>> CreatePlatformOrderAsync(
        SaleOrderSpec order,
        IReadOnlyList<CartLineDto> newLines,
        Guid requestId,
        string station = "main",
        string? note = null,
        CancellationToken ct = default)
    {
        // The external source and reference are checked first, because they alone make up the
        // payload hash.
        if (string.IsNullOrWhiteSpace(order.ExternalSource) || string.IsNullOrWhiteSpace(order.ExternalRef))
            return Result.Failure<SaleAppendResult>(Error.Validation("Dış sipariş kaynağı ve kimliği zorunludur."));

        var validationError = ValidateRequest(requestId, newLines);
        if (validationError is not null) return Result.Failure<SaleAppendResult>(validationError);
        if (_orders is null || _idempotency is null)
            return Result.Failure<SaleAppendResult>(Error.Unexpected("Sipariş deposu hazır değil."));

        var normalizedNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        // Only the external source and reference are hashed. A retry with the same request id but
        // edited lines still replays the recorded result instead of conflicting.
        var payloadHash = IdempotencyHasher.Compute(new { order.ExternalSource, order.ExternalRef });
        // Platform orders never hold and carry no menu hash. The platform flag skips combo
        // expansion and switches the catalog check to PlatformOptions.
        return await ExecuteCoreAsync(null, null, order, newLines, station, normalizedNote,
            requestId, payloadHash, null, false, false, OrderCreateOperation, ct, platform: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the first rule that fails, or null. A null requestId passes, and only an explicit
    /// Guid.Empty is rejected.
    /// </summary>
    private Error? ValidateRequest(Guid? requestId, IReadOnlyList<CartLineDto> newLines)
    {
        if (requestId == Guid.Empty) return Error.Validation("İşlem kimliği boş olamaz.");
        if (newLines.Count == 0) return Error.Validation("Mutfağa gönderilecek kalem yok");
        if (_session.UserId is null) return Error.Validation("Aktif kasiyer yok");
        // Note length is measured after trimming. A null note passes, because a null length never
        // compares greater than 200.
        if (newLines.Any(l => l.Note?.Trim().Length > 200))
            return Error.Validation("Kalem notu en fazla 200 karakter olabilir.");
        // A unit price of zero is allowed, but a quantity of zero is not.
        if (newLines.Any(l => l.Quantity <= 0 || l.UnitPrice < 0))
            return Error.Validation("Kalem adedi sıfırdan büyük, fiyatı sıfır veya üzerinde olmalıdır.");
        if (newLines.Any(l => !QuantityRules.HasValidScale(l.Quantity)))
            return Error.Validation("Kalem adedi en fazla 4 ondalık basamak olabilir.");
        // SeatNo and CourseNo are nullable. Relational patterns do not match null, so lines
        // without a seat or course pass.
        if (newLines.Any(l => l.SeatNo is < 1 or > 99))
            return Error.Validation("Koltuk numarası 1 ile 99 arasında olmalıdır.");
        if (newLines.Any(l => l.CourseNo is < 1 or > 9))
            return Error.Validation("Servis turu 1 ile 9 arasında olmalıdır.");
        if (newLines.Any(l => l.LineDiscount != 0))
            return Error.Unprocessable(LineDiscountNotAllowedMessage);
        if (newLines.Any(l => SystemProducts.IsSystem(l.ProductId)))
            return Error.Validation(SystemProductNotAllowedMessage);
        return null;
    }

    /// <summary>Dine-in append without opening a nested unit of work (payment uses the caller's transaction).</summary>
    public async Task<Result<SaleAppendResult>> AppendInTransactionAsync(
        Guid tableId,
        Guid expectedVisitId,
        IReadOnlyList<CartLineDto> newLines,
        Guid requestId,
        bool hold,
        CancellationToken ct = default)
    {
        // Same validation as the other entry points. The caller's transaction is still rolled back
        // or committed by the caller.
        var validationError = ValidateRequest(requestId, newLines);
        if (validationError is not null) return Result.Failure<SaleAppendResult>(validationError);

        // Built from the same property names and values that ExecuteAsync hashes for a table
        // append with no sale id, the main station and no note or menu hash.
        var payloadHash = _idempotency is not null
            ? hold
                ? IdempotencyHasher.Compute(new { existingSaleId = (Guid?)null, tableId, newLines, station = "main", note = (string?)null, menuHash = (string?)null, suspendOnly = true })
                : IdempotencyHasher.Compute(new { existingSaleId = (Guid?)null, tableId, newLines, station = "main", note = (string?)null, menuHash = (string?)null })
            : null;
        // Calls the inner step directly: there is no Begin or Commit, no open-table retry and no
        // unique-violation recovery here. The commit flag is dropped, and the caller decides the
        // transaction's fate.
        var (result, _) = await ExecuteInnerAsync(null, tableId, null, newLines, "main", null, requestId,
            payloadHash, null, hold, expectedVisitId, "sale.append", ct).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Looks only in the "sale.append" records and does not compare payload hashes. It returns null
    /// when no store or no record exists.
    /// </summary>
    public async Task<SaleAppendResult?> TryGetRecordedAppendAsync(Guid requestId, bool hold, CancellationToken ct = default)
    {
        if (_idempotency is null) return null;
        var record = await _idempotency.TryGetAsync("sale.append", requestId, ct).ConfigureAwait(false);
        return record is null ? null : await BuildReplayResultAsync(record.ResultId, true, hold, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every failure inside ExecuteInnerAsync returns commit = false. ExecuteCoreAsync then rolls
    /// back anything already written, such as a sale inserted before a later check failed.
    /// </summary>
    private static (Result<SaleAppendResult> Result, bool Commit) Fail(Error error)
        => (Result.Failure<SaleAppendResult>(error), false);

    /// <summary>
    /// Recovers a concurrent open of the same table after the losing writer rolls back.
    /// </summary>
    private async Task<Result<SaleAppendResult>> ExecuteCoreAsync(
        Guid? clientExistingSaleId,
        Guid? tableId,
        SaleOrderSpec? newOrder,
        IReadOnlyList<CartLineDto> newLines,
        string station,
        string? normalizedNote,
        Guid? requestId,
        string? payloadHash,
        string? menuHash,
        bool hold,
        bool isOpenTableRetry,
        string operation,
        CancellationToken ct,
        bool platform = false)
    {
        // Any request, including a replay, runs inside this transaction. A replay returns commit =
        // false, so its reads are rolled back.
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            // expectedVisitId is null here, so the visit checks in ExecuteInnerAsync apply only to
            // AppendInTransactionAsync.
            var (result, commit) = await ExecuteInnerAsync(clientExistingSaleId, tableId, newOrder, newLines,
                station, normalizedNote, requestId, payloadHash, menuHash, hold, null, operation, ct, platform).ConfigureAwait(false);
            // Commit happens only when ExecuteInnerAsync reports a completed write. Failures and
            // replays roll back.
            if (commit)
                await _uow.CommitAsync(ct).ConfigureAwait(false);
            else
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
            return result;
        }
        catch (OpenTableConflictException) when (!isOpenTableRetry)
        {
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogInformation("Masa {TableId} eşzamanlı açıldı; sipariş mevcut açık adisyona eklenmek üzere yeniden deneniyor.", tableId);
            return await ExecuteCoreAsync(clientExistingSaleId, tableId, newOrder, newLines, station, normalizedNote, requestId,
                payloadHash, menuHash, hold, true, operation, ct, platform).ConfigureAwait(false);
        }
        catch (OpenTableConflictException ex)
        {
            // A second conflict on the retry is returned as a Conflict result instead of looping.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            return Result.Failure<SaleAppendResult>(Error.Conflict(ex.Message));
        }
        catch (DbException ex) when (
            ex.SqlState == "23505" &&
            requestId is not null &&
            _idempotency is not null &&
            IdempotencyConstraint.IsViolation(ex))
        {
            // The whole transaction aborts on 23505; a SavePoint cannot recover it. Roll back and
            // resolve the replay (or same-session 409) without claiming the failed transaction.
            return await ResolveRaceAsync(requestId.Value, payloadHash!,
                !clientExistingSaleId.HasValue, hold, operation, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Catches everything else, including cancellation, logs it, rolls back without a token
            // and returns a generic Unexpected error.
            _logger.LogError(ex, "OpenOrAppendSale hata: {ExistingSaleId}", clientExistingSaleId);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<SaleAppendResult>(Error.Unexpected("Adisyona kalem eklenemedi. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>
    /// Does the work and returns the result with a commit flag. Checks that can fail run before the
    /// first write where possible, and every later Fail relies on the caller rolling back.
    /// </summary>
    private async Task<(Result<SaleAppendResult> Result, bool Commit)> ExecuteInnerAsync(
        Guid? clientExistingSaleId,
        Guid? tableId,
        SaleOrderSpec? newOrder,
        IReadOnlyList<CartLineDto> newLines,
        string station,
        string? normalizedNote,
        Guid? requestId,
        string? payloadHash,
        string? menuHash,
        bool hold,
        Guid? expectedVisitId,
        string operation,
        CancellationToken ct,
        bool platform = false)
    {
        // existingSaleId may be filled from the table's open sale. clientExistingSaleId is kept to
        // tell whether the client itself named a sale, which decides the joined-open-sale flag.
        var existingSaleId = clientExistingSaleId;
        if (tableId is Guid requestedTableId)
        {
            // A missing table gives not_found, an inactive table gives Conflict, and a table from
            // another branch gives Validation.
            var table = await _tables.GetByIdAsync(requestedTableId, ct).ConfigureAwait(false);
            if (table is null || !table.IsActive)
                return Fail(table is null
                    ? new Error("not_found", "Masa bulunamadı.", null)
                    : Error.Conflict("Bu masa pasif; sipariş eklenemez."));
            if (table.BranchId != _session.BranchId)
                return Fail(Error.Validation("Masa bu şubeye ait değil."));

            // From here on tableId is the id returned by ResolvePrimaryTableAsync. Both the
            // open-sale lookup and the later existing.TableId comparison use it, not the requested
            // id.
            var primaryTableId = await TableVisitLifecycle.ResolvePrimaryTableAsync(_visits, requestedTableId, ct).ConfigureAwait(false);
            tableId = primaryTableId;
            // A sale id sent by the client is kept as is. Its table is checked later against the
            // resolved table.
            if (!existingSaleId.HasValue)
            {
                var openSale = await _sales.FindOpenByTableAsync(primaryTableId, ct).ConfigureAwait(false);
                existingSaleId = openSale?.Id;
            }
        }

        // The replay check runs before any write, so a recorded request changes nothing.
        if (requestId is Guid idempotencyKey && _idempotency is not null)
        {
            // Takes the sale's update lock before reading the record. A concurrent request on the
            // same sale then waits for ours, and a retry reads the record once the first request
            // commits.
            if (existingSaleId.HasValue)
                await _sales.LockForUpdateAsync(existingSaleId.Value, ct).ConfigureAwait(false);

            var recorded = await _idempotency.TryGetAsync(operation, idempotencyKey, ct).ConfigureAwait(false);
            if (recorded is not null)
            {
                // The same request id with a different hash is refused instead of replayed.
                if (recorded.PayloadHash != payloadHash)
                    return Fail(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"));
                // A replay returns success with commit = false, so the transaction is rolled back.
                var replay = await BuildReplayResultAsync(recorded.ResultId, !clientExistingSaleId.HasValue, hold, ct).ConfigureAwait(false);
                return (Result.Success(replay), false);
            }
        }

        // An early visit check, made before any writes. It is repeated under a lock after the sale
        // is attached.
        if (expectedVisitId is Guid visitToMatch && tableId is Guid memberTableId && _visits is not null)
        {
            var membership = await _visits.FindActiveMembershipAsync(memberTableId, ct).ConfigureAwait(false);
            if (membership is null || membership.VisitId != visitToMatch)
                return Fail(Error.Conflict(VisitChangedMessage));
        }

        // Identity leaves the lines unchanged, so RemapIssues still maps catalog issues to the
        // caller's line positions when no expansion happens.
        var expansion = ComboExpansion.Identity(newLines);
        if (_combos is not null && !platform)
        {
            var expanded = await _combos.ExpandAsync(newLines, _session.BranchId, _clock.UtcNow, null, ct).ConfigureAwait(false);
            if (expanded.IsFailure) return Fail(expanded.Error);
            expansion = expanded.Value;
            // From here newLines holds the expanded lines. Every later index into newLines, the
            // modifiers and the list prices refers to expanded positions.
            newLines = expansion.Lines;
        }
        else if (newLines.Any(l => l.ComboOptionIds is { Count: > 0 }))
        {
            // Reached when the expander is absent or the order comes from a platform: any line
            // with combo option ids is refused.
            return Fail(Error.Validation("Kombo satışı bu kurulumda desteklenmiyor."));
        }

        // No catalog repository means no catalog check, no issues and no list prices to stamp.
        var catalogCheck = _menuCatalog is null
            ? null
            : await CatalogLineValidator.CheckAsync(_menuCatalog, newLines, _session.BranchId, _clock.UtcNow,
                platform ? PlatformOptions : CatalogLineValidationOptions.Restaurant, ct).ConfigureAwait(false);
        // Issues found on expanded lines are remapped to the lines the client sent, so the error
        // points at the client's own cart.
        var catalogIssues = expansion.RemapIssues(catalogCheck?.Issues ?? Array.Empty<CatalogChangedLine>());
        if (catalogIssues.Count > 0)
        {
            // The current menu hash goes into the error so that the client can tell its menu is
            // out of date.
            var currentMenuHash = await _menuCatalog!.GetMenuHashAsync(_session.BranchId, _clock.UtcNow, ct).ConfigureAwait(false);
            return Fail(CatalogLineValidator.ToError(catalogIssues, currentMenuHash, "Menü değişti; bazı kalemler güncellenmeli."));
        }

        // Returns one entry per line, at the same index as newLines, even for lines without
        // modifiers.
        var resolvedModifiers = await ResolveModifiersAsync(newLines, ct).ConfigureAwait(false);
        if (resolvedModifiers.IsFailure) return Fail(resolvedModifiers.Error);

        var priced = ModifierResolver.ApplyPrices(newLines, resolvedModifiers.Value);
        if (priced.IsFailure) return Fail(priced.Error);
        var pricedLines = priced.Value;

        // Taxes are loaded once and keyed by id. Duplicate tax ids would make ToDictionary throw,
        // which ends in the generic Unexpected failure.
        var taxes = (await _taxes.ListAsync(ct).ConfigureAwait(false)).ToDictionary(t => t.Id);
        foreach (var pricedLine in pricedLines)
        {
            if (!taxes.TryGetValue(pricedLine.TaxId, out var lineTax))
                return Fail(Error.Validation($"Vergi tanımı bulunamadı: {pricedLine.TaxId}"));
            // Rejects a negative discount or one that exceeds the line's gross after rounding to
            // two places. For example, with a gross of 10.00, a discount of 10.004 rounds to 10.00
            // and passes, while 10.006 rounds to 10.01 and fails.
            if (pricedLine.LineDiscount < 0 ||
                decimal.Round(pricedLine.LineDiscount, 2) > SaleTotalsCalculator.GrossTotal(pricedLine, lineTax.Rate, lineTax.IsInclusive))
                return Fail(Error.Validation("Satır iskontosu satır brüt tutarını aşamaz"));
        }

        Sale sale;
        int nextLineNumber;
        if (!existingSaleId.HasValue)
        {
            // A new sale is created when none was found or given. Without an order spec the
            // service type defaults to "DineIn".
            sale = await RestaurantSaleFactory.CreateAsync(_numbers, _cashSessions, _session, _clock, _session.BranchId,
                _session.WarehouseId, tableId, normalizedNote, newOrder?.ServiceType ?? "DineIn", ct).ConfigureAwait(false);
            // Copies the order spec's customer, delivery, timing and external fields, and starts
            // fulfillment at Preparing with the same timestamp.
            if (newOrder is not null)
            {
                var now = _clock.UtcNow;
                sale.PaymentTiming = newOrder.PaymentTiming;
                sale.PromisedReadyAtUtc = newOrder.PromisedReadyAtUtc;
                sale.CustomerId = newOrder.CustomerId;
                sale.CustomerName = newOrder.CustomerName;
                sale.CustomerPhone = newOrder.CustomerPhone;
                sale.DeliveryAddress = newOrder.DeliveryAddress;
                sale.DeliveryNote = newOrder.DeliveryNote;
                sale.ExternalSource = newOrder.ExternalSource;
                sale.ExternalRef = newOrder.ExternalRef;
                sale.FulfillmentStatus = "Preparing";
                sale.FulfillmentUpdatedAtUtc = now;
                // Order numbers are drawn per branch and per business date derived from the
                // current time.
                sale.OrderNo = await _orders!.NextOrderNoAsync(_session.BranchId, SaleOrderSpec.BusinessDate(now), ct).ConfigureAwait(false);
            }
            await _sales.InsertAsync(sale, ct).ConfigureAwait(false);
            nextLineNumber = 1;
        }
        else
        {
            // Locks the sale again. It is already locked when the idempotency check ran, and a
            // null result means the sale does not exist.
            var existing = await _sales.LockForUpdateAsync(existingSaleId.Value, ct).ConfigureAwait(false);
            if (existing is null)
                return Fail(new Error("not_found", "Adisyon bulunamadı.", null));
            // The message depends on whether the append targets an order (no table) or a table
            // check.
            if (existing.Status != SaleStatus.Open)
                return Fail(Error.Conflict(!tableId.HasValue
                    ? "Bu sipariş kapanmış; kalem eklenemez."
                    : "Bu adisyon kapanmış. Masayı yeniden açın."));
            // Also applies to orders: an order append passes a null tableId, so only sales without
            // a table match.
            if (existing.TableId != tableId)
                return Fail(Error.Conflict("Adisyon başka bir masaya ait."));

            // Refuses to add lines while FiscalSaleGuard reports an active fiscal transaction for
            // this sale.
            var fiscalError = await FiscalSaleGuard.EnsureNoActiveAsync(_fiscalTransactions, existing.Id, ct).ConfigureAwait(false);
            if (fiscalError is not null) return Fail(fiscalError);

            if (!tableId.HasValue)
            {
                if (!SaleServiceTypes.IsOrder(existing.ServiceType) || existing.BranchId != _session.BranchId)
                    return Fail(Error.Conflict("Bu satış bir gel al / paket sipariş değil."));
                // New lines are refused once an order is out for delivery, completed or cancelled.
                if (existing.FulfillmentStatus is "OutForDelivery" or "Completed" or "Cancelled")
                    return Fail(Error.Conflict("Yola çıkmış veya kapanmış siparişe kalem eklenemez."));
            }

            sale = existing;
            // An existing note is overwritten only when a non-empty note was sent.
            if (normalizedNote is not null)
                sale.Note = normalizedNote;
            var existingItems = await _items.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
            nextLineNumber = existingItems.Count != 0 ? existingItems.Max(i => i.LineNumber) + 1 : 1;
        }

        // Attaches the sale to the table's visit. Done after the sale exists, so this also covers
        // a newly inserted sale.
        await TableVisitLifecycle.AttachSaleAsync(_visits, sale, _session.UserId, _clock.UtcNow, ct).ConfigureAwait(false);

        if (expectedVisitId is Guid lockedVisitId && tableId is Guid lockedTableId && _visits is not null)
        {
            // Re-checks the visit under an update lock after attaching, so a visit that closed or
            // changed since the early check still causes a rollback.
            var visit = await _visits.FindOpenByTableForUpdateAsync(lockedTableId, ct).ConfigureAwait(false);
            if (visit is null || visit.Id != lockedVisitId)
                return Fail(Error.Conflict(VisitChangedMessage));
        }

        var saleItems = new List<SaleItem>(pricedLines.Count);
        // lineIndex keeps pricedLines, newLines, the resolved modifiers and the catalog list
        // prices aligned, because all of them are in the same order.
        for (var lineIndex = 0; lineIndex < pricedLines.Count; lineIndex++)
        {
            var line = pricedLines[lineIndex];
            if (!taxes.TryGetValue(line.TaxId, out var tax))
                return Fail(Error.Validation($"Vergi tanımı bulunamadı: {line.TaxId}"));

            var built = SaleTotalsCalculator.BuildLine(line, nextLineNumber + lineIndex, tax.Rate, tax.IsInclusive);
            ModifierResolver.Stamp(built, newLines[lineIndex], resolvedModifiers.Value[lineIndex]);
            ComboLines.Stamp(built, newLines[lineIndex]);
            CatalogLineValidator.StampListPrice(built, newLines[lineIndex], catalogCheck?.ListPrices[lineIndex]);
            built.SeatNo = (short?)newLines[lineIndex].SeatNo;
            built.CourseNo = (short?)newLines[lineIndex].CourseNo;
            // Held sends mark lines Held with a hold time. Combo header lines are always marked
            // Sent, even on hold.
            if (hold && !built.IsComboHeader)
            {
                built.PrepState = "Held";
                built.HeldAtUtc = _clock.UtcNow;
            }
            else
            {
                built.PrepState = "Sent";
                built.FiredAtUtc = _clock.UtcNow;
                built.FiredBy = _session.UserId;
            }
            saleItems.Add(built);
        }

        // Recipes are pinned for every line first. Combo headers are then cleared so that they
        // consume nothing.
        await RestaurantStockConsumption.PinAsync(saleItems, _recipes, ct).ConfigureAwait(false);
        foreach (var header in saleItems.Where(x => x.IsComboHeader))
        {
            header.ConsumptionPolicy = "None";
            header.RecipeId = null;
        }
        // Header prices are stamped after every line is built, since a header's price depends on
        // its component lines.
        ComboLines.StampHeaderPrices(saleItems);

        // Pairs each sale item with its chosen option ids by position, using the same alignment as
        // resolvedModifiers.
        var modifierConsumption = await RestaurantStockConsumption.SnapshotModifierConsumptionAsync(
            saleItems.Select((saleItem, position) => (saleItem,
                (IReadOnlyList<Guid>)resolvedModifiers.Value[position].Modifiers.Select(m => m.OptionId).ToList())).ToList(),
            _recipes, ct).ConfigureAwait(false);

        for (var itemIndex = 0; itemIndex < saleItems.Count; itemIndex++)
        {
            var item = saleItems[itemIndex];
            item.SaleId = sale.Id;
            // Lines with modifiers get an id before insert, so that the modifier snapshots can
            // reference it.
            if (resolvedModifiers.Value[itemIndex].HasModifiers && item.Id == Guid.Empty)
                item.Id = Guid.NewGuid();
            await _items.InsertAsync(item, ct).ConfigureAwait(false);

            foreach (var modifier in ModifierResolver.Snapshots(item.Id, resolvedModifiers.Value[itemIndex]))
            {
                RestaurantStockConsumption.StampModifierConsumption(item, modifier, modifierConsumption);
                // The non-null assertion relies on ResolveModifiersAsync calling the resolver only
                // when _itemModifiers is set.
                await _itemModifiers!.InsertAsync(modifier, ct).ConfigureAwait(false);
            }
        }

        // Stock is consumed only for fired lines. Held appends write items and modifiers but no
        // stock movements.
        if (!hold)
            await RestaurantStockConsumption.ConsumeAsync(sale, saleItems, _movements, _stockLevels, _clock,
                new ConsumptionDeps(_recipes, _consumptions, _itemModifiers), _session.UserId, ct).ConfigureAwait(false);

        // Totals are recomputed from every item on the sale, old and new, not just the added
        // lines.
        var allItems = await _items.ListBySaleAsync(sale.Id, ct).ConfigureAwait(false);
        var (subTotal, taxTotal, grandTotal) = SaleTotalsCalculator.Totals(allItems);
        sale.SubTotal = subTotal;
        sale.TaxTotal = taxTotal;
        sale.DiscountTotal = allItems.Sum(i => i.LineDiscount);
        sale.GrandTotal = grandTotal;

        // Service charges are synchronised after totals are set and before the sale is saved. A
        // charge error rolls back the whole append.
        if (_serviceCharges is not null)
        {
            var chargeError = await _serviceCharges.EnsureAsync(sale, ct).ConfigureAwait(false);
            if (chargeError is not null) return Fail(chargeError);
        }

        await _sales.UpdateAsync(sale, ct).ConfigureAwait(false);

        // Appending fired lines to a Ready order sends it back to Preparing, because the kitchen
        // has new work for it.
        if (!hold && existingSaleId.HasValue && _orders is not null && sale.FulfillmentStatus == "Ready")
        {
            sale.FulfillmentStatus = "Preparing";
            sale.FulfillmentUpdatedAtUtc = _clock.UtcNow;
            sale.UpdatedBy = _session.UserId;
            await _orders.UpdateFulfillmentAsync(sale, ct).ConfigureAwait(false);
        }

        // A held append issues no kitchen ticket, so the sale id is recorded as the idempotency
        // result and BuildReplayResultAsync reads it back as a sale id.
        if (hold)
        {
            if (requestId is Guid heldRequestId && _idempotency is not null)
                await _idempotency.RecordAsync(operation, heldRequestId, payloadHash!, sale.Id, ct).ConfigureAwait(false);
            return (Result.Success(new SaleAppendResult(sale.Id, Guid.Empty, Array.Empty<KitchenTicketSummary>(),
                !clientExistingSaleId.HasValue && existingSaleId.HasValue, true)), true);
        }

        // Issues kitchen tickets for the pending lines. The request id is passed along with them.
        var issued = await _issuer.IssuePendingAsync(sale, station, normalizedNote, ct, requestId, null).ConfigureAwait(false);
        if (issued.IsFailure) return Fail(issued.Error);

        // The first ticket's id becomes both the returned ticket id and the recorded idempotency
        // result.
        var kitchenTicketId = issued.Value.Tickets[0].Ticket.Id;
        var summaries = issued.Value.Tickets
            .Select(x => new KitchenTicketSummary(
                x.Ticket.Id,
                x.Ticket.Number,
                x.Ticket.Station,
                x.StationName ?? x.Ticket.Station,
                x.Items.Count,
                x.PrintStatus))
            .ToList();

        if (requestId is Guid issuedRequestId && _idempotency is not null)
            await _idempotency.RecordAsync(operation, issuedRequestId, payloadHash!, kitchenTicketId, ct).ConfigureAwait(false);

        // True when the client named no sale but one was found open on the table, meaning the
        // lines joined an existing check.
        var joinedOpenSale = !clientExistingSaleId.HasValue && existingSaleId.HasValue;
        return (Result.Success(new SaleAppendResult(sale.Id, kitchenTicketId, summaries, joinedOpenSale, false)), true);
    }

    /// <summary>
    /// Runs after a unique violation on the idempotency record. The failed transaction is
    /// discarded, the winner's record is read in a fresh transaction, and that transaction is
    /// rolled back too, since it only reads.
    /// </summary>
    private async Task<Result<SaleAppendResult>> ResolveRaceAsync(
        Guid requestId,
        string payloadHash,
        bool clientSentNoSale,
        bool hold,
        string operation,
        CancellationToken ct)
    {
        await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        await _uow.BeginAsync(IsolationLevel.ReadCommitted, CancellationToken.None).ConfigureAwait(false);
        try
        {
            var replay = await _idempotency!.TryGetAsync(operation, requestId, CancellationToken.None).ConfigureAwait(false);
            var replayResult = replay is null
                ? null
                : await BuildReplayResultAsync(replay.ResultId, clientSentNoSale, hold, CancellationToken.None).ConfigureAwait(false);
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            // A matching hash replays the winner's result, a different hash is a conflict, and no
            // record at all gives Unexpected.
            return replay is not null && replay.PayloadHash == payloadHash
                ? Result.Success(replayResult!)
                : replay is not null
                    ? Result.Failure<SaleAppendResult>(Error.Conflict("Aynı istek kimliği farklı içerikle kullanıldı"))
                    : Result.Failure<SaleAppendResult>(Error.Unexpected("İşlem tekrarı doğrulanamadı."));
        }
        catch
        {
            // Rolls back the read transaction before rethrowing, so the unit of work is not left
            // open.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// With both modifier repositories present, resolution is delegated. Otherwise lines with
    /// option ids are refused, and the rest get None at every index to keep the positions aligned.
    /// </summary>
    private async Task<Result<IReadOnlyList<ResolvedLineModifiers>>> ResolveModifiersAsync(
        IReadOnlyList<CartLineDto> lines, CancellationToken ct)
    {
        if (_modifiers is not null && _itemModifiers is not null)
            return await _modifiers.ResolveAsync(lines, ct).ConfigureAwait(false);

        return lines.Any(l => l.ModifierOptionIds is { Count: > 0 })
            ? Result.Failure<IReadOnlyList<ResolvedLineModifiers>>(
                Error.Validation("Ürün seçenekleri bu kurulumda desteklenmiyor."))
            : Result.Success<IReadOnlyList<ResolvedLineModifiers>>(
                lines.Select(_ => ResolvedLineModifiers.None).ToList());
    }

    /// <summary>
    /// Rebuilds an append result from a recorded id. For held requests the id is the sale id;
    /// otherwise it is the first kitchen ticket id.
    /// </summary>
    private async Task<SaleAppendResult> BuildReplayResultAsync(
        Guid kitchenTicketId,
        bool clientSentNoSale,
        bool hold,
        CancellationToken ct)
    {
        // For a held replay, the recorded id is returned as the sale id, with no tickets.
        if (hold)
            return new SaleAppendResult(kitchenTicketId, Guid.Empty, Array.Empty<KitchenTicketSummary>(), false, held: true);
        // Without the ticket repository, or when the ticket is gone, only the recorded id is
        // returned, with no summaries.
        if (_tickets is null)
            return new SaleAppendResult(kitchenTicketId, Guid.Empty, Array.Empty<KitchenTicketSummary>(), false, false);

        var ticket = await _tickets.GetByIdAsync(kitchenTicketId, ct).ConfigureAwait(false);
        if (ticket is null)
            return new SaleAppendResult(kitchenTicketId, Guid.Empty, Array.Empty<KitchenTicketSummary>(), false, false);

        IReadOnlyList<KitchenTicket> saleTickets;
        try
        {
            // A repository that throws NotSupportedException for listing falls back to the
            // recorded ticket alone.
            saleTickets = await _tickets.ListBySaleAsync(ticket.SaleId, ct).ConfigureAwait(false);
        }
        catch (NotSupportedException)
        {
            saleTickets = new[] { ticket };
        }
        // Keeps the tickets from the same append request plus the recorded one, with the recorded
        // ticket first and the rest by open time.
        var tickets = saleTickets
            .Where(t => t.AppendRequestId == ticket.AppendRequestId || t.Id == kitchenTicketId)
            .OrderBy(t => t.Id == kitchenTicketId ? 0 : 1)
            .ThenBy(t => t.OpenedAtUtc)
            .ToList();
        var summaries = new List<KitchenTicketSummary>(tickets.Count);
        // When ticket items cannot be listed, every summary reports the whole sale's item count
        // instead.
        var fallbackSaleItemCount = _ticketItems is null
            ? (await _items.ListBySaleAsync(ticket.SaleId, ct).ConfigureAwait(false)).Count
            : 0;
        var itemsByTicket = _ticketItems is null
            ? new Dictionary<Guid, IReadOnlyList<KitchenTicketItem>>()
            : (await _ticketItems.ListByTicketsAsync(tickets.Select(t => t.Id).ToArray(), ct).ConfigureAwait(false))
                .GroupBy(i => i.TicketId)
                .ToDictionary(g => g.Key, g => (IReadOnlyList<KitchenTicketItem>)g.ToList());
        foreach (var t in tickets)
            summaries.Add(new KitchenTicketSummary(
                t.Id,
                t.Number,
                t.Station,
                t.Station.Equals("main", StringComparison.OrdinalIgnoreCase) ? "Mutfak" : t.Station,
                itemsByTicket.TryGetValue(t.Id, out var items) ? items.Count : fallbackSaleItemCount,
                null));
        // Finds the sale's earliest ticket by open time, then by ordinal ticket number. The
        // recorded ticket is appended so the list is never empty.
        var replayResult = saleTickets.Append(ticket).OrderBy(t => t.OpenedAtUtc).ThenBy(t => t.Number, StringComparer.Ordinal).First();
        // The replay reports a joined sale only when the client named no sale, the recorded ticket
        // is not the sale's first, and the two tickets come from different append requests. For
        // example, a second request's ticket on an already open sale yields true.
        var requestTicket = clientSentNoSale && replayResult.Id != ticket.Id
            && (ticket.AppendRequestId is null || ticket.AppendRequestId != replayResult.AppendRequestId)
            ? ticket
            : null;
        return new SaleAppendResult(ticket.SaleId, kitchenTicketId, summaries, requestTicket is not null, false);
    }
}
