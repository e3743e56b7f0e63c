/*
 * Each failure is an immutable record of a short machine code, a message and optional extension
 * data, and the factories supply the fixed code strings. Record equality compares Code, Message
 * and the Extensions reference, so two errors with equal but separate dictionaries are not equal.
 */
namespace Pellenex.Shared.Errors;

/// <summary>
/// Bir işlemin hata sonucu: <see cref="Code"/> API'de HTTP durumuna eşlenir (ResultProblemMapper),
/// <see cref="Message"/> kullanıcıya olduğu gibi gösterilir.
/// </summary>
public sealed record Error(string Code, string Message, IReadOnlyDictionary<string, object?>? Extensions = null)
{
    public static readonly Error None = new(string.Empty, string.Empty);

    public static Error Validation(string message) => new("validation", message);
    public static Error Conflict(string message) => new("conflict", message);
    /// <summary>
    /// The argument names the missing thing, so NotFound("Ürün") gives the message "Ürün
    /// bulunamadı."
    /// </summary>
    public static Error NotFound(string what) => new("not_found", $"{what} bulunamadı.");
    public static Error Unexpected(string message) => new("unexpected", message);
    public static Error UnexpectedGeneric() => new("unexpected", "Beklenmeyen bir hata oluştu.");
    public static Error Unprocessable(string message) => new("unprocessable", message);
    public static Error Forbidden(string message) => new("forbidden", message);
    public static Error Unauthorized(string message) => new("unauthorized", message);
    public static Error ShiftRequired() => new("shift_required", "Açık vardiya yok. Önce vardiya açın.");
    public static Error Unavailable(string message) => new("unavailable", message);
}
