/*
 * One object holds either a success or a failure carrying an Error, and Result<T> adds a Value.
 * The static helpers on Result build both kinds, with Success<T> and Failure<T> handing off to
 * Result<T>.
 */
using Pellenex.Shared.Errors;

namespace Pellenex.Shared.Results;

/// <summary>Bir işlemin başarı ya da <see cref="Errors.Error"/> ile biten sonucu.</summary>
public class Result
{
    protected Result(bool isSuccess, Error? error)
    {
        IsSuccess = isSuccess;
        Error = error;
    }

    public bool IsSuccess { get; }
    public bool IsFailure => !IsSuccess;
    public Error? Error { get; }

    public static Result Success() => new(true, null);
    public static Result Failure(Error error) => new(false, error);
    public static Result<T> Success<T>(T value) => Result<T>.Success(value);
    public static Result<T> Failure<T>(Error error) => Result<T>.Failure(error);
}

/// <summary>Başarıda <see cref="Value"/> taşıyan sonuç.</summary>
public class Result<T> : Result
{
    private Result(bool isSuccess, T? value, Error? error) : base(isSuccess, error) => Value = value;

    public T? Value { get; }

    public static Result<T> Success(T value) => new(true, value, null);
    /// <summary>
    /// Hides the base Failure so the generic type returns Result&lt;T&gt;; Value stays default, so
    /// a failed Result&lt;int&gt; reads 0, not null.
    /// </summary>
    public static new Result<T> Failure(Error error) => new(false, default, error);

    /// <summary>
    /// Lets a method typed Result&lt;int&gt; return 5 and get Success(5).
    /// </summary>
    public static implicit operator Result<T>(T value) => Success(value);
}

/// <summary>Değer taşımayan başarı sonucu için boş tür (<c>Result&lt;Unit&gt;</c>).</summary>
public readonly struct Unit
{
    public static readonly Unit Value;
}
