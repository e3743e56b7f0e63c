namespace Pellenex.Application.Services.GiftCards;

using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

/// <summary>
/// Bir değeri ya da bir <see cref="Pellenex.Shared.Errors.Error"/> hatasını
/// taşıyan ince sarmalayıcı; <see cref="ToResult"/> ile
/// <see cref="Pellenex.Shared.Results.Result"/> tipine çevrilir.
/// </summary>
internal readonly struct ResultOrError<T>
{
    private readonly T _value;
    private readonly Error _error;

    private ResultOrError(T value, Error error)
    {
        _value = value;
        _error = error;
    }

    /// <summary>
    /// Error.None marks success, so wrapping Error.None itself gives a non-error that carries
    /// default(T).
    /// </summary>
    public bool IsError => _error != Error.None;

    public Error Error => _error;

    public T? Value => _value;

    public static implicit operator ResultOrError<T>(T value) => new(value, Error.None);

    /// <summary>
    /// The value slot holds default here, so read Value only after checking IsError.
    /// </summary>
    public static implicit operator ResultOrError<T>(Error error) => new(default!, error);

    /// <summary>Result&lt;T&gt; tipine dönüştürür.</summary>
    public Result<T> ToResult()
    {
        if (!IsError)
        {
            return Result.Success(_value!);
        }

        return Result.Failure<T>(_error!);
    }
}
