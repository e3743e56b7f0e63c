/*
 * Builds one customer's account statement inside a RepeatableRead unit of work that is never
 * committed. ExecuteAsync first checks the date range and the time zone, then opens the
 * transaction, loads the customer, turns the local date range into UTC bounds and reads statement
 * rows from the payment repository. It sums debts and collections over those rows. It then derives
 * an opening balance from the stored customer balance and two net-movement queries. Every exit
 * after BeginAsync rolls back, through the success path, Fail or the catch block.
 */
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Parties;

/// <summary>
/// Cari hesap ekstresi (faz 9 ADIM 19 / UZ-1): belirli bir müşterinin satış + tahsilatlarından oluşan hareket listesi;
/// tarih aralığı verilmezse tüm geçmiş, verilirse o aralıktan önceki net hareket tek bir "Opening" satırına özetlenir.
/// Salt-okunur rapor hattı (sadece <see cref="IUnitOfWork.BeginAsync"/>/<see cref="IUnitOfWork.RollbackAsync"/>);
/// kullanıcı rapor ekranıdır.
/// </summary>
public sealed class GetCustomerStatementService
{
    private readonly IUnitOfWork _uow;
    private readonly ICustomerRepository _customers;
    private readonly ICustomerPaymentRepository _payments;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    public GetCustomerStatementService(
        IUnitOfWork uow,
        ICustomerRepository customers,
        ICustomerPaymentRepository payments,
        Microsoft.Extensions.Logging.ILogger<GetCustomerStatementService>? logger = null)
    {
        // The logger parameter is optional, so this field can hold null; the catch block calls it
        // with ?. for that case.
        _logger = logger!;
        _uow = uow;
        _customers = customers;
        _payments = payments;
    }

    public async Task<Result<CustomerStatementDto>> ExecuteAsync(
        Guid customerId,
        DateOnly? from,
        DateOnly? to,
        string? timezoneId = null,
        CancellationToken ct = default)
    {
        // The check runs only when both bounds are given, and equal dates pass, which gives a
        // one-day window.
        if (from is not null && to is not null && from > to)
            return Result.Failure<CustomerStatementDto>(Error.Validation("Başlangıç tarihi bitiş tarihinden sonra olamaz"));

        TimeZoneInfo tz;
        // A null or blank id falls back to Europe/Istanbul. An unknown or invalid id becomes a
        // validation failure instead of an exception.
        try { tz = TimeZoneInfo.FindSystemTimeZoneById(string.IsNullOrWhiteSpace(timezoneId) ? "Europe/Istanbul" : timezoneId!); }
        catch (TimeZoneNotFoundException) { return Result.Failure<CustomerStatementDto>(Error.Validation("Geçersiz saat dilimi: " + timezoneId)); }
        catch (InvalidTimeZoneException) { return Result.Failure<CustomerStatementDto>(Error.Validation("Geçersiz saat dilimi: " + timezoneId)); }

        await _uow.BeginAsync(System.Data.IsolationLevel.RepeatableRead, ct).ConfigureAwait(false);
        try
        {
            var customer = await _customers.GetByIdAsync(customerId, ct).ConfigureAwait(false);
            if (customer is null)
                return await Fail(Error.NotFound("Müşteri"), ct);

            DateTime? fromUtc = from is null ? null : ToUtcMidnight(from!.Value, tz);
            // The upper bound is exclusive: it is local midnight of the day after `to`, so from =
            // to = D covers all of D in local time.
            DateTime? toUtcExclusive = to is null ? null : ToUtcMidnight(to!.Value.AddDays(1), tz);

            var rows = await _payments.ListStatementRowsAsync(customerId, fromUtc, toUtcExclusive, ct).ConfigureAwait(false);

            var lines = rows.Select(x => new CustomerStatementLine(x.DateUtc, x.Kind, x.RefNo, x.Note, x.Amount, x.SaleId)).ToList();

            // Debt counts only positive Sale rows. Collection counts every non-Adjustment row with
            // a negative amount, negated. For example, Sale 100, Payment -40 and Adjustment -5
            // give debt 100 and collection 40.
            var totalDebt = lines.Where(x => x.Kind == "Sale" && x.Amount > 0m).Sum(x => x.Amount);
            var totalCollection = lines.Where(x => x.Kind != "Adjustment" && x.Amount < 0m).Sum(x => -x.Amount);

            var allNet = await _payments.GetNetMovementAsync(customerId, beforeUtc: null, ct).ConfigureAwait(false);
            var priorNet = fromUtc is null ? 0m : await _payments.GetNetMovementAsync(customerId, beforeUtc: fromUtc, ct).ConfigureAwait(false);
            // Subtracting all net movement from the balance goes back to before any movement, and
            // adding the movement before fromUtc rolls forward to the window start. Balance 500,
            // allNet 300 and priorNet 120 give 320; with no `from` the result is 200.
            var opening = customer.Balance - allNet + priorNet;
            if (opening != 0m)
                lines.Add(new CustomerStatementLine(null, "Opening", null, "Devir", opening, null));

            // The success path also rolls back, because this service writes nothing.
            await _uow.RollbackAsync(ct).ConfigureAwait(false);
            return Result.Success(new CustomerStatementDto(lines, totalDebt, totalCollection, customer.Balance));
        }
        catch (Exception ex) { _logger?.LogError(ex, "GetCustomerStatementService beklenmeyen hata."); await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); return Result.Failure<CustomerStatementDto>(Error.UnexpectedGeneric()); }
    }

    private async Task<Result<CustomerStatementDto>> Fail(Error error, CancellationToken ct)
    {
        await _uow.RollbackAsync(ct).ConfigureAwait(false);
        return Result.Failure<CustomerStatementDto>(error);
    }

    /// <summary>Yerel takvim tarihinin (yerel saat gece yarısı) başlangıcını UTC'ye çevirir.</summary>
    private static DateTime ToUtcMidnight(DateOnly dateLocal, TimeZoneInfo tz)
        => TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dateLocal.ToDateTime(TimeOnly.MinValue), DateTimeKind.Unspecified), tz);
}
