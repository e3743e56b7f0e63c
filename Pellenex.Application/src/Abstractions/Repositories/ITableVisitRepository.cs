namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Migration 50: bir "masa oturumu" — müşteri masaya oturduğu andan ödeme/kapanışa kadar geçen
/// yaşam döngüsü. Adisyon (<c>sales.pending_orders.id</c>) tek devam eden satışı taşır ama aynı masaya
/// art arda oturan müşteriler ayrı ziyarettir (sipariş/garson/misafir doluluğu farklı). <c>visit_id</c>
/// nullable: geçiş dönemi/QR sipariş edilmiş adisyonlar için eski akış korunur.
/// </summary>
public sealed class TableVisitRow
{
    /// <summary>
    /// Visit key. TableVisitWaiterAssignmentRow.VisitId points here, so one visit can carry many
    /// waiter changes.
    /// </summary>
    public Guid Id { get; set; }
    public Guid BranchId { get; set; }
    /// <summary>Belirgin (master) masa. Masanın adı/kodu ayrıca <see cref="TableName"/>/<see cref="TableCode"/>
    /// snapshot'ında tutulur.</summary>
    public Guid TableId { get; set; }
    /// <summary>Snapshot — masanın adı/kodu oturum açıldığı anki değerle dondurulur. Raporlar
    /// silinmiş masa olsa bile bu alanlardan okur.
    /// Branch aggregate.Table güncellemesi (silinen masa için rename/section güncelleme) bu
    /// snapshot'lara yayılmaz — o trade-off: kayıt dondurulur, master rename UI'ı kullanıcıyı
    /// istediği masa hatasına sokar.</summary>
    public string TableCode { get; set; }
    public string TableName { get; set; }
    /// <summary>Snapshot kapasitesi (opsiyonel). Eski ziyaretlerde NULL.</summary>
    public int? TableCapacity { get; set; }
    /// <summary>Bu ziyaretin adisyonu. Null = henüz fiş yok (masa açılmış, ilk sipariş gelmedi).</summary>
    public Guid? SaleId { get; set; }
    public string? SaleStatus { get; set; }
    /// <summary>Open | Closed | Cancelled</summary>
    public string Status { get; set; } = "Open";
    /// <summary>İlk açıldığındaki misafir sayısı (mevcut siparişten migration backfill'i türetir).</summary>
    public int? GuestCount { get; set; }
    /// <summary>İlk kayıtta atanan garson (<see cref="OpenedBy"/> kullanıcısı, sonradan kapatılmış ise default).</summary>
    public Guid? WaiterUserId { get; set; }
    public string? WaiterName { get; set; }
    public DateTime OpenedAtUtc { get; set; }
    public Guid? OpenedBy { get; set; }
    /// <summary>
    /// Null while no close time is set. Closed and Cancelled visits are the ones expected to carry
    /// it, together with CloseReason; the visit length is ClosedAtUtc minus OpenedAtUtc.
    /// </summary>
    public DateTime? ClosedAtUtc { get; set; }
    public Guid? ClosedBy { get; set; }
    /// <summary>Closed/Cancelled için kapsam (sale_closed, writeoff, refund, transfer…). Open için NULL.</summary>
    public string? CloseReason { get; set; }
    /// <summary>Migration 50.1 — concurrency guard. Optimistic lock için exec'te ifade edilir.
    /// Yazma tarafı SQL'de <c>SET row_version = row_version + 1</c> diyerek artırır; caller
    /// <c>Where(x => x.RowVersion == expected)</c> ile koşullu upgrade yapar (compare-and-swap).
    /// LINQ-to-DB'de <c>IsTimestamp=true</c> sync Insert'lerde <c>&lt;LastVersion&gt;</c> okunan
    /// değeri SELECT'e ekler → her skaler tip crash; biz bunu tam kontrolde tutuyoruz.</summary>
    public long RowVersion { get; set; }
    // Migration 52 — aynı müşterinin bitişik birden fazla masada oturduğu grup.
    // Tek-masa ziyaretlerde hepsi null kalır, eski davranış korunur.
    /// <summary>Ziyaretin ana masası — grup kapatmada belirgin masa. Tek-masa ziyaretlerde
    /// <see cref="TableId"/> ile aynı. Master-detail UI'da shell + masa seçici üzerinden okunur.</summary>
    public Guid? PrimaryTableId { get; set; }
    /// <summary>Gruptaki diğer masalar (ana masa hariç). Tek dolu JSONB array kolon okunur.
    /// Null veya boş liste = tek masa ziyareti.</summary>
    public IReadOnlyList<Guid>? GroupTableIds { get; set; }
    /// <summary>"A1 + A2 + A3" gibi kullanıcı dostu etiket — UI'da masa başlığı yanına basılır.
    /// Null = tek masa, etiketsiz göster.</summary>
    public string? GroupLabel { get; set; }
}

/// <summary>
/// Per-ziyaret garson jurnali — atamanın kim tarafından, ne zaman, hangi cihazdan değiştiği. Migration 50.
/// </summary>
public sealed class TableVisitWaiterAssignmentRow
{
    public Guid Id { get; set; }
    public Guid VisitId { get; set; }
    /// <summary>
    /// A null on the previous or new side means no waiter on that side of the change.
    /// </summary>
    public Guid? PreviousWaiterUserId { get; set; }
    /// <summary>Snapshot — atama değiştirilince eski/yeni isim sonradan kullanıcı silinse/renâme olsa bile korunur.</summary>
    public string? PreviousWaiterName { get; set; }
    public Guid? NewWaiterUserId { get; set; }
    public string? NewWaiterName { get; set; }
    public Guid? AssignedBy { get; set; }
    public string? AssignedByName { get; set; }
    public DateTime AssignedAtUtc { get; set; }
    /// <summary>Atamayı yapan tablet vb. cihaz — kasada "kim neden değiştirmiş" sorusunun cevabı.
    /// Eski istemciler gönderemezse NULL kalır (geçiş sırasında mevcut kayıtlar için NULL doğal).</summary>
    public Guid? DeviceId { get; set; }
    /// <summary>
    /// Name snapshot of the device, kept beside DeviceId. Both stay null for rows from clients that
    /// send no device.
    /// </summary>
    public string? DeviceName { get; set; }
}

/// <summary>
/// Migration 50 raporu — bir satış için garson/misafir/ziyaret snapshot'ı ve tutar kırılımı.
/// </summary>
public sealed class WaiterSaleRow
{
    public Guid SaleId { get; set; }
    public Guid? WaiterId { get; set; }
    public string? WaiterName { get; set; }
    /// <summary>
    /// GuestCount and the visit times are nullable because a sale need not have a visit; visit_id
    /// is nullable for older and QR orders.
    /// </summary>
    public int? GuestCount { get; set; }
    public DateTime? VisitOpenedAtUtc { get; set; }
    public DateTime? VisitClosedAtUtc { get; set; }
    public decimal Revenue { get; set; }
    public decimal ServiceChargeAmount { get; set; }
    public decimal CoverAmount { get; set; }
    public decimal RefundAmount { get; set; }
}

/// <summary>
/// Per-garson gruplanmış düzeltme satırları.
/// <see cref="Kind"/> alanı durum tipi (transfer/refund/void/discount) — UI'da
/// rozet/renk basarken kullanılır.
/// </summary>
public sealed class WaiterAdjustmentRow
{
    /// <summary>
    /// Null groups together the adjustments that have no waiter.
    /// </summary>
    public Guid? WaiterId { get; set; }
    public string? WaiterName { get; set; }
    /// <summary>transfer | refund | void | discount</summary>
    public string Kind { get; set; } = string.Empty;
    /// <summary>
    /// Decimal, so fractional quantities are kept.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal Amount { get; set; }
}

/// <summary>
/// Migration 50 raporu — kapanmış masa ziyaretleri + masa snapshot (masa devir hızı).
/// </summary>
public sealed class TableTurnoverRow
{
    public Guid VisitId { get; set; }
    public Guid TableId { get; set; }
    /// <summary>
    /// Nullable here, unlike the non-null name snapshot on TableVisitRow.
    /// </summary>
    public string? TableName { get; set; }
    public string? Section { get; set; }
    public int? GuestCount { get; set; }
    public DateTime OpenedAtUtc { get; set; }
    /// <summary>
    /// Non-nullable, because this report holds only closed visits. Turnover time is ClosedAtUtc
    /// minus OpenedAtUtc; 19:10 to 20:25 gives 75 minutes.
    /// </summary>
    public DateTime ClosedAtUtc { get; set; }
}
