namespace Pellenex.Api.Contracts.Dto;

/// <summary>
///     Müşteri oluşturma isteği.
/// </summary>
public sealed record CreateCustomerRequest(
    string Name,
    string Phone,
    decimal CreditLimit = 0m,
    Guid? PriceListId = null,
    string? ExternalCode = null,
    bool? OnAccountAllowed = null);

/// <summary>
///     Müşteri güncelleme isteği.
/// </summary>
public sealed record UpdateCustomerRequest(
    string Name,
    string Phone,
    decimal CreditLimit,
    Guid? PriceListId = null,
    string? ExternalCode = null,
    bool? OnAccountAllowed = null);

/// <summary>
///     Veresiye (cari) ödeme isteği. İstek tekrarları için isteğe bağlı
///     RequestId gönderilir.
///     <para>
///     <paramref name="Method"/> isteğe bağlı ödeme metodudur.
///     </para>
/// </summary>
public sealed record CustomerPaymentRequest(
    decimal Amount,
    string Note,
    Guid? RequestId = null,
    string? Method = null);

/// <summary>
///     Müşteri bakiyesini beklenen bakiyeye göre yeni değere düzelten istek.
///     <para>
///     <paramref name="RequestId" /> istemci tarafından verilen istek kimliğidir.
///     </para>
/// </summary>
public sealed record CustomerBalanceAdjustmentRequest(
    Guid RequestId,
    decimal ExpectedBalance,
    decimal NewBalance,
    string Reason);

/// <summary>
///     Veresiye (cari) müşteri import isteği.
///     <para>
///     <paramref name="Preview" /> varsayılanı <c>true</c>'dur.
///     </para>
/// </summary>
public sealed record CustomerImportRequest(string Content, bool Preview = true);

/// <summary>
///     Oluşturulan müşteri ödemesinin kimliği.
/// </summary>
public sealed record CustomerPaymentCreatedResponse(Guid PaymentId);
