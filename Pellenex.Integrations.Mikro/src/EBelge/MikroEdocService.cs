/*
 * Runs electronic invoicing for sales through the Mikro API. PlanAsync decides at request time
 * whether a document is needed, and whether it is e-Fatura or e-Arşiv, using a taxpayer lookup
 * cached for 24 hours. RequestAsync flags a sale's export record for sending. RunOnceAsync is one
 * queue pass: it sends flagged records, then polls the status of sent ones with growing delays
 * until the status text reads as success or failure, or the check limit is reached. Each store
 * access opens its own short unit-of-work transaction and rolls it back in a finally block, and
 * this class makes its API calls outside those transactions. GetPdfAsync separately fetches the
 * invoice PDF and checks it.
 */
using System.Text;
using System.Text.Json;
using Pellenex.Application.Abstractions;
using Pellenex.Application.Abstractions.Documents;
using Pellenex.Application.Abstractions.Persistence;
using Pellenex.Application.Abstractions.Repositories;
using Pellenex.Application.Services.Documents;
using Pellenex.Domain.Parties;
using Pellenex.Domain.Sales;
using Pellenex.Integrations.Mikro.Api;
using Pellenex.Integrations.Mikro.Persistence;
using Pellenex.Integrations.Mikro.Settings;
using Pellenex.Shared.Errors;
using Pellenex.Shared.Results;
using Microsoft.Extensions.Logging;

namespace Pellenex.Integrations.Mikro.EBelge;

/// <summary>
/// Mikro e-Belge akışı: talep → e-mükellef sorgusu → gönderim → UUID/ETTN ile artan aralıklarla durum
/// sorgusu → PDF indirme.
/// </summary>
public sealed class MikroEdocService
{
	/// <summary>
	/// Outcome of classifying a status text: Pending keeps the record polling, while Success and
	/// Failure end it.
	/// </summary>
	public enum EdocVerdict
	{
		Pending,
		Success,
		Failure
	}

	private readonly IUnitOfWork _uow;

	private readonly MikroStore _store;

	private readonly ISecretProtector _protector;

	private readonly IMikroApiClient _api;

	private readonly ISaleRepository _sales;

	private readonly ICustomerRepository _customers;

	private readonly IClock _clock;

	private readonly IPosSession _session;

	private readonly ILogger<MikroEdocService> _logger;

	/// <summary>e-Mükellef sorgusunun önbellekte geçerli kaldığı süre.</summary>
	public static readonly TimeSpan MukellefTtl = TimeSpan.FromHours(24.0);

	/// <summary>Bu kadar sorguda sonuçlanmayan kayıt el müdahalesine devredilir.</summary>
	public const int MaxStatusChecks = 12;

	/// <summary>Operatör bu kelimeleri <c>durum_basari_kelimeleri</c> ayarıyla değiştirebilir.</summary>
	public const string DefaultSuccessWords = "onay,basarili,kabul,tamam";

	/// <summary>
	/// Default failure words, replaceable through the durum_hata_kelimeleri setting. Classify
	/// checks these before the success words, so a text matching both counts as a failure.
	/// </summary>
	public const string DefaultFailWords = "hata,red,iptal,basarisiz";

	/// <summary>
	/// Durum sorgusu aralıkları: 1 → 2 → 5 → 10 → 30 → 60 → 120 → 240 dk sonra.
	/// </summary>
	private static readonly int[] CheckMinutes = new int[] { 1, 2, 5, 10, 30, 60, 120, 240 };

	public MikroEdocService(IUnitOfWork uow, MikroStore store, ISecretProtector protector, IMikroApiClient api, ISaleRepository sales, ICustomerRepository customers, IClock clock, IPosSession session, ILogger<MikroEdocService> logger)
	{
		_uow = uow;
		_store = store;
		_protector = protector;
		_api = api;
		_sales = sales;
		_customers = customers;
		_clock = clock;
		_session = session;
		_logger = logger;
	}

	/// <summary>
	/// Picks the delay by how many checks have already run, clamped to the table's ends. For
	/// example, 0 gives 1 minute, 3 gives 10 minutes, and 7 or more gives 240 minutes, so late
	/// checks repeat every four hours until MaxStatusChecks stops them.
	/// </summary>
	public static DateTime NextCheck(DateTime nowUtc, int checksSoFar)
	{
		return nowUtc.AddMinutes(CheckMinutes[Math.Clamp(checksSoFar, 0, CheckMinutes.Length - 1)]);
	}

	/// <summary>
	/// Talep anında e-belge kararı: e-Fatura mükellefi ise e-Fatura, değilse e-Arşiv seçilir ve
	/// e-Arşiv başlık alanları hazırlanır.
	/// </summary>
	public async Task<EdocPlan> PlanAsync(MikroSettings s, MikroSalesExport export, Sale sale, Customer? customer, CancellationToken ct = default)
	{
		// With e-Belge via Mikro switched off, no document is planned, whatever the sale.
		if (!s.EbelgeMikro)
		{
			return new EdocPlan(Required: false, null, null, null);
		}
		DateTime dateUtc = sale.ClosedAtUtc ?? sale.OpenedAtUtc;
		// Sales dated before the configured e-Belge start date are skipped unless someone
		// explicitly requested a document for this export.
		if (s.EbelgeBaslangicUtc.HasValue && dateUtc < s.EbelgeBaslangicUtc.Value && !export.EdocRequested)
		{
			return new EdocPlan(Required: false, null, null, null);
		}
		string? digits = Digits(customer?.TaxNo);
		// Only a tax number with 10 or 11 digits after stripping non-digits counts as a named
		// buyer. For example, "123-456 7890" becomes 1234567890 and qualifies.
		bool namelyOk = digits is { Length: 10 or 11 };
		FiscalDocumentType requirement = InvoiceRequirementPolicy.Evaluate(sale.GrandTotal, namelyOk, dateUtc);
		// Without an explicit request, a document is planned only when the policy demands an
		// invoice for this total, buyer and date.
		if (!export.EdocRequested && requirement != FiscalDocumentType.Invoice)
		{
			return new EdocPlan(Required: false, null, null, null);
		}
		ElectronicDocumentKind kind = ElectronicDocumentKind.EArsiv;
		string? note = null;
		if (namelyOk)
		{
			bool? mukellef = await IsMukellefAsync(s, digits!, ct).ConfigureAwait(continueOnCapturedContext: false);
			// A null result means the lookup failed with no cached value. The plan falls back to
			// e-Arşiv and carries a note explaining why.
			if (!mukellef.HasValue)
			{
				note = "e-Fatura mükellefi sorgulanamadı; e-Arşiv varsayıldı.";
			}
			else if (mukellef == true)
			{
				kind = ElectronicDocumentKind.EFatura;
			}
		}
		// Header fields are built only for e-Arşiv; an e-Fatura plan carries a null header.
		IReadOnlyDictionary<string, object?>? header = ((kind == ElectronicDocumentKind.EArsiv) ? await BuildEArsivHeaderAsync(s, customer, ct).ConfigureAwait(continueOnCapturedContext: false) : null);
		return new EdocPlan(Required: true, kind.ToString(), header, note);
	}

	/// <summary>
	/// true: e-Fatura, false: e-Arşiv, null: sorgulanamadı. Sonuç önbelleklenir; 24 saatten yeniyse
	/// servis çağrılmaz.
	/// </summary>
	public async Task<bool?> IsMukellefAsync(MikroSettings s, string vknTckn, CancellationToken ct = default)
	{
		// The cache read runs in its own transaction, which is always rolled back because it only
		// reads.
		await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(continueOnCapturedContext: false);
		(bool, DateTime)? cached;
		try
		{
			cached = await _store.GetMukellefAsync(vknTckn, ct).ConfigureAwait(continueOnCapturedContext: false);
		}
		finally
		{
			await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
		}
		if (cached.HasValue)
		{
			var (value, checkedAt) = cached.Value;
			// A cached answer younger than MukellefTtl is returned without calling the service.
			if (Now() - checkedAt < MukellefTtl)
			{
				return value;
			}
		}
		MikroResponse response;
		try
		{
			response = await _api.QueryEMukellefAsync(s.ToConnection(), vknTckn, ct).ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (MikroTransportException ex)
		{
			_logger.LogWarning("e-Mükellef sorgusu başarısız: {Message}", ex.Message);
			// On transport failure or an error response, the stale cached answer is still returned
			// if one exists; otherwise null signals "unknown".
			return cached?.Item1;
		}
		if (response.IsError)
		{
			_logger.LogWarning("e-Mükellef sorgusu hata döndü: {Message}", response.ErrorMessage);
			return cached?.Item1;
		}
		bool mukellef = ParseMukellef(response);
		// Only a successful lookup is written back, with the current time and session user, in a
		// separate committed transaction.
		await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			await _store.SetMukellefAsync(vknTckn, mukellef, Now(), _session.UserId, ct).ConfigureAwait(continueOnCapturedContext: false);
			await _uow.CommitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
		}
		finally
		{
			await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
		}
		return mukellef;
	}

	/// <summary>
	/// Yanıtta açık <c>mukellef</c> bayrağı varsa o kullanılır; yoksa dolu satır ya da dolu data düğümü
	/// mükellef sayılır.
	/// </summary>
	public static bool ParseMukellef(MikroResponse r)
	{
		// An explicit boolean "mukellef" flag anywhere in the raw response wins over every other
		// clue.
		bool? flag = MikroResponseParser.FindBool(r.Raw, "mukellef");
		if (flag.HasValue)
		{
			return flag.Value;
		}
		if (r.Rows.Count > 0)
		{
			return true;
		}
		JsonElement? data = DataNode(r.Raw);
		if (data.HasValue)
		{
			// With no flag and no rows, a data or result node that is a non-empty object or a
			// non-blank string still counts as a taxpayer. Anything else, including empty or
			// unparsable JSON, gives false.
			if (data.Value.ValueKind == JsonValueKind.Object && data.Value.EnumerateObject().Any())
			{
				return true;
			}
			if (data.Value.ValueKind == JsonValueKind.String)
			{
				return !string.IsNullOrWhiteSpace(data.Value.GetString());
			}
		}
		return false;
	}

	/// <summary>cha_EArsiv_* başlık alanları; ayarlardaki ebelge alanları eksik olanları tamamlar.</summary>
	private async Task<IReadOnlyDictionary<string, object?>> BuildEArsivHeaderAsync(MikroSettings s, Customer? c, CancellationToken ct)
	{
		// The tax office name comes from the stored account info for the customer, read in a
		// rolled-back transaction. It stays null for walk-in sales without a customer.
		string? vergiDairesi = null;
		if (c is not null)
		{
			await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(continueOnCapturedContext: false);
			try
			{
				MikroStore.CariInfo? info = await _store.GetCariInfoAsync(c.Id, ct).ConfigureAwait(continueOnCapturedContext: false);
				vergiDairesi = info?.VergiDairesi;
			}
			finally
			{
				await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
			}
		}
		Dictionary<string, object?> values = new Dictionary<string, object?>();
		if (c is not null)
		{
			string? digits = Digits(c.TaxNo);
			if (digits != null)
			{
				values["cha_EArsiv_Vkn"] = digits;
			}
			if (!string.IsNullOrWhiteSpace(vergiDairesi))
			{
				values["cha_EArsiv_daire_adi"] = vergiDairesi;
			}
			if (!string.IsNullOrWhiteSpace(c.Email))
			{
				values["cha_EArsiv_mail"] = c.Email;
			}
			if (!string.IsNullOrWhiteSpace(c.Phone))
			{
				values["cha_EArsiv_tel_no"] = c.Phone;
			}
			// A tax number of exactly 10 digits makes SplitName keep the whole name as one title.
			// Any other number, or none, lets the last word split off as surname.
			var parts = SplitName(c.Name, digits != null && digits.Length == 10);
			// The name field is always written when a customer exists, even as an empty string.
			// The surname is added only when the split produced one.
			values["cha_EArsiv_unvani_ad"] = parts.Ad;
			if (parts.Soyad.Length > 0)
			{
				values["cha_EArsiv_unvani_soyad"] = parts.Soyad;
			}
		}
		foreach (KeyValuePair<string, string> alan in s.EbelgeAlanlari)
		{
			// Settings only fill gaps: a key must start with cha_EArsiv_, must not already be set
			// from customer data, and must have a non-blank value.
			if (alan.Key.StartsWith("cha_EArsiv_", StringComparison.Ordinal) && !values.ContainsKey(alan.Key) && !string.IsNullOrWhiteSpace(alan.Value))
			{
				values[alan.Key] = alan.Value;
			}
		}
		return values;
	}

	/// <summary>Şirket ya da tek kelimelik ad olduğu gibi kalır; aksi halde son kelime soyad olur.</summary>
	public static (string Ad, string Soyad) SplitName(string? name, bool company)
	{
		string text = (name ?? "").Trim();
		// A name with no space, or any company name, comes back whole with an empty surname.
		if (company || !text.Contains(' '))
		{
			return (text, "");
		}
		int index = text.LastIndexOf(' ');
		// The split is at the last space, so "A B C" becomes ("A B", "C"). Inner spacing in the
		// first part is kept, but its ends are trimmed.
		return (text[..index].Trim(), text[(index + 1)..].Trim());
	}

	/// <summary>Satış için e-belge kesim talebi oluşturur.</summary>
	public async Task<Result<MikroSalesExport>> RequestAsync(Guid saleId, CancellationToken ct = default)
	{
		await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			MikroSettings? s = await _store.GetSettingsAsync(_session.BranchId, _protector, ct).ConfigureAwait(continueOnCapturedContext: false);
			// Missing settings, a disabled integration, or e-Belge turned off all give the same
			// validation failure, and nothing is written.
			if (s == null || !s.Enabled || !s.EbelgeMikro)
			{
				return Result.Failure<MikroSalesExport>(Error.Validation("Mikro üzerinden e-Belge etkin değil."));
			}
			MikroSalesExport? export = await _store.GetSaleExportAsync(saleId, ct).ConfigureAwait(continueOnCapturedContext: false);
			if (export == null)
			{
				return Result.Failure<MikroSalesExport>(Error.NotFound("Satışın Mikro gönderim kaydı"));
			}
			// Only an existing export record can be flagged. A sale not yet exported to Mikro
			// returns NotFound instead.
			await _store.RequestEdocAsync(export.Id, null, Now(), ct).ConfigureAwait(continueOnCapturedContext: false);
			await _uow.CommitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
			// After the commit, a new transaction re-reads the record so the caller sees its
			// stored state; the finally rollback closes this read.
			await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(continueOnCapturedContext: false);
			MikroSalesExport? updated = await _store.GetSaleExportAsync(saleId, ct).ConfigureAwait(continueOnCapturedContext: false);
			return Result.Success(updated!);
		}
		finally
		{
			await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
		}
	}

	/// <summary>Kuyruk adımı: bekleyen talepleri kes, kesilmiş belgelerin durumunu izle.</summary>
	public async Task<int> RunOnceAsync(MikroSettings s, int batch, CancellationToken ct = default)
	{
		// Without a usable connection, the pass does nothing and reports zero processed.
		if (!s.Enabled || !s.EbelgeMikro || !s.HasConnection)
		{
			return 0;
		}
		await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(continueOnCapturedContext: false);
		IReadOnlyList<MikroSalesExport> toSend;
		IReadOnlyList<MikroSalesExport> toCheck;
		try
		{
			// Both work lists are read in one transaction before any API call, so records sent in
			// this pass are not polled in the same pass.
			toSend = await _store.ListEdocToSendAsync(s.BranchId, batch, ct).ConfigureAwait(continueOnCapturedContext: false);
			toCheck = await _store.ListEdocToCheckAsync(s.BranchId, Now(), batch, ct).ConfigureAwait(continueOnCapturedContext: false);
		}
		finally
		{
			await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
		}
		// The count covers every record attempted, whether it succeeded or not, and can reach
		// twice the batch size.
		int n = 0;
		foreach (MikroSalesExport export in toSend)
		{
			ct.ThrowIfCancellationRequested();
			await SendOneAsync(s, export, ct).ConfigureAwait(continueOnCapturedContext: false);
			n++;
		}
		foreach (MikroSalesExport export in toCheck)
		{
			ct.ThrowIfCancellationRequested();
			await CheckOneAsync(s, export, ct).ConfigureAwait(continueOnCapturedContext: false);
			n++;
		}
		return n;
	}

	private async Task SendOneAsync(MikroSettings s, MikroSalesExport e, CancellationToken ct)
	{
		// The record's own series is used if set, otherwise the branch default.
		string? seri = e.MikroEvrakSeri ?? s.EvrakSeri;
		// Without a numeric sequence, Mikro cannot be asked to send, so the record goes straight
		// to error for manual handling.
		if (!TryParseSira(e.MikroEvrakNo, out var sira))
		{
			await SetAsync(e.Id, "hata", null, null, null, null, "Mikro evrak sırası çözülemedi (FaturaKaydetV2 yanıtında evrak no yok); e-Belge Mikro'dan elle gönderilmeli.", 0, null, ct).ConfigureAwait(continueOnCapturedContext: false);
			return;
		}
		string kind = e.EdocKind ?? await DetectKindAsync(s, e, ct).ConfigureAwait(continueOnCapturedContext: false);
		// The record is marked sent, with its kind and a first check in one minute, before the API
		// call. Even if the call's outcome is never saved, the record is already scheduled for
		// polling.
		await SetAsync(e.Id, "gonderildi", kind, null, null, null, null, 0, NextCheck(Now(), 0), ct).ConfigureAwait(continueOnCapturedContext: false);
		MikroResponse resp;
		try
		{
			resp = await _api.SendEFaturaAsync(s.ToConnection(), seri, sira, 1, ct).ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (MikroTransportException ex)
		{
			// Writes after the call use CancellationToken.None so that a cancelled pass still
			// records what happened to a document that may have reached the service.
			await SetAsync(e.Id, "hata", kind, null, null, null, ex.Message + " GİB'e gönderim belirsiz; Mikro'da kontrol edin.", 0, null, CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
			return;
		}
		if (resp.IsError)
		{
			await SetAsync(e.Id, "hata", kind, null, null, null, resp.ErrorMessage ?? resp.RawExcerpt, 0, null, CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
			return;
		}
		// The document reference is taken from the first of several possible field names, and may
		// be null. If it is null, the later status check fails with an unknown-UUID error.
		string? ettn = MikroResponseParser.FindText(resp.Raw, "uuid", "ettn", "evrakguid", "guid");
		await SetAsync(e.Id, "gonderildi", kind, null, ettn, null, null, 0, NextCheck(Now(), 0), CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
	}

	/// <summary>Belge türü bilinmiyorsa satışın müşterisine e-mükellef sorgusu yapılarak belirlenir.</summary>
	private async Task<string> DetectKindAsync(MikroSettings s, MikroSalesExport e, CancellationToken ct)
	{
		// Reads the sale and then its customer. A missing sale id, sale, or customer leaves the
		// customer null, which leads to e-Arşiv.
		Customer? customer = null;
		await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			Sale? sale = e.SaleId.HasValue ? await _sales.GetByIdAsync(e.SaleId.Value, ct).ConfigureAwait(continueOnCapturedContext: false) : null;
			Guid? customerId = sale?.CustomerId;
			if (customerId.HasValue)
			{
				customer = await _customers.GetByIdAsync(customerId.Value, ct).ConfigureAwait(continueOnCapturedContext: false);
			}
		}
		finally
		{
			await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
		}
		string? digits = Digits(customer?.TaxNo);
		bool mukellef = digits is { Length: 10 or 11 };
		if (mukellef)
		{
			// A failed lookup (null) counts as not a taxpayer, so e-Arşiv is chosen rather than
			// holding the record.
			mukellef = (await IsMukellefAsync(s, digits!, ct).ConfigureAwait(continueOnCapturedContext: false)).GetValueOrDefault();
		}
		return mukellef ? ElectronicDocumentKind.EFatura.ToString() : ElectronicDocumentKind.EArsiv.ToString();
	}

	private async Task CheckOneAsync(MikroSettings s, MikroSalesExport e, CancellationToken ct)
	{
		// The ETTN from sending is preferred, and the Mikro document GUID is the fallback.
		string? reference = e.EdocEttn ?? e.MikroGuid;
		if (string.IsNullOrWhiteSpace(reference))
		{
			await SetAsync(e.Id, "hata", null, null, null, null, "Belge UUID/ETTN bilinmiyor; durum sorgulanamadı.", 0, null, ct).ConfigureAwait(continueOnCapturedContext: false);
			return;
		}
		MikroResponse resp;
		try
		{
			// The e-Arşiv flag tells the status query which document family to look in. Any other
			// kind, including null, is queried as non-e-Arşiv.
			resp = await _api.QueryEBelgeStatusAsync(s.ToConnection(), reference, e.EdocKind == "EArsiv", ct).ConfigureAwait(continueOnCapturedContext: false);
		}
		catch (MikroTransportException ex)
		{
			// Transport failures and error responses do not fail the record at once. They count as
			// a check and reschedule until the limit is reached.
			await Reschedule(e, ex.Message, ct).ConfigureAwait(continueOnCapturedContext: false);
			return;
		}
		if (resp.IsError)
		{
			await Reschedule(e, resp.ErrorMessage ?? resp.RawExcerpt, ct).ConfigureAwait(continueOnCapturedContext: false);
			return;
		}
		var (status, no) = ParseStatus(resp.Raw);
		switch (Classify(status, s.EbelgeAlanlari))
		{
		case EdocVerdict.Success:
			// Both final outcomes add one to the check count and clear the next check time, which
			// takes the record out of the polling queue.
			await SetAsync(e.Id, "tamamlandi", null, no, null, status, null, 1, null, ct).ConfigureAwait(continueOnCapturedContext: false);
			break;
		case EdocVerdict.Failure:
			await SetAsync(e.Id, "hata", null, no, null, status, "GİB/entegratör durumu: " + status, 1, null, ct).ConfigureAwait(continueOnCapturedContext: false);
			break;
		default:
			await Reschedule(e, null, ct, status, no).ConfigureAwait(continueOnCapturedContext: false);
			break;
		}
	}

	private async Task Reschedule(MikroSalesExport e, string? error, CancellationToken ct, string? statusText = null, string? no = null)
	{
		// The check about to be recorded is included in the count. With EdocChecks at 11 this
		// gives 12, which reaches MaxStatusChecks and ends in error. With EdocChecks at 2 it gives
		// 3, so the next check is due in 10 minutes.
		int checks = e.EdocChecks + 1;
		if (checks >= MaxStatusChecks)
		{
			// The final message keeps the check count and the last error, if any, so the operator
			// knows why the status was not confirmed.
			await SetAsync(e.Id, "hata", null, no, null, statusText, "Durum doğrulanamadı (" + checks + " sorgu" + ((error == null) ? "" : (": " + error)) + "); Mikro'da elle kontrol edin.", 1, null, ct).ConfigureAwait(continueOnCapturedContext: false);
		}
		else
		{
			await SetAsync(e.Id, "gonderildi", null, no, null, statusText, error, 1, NextCheck(Now(), checks), ct).ConfigureAwait(continueOnCapturedContext: false);
		}
	}

	private async Task SetAsync(Guid id, string state, string? kind, string? no, string? ettn, string? statusText, string? error, int checksDelta, DateTime? next, CancellationToken ct)
	{
		// Each state change is its own committed transaction. The finally rollback closes it on
		// both the success and the exception path.
		await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(continueOnCapturedContext: false);
		try
		{
			await _store.SetEdocAsync(id, state, kind, no, ettn, statusText, error, checksDelta, next, Now(), ct).ConfigureAwait(continueOnCapturedContext: false);
			await _uow.CommitAsync(ct).ConfigureAwait(continueOnCapturedContext: false);
		}
		finally
		{
			await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
		}
	}

	public static EdocVerdict Classify(string? statusText, IReadOnlyDictionary<string, string> ayar)
	{
		// An empty or missing status keeps polling rather than deciding anything.
		if (string.IsNullOrWhiteSpace(statusText))
		{
			return EdocVerdict.Pending;
		}
		string text = Fold(statusText);
		string[] failWords = Words(ayar.GetValueOrDefault("durum_hata_kelimeleri"), DefaultFailWords);
		string[] successWords = Words(ayar.GetValueOrDefault("durum_basari_kelimeleri"), DefaultSuccessWords);
		// Matching is ordinal substring search on folded text. "Reddedildi" folds to "reddedildi",
		// which contains "red", so it is a Failure. "Onaylandı" folds to "onaylandi", contains no
		// failure word, and matches "onay", so it is a Success.
		if (failWords.Any((string w) => text.Contains(w, StringComparison.Ordinal)))
		{
			return EdocVerdict.Failure;
		}
		if (successWords.Any((string w) => text.Contains(w, StringComparison.Ordinal)))
		{
			return EdocVerdict.Success;
		}
		return EdocVerdict.Pending;
	}

	private static string[] Words(string? configured, string fallback)
	{
		// A configured list replaces the defaults entirely, and blank entries are dropped. For
		// example, "Onay, ,Kabul" becomes ["onay", "kabul"].
		return ((string.IsNullOrWhiteSpace(configured) ? fallback : configured).Split(',', (StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).Select(Fold).Where((string w) => w.Length > 0)).ToArray();
	}

	private static string Fold(string v)
	{
		StringBuilder sb = new StringBuilder(v.Length);
		// Decomposing first lets the loop drop combining marks, so ş, ü, ç, ğ and ö fold to s, u,
		// c, g and o.
		string normalized = v.Normalize(NormalizationForm.FormD);
		foreach (char ch in normalized)
		{
			if (char.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
			{
				// Dotless ı has no decomposition and is mapped to i by hand. Dotted İ also ends as
				// i, so Turkish spellings match ASCII keywords.
				sb.Append(((ch != 'İ' && ch != 'ı') ? char.ToLowerInvariant(ch) : 'i'));
			}
		}
		return sb.ToString();
	}

	/// <summary>Yanıtın data/result düğümünden durum ve belge no'yu çıkarır.</summary>
	public static (string? Status, string? No) ParseStatus(string raw)
	{
		// Only the data or result node is searched. A response without one yields no status and no
		// number, and Classify then treats it as Pending.
		JsonElement? data = DataNode(raw);
		if (!data.HasValue)
		{
			return (null, null);
		}
		string? status = null;
		string? no = null;
		Walk(data.Value, 0, ref status, ref no);
		return (status, no);
	}

	private static JsonElement? DataNode(string raw)
	{
		if (string.IsNullOrWhiteSpace(raw))
		{
			return null;
		}
		try
		{
			using JsonDocument document = JsonDocument.Parse(raw);
			if (document.RootElement.ValueKind == JsonValueKind.Object)
			{
				foreach (JsonProperty property in document.RootElement.EnumerateObject())
				{
					// The first property named data or result, in any letter case, is taken. It is
					// cloned because the document is disposed when the method returns.
					if (property.Name.Equals("data", StringComparison.OrdinalIgnoreCase) || property.Name.Equals("result", StringComparison.OrdinalIgnoreCase))
					{
						return property.Value.Clone();
					}
				}
				return null;
			}
			// A non-object root or invalid JSON both yield null rather than an exception.
			return null;
		}
		catch (JsonException)
		{
			return null;
		}
	}

	/// <summary>Satışın Mikro faturasının PDF'ini indirir.</summary>
	public async Task<Result<byte[]>> GetPdfAsync(Guid saleId, CancellationToken ct = default)
	{
		await _uow.BeginAsync(System.Data.IsolationLevel.ReadCommitted, ct).ConfigureAwait(continueOnCapturedContext: false);
		MikroSettings? s;
		MikroSalesExport? e;
		try
		{
			s = await _store.GetSettingsAsync(_session.BranchId, _protector, ct).ConfigureAwait(continueOnCapturedContext: false);
			e = await _store.GetSaleExportAsync(saleId, ct).ConfigureAwait(continueOnCapturedContext: false);
		}
		finally
		{
			await _uow.RollbackAsync(CancellationToken.None).ConfigureAwait(continueOnCapturedContext: false);
		}
		// Settings and the export record are read first, and the checks run after the transaction
		// is closed.
		if (s == null || !s.Enabled || !s.HasConnection)
		{
			return Result.Failure<byte[]>(Error.Validation("Mikro bağlantısı yapılandırılmamış."));
		}
		if (e == null || e.Status != "sent")
		{
			return Result.Failure<byte[]>(Error.Conflict("Satış henüz Mikro'ya gönderilmedi."));
		}
		if (string.IsNullOrWhiteSpace(e.MikroGuid))
		{
			return Result.Failure<byte[]>(Error.Conflict("Mikro evrak GUID'i bilinmiyor; PDF alınamadı."));
		}
		try
		{
			// The PDF call gets a timeout of at least 30 seconds, even if the configured timeout
			// is shorter.
			MikroResponse response = await _api.GetFaturaPdfAsync(s.ToConnection() with
			{
				TimeoutSeconds = Math.Max(s.TimeoutSn, 30)
			}, e.MikroGuid, ct).ConfigureAwait(continueOnCapturedContext: false);
			if (response.IsError)
			{
				return Result.Failure<byte[]>(Error.Unexpected("Mikro PDF döndürmedi: " + (response.ErrorMessage ?? response.RawExcerpt)));
			}
			byte[]? pdf = DecodePdf(response.Raw);
			return (pdf == null) ? Result.Failure<byte[]>(Error.Unexpected("Mikro yanıtında geçerli bir PDF bulunamadı.")) : Result.Success(pdf);
		}
		catch (MikroTransportException ex)
		{
			return Result.Failure<byte[]>(Error.Unexpected(ex.Message));
		}
	}

	/// <summary>data: önekli ya da ham base64 içerebilir — PDF imzası doğrulanır.</summary>
	public static byte[]? DecodePdf(string raw)
	{
		// The PDF is assumed to be the longest string anywhere in the response.
		string? text = MikroResponseParser.FindLongestString(raw);
		if (string.IsNullOrWhiteSpace(text))
		{
			return null;
		}
		// A data-URI style prefix is removed by cutting everything up to and including "base64,".
		// Whitespace and line breaks are then stripped so the decode accepts wrapped base64.
		int comma = text.IndexOf("base64,", StringComparison.OrdinalIgnoreCase);
		if (comma >= 0)
		{
			text = text[(comma + 7)..];
		}
		text = new string(text.Where((char c) => !char.IsWhiteSpace(c)).ToArray());
		try
		{
			byte[] bytes = Convert.FromBase64String(text);
			// Valid base64 that does not start with the four signature bytes, or is four bytes or
			// shorter, returns null, just as bad base64 does.
			return (bytes.Length > 4 && bytes[0] == 37 && bytes[1] == 80 && bytes[2] == 68 && bytes[3] == 70) ? bytes : null;
		}
		catch (FormatException)
		{
			return null;
		}
	}

	/// <summary>Evrak no harf içeriyorsa yalnız rakamları alınır.</summary>
	public static bool TryParseSira(string? evrakNo, out int sira)
	{
		sira = 0;
		if (string.IsNullOrWhiteSpace(evrakNo))
		{
			return false;
		}
		// Non-digits are dropped, so "A12B3" becomes 123. NumberStyles.None rejects signs, and a
		// digit string too large for int makes the parse fail.
		string digits = new string(evrakNo.Where(char.IsDigit).ToArray());
		return digits.Length > 0 && int.TryParse(digits, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out sira);
	}

	private static string? Digits(string? v)
	{
		if (string.IsNullOrWhiteSpace(v))
		{
			return null;
		}
		string digits = new string(v.Where(char.IsDigit).ToArray());
		// An input with no digits gives null, not an empty string, so callers can use a null check
		// alone.
		return (digits.Length == 0) ? null : digits;
	}

	private DateTime Now()
	{
		// The clock value is stamped as UTC whatever Kind it came with, keeping it comparable with
		// stored times and cache timestamps.
		return DateTime.SpecifyKind(_clock.UtcNow, DateTimeKind.Utc);
	}

	private static void Walk(JsonElement el, int depth, ref string? status, ref string? no)
	{
		// Recursion stops below four levels of nesting.
		if (depth > 4)
		{
			return;
		}
		// When the data node itself is a plain string, that string is taken as the status.
		if (el.ValueKind == JsonValueKind.String && status == null && depth == 0)
		{
			status = el.GetString();
		}
		if (el.ValueKind == JsonValueKind.Array)
		{
			using JsonElement.ArrayEnumerator enumerator = el.EnumerateArray().GetEnumerator();
			while (enumerator.MoveNext())
			{
				JsonElement item = enumerator.Current;
				Walk(item, depth + 1, ref status, ref no);
			}
			return;
		}
		if (el.ValueKind != JsonValueKind.Object)
		{
			return;
		}
		foreach (JsonProperty property in el.EnumerateObject())
		{
			string name = property.Name.ToLowerInvariant();
			switch (property.Value.ValueKind)
			{
			case JsonValueKind.String:
			case JsonValueKind.Number:
			{
				string? value = ((property.Value.ValueKind == JsonValueKind.String) ? property.Value.GetString() : property.Value.GetRawText());
				if (!string.IsNullOrWhiteSpace(value))
				{
					// The first non-blank matching value wins for each slot, and a name that
					// matches the status test is never also considered as the number. For example,
					// {"durum":"Onaylandı","belgeNo":"X1"} gives status "Onaylandı" and number
					// "X1".
					if (status == null && (name.Contains("durum") || name.Contains("status") || name == "aciklama" || name == "message"))
					{
						status = value;
					}
					else if (no == null && (name.Contains("belgeno") || name.Contains("faturano") || name == "invoiceid" || name == "belge_no"))
					{
						no = value;
					}
				}
				break;
			}
			default:
				// Objects and arrays are searched recursively. Booleans and nulls also come here
				// but return at once, since they are neither arrays nor objects.
				Walk(property.Value, depth + 1, ref status, ref no);
				break;
			}
		}
	}
}
