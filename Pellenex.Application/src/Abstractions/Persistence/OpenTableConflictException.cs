using System;

namespace Pellenex.Application.Abstractions.Persistence;

/// <summary>Açıkken yarış yaşanırsa: başka terminal adisyonu ele geçirdi.</summary>
public sealed class OpenTableConflictException : Exception
{
    /// <summary>
    /// Keeps the underlying failure reachable through InnerException.
    /// </summary>
    public OpenTableConflictException(Exception innerException)
        : base("Bu masada başka bir terminal adisyon açtı; ekranı yenileyin.", innerException)
    {
    }
}
