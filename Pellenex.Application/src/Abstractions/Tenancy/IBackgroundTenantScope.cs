using System;

namespace Pellenex.Application.Abstractions.Tenancy;

/// <summary>Arka plan hizmetleri için tenant bağlamı.</summary>
public interface IBackgroundTenantScope
{
    /// <summary>
    /// Reflects the scope most recently begun and not yet disposed.
    /// </summary>
    string CurrentTenantKey { get; }

    /// <summary>Kapsamı açar; nesne düşürülünce bir üst kapsam (varsa) geri gelir.</summary>
    IDisposable Begin(string tenantKey);
}
