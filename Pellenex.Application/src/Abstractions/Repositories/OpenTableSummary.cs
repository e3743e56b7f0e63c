namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// Anlık durafta şu an açık olan tüm masalar için adisyon özeti listesi. Yalnız pending state'teki
/// satışları döner (durum FSM: satış başladı → eklendi → Completed/Expired). Migration 50 ile
/// masa snapshot + visitten oturmuş misafir sayısı/garson/mamul kalem dağılımı da doldurulur.
/// </summary>
public sealed class OpenTableSummary
{
    /// <summary>Adisyonun satış kimliği. Masada fiş (sales.pending_orders) yoksa <c>Guid.Empty</c> —
    /// dallanma <see cref="HasSale"/> ile yapılır, yalnız SaleId'e bakılmaz.</summary>
    public Guid SaleId { get; set; }
    /// <summary>Migration 57: bu satırın fiş (sales.pending_orders) karşılığı var mı — false ise SaleId boş.</summary>
    public bool HasSale { get; set; } = true;
    /// <summary>
    /// The table this row belongs to. When HasSale is false, SaleId is Guid.Empty, so rows must be
    /// told apart by this field.
    /// </summary>
    public Guid TableId { get; set; }
    public DateTime OpenedAtUtc { get; set; }
    /// <summary>
    /// The amount still owed is GrandTotal minus PaidTotal. A 450.00 bill with 200.00 paid leaves
    /// 250.00.
    /// </summary>
    public decimal GrandTotal { get; set; }
    public decimal PaidTotal { get; set; }
    /// <summary>
    /// A non-nullable Guid. A row with HasSale false has no sale to take a cashier from, so check
    /// HasSale before treating this as a real cashier.
    /// </summary>
    public Guid CashierId { get; set; }
    public string? CashierName { get; set; }
    /// <summary>
    /// Item counts by state. Held items, which are not yet sent to the kitchen, have their own
    /// count in HeldItemCount.
    /// </summary>
    public int ItemsPending { get; set; }
    public int ItemsPreparing { get; set; }
    public int ItemsReady { get; set; }
    public int ItemsServed { get; set; }
    /// <summary>"Hesap isteniyor" — garson tabletten bildirdi, kasiyer bekliyor. Yoksa null.</summary>
    public DateTime? BillRequestedAtUtc { get; set; }
    /// <summary>Migration 50: adisyonun visit kaydı (yoksa null — migrasyon kapsamı dışı eski sıparişler için).</summary>
    public Guid? VisitId { get; set; }
    /// <summary>Migration 50.1: adisyon veya masa session'ının hangisi doluysa misafir sayısı (COALESCE).</summary>
    public int? GuestCount { get; set; }
    /// <summary>Migration 50.1: atanmış garson (adisyon veya masa session).</summary>
    public Guid? WaiterUserId { get; set; }
    /// <summary>Migration 50.1: garsonun görünen adı (masa session tablosuyla join'lenmişse oradan).</summary>
    public string? WaiterName { get; set; }
    /// <summary>Migration 50.1: ziyaret açılış anı ("Masa 5 → 40 dk" gibi etiketlerde).</summary>
    public DateTime? VisitOpenedAtUtc { get; set; }
    /// <summary>Adisyondaki Held (bekletilen, henüz mutfağa yollanmamış) kalem sayısı.</summary>
    public int HeldItemCount { get; set; }
    /// <summary>Migration 50.3: adisyonun depo/tezgah rotası. Boş = varsayılan şube rotası.</summary>
    public Guid WarehouseId { get; set; }
    /// <summary>Ziyaretin ana masası — grup ziyaretlerinde master UI hangi masa olduğunu anlıyor.
    /// Tek-masa ziyaretlerde <c>TableId</c> ile aynı.</summary>
    public Guid? PrimaryTableId { get; set; }
    /// <summary>Gruptaki diğer masalar (ana masa hariç). Boş veya null = tek masa ziyareti.
    /// Aynı visit'in tüm masaları visit tablosundaki primary+group listesinden gelir.</summary>
    public IReadOnlyList<Guid>? GroupTableIds { get; set; }
    /// <summary>"A1 + A2 + A3" gibi görünen etiket — UI bu grup bilgisini bu summary'deki
    /// masalarla eşleştirip başlığa basar. Tek-masa ziyaretlerde null.</summary>
    public string? GroupLabel { get; set; }
}
