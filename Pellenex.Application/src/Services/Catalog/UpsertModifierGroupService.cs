/*
 * Creates a modifier group when no id is given, or edits an existing one, together with its
 * options in a single ReadCommitted transaction. The static Validate runs first as a pure check.
 * ExecuteAsync then loads the group and its current options, rejects option ids that do not belong
 * to it, and writes the group. It then updates or inserts each submitted option and soft-deletes
 * existing options missing from the list. The result is a view built from the group and the
 * options saved in this call, in input order. Failures inside the transaction roll back and come
 * back as Result errors.
 */
using System.Globalization;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Domain.Catalog;
using Microsoft.Extensions.Logging;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;

namespace Pellenex.Application.Services.Catalog;

/// <summary>
/// Seçenek grubu oluşturur (id yok) veya düzenler (id var): grup ve seçeneklerini tek işlemde
/// kaydeder. Seçenekler stabil Id ile tutulur — mevcut seçenek Id'liyse ad/fiyat/default/sıra
/// güncellenir, Id'sizse eklenir, bu gruba ait mevcut fakat listede olmayanlar soft silinir
/// (mutlak liste replace).
/// </summary>
public sealed class UpsertModifierGroupService
{
    /// <summary>Grup/seçenek adı için üst sınır.</summary>
    public const int MaxNameLength = 100;

    private readonly IUnitOfWork _uow;
    private readonly IModifierGroupRepository _groups;
    private readonly IModifierOptionRepository _options;
    private readonly ILogger<UpsertModifierGroupService> _logger;

    public UpsertModifierGroupService(
        IUnitOfWork uow,
        IModifierGroupRepository groups,
        IModifierOptionRepository options,
        ILogger<UpsertModifierGroupService> logger)
    {
        _uow = uow;
        _groups = groups;
        _options = options;
        _logger = logger;
    }

    public async Task<Result<ModifierGroupView>> ExecuteAsync(Guid? id, ModifierGroupInput input, CancellationToken ct = default)
    {
        var validation = Validate(input);
        if (validation is not null)
        {
            return Result.Failure<ModifierGroupView>(validation);
        }

        var name = input.Name.Trim();
        // Portion groups are forced to exactly one choice, matching what Validate checked:
        // IsPortion with MinSelect 0 and MaxSelect 5 is stored as 1 and 1.
        var min = input.IsPortion ? 1 : input.MinSelect;
        var max = input.IsPortion ? 1 : input.MaxSelect;
        var optionInputs = input.Options;

        await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
        try
        {
            ModifierGroup group;
            IReadOnlyList<ModifierOption> existingOptions;
            if (id is null)
            {
                group = new ModifierGroup();
                existingOptions = Array.Empty<ModifierOption>();
            }
            else
            {
                var existing = await _groups.GetByIdAsync(id.Value, ct).ConfigureAwait(false);
                if (existing is null)
                {
                    await _uow.RollbackAsync(ct).ConfigureAwait(false);
                    return Result.Failure<ModifierGroupView>(Error.NotFound("Seçenek grubu"));
                }
                group = existing;
                existingOptions = await _options.ListByGroupIdsAsync(new[] { group.Id }, ct).ConfigureAwait(false);
            }

            // For a new group this map is empty, so any submitted option Id fails the next check.
            var existingById = existingOptions.ToDictionary(o => o.Id);
            // Ownership check: an Id must be one of this group's listed options, which also
            // guarantees the dictionary lookup in the loop below finds it.
            if (optionInputs.Any(o => o.Id is { } oid && !existingById.ContainsKey(oid)))
            {
                await _uow.RollbackAsync(ct).ConfigureAwait(false);
                return Result.Failure<ModifierGroupView>(Error.Validation("Seçeneklerden biri bu gruba ait değil."));
            }

            group.Name = name;
            group.MinSelect = min;
            group.MaxSelect = max;
            group.IsPortion = input.IsPortion;
            group.PriceIsPercent = input.PriceIsPercent;
            group.IsActive = input.IsActive;
            group.SortOrder = input.SortOrder;
            if (id is null)
            {
                // New options below take their GroupId from group.Id after this write.
                await _groups.InsertAsync(group, ct).ConfigureAwait(false);
            }
            else
            {
                await _groups.UpdateAsync(group, ct).ConfigureAwait(false);
            }

            var keptIds = new HashSet<Guid>();
            var saved = new List<ModifierOption>(optionInputs.Count);
            foreach (var o in optionInputs)
            {
                if (o.Id is { } oid)
                {
                    var option = existingById[oid];
                    option.Name = o.Name.Trim();
                    // Validate already rejected values with more than two decimals, so rounding
                    // here does not change the amount.
                    option.PriceDelta = decimal.Round(o.PriceDelta, 2);
                    option.IsDefault = o.IsDefault;
                    option.IsActive = o.IsActive;
                    option.SortOrder = o.SortOrder;
                    await _options.UpdateAsync(option, ct).ConfigureAwait(false);
                    // Only kept existing ids are tracked; new options are never in
                    // existingOptions, so they need no entry.
                    keptIds.Add(oid);
                    saved.Add(option);
                }
                else
                {
                    var option = new ModifierOption
                    {
                        GroupId = group.Id,
                        Name = o.Name.Trim(),
                        PriceDelta = decimal.Round(o.PriceDelta, 2),
                        IsDefault = o.IsDefault,
                        IsActive = o.IsActive,
                        SortOrder = o.SortOrder,
                    };
                    await _options.InsertAsync(option, ct).ConfigureAwait(false);
                    saved.Add(option);
                }
            }

            // Example: with existing options A, B and C, and input [A with its Id, X without an
            // Id], A is updated, X is inserted, and B and C are soft-deleted.
            foreach (var removed in existingOptions.Where(o => !keptIds.Contains(o.Id)))
            {
                await _options.SoftDeleteAsync(removed.Id, ct).ConfigureAwait(false);
            }

            await _uow.CommitAsync(ct).ConfigureAwait(false);
            return Result.Success(ModifierGroupViews.ToView(group, saved, false));
        }
        catch (Exception ex)
        {
            // CancellationToken.None lets the rollback still run when cancellation of ct caused
            // the failure; id is logged as null for a failed create.
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            _logger.LogError(ex, "Seçenek grubu kaydedilemedi: {GroupId}", id);
            return Result.Failure<ModifierGroupView>(Error.Unexpected("Seçenek grubu kaydedilemedi. Lütfen yeniden deneyin."));
        }
    }

    /// <summary>
    /// Saf (repository/DB'siz) doğrulama — testlenebilir sınır.
    /// </summary>
    public static Error? Validate(ModifierGroupInput input)
    {
        // The null or whitespace checks come before each Trim call, which would throw on a null
        // name.
        if (string.IsNullOrWhiteSpace(input.Name))
        {
            return Error.Validation("Grup adı zorunlu.");
        }
        if (input.Name.Trim().Length > MaxNameLength)
        {
            return Error.Validation($"Grup adı en fazla {MaxNameLength} karakter olabilir.");
        }

        // This is the same portion override as in ExecuteAsync, so the limits are checked against
        // the values that get stored.
        var min = input.IsPortion ? 1 : input.MinSelect;
        var max = input.IsPortion ? 1 : input.MaxSelect;
        if (min < 0)
        {
            return Error.Validation("En az seçim sayısı negatif olamaz.");
        }
        if (max < 1)
        {
            return Error.Validation("En çok seçim sayısı en az 1 olmalı.");
        }
        if (max < min)
        {
            return Error.Validation("En çok seçim sayısı en az seçim sayısından küçük olamaz.");
        }

        var optionInputs = input.Options;
        // This also covers a null Options list.
        if (optionInputs is not { Count: > 0 })
        {
            return Error.Validation("Grupta en az bir seçenek olmalı.");
        }
        if (optionInputs.Any(o => string.IsNullOrWhiteSpace(o.Name)))
        {
            return Error.Validation("Seçenek adı zorunlu.");
        }
        if (optionInputs.Any(o => o.Name.Trim().Length > MaxNameLength))
        {
            return Error.Validation($"Seçenek adı en fazla {MaxNameLength} karakter olabilir.");
        }
        if (optionInputs.Select(o => o.Name.Trim().ToLower(CultureInfo.GetCultureInfo("tr-TR"))).Distinct().Count() != optionInputs.Count)
        {
            return Error.Validation("Aynı adda iki seçenek olamaz.");
        }
        // Only options carrying an Id are counted; any number of new options without an Id is
        // allowed.
        if (optionInputs.Where(o => o.Id is not null).Select(o => o.Id).Distinct().Count()
            != optionInputs.Count(o => o.Id is not null))
        {
            return Error.Validation("Aynı seçenek iki kez gönderildi.");
        }
        // A value fails when rounding to two places changes it (for example, 0.125 becomes 0.12)
        // or when its magnitude exceeds one million.
        if (optionInputs.Any(o => decimal.Round(o.PriceDelta, 2) != o.PriceDelta
                                  || Math.Abs(o.PriceDelta) > 1_000_000m))
        {
            return Error.Validation("Fiyat farkı en fazla 2 ondalık basamaklı ve makul aralıkta olmalı.");
        }

        var activeOptions = optionInputs.Where(o => o.IsActive).ToList();
        // Only active options can satisfy the minimum: min 2 with one active option is rejected.
        if (activeOptions.Count < min)
        {
            return Error.Validation($"Zorunlu seçim sayısı ({min}) aktif seçenek sayısından fazla olamaz.");
        }
        // Defaults are counted among active options only; with max 1, two active defaults fail,
        // while an inactive default is ignored.
        if (activeOptions.Count(o => o.IsDefault) > max)
        {
            return Error.Validation($"Varsayılan seçenek sayısı en çok seçim sayısını ({max}) aşamaz.");
        }
        // Null means the input is valid; otherwise the first failing rule is returned.
        return null;
    }
}
