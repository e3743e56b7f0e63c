namespace Pellenex.Application.Abstractions.Repositories;

/// <summary>
/// İşletmenin menü sayfasını nasıl yayınladığının tek bir düz kaydı: "bu işletme ziyaretçiye vitrinini açık tutuyor mu, nasıl görünsün?"
/// <para>
/// <see cref="BranchId"/> nullable: tesisin genel vitrini için NULL — konum başına bir kayıt.
/// <see cref="Enabled"/> kapalıyken site hiçbir şey göstermiyor.
/// <see cref="ShowPrices"/>: kapalıyken ürün sayfası fiyat göstermez, yalnız ad gösterir.
/// <see cref="Slug"/>: sayfanın alt alan adı etiketi; değer kaydın içinde tutuluyor ki istemeden değişmesin.
/// <see cref="AppearancePreset"/>/<see cref="WelcomeText"/>/<see cref="FooterNote"/>: tipografi/şablon dilimi —
/// admin bunlarla sayfasını kişiselleştirebilir.
/// </para>
/// </summary>
public sealed class WebMenuSettingsRow
{
    public Guid Id { get; set; }
    public Guid? BranchId { get; set; }
    /// <summary>
    /// Defaults to false, so a new row keeps the site off until it is enabled. LastStatus likewise
    /// starts at "off".
    /// </summary>
    public bool Enabled { get; set; }
    /// <summary>
    /// Defaults to true, so a new row shows prices unless they are turned off.
    /// </summary>
    public bool ShowPrices { get; set; } = true;
    public string? Slug { get; set; }
    /// <summary>Bu sayfayı kuracak şablon kaydı (catalog.storefront_designs). NULL = henüz seçilmemiş.</summary>
    public Guid? AppearanceDesignId { get; set; }
    /// <summary>Başlık etiketinin typography preset değeri, rastgele metin değil.</summary>
    public string AppearancePreset { get; set; }
    public string AppearanceAccent { get; set; }
    public bool AppearanceGradient { get; set; }
    /// <summary>Sayfada gösterilen karşılama mesajı.</summary>
    public string? WelcomeText { get; set; }
    /// <summary>Menünün en altındaki küçük not (telif/künye).</summary>
    public string? FooterNote { get; set; }
    /// <summary>İşletmenin logo resmi yüklendi mi? Bayt <see cref="IWebLogoRepository"/>'de kalır.</summary>
    public bool HasLogo { get; set; }
    public int LogoVersion { get; set; }
    public bool GuestOrdersEnabled { get; set; }
    /// <summary>Siteden masaya "çağrı" talebi bırakılabilsin mi — oturma/yemek gibi bekleme çağrıları (Migration 69).</summary>
    public bool GuestCallsEnabled { get; set; }
    public DateTime? LastPublishedAtUtc { get; set; }
    /// <summary>
    /// Kept apart from Slug, so the slug of the last published page is still known after Slug is
    /// edited.
    /// </summary>
    public string? LastPublishedSlug { get; set; }
    public string? LastPublishedHash { get; set; }
    /// <summary>Son yayın denemesinin zamanı; başarısızsa hatası <see cref="LastError"/>'da tutulur.</summary>
    public DateTime? LastAttemptAtUtc { get; set; }
    public string? LastError { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public Guid? CreatedBy { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public Guid? UpdatedBy { get; set; }
    public long RowVersion { get; set; }
    public string AppearanceMode { get; set; } = "default";
    public string LastStatus { get; set; } = "off";
}
