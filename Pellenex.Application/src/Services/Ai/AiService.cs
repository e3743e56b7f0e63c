using System.Text.Json;
using System.Text.Json.Nodes;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Catalog;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Application.Services.Ai;

/// <summary>Müşterinin kendi anahtarıyla yapılan çağrının yanıtı (şemaya uyan JSON ve token sayıları).</summary>
public sealed record AnthropicCompletion(JsonNode? Output, int InputTokens, int OutputTokens);

/// <summary>Raltetra kredi vekilinin yanıtı: çıktı, düşülen kredi ve kalan bakiye.</summary>
public sealed record RaltetraCompletion(JsonNode? Output, int Cost, int Balance);

public sealed record AiCreditPackage(string Id, string Name, int Credits, int PriceTl);

public sealed record AiCreditIncluded(int Credits);

public sealed record AiCreditPurchased(int Credits);

/// <summary>
/// Yapay zeka yardımcısı: ayarlar ve anahtar, ekran tasarımı üretimi, kredi, menü çevirisi. Anahtar
/// girilmişse çağrı müşterinin Anthropic hesabıyla (aylık USD sınırıyla), yoksa Raltetra kredisiyle yapılır.
/// </summary>
public sealed class AiService
{
    public const string DefaultModel = "claude-sonnet-5-5";
    public static readonly string[] Models = [DefaultModel];
    public const decimal MaxMonthlyCapUsd = 1000m;
    public const int MaxPromptLength = 1000;
    public const int MaxOptions = 5;
    public const int TranslatePartSize = 20;
    /// <summary>Milyon token başına USD (tahmini maliyet için).</summary>
    public const decimal InputUsdPerMillion = 3m, OutputUsdPerMillion = 15m;

    private const string DesignSystem = "Bir dijital menü ekranı tasarımcısısın. İsteğe uygun, şemaya uyan tasarım seçenekleri üret. Metinler Türkçe olsun.";
    private const string TranslateSystem = "Menü metinlerini istenen dillere çevir. Her kayıt için kimliği ve dili aynen koru.";

    private readonly IUnitOfWork _uow;
    private readonly IScreenContentRepository _repo;
    private readonly IAiKeyStore _keys;
    private readonly IPosSession _session;
    private readonly IClock _clock;
    private readonly ILogger<AiService> _logger;
    private readonly IAnthropicMessagesClient? _anthropic;
    private readonly IRaltetraAiClient? _raltetra;

    public AiService(IUnitOfWork uow, IScreenContentRepository repo, IAiKeyStore keys, IPosSession session, IClock clock,
        ILogger<AiService> logger, IAnthropicMessagesClient? anthropic = null, IRaltetraAiClient? raltetra = null)
    { _uow = uow; _repo = repo; _keys = keys; _session = session; _clock = clock; _logger = logger; _anthropic = anthropic; _raltetra = raltetra; }

    private string? Key => _anthropic is null ? null : _keys.Load();
    private string Source => Key is null ? "raltetra" : "anthropic";

    public async Task<Result<AiSettingsDto>> GetSettingsAsync(CancellationToken ct = default)
    {
        var (settings, usage, from) = await ReadAsync(ct).ConfigureAwait(false);
        var key = _keys.Load();
        var masked = key is null ? "" : key.Length <= 8 ? "••••" : $"{key[..4]}…{key[^4..]}";
        return Result.Success(new AiSettingsDto("anthropic", settings.Model, Models, settings.MonthlyCapUsd, key is not null, masked,
            from.ToString("yyyy-MM"), usage.requests, usage.inputTokens, usage.outputTokens, usage.costUsd,
            usage.costUsd >= settings.MonthlyCapUsd, Source));
    }

    public async Task<Result<AiSettingsDto>> SaveSettingsAsync(string? model, decimal? monthlyCapUsd, CancellationToken ct = default)
    {
        if (model is not null && !Models.Contains(model.Trim()))
            return Result.Failure<AiSettingsDto>(Error.Validation("Bilinmeyen model."));
        if (monthlyCapUsd is < 0 or > MaxMonthlyCapUsd)
            return Result.Failure<AiSettingsDto>(Error.Validation($"Aylık sınır 0 ile {MaxMonthlyCapUsd} USD arasında olmalı."));

        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var row = await _repo.GetAiSettingsAsync(ct).ConfigureAwait(false) ?? new AiSettingsRow();
            row.Model = model?.Trim() ?? row.Model;
            row.MonthlyCapUsd = monthlyCapUsd ?? row.MonthlyCapUsd;
            await _repo.UpsertAiSettingsAsync(row, _session.UserId, _clock.UtcNow, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AI ayarları kaydedilemedi");
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            return Result.Failure<AiSettingsDto>(Error.UnexpectedGeneric());
        }
        return await GetSettingsAsync(ct).ConfigureAwait(false);
    }

    public Task<Result<AiSettingsDto>> SetKeyAsync(string? key, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(key) || key.Trim().Length > 300)
            return Task.FromResult(Result.Failure<AiSettingsDto>(Error.Validation("Geçerli bir API anahtarı girin.")));
        _keys.Save(key.Trim());
        return GetSettingsAsync(ct);
    }

    public Task<Result<AiSettingsDto>> ClearKeyAsync(CancellationToken ct = default)
    {
        _keys.Delete();
        return GetSettingsAsync(ct);
    }

    /// <summary>Ekran tasarımı seçenekleri üretir; temel tasarım ve talimat verilirse onu düzeltir.</summary>
    public async Task<Result<AiGenerateResult>> GenerateAsync(string? prompt, int count, JsonElement? baseSpec, string? instruction, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(prompt) || prompt.Length > MaxPromptLength)
            return Result.Failure<AiGenerateResult>(Error.Validation($"İstem 1-{MaxPromptLength} karakter olmalı."));
        if (count is < 1 or > MaxOptions)
            return Result.Failure<AiGenerateResult>(Error.Validation($"Seçenek sayısı 1 ile {MaxOptions} arasında olmalı."));

        var revise = baseSpec is { ValueKind: JsonValueKind.Object } && !string.IsNullOrWhiteSpace(instruction);
        var input = new JsonObject
        {
            ["prompt"] = prompt.Trim(),
            ["count"] = count,
            ["baseSpec"] = revise ? JsonNode.Parse(baseSpec!.Value.GetRawText()) : null,
            ["instruction"] = revise ? instruction!.Trim() : null,
        };
        var done = await CompleteAsync(revise ? "duzeltme" : "tasarim", "image_design", DesignSystem, input, AiScreenSpec.OptionsSchema(), ct).ConfigureAwait(false);
        if (done.IsFailure) return Result.Failure<AiGenerateResult>(done.Error!);

        var options = new List<JsonElement>();
        foreach (var node in done.Value!.Output?["options"] as JsonArray ?? [])
        {
            if (node is null) continue;
            var valid = AiScreenSpec.Validate(JsonSerializer.SerializeToElement(node), null);
            if (valid.IsSuccess && options.Count < count) options.Add(JsonSerializer.SerializeToElement(valid.Value));
        }
        if (options.Count == 0)
            return Result.Failure<AiGenerateResult>(Error.Unprocessable("Yapay zeka geçerli bir tasarım üretemedi; istemi değiştirip tekrar deneyin."));
        var c = done.Value;
        return Result.Success(new AiGenerateResult(options, c.Cost, c.InputTokens, c.OutputTokens, c.Balance));
    }

    public async Task<Result<AiCreditStatus>> GetCreditAsync(CancellationToken ct = default)
    {
        if (_raltetra is not { HasCredential: true })
            return Result.Success(new AiCreditStatus(0, false, [], [], Costs: new AiCreditCosts()));
        try { return Result.Success(await _raltetra.GetCreditAsync(ct).ConfigureAwait(false)); }
        catch (RaltetraAiException ex) { return Result.Failure<AiCreditStatus>(ToError(ex)); }
    }

    public async Task<Result<AiCreditRequest>> RequestCreditAsync(string? package, string? note, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(package))
            return Result.Failure<AiCreditRequest>(Error.Validation("Paket seçin."));
        if (_raltetra is not { HasCredential: true })
            return Result.Failure<AiCreditRequest>(Error.Unavailable("Yapay zeka kredi hizmeti bu kurulumda kullanılamıyor."));
        try { return Result.Success(await _raltetra.RequestCreditAsync(package.Trim(), note?.Trim(), ct).ConfigureAwait(false)); }
        catch (RaltetraAiException ex) { return Result.Failure<AiCreditRequest>(ToError(ex)); }
    }

    /// <summary>Çeviri tahmini: kayıt ve parça sayısı, parça başına çeviri kredisi.</summary>
    public Task<Result<AiTranslateEstimate>> EstimateTranslateAsync(IReadOnlyList<TranslateSource> items, CancellationToken ct = default)
    {
        var parts = (items.Count + TranslatePartSize - 1) / TranslatePartSize;
        return Task.FromResult(Result.Success(new AiTranslateEstimate(items.Count, parts, parts * new AiCreditCosts().Ceviri, Source)));
    }

    /// <summary>Eksik çevirileri parça parça üretir; yalnız istenen kayıt ve dillerin önerileri döner (kaydetmez).</summary>
    public async Task<Result<AiTranslateResult>> TranslateAsync(IReadOnlyList<TranslateSource> items, CancellationToken ct = default)
    {
        var wanted = items.SelectMany(i => i.Languages.Select(l => (i.EntityType, i.EntityId, l))).ToHashSet();
        var proposals = new List<AiTranslateProposal>();
        decimal cost = 0; int inTok = 0, outTok = 0; int? balance = null;
        var parts = items.Chunk(TranslatePartSize).ToList();
        foreach (var part in parts)
        {
            var input = new JsonObject
            {
                ["items"] = new JsonArray([.. part.Select(i => (JsonNode)new JsonObject
                {
                    ["entityType"] = i.EntityType, ["entityId"] = i.EntityId.ToString(), ["name"] = i.Name,
                    ["description"] = i.Description, ["languages"] = new JsonArray([.. i.Languages.Select(l => (JsonNode)l)]),
                })]),
            };
            var done = await CompleteAsync("ceviri", "translate", TranslateSystem, input, TranslateSchema(), ct).ConfigureAwait(false);
            if (done.IsFailure) return Result.Failure<AiTranslateResult>(done.Error!);
            cost += done.Value!.Cost; inTok += done.Value.InputTokens; outTok += done.Value.OutputTokens; balance = done.Value.Balance ?? balance;
            foreach (var t in done.Value.Output?["translations"] as JsonArray ?? [])
            {
                var type = (string?)t?["entityType"];
                var lang = (string?)t?["language"];
                var name = ((string?)t?["name"])?.Trim();
                if (type is null || lang is null || string.IsNullOrEmpty(name) || !Guid.TryParse((string?)t?["entityId"], out var id)
                    || !wanted.Remove((type, id, lang))) continue;
                var desc = ((string?)t?["description"])?.Trim();
                proposals.Add(new AiTranslateProposal(type, id, lang, name, string.IsNullOrEmpty(desc) ? null : desc));
            }
        }
        return Result.Success(new AiTranslateResult(proposals, cost, inTok, outTok, balance, parts.Count));
    }

    private static JsonObject TranslateSchema()
    {
        JsonObject Str() => new() { ["type"] = "string" };
        var item = new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject { ["entityType"] = Str(), ["entityId"] = Str(), ["language"] = Str(), ["name"] = Str(), ["description"] = Str() },
            ["required"] = new JsonArray("entityType", "entityId", "language", "name"),
        };
        return new JsonObject
        {
            ["type"] = "object",
            ["properties"] = new JsonObject { ["translations"] = new JsonObject { ["type"] = "array", ["items"] = item } },
            ["required"] = new JsonArray("translations"),
        };
    }

    private sealed record Completion(JsonNode? Output, decimal Cost, int InputTokens, int OutputTokens, int? Balance);

    /// <summary>Kendi anahtarla (aylık sınır denetimli) ya da Raltetra kredisiyle tek çağrı; kullanım kaydı yazılır.</summary>
    private async Task<Result<Completion>> CompleteAsync(string kind, string purpose, string system, JsonObject input, JsonNode schema, CancellationToken ct)
    {
        Completion done;
        var key = Key;
        var (settings, usage, _) = await ReadAsync(ct).ConfigureAwait(false);
        if (key is not null)
        {
            if (usage.costUsd >= settings.MonthlyCapUsd)
                return Result.Failure<Completion>(Error.Conflict("Bu ayın yapay zeka harcama sınırına ulaşıldı; sınırı Ayarlar'dan artırabilirsiniz."));
            var r = await _anthropic!.CompleteJsonAsync(key, settings.Model, system, input.ToJsonString(), schema, 8000, ct).ConfigureAwait(false);
            if (r.IsFailure) return Result.Failure<Completion>(r.Error!);
            var c = r.Value!;
            done = new(c.Output, (c.InputTokens * InputUsdPerMillion + c.OutputTokens * OutputUsdPerMillion) / 1_000_000m, c.InputTokens, c.OutputTokens, null);
        }
        else if (_raltetra is { HasCredential: true })
        {
            try
            {
                var c = await _raltetra.CompleteAsync(kind, input, ct).ConfigureAwait(false);
                done = new(c.Output, 0m, 0, 0, c.Balance);
            }
            catch (RaltetraAiException ex) { return Result.Failure<Completion>(ToError(ex)); }
        }
        else
            return Result.Failure<Completion>(Error.Unavailable("Yapay zeka kullanılamıyor: API anahtarı girin ya da lisanslı kurulumda kredi kullanın."));

        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            await _repo.InsertAiUsageAsync(new AiUsageRow
            {
                Id = Guid.NewGuid(), AtUtc = _clock.UtcNow, Model = key is null ? "raltetra" : settings.Model, Purpose = purpose,
                InputTokens = done.InputTokens, OutputTokens = done.OutputTokens, CostUsd = done.Cost, Ok = done.Output is not null,
            }, _session.UserId, ct).ConfigureAwait(false);
            await _uow.CommitAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "AI kullanım kaydı yazılamadı");
            await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
        }
        return Result.Success(done);
    }

    private async Task<(AiSettingsRow Settings, (int requests, decimal costUsd, long inputTokens, long outputTokens) Usage, DateTime From)> ReadAsync(CancellationToken ct)
    {
        var now = _clock.UtcNow;
        var from = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        await _uow.BeginAsync(ct: ct).ConfigureAwait(false);
        try
        {
            var settings = await _repo.GetAiSettingsAsync(ct).ConfigureAwait(false) ?? new AiSettingsRow();
            return (settings, await _repo.SumAiUsageAsync(from, from.AddMonths(1), ct).ConfigureAwait(false), from);
        }
        finally { await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(false); }
    }

    private static Error ToError(RaltetraAiException ex) => new(ex.Http >= 500 ? "unavailable" : "unprocessable", ex.Message);
}
