/*
 * Declares immutable records passed between the QR table-ordering service and its callers: the
 * result of opening a guest session, the order lines a guest submits, and read-only views of a
 * guest's requests and a table's ordered items.
 */
using System;
using System.Collections.Generic;

namespace Pellenex.Application.Services.Catalog;

/// <summary>QR cep-sipariş oturumu açma sonucu.</summary>
public sealed record QrSessionOpenResult(
    QrSessionOpenStatus Status,
    string Message,
    string? SessionSecret = null,
    DateTime? ExpiresAtUtc = null,
    string? TableLabel = null);

/// <summary>Misafirden gelen tek sipariş kalemi.</summary>
public sealed record QrOrderLineInput(
    Guid ProductId,
    IReadOnlyList<Guid> OptionIds,
    int Quantity,
    string? Note);

/// <summary>
/// Pairs a caller-supplied request id with all lines submitted together under it.
/// </summary>
public sealed record QrOrderSubmitInput(Guid RequestId, IReadOnlyList<QrOrderLineInput> Lines);

/// <summary>
/// OptionIds and OptionNames are separate lists, and nothing here makes them the same length or
/// order.
/// </summary>
public sealed record QrOrderLineView(
    Guid ProductId,
    string ProductName,
    int Quantity,
    IReadOnlyList<Guid> OptionIds,
    IReadOnlyList<string> OptionNames,
    string? Note);

/// <summary>
/// Holds a request's status code, its display text and an optional reject reason, along with its
/// line views.
/// </summary>
public sealed record QrGuestRequestView(
    Guid RequestId,
    string Status,
    string StatusText,
    string? RejectReason,
    DateTime CreatedAtUtc,
    IReadOnlyList<QrOrderLineView> Lines);

/// <summary>
/// Quantity is a decimal here, unlike the int on guest input lines, so it can hold fractional
/// amounts.
/// </summary>
public sealed record QrTableOrderLine(string Name, decimal Quantity);
