/*
 * Manages the multilingual menu: per-entity translations, enabled menu languages and per-product
 * allergen and tag records. Each public method opens a ReadCommitted unit of work and ends with a
 * rollback in its finally block. The two save methods commit their writes first, then open a
 * second transaction to build the returned overview, so that final rollback only closes a read.
 * BuildOverviewAsync is the shared read path, and ListMissingAsync works out missing languages
 * from its result. SaveAsync checks every input before it opens a transaction. It then inserts,
 * updates or soft-deletes each key against maps loaded from the repositories.
 */
using System.Data;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Catalog;
using Pellenex.Domain.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Catalog;

/// <summary>Çok dilli menü için katalog içerik çevirileri ve ürün besin/alerjen kayıtları.</summary>
public sealed class CatalogI18nService
{
	private readonly IUnitOfWork _uow;
	private readonly ICatalogTranslationRepository _translations;
	private readonly IProductFoodInfoRepository _foods;
	private readonly IMenuLanguageSettingsRepository _languages;
	private readonly IProductRepository _products;
	private readonly ICategoryRepository _categories;
	private readonly IModifierGroupRepository _groups;
	private readonly IModifierOptionRepository _options;
	private readonly IPosSession _session;
	private readonly IClock _clock;
	private readonly ILogger<CatalogI18nService> _logger;

	/// <summary>
	/// Limit on the combined count of translation and food inputs in one SaveAsync call; for
	/// example, 1500 translations plus 600 food entries make 2100 and are rejected before any other
	/// check.
	/// </summary>
	public const int MaxBatch = 2000;

	public CatalogI18nService(
		IUnitOfWork uow,
		ICatalogTranslationRepository translations,
		IProductFoodInfoRepository foods,
		IMenuLanguageSettingsRepository languages,
		IProductRepository products,
		ICategoryRepository categories,
		IModifierGroupRepository groups,
		IModifierOptionRepository options,
		IPosSession session,
		IClock clock,
		ILogger<CatalogI18nService> logger)
	{
		_uow = uow;
		_translations = translations;
		_foods = foods;
		_languages = languages;
		_products = products;
		_categories = categories;
		_groups = groups;
		_options = options;
		_session = session;
		_clock = clock;
		_logger = logger;
	}

	/// <summary>
	/// Read-only, so the transaction is always rolled back. Exceptions are not caught here and
	/// reach the caller, unlike in the save methods.
	/// </summary>
	public async Task<Result<CatalogI18nOverview>> GetOverviewAsync(CancellationToken ct = default)
	{
		await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
		try
		{
			var overview = await BuildOverviewAsync(ct).ConfigureAwait(false);
			return Result.Success(overview);
		}
		finally
		{
			await _uow.RollbackAsync(ct).ConfigureAwait(false);
		}
	}

	public async Task<Result<CatalogI18nOverview>> SaveLanguagesAsync(IReadOnlyList<string> codes, CancellationToken ct = default)
	{
		// A null result means a code is unsupported; it is rejected before any transaction is
		// opened.
		var langs = MenuI18nCodes.NormalizeLanguages(codes);
		if (langs is null)
			return Result.Failure<CatalogI18nOverview>(Error.Validation("Desteklenmeyen dil kodu (en, de, ru, fr)."));

		await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
		try
		{
			// If SetAsync or CommitAsync throws, the finally rollback discards the uncommitted
			// write.
			await _languages.SetAsync(langs, _session.UserId, _clock.UtcNow, ct).ConfigureAwait(false);
			await _uow.CommitAsync(ct).ConfigureAwait(false);

			// A new transaction lets the overview read the committed settings; the finally
			// rollback then ends this read transaction.
			await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
			var result = await BuildOverviewAsync(ct).ConfigureAwait(false);
			return Result.Success(result);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogError(ex, "Menü dilleri kaydedilemedi");
			return Result.Failure<CatalogI18nOverview>(Error.UnexpectedGeneric());
		}
		finally
		{
			// CancellationToken.None lets the rollback still run when ct is already canceled.
			await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
		}
	}

	public async Task<Result<CatalogI18nOverview>> SaveAsync(
		IReadOnlyList<I18nTranslationInput> translationInputs,
		IReadOnlyList<I18nFoodInput> foodInputs,
		CancellationToken ct = default)
	{
		// Null lists become empty so the count check and the loops below work.
		translationInputs ??= [];
		foodInputs ??= [];
		if (translationInputs.Count + foodInputs.Count > MaxBatch)
			return Result.Failure<CatalogI18nOverview>(Error.Validation($"Tek istekte en fazla {MaxBatch} kayıt."));

		// Every translation is checked before any write, and the first invalid item fails the
		// whole call. Lengths are measured after trimming: a name of 115 characters with 10
		// surrounding spaces passes the 120 limit.
		foreach (var tr in translationInputs)
		{
			if (tr.EntityType is null || !MenuI18nCodes.EntityTypes.Contains(tr.EntityType) || tr.EntityId == Guid.Empty)
				return Result.Failure<CatalogI18nOverview>(Error.Validation("Çeviri türü ya da kimliği geçersiz."));
			if (!MenuI18nCodes.IsLanguage(tr.Language))
				return Result.Failure<CatalogI18nOverview>(Error.Validation("Desteklenmeyen dil kodu (en, de, ru, fr)."));
			if ((tr.Name?.Trim().Length ?? 0) > 120)
				return Result.Failure<CatalogI18nOverview>(Error.Validation("Çeviri adı en fazla 120 karakter olabilir."));
			if ((tr.Description?.Trim().Length ?? 0) > 500)
				return Result.Failure<CatalogI18nOverview>(Error.Validation("Çeviri açıklaması en fazla 500 karakter olabilir."));
		}

		// Keeps the normalized code strings, so the write loop stores exactly what passed
		// validation; a null from NormalizeCodes is treated as an invalid code.
		var foods = new List<(Guid ProductId, string contains, string traces, string tags)>();
		foreach (var f in foodInputs)
		{
			var contains = MenuI18nCodes.NormalizeCodes(f.Contains, MenuI18nCodes.Allergens);
			var traces = MenuI18nCodes.NormalizeCodes(f.Traces, MenuI18nCodes.Allergens);
			var tags = MenuI18nCodes.NormalizeCodes(f.Tags, MenuI18nCodes.Tags);
			if (f.ProductId == Guid.Empty || contains is null || traces is null || tags is null)
				return Result.Failure<CatalogI18nOverview>(Error.Validation("Alerjen ya da etiket kodu geçersiz."));
			foods.Add((f.ProductId, contains, traces, tags));
		}

		await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
		try
		{
			var existingTr = await _translations.ListAsync(ct).ConfigureAwait(false);
			// Existing rows are keyed by entity type, entity id and language, so each input is
			// matched to at most one stored translation.
			var trMap = existingTr.ToDictionary(x => (x.EntityType, x.EntityId, x.Language));
			foreach (var tr in translationInputs)
			{
				// The map is updated as inputs are applied, so a repeated key in one batch sees
				// the earlier change. If two inputs target the same product in English, the first
				// inserts a row and the second updates that new row.
				var key = (tr.EntityType!, tr.EntityId, tr.Language);
				var name = tr.Name?.Trim() ?? "";
				// An empty or whitespace description is stored as null, so the equality check
				// below treats both as no description.
				var desc = string.IsNullOrWhiteSpace(tr.Description) ? null : tr.Description!.Trim();
				trMap.TryGetValue(key, out var entity);

				// An empty name after trimming means removal: an existing row is soft-deleted, and
				// an absent one is ignored.
				if (name.Length == 0)
				{
					if (entity is not null)
					{
						await _translations.SoftDeleteAsync(entity.Id, ct).ConfigureAwait(false);
						trMap.Remove(key);
					}
					continue;
				}

				if (entity is null)
				{
					var dto = new CatalogTranslation
					{
						EntityType = tr.EntityType!,
						EntityId = tr.EntityId,
						Language = tr.Language,
						Name = name,
						Description = desc,
						CreatedBy = _session.UserId,
						UpdatedBy = _session.UserId,
					};
					await _translations.InsertAsync(dto, ct).ConfigureAwait(false);
					trMap[key] = dto;
					continue;
				}

				// Unchanged rows are skipped, so no update is issued and UpdatedBy stays as it
				// was.
				if (entity.Name == name && entity.Description == desc)
					continue;
				entity.Name = name;
				entity.Description = desc;
				entity.UpdatedBy = _session.UserId;
				await _translations.UpdateAsync(entity, ct).ConfigureAwait(false);
			}

			// Food info follows the same rules keyed by product id; all three code strings empty
			// means the record is removed.
			var existingFoods = await _foods.ListAsync(ct).ConfigureAwait(false);
			var foodMap = existingFoods.ToDictionary(x => x.ProductId);
			foreach (var (productId, contains, traces, tags) in foods)
			{
				foodMap.TryGetValue(productId, out var entity);
				if (contains.Length == 0 && traces.Length == 0 && tags.Length == 0)
				{
					if (entity is not null)
					{
						await _foods.SoftDeleteAsync(entity.Id, ct).ConfigureAwait(false);
						foodMap.Remove(productId);
					}
					continue;
				}

				if (entity is null)
				{
					var dto = new ProductFoodInfo
					{
						ProductId = productId,
						Contains = contains,
						Traces = traces,
						Tags = tags,
						CreatedBy = _session.UserId,
						UpdatedBy = _session.UserId,
					};
					await _foods.InsertAsync(dto, ct).ConfigureAwait(false);
					foodMap[productId] = dto;
					continue;
				}

				// The values are compared as the normalized strings produced during validation.
				if (entity.Contains == contains && entity.Traces == traces && entity.Tags == tags)
					continue;
				entity.Contains = contains;
				entity.Traces = traces;
				entity.Tags = tags;
				entity.UpdatedBy = _session.UserId;
				await _foods.UpdateAsync(entity, ct).ConfigureAwait(false);
			}

			// The translation and food writes commit together; an exception before this point
			// leaves both uncommitted.
			await _uow.CommitAsync(ct).ConfigureAwait(false);

			await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
			var overview = await BuildOverviewAsync(ct).ConfigureAwait(false);
			return Result.Success(overview);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_logger.LogError(ex, "Çeviriler kaydedilemedi");
			return Result.Failure<CatalogI18nOverview>(Error.UnexpectedGeneric());
		}
		finally
		{
			await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
		}
	}

	/// <summary>Otomatik çeviri için menüde yer alıp henüz tüm dillere çevrilmemiş kayıtlar (Türkçe kaynak + eksik diller).</summary>
	public async Task<Result<IReadOnlyList<TranslateSource>>> ListMissingAsync(int limit, CancellationToken ct = default)
	{
		await _uow.BeginAsync(IsolationLevel.ReadCommitted, ct).ConfigureAwait(false);
		try
		{
			var overview = await BuildOverviewAsync(ct).ConfigureAwait(false);
			// Keys of every stored translation, used to test each entity against each enabled
			// language.
			var have = overview.Translations.Select(t => (t.EntityType, t.EntityId, t.Language)).ToHashSet();
			var sources = new List<TranslateSource>();
			foreach (var entity in overview.Entities)
			{
				// Only enabled languages count; for example, with en and de enabled and only an en
				// row for a product, the missing list is [de]. Fully translated entities are
				// skipped.
				var missing = overview.Languages.Where(l => !have.Contains((entity.EntityType, entity.EntityId, l))).ToList();
				if (missing.Count == 0) continue;
				sources.Add(new TranslateSource(entity.EntityType, entity.EntityId, entity.Name, entity.Description, missing));
				// The limit is checked after adding, so a limit of zero or below still returns one
				// source when any translation is missing.
				if (sources.Count >= limit) break;
			}
			return Result.Success<IReadOnlyList<TranslateSource>>(sources);
		}
		finally
		{
			await _uow.RollbackAsync(ct).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Entities are listed in a fixed order: categories, products, modifier groups, then options.
	/// Categories are not filtered by activity. Products must be active and have no SystemKind.
	/// They are sorted case-insensitively by category name, then by product name. A missing or
	/// unknown category sorts under the key "~".
	/// </summary>
	private async Task<CatalogI18nOverview> BuildOverviewAsync(CancellationToken ct)
	{
		var langs = await _languages.GetAsync(ct).ConfigureAwait(false);

		var categories = (await _categories.ListAsync(ct).ConfigureAwait(false))
			.OrderBy(c => c.SortOrder).ThenBy(c => c.Name).ToList();
		var catName = categories.ToDictionary(c => c.Id, c => c.Name);

		var prods = (await _products.ListAsync(ct).ConfigureAwait(false))
			.Where(p => p.IsActive && p.SystemKind is null)
			.OrderBy(p => p.CategoryId.HasValue && catName.TryGetValue(p.CategoryId.Value, out var cn) ? cn : "~", StringComparer.CurrentCultureIgnoreCase)
			.ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
			.ToList();

		var grps = (await _groups.ListAsync(ct).ConfigureAwait(false))
			.Where(g => g.IsActive).ToList();
		var opts = (await _options.ListAsync(ct).ConfigureAwait(false))
			.Where(o => o.IsActive).ToList();
		// Only active groups are in this map; options whose group is missing are dropped below,
		// which also keeps groupName[o.GroupId] from throwing.
		var groupName = grps.ToDictionary(g => g.Id, g => g.Name);

		var entities = new List<I18nEntityDto>();
		entities.AddRange(categories.Select(c => new I18nEntityDto("category", c.Id, c.Name, null, null)));
		// The last field carries context: the category name for products and the group name for
		// options.
		entities.AddRange(prods.Select(p => new I18nEntityDto(
			"product", p.Id, p.Name,
			string.IsNullOrWhiteSpace(p.Description) ? null : p.Description,
			p.CategoryId.HasValue && catName.TryGetValue(p.CategoryId.Value, out var cn) ? cn : null)));
		entities.AddRange(grps.Select(g => new I18nEntityDto("modifier_group", g.Id, g.Name, null, null)));
		entities.AddRange(opts.Where(o => groupName.ContainsKey(o.GroupId))
			.Select(o => new I18nEntityDto("modifier_option", o.Id, o.Name, null, groupName[o.GroupId])));

		// All stored translations are returned, including rows whose entity is no longer listed.
		var trs = (await _translations.ListAsync(ct).ConfigureAwait(false))
			.Select(t => new I18nTranslationDto(t.EntityType, t.EntityId, t.Language, t.Name, t.Description))
			.ToList();
		// Stored code strings are split back into lists for the client.
		var foods = (await _foods.ListAsync(ct).ConfigureAwait(false))
			.Select(f => new I18nFoodDto(f.ProductId, MenuI18nCodes.Split(f.Contains), MenuI18nCodes.Split(f.Traces), MenuI18nCodes.Split(f.Tags)))
			.ToList();

		// Enabled languages are returned alongside the full lists of supported languages,
		// allergens and tags, so one result serves as both data and choices.
		return new CatalogI18nOverview(
			langs,
			MenuI18nCodes.Languages.Select(l => new I18nOption(l.Code, l.Name)).ToList(),
			MenuI18nCodes.Allergens.Select(a => new I18nOption(a.Code, a.Label)).ToList(),
			MenuI18nCodes.Tags.Select(a => new I18nOption(a.Code, a.Label)).ToList(),
			entities,
			trs,
			foods);
	}
}
